/*
 * Loads the plugin over a prewritten config file, then checks the settings written back, the
 * logged load line, and that Harmony patches appear on load and vanish once the loader object is
 * destroyed.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using PriraVia.TameAI;
using Xunit;
using Object = UnityEngine.Object;

public class LoadTests : Host
{
    [Fact]
    public void J1_binds_settings_patches_the_game_and_unpatches_on_destroy()
    {
        var file = Path.Combine(BepInEx.Paths.ConfigPath, "priravia.tameai.cfg");
        Directory.CreateDirectory(BepInEx.Paths.ConfigPath);
        File.WriteAllText(file, "[Advanced]\nWanderAmplitude = 3\n");
        Load();
        var text = File.ReadAllText(file);
        Assert.Equal(25, text.Split('\n').Count(l => l.Contains(" = ")));
        Assert.Contains("## Master switch. Off leaves vanilla behaviour untouched.\nEnabled = true", text);
        // The file held 3 for WanderAmplitude, yet 1.5 is expected back, so a stored value does
        // not always pass through unchanged.
        Assert.Equal(1.5f, TameAIPlugin.WanderAmplitude.Value);
        Assert.Contains("[Info   : PriraVia TameAI] PriraVia TameAI 1.1.6 loaded;", Log.ToString());
        Assert.True(Harmony.HasAnyPatches(TameAIPlugin.Guid));
        Object.Destroy(Loader);
        Assert.False(Harmony.HasAnyPatches(TameAIPlugin.Guid));
        Assert.Null(TameAIPlugin.Instance);
    }
}
