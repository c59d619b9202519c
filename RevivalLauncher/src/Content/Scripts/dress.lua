-- A look is what Appearance.ToLua writes: BodyColors holds six BrickColor ids (head, torso, left
-- arm, right arm, left leg, right leg); Hats, Face, Head, TShirt, Shirt and Pants name items in
-- content/legacyblox/charcustom.
local function wear(parent, kind, name)
	if name == nil then return end
	for _, item in pairs(game:GetObjects("rbxasset://legacyblox/charcustom/" .. kind .. "/" .. name .. ".rbxm")) do
		-- A face or head replaces the one the character came with.
		local old = parent:FindFirstChild(item.Name)
		if old ~= nil and old.className == item.className then old:Remove() end
		item.Parent = parent
	end
end
local function dress(character, look)
	for i, name in ipairs({ "Head", "Torso", "Left Arm", "Right Arm", "Left Leg", "Right Leg" }) do
		local part = character:FindFirstChild(name)
		if part ~= nil and look.BodyColors ~= nil then part.BrickColor = BrickColor.new(look.BodyColors[i]) end
	end
	-- An item the client doesn't have is left off rather than stopping the script.
	for _, hat in ipairs(look.Hats or {}) do pcall(wear, character, "hats", hat) end
	local head = character:FindFirstChild("Head")
	if head ~= nil then
		pcall(wear, head, "faces", look.Face)
		pcall(wear, head, "heads", look.Head)
	end
	pcall(wear, character, "tshirts", look.TShirt)
	pcall(wear, character, "shirts", look.Shirt)
	pcall(wear, character, "pants", look.Pants)
end
-- Dresses every character the player gets, respawns included.
local function wearing(player, look)
	delay(0, function()
		local dressed = nil
		while true do
			wait(0.5)
			local character = player.Character
			if character ~= nil and character ~= dressed then
				dressed = character
				dress(character, look)
			end
		end
	end)
end
