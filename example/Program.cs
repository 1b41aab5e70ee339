using System;
using System.IO;
using System.Linq;
using PriraVia.TameAI;
using UnityEngine;
using Object = UnityEngine.Object;

// The start: loads the plugin as the mod loader does, builds the world from a world file and ticks
// the game at 0.1 s steps, then destroys the plugin.
if (args.Length != 1)
{
    Console.WriteLine("usage: dotnet run --project example -- <world file>");
    return 1;
}
var lines = File.ReadAllLines(args[0]);
var loader = new GameObject("BepInEx_Manager");
loader.AddComponent<TameAIPlugin>();
using (var world = new World(lines))
{
    foreach (var c in world.Creatures.Values)
    {
        var ai = c.GetBaseAI();
        Console.WriteLine($"{c.m_name} ({Utils.GetPrefabName(c.gameObject)}) at {c.transform.position}, tamed {c.IsTamed()}" +
            (ai == null ? "" : $", avoid fire {ai.m_avoidFire}, lava {ai.m_avoidLava}, water {ai.m_avoidWater}"));
    }
    for (var second = 1; second <= world.RunSeconds; second++)
    {
        world.Run(1f);
        foreach (var c in world.Creatures.Values.Where(c => c.GetBaseAI() != null))
        {
            var follow = (c.GetBaseAI() as MonsterAI)?.GetFollowTarget()?.GetComponent<Character>();
            Console.WriteLine($"t={second}s {c.m_name} at {c.transform.position}" + (follow == null ? "" : $" following {follow.m_name}"));
        }
    }
}
Object.Destroy(loader);
return 0;
