-- warm_render
local WARMPORT = {{WARMPORT:int}}
local YEAR = {{YEAR:string}}

-- Stays up and renders one look after another: /warm/job answers this year's next job or nil, and
-- /warm/done tells the launcher the frame the client shares now shows that job's look.
--@dress

local jobs = "http://localhost:" .. WARMPORT .. "/warm/"
local player = game:GetService("Players"):CreateLocalPlayer(1)
local camera = game.Workspace.CurrentCamera
game:GetService("RunService"):Run()
while true do
	local ok, job = pcall(function() return loadfile(jobs .. "job?year=" .. YEAR)() end)
	if ok and job ~= nil then
		player:LoadCharacter()
		local character = player.Character
		character.Torso.Anchored = true
		dress(character, job.look)
		local focus = character.Torso.Position
		camera.CoordinateFrame = CFrame.new(focus + Vector3.new(0, 0.5, -9), focus)
		-- A few frames for the new look to draw.
		wait(0.3)
		pcall(function() loadfile(jobs .. "done?id=" .. job.id)() end)
	else
		wait(0.1)
	end
end
