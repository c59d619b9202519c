-- A baseplate with a spawn when the launcher asked for one; a place that has its own keeps it.
if BASEPLATE and game.Workspace:FindFirstChild("Baseplate") == nil then
	local base = Instance.new("Part")
	base.Name = "Baseplate"
	base.Size = Vector3.new(512, 1.2, 512)
	base.CFrame = CFrame.new(0, -0.6, 0)
	base.Anchored = true
	base.Locked = true
	base.BrickColor = BrickColor.new("Dark green")
	base.Parent = game.Workspace
	local spawn = Instance.new("SpawnLocation")
	spawn.Size = Vector3.new(6, 1.2, 6)
	spawn.CFrame = CFrame.new(0, 0.6, 0)
	spawn.Anchored = true
	spawn.Parent = game.Workspace
end
