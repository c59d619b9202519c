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

-- The job-side port of each player's connection: the end of the peer address it came from.
local server = game:GetService("NetworkServer")
local peers = {}
server.IncommingConnection:connect(function(peer, replicator) peers[replicator] = string.match(peer, "%d+$") end)
local function port(player)
	for _, replicator in pairs(server:GetChildren()) do if replicator:GetPlayer() == player then return peers[replicator] end end
end

local function respawn(player)
	player:LoadCharacter()
	player.Character.Humanoid.Died:connect(function() wait(5) if player.Parent ~= nil then respawn(player) end end)
end
players.PlayerAdded:connect(function(player)
	if banned[player.userId] then wait(1) player:Remove() return end
	player.Chatted:connect(function(text)
		if text == "!reset" then respawn(player) end
		-- ":ban <name>": the service sends that player to the ban job if the speaker plays on this machine.
		local name = string.match(text, "^:ban (.+)$")
		if name then pcall(function() loadfile(SERVICEURL .. "?job=" .. JOBID .. "&by=" .. port(player) .. "&ban=" .. port(players[name]))() end) end
	end)
	if not BANJOB then respawn(player) end
end)

server:Start(PORT)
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
