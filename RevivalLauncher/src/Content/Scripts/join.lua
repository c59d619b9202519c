-- join
local IP = {{IP:host}}
local PORT = {{PORT:int}}
local CLIENTPORT = {{CLIENTPORT:int?}}
local USERID = {{USERID:int}}
local USERNAME = {{USERNAME:name}}
local APPEARANCE = {{APPEARANCE:table}}

-- Every message also goes to the join log, which the launcher reads back from 2007.
_G.LegacyBLOXJoinLog = _G.LegacyBLOXJoinLog or ""
local function message(text) _G.LegacyBLOXJoinLog = _G.LegacyBLOXJoinLog .. text .. "\n" game:SetMessage(text) end
--@dress

local client = game:GetService("NetworkClient")
local player = game:GetService("Players"):CreateLocalPlayer(USERID)
player.Name = USERNAME
wearing(player, APPEARANCE)

-- The game's traffic leaves from CLIENTPORT, the port the server registered (0: any port).
local port = CLIENTPORT
local tries = 0
local function connect()
	tries = tries + 1
	message("Connecting to " .. IP .. ":" .. PORT .. "...")
	client:Connect(IP, PORT, port, 20)
end
client.ConnectionAccepted:connect(function(peer, replicator)
	message("Connected. Loading the game...")
	replicator.Disconnection:connect(function() message("You have lost the connection to the game.") end)
	replicator:SendMarker().Received:connect(function() game:ClearMessage() end)
end)
client.ConnectionRejected:connect(function() message("The server turned the connection down.") end)
client.ConnectionFailed:connect(function(peer, code)
	if tries >= 3 then message("Couldn't connect to the game (error " .. tostring(code) .. ").") return end
	-- The port may still be held; try again from any free one. Through the website's relay the
	-- launcher keeps the port, as the relay passes on only what comes from it.
	local newPort = 0
	port = newPort
	wait(2)
	connect()
end)
connect()
