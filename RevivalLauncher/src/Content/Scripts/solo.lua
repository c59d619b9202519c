-- solo
local USERID = {{USERID:int}}
local USERNAME = {{USERNAME:name}}
local BASEPLATE = {{BASEPLATE:bool}}
local APPEARANCE = {{APPEARANCE:table}}

-- Play solo: the place is the client's command-line argument, or a baseplate.
--@baseplate
--@dress

local player = game:GetService("Players"):CreateLocalPlayer(USERID)
player.Name = USERNAME
wearing(player, APPEARANCE)
local function respawn()
	player:LoadCharacter()
	player.Character.Humanoid.Died:connect(function() wait(5) respawn() end)
end
respawn()
game:GetService("RunService"):Run()
