-- place_render
local CAPTUREPORT = {{CAPTUREPORT:int}}
local FOCUSX = {{FOCUSX:number}}
local FOCUSY = {{FOCUSY:number}}
local FOCUSZ = {{FOCUSZ:number}}
local DISTANCE = {{DISTANCE:number}}

-- The place is the client's command-line argument. The camera looks down on its focus from
-- DISTANCE away; once the place has drawn, the client's capture on CAPTUREPORT writes the
-- picture to LEGACYBLOX_RENDER.
local focus = Vector3.new(FOCUSX, FOCUSY, FOCUSZ)
local camera = game.Workspace.CurrentCamera
camera.CoordinateFrame = CFrame.new(focus + Vector3.new(1, 0.8, 1).unit * DISTANCE, focus)
camera.Focus = CFrame.new(focus)
wait(3)
pcall(function() loadfile("http://localhost:" .. CAPTUREPORT .. "/capture")() end)
