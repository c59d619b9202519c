-- preview
local AVATARURL = {{AVATARURL:string}}
local CAMERAURL = {{CAMERAURL:string}}
local USERNAME = {{USERNAME:name}}

-- The player's character alone, seen from the launcher's camera; the client shares the frames.
-- AVATARURL answers the look as Appearance.ToLua writes it, CAMERAURL "yaw pitch distance" as
-- the launcher's camera file holds it (degrees, studs).
--@dress

local player = game:GetService("Players"):CreateLocalPlayer(1)
player.Name = USERNAME
local camera = game.Workspace.CurrentCamera
local worn = nil
local ticks = 0
game:GetService("RunService"):Run()
while true do
	-- The look is asked for twice a second, the camera every frame or so.
	if ticks % 10 == 0 then
		pcall(function()
			local look = game:HttpGet(AVATARURL)
			if look ~= worn then
				worn = look
				player:LoadCharacter()
				player.Character.Torso.Anchored = true
				dress(player.Character, loadstring("return " .. look)())
			end
		end)
	end
	ticks = ticks + 1
	pcall(function()
		local yaw, pitch, distance = string.match(game:HttpGet(CAMERAURL), "(%-?[%d.]+) (%-?[%d.]+) (%-?[%d.]+)")
		local focus = player.Character.Head.Position
		local turn = CFrame.new(focus) * CFrame.Angles(0, math.rad(yaw), 0) * CFrame.Angles(-math.rad(pitch), 0, 0)
		camera.CoordinateFrame = CFrame.new((turn * CFrame.new(0, 0, -distance)).p, focus)
		camera.Focus = CFrame.new(focus)
	end)
	wait(0.05)
end
