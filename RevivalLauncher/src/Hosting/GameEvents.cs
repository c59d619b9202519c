/*
 * Builds Lua source text for the game to run, returned as strings for callers to send. RemoveTree
 * and SpawnTree act on the same named workspace model, and Announcement builds a temporary
 * workspace message.
 */
namespace RevivalLauncher.Hosting;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

internal static class GameEvents
{
    /// <summary>
    /// Finds the model by the name SpawnTree gives it and removes it. Does nothing if no such model
    /// exists.
    /// </summary>
    public const string RemoveTree = "local t=game.Workspace:FindFirstChild('TalriViaTreeEncounter'); if t then t:Remove() end";
    /// <summary>
    /// Returns early if the tree already exists, so repeated runs leave one tree. It is placed at
    /// the first SpawnLocation plus (34,-3,30), or at (35,0,35) if none is found. The seed is 313
    /// plus tick() mod 100000, and pcall keeps 313 if that fails. A linear congruential generator
    /// then varies the shape between runs. The trunk has five segments narrowing from 4.5 to 2.7,
    /// with a total height of 21 to 26. Seven branches, about 2π/7 apart, each end in a twig with
    /// three leaf balls. Vertical limbs skip the look-at CFrame.
    /// </summary>
    public const string SpawnTree = "if game.Workspace:FindFirstChild('TalriViaTreeEncounter') then return end\n" +
        "local origin=Vector3.new(35,0,35)\n" +
        "for _,item in ipairs(game.Workspace:GetChildren()) do\n" +
        "  if item:IsA('SpawnLocation') then origin=item.Position+Vector3.new(34,-3,30); break end\n" +
        "end\n" +
        "local model=Instance.new('Model')\n" +
        "model.Name='TalriViaTreeEncounter'\n" +
        "local seed=313\n" +
        "pcall(function() seed=seed+math.floor(tick())%100000 end)\n" +
        "local function random()\n" +
        "  seed=(seed*1103515245+12345)%2147483647\n" +
        "  return seed/2147483647\n" +
        "end\n" +
        "local function part(name,position,size,color,ball)\n" +
        "  local p=Instance.new('Part')\n" +
        "  p.Name=name; p.Anchored=true; p.CanCollide=false\n" +
        "  if ball then p.Shape=Enum.PartType.Ball end\n" +
        "  p.Size=size; p.CFrame=CFrame.new(origin+position)\n" +
        "  p.BrickColor=BrickColor.new(color); p.Parent=model\n" +
        "  return p\n" +
        "end\n" +
        "local function limb(name,a,b,width)\n" +
        "  local direction=b-a\n" +
        "  local p=part(name,(a+b)/2,Vector3.new(width,direction.magnitude,width),'Brown',false)\n" +
        "  if math.abs(direction.x)+math.abs(direction.z)<0.01 then\n" +
        "    p.CFrame=CFrame.new(origin+(a+b)/2)\n" +
        "  else\n" +
        "    p.CFrame=CFrame.new(origin+(a+b)/2,origin+b)*CFrame.Angles(-math.pi/2,0,0)\n" +
        "  end\n" +
        "end\n" +
        "local height=21+random()*5\n" +
        "for i=0,4 do\n" +
        "  limb('Trunk',Vector3.new(0,i*height/5,0),Vector3.new(0,(i+1)*height/5,0),4.5-i*0.45)\n" +
        "end\n" +
        "for i=1,7 do\n" +
        "  local angle=i*6.283185307/7+random()*0.2\n" +
        "  local y=10+(i%3)*2.8\n" +
        "  local reach=10+random()*5\n" +
        "  local direction=Vector3.new(math.cos(angle),0,math.sin(angle))\n" +
        "  local middle=Vector3.new(0,y,0)+direction*(reach*0.55)+Vector3.new(0,2+random()*3,0)\n" +
        "  local tip=Vector3.new(0,y,0)+direction*reach+Vector3.new(0,7+random()*5,0)\n" +
        "  limb('Branch',Vector3.new(0,y,0),middle,1.8)\n" +
        "  limb('Twig',middle,tip,1)\n" +
        "  for j=1,3 do\n" +
        "    local leaf=tip+Vector3.new((random()-0.5)*6,(random()-0.5)*5,(random()-0.5)*6)\n" +
        "    local size=6+random()*3\n" +
        "    part('Leaves',leaf,Vector3.new(size,size*0.8,size),'Dark green',true)\n" +
        "  end\n" +
        "end\n" +
        "for i=1,5 do\n" +
        "  local angle=i*6.283185307/5\n" +
        "  part('Leaves',Vector3.new(math.cos(angle)*3,height+random()*3,math.sin(angle)*3),Vector3.new(8,7,8),'Bright green',true)\n" +
        "end\n" +
        "model.Parent=game.Workspace";

    /// <summary>
    /// Returns a script that shows the message in the workspace for about ten seconds.
    /// </summary>
    public static string Announcement(string message)
    {
        var bytes=Encoding.UTF8.GetBytes(message);
        // Rejects empty text and text over 720 UTF-8 bytes, which is nine 80-byte chunks.
        if (bytes.Length<1||bytes.Length>720) throw new ArgumentOutOfRangeException("message");
        var parts=new List<string>();
        // For example, 170 bytes become three string.char calls of 80, 80 and 10 bytes. Byte codes
        // avoid any Lua quoting or escaping.
        for (var i=0;i<bytes.Length;i+=80) parts.Add("string.char("+string.Join(",",bytes.Skip(i).Take(80))+")");
        var text=string.Join("..",parts);
        // pcall ignores a removal failure, for example if the message is already gone.
        return "local m=Instance.new('Message'); m.Name='TalriViaAnnouncement'; m.Text="+text+"; m.Parent=game.Workspace; delay(10,function() pcall(function() m:Remove() end) end)";
    }
}
