using System;
using System.IO;
using PriraVia.TameAI;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// The game's state is static, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Plays the host for one test: loads the plugin as the mod loader does, with its config in a
/// folder of its own, builds the example's world after it, and captures what is logged.
/// </summary>
public abstract class Host : IDisposable
{
    private readonly TextWriter console = Console.Out;
    protected readonly StringWriter Log = new StringWriter();
    protected readonly GameObject Loader = new GameObject("BepInEx_Manager");
    protected World World;

    protected Host()
    {
        BepInEx.Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "tameai-tests", Guid.NewGuid().ToString());
        Console.SetOut(Log);
    }

    protected void Load() => Loader.AddComponent<TameAIPlugin>();

    protected World Start(params string[] lines)
    {
        if (TameAIPlugin.Instance == null) Load();
        return World = new World(lines);
    }

    public void Dispose()
    {
        World?.Dispose();
        Object.Destroy(Loader);
        Console.SetOut(console);
        if (Directory.Exists(BepInEx.Paths.ConfigPath)) Directory.Delete(BepInEx.Paths.ConfigPath, true);
    }
}
