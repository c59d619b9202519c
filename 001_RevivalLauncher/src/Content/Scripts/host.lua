-- host
local PORT = {{PORT:int}}
local MAXPLAYERS = {{MAXPLAYERS:int}}
local BASEPLATE = {{BASEPLATE:bool}}
local BANNED = {{BANNED:table?}}
local SERVICEURL = {{SERVICEURL:string?}}
local JOBID = {{JOBID:string?}}
local BANJOB = {{BANJOB:bool?}}

-- A game server on UDP PORT for the place on the client's command line, or a baseplate.
--@baseplate

local players = game:GetService("Players")
players.MaxPlayers = MAXPLAYERS
local banned = {}
for _, id in pairs(BANNED) do banned[id] = true end
-- The ban job is where the relay sends banned players: they get a message and no character.
if BANJOB then
	local notice = Instance.new("Message")
	notice.Text = "You are banned from this server."
	notice.Parent = game.Workspace
end

local function respawn(player)
	player:LoadCharacter()
	player.Character.Humanoid.Died:connect(function() wait(5) if player.Parent ~= nil then respawn(player) end end)
end
players.PlayerAdded:connect(function(player)
	if banned[player.userId] then wait(1) player:Remove() return end
	player.Chatted:connect(function(text) if text == "!reset" then respawn(player) end end)
	if not BANJOB then respawn(player) end
end)

game:GetService("NetworkServer"):Start(PORT)
game:GetService("RunService"):Run()

-- The hosting service hands this job its scripts as Lua chunks at SERVICEURL.
if SERVICEURL ~= "" then
	delay(0, function()
		while true do
			wait(1)
			pcall(function() loadfile(SERVICEURL .. "?job=" .. JOBID)() end)
		end
	end)
end
