/*
 * Checks the plugin's startup and teardown, its config file and the lazy_info console command
 * against the example world. Load writes the config with every setting, registers the command and
 * patches loading so that interior objects stay unloaded near the entrance. Destroying the manager
 * object removes those patches again. The lazy_info tests compare the console lines exactly and
 * also require each line to appear in the log.
 */
using System.IO;
using System.Linq;
using LazyDungeons;
using UnityEngine;
using Xunit;

public class PluginTests : WorldTest
{
    [Fact]
    public void LoadingSetsUpAndDestroyingRemovesThePatches()
    {
        Load();
        string config = File.ReadAllText(ConfigPath);
        foreach (string key in new[] { "Enabled", "InteriorRadius", "PortalLoadingScreen", "LoadTimeoutSeconds", "DebugLogging" })
        {
            // The leading newline requires each key to start its own line.
            Assert.Contains($"\n{key} = ", config);
        }
        Assert.True(Terminal.Commands.ContainsKey("lazy_info"));
        PlayerAtTheEntrance();
        Assert.Contains("LazyDungeons 0.1.0 loaded (", LogText);
        Assert.Contains("Config: Enabled=True, InteriorRadius=256 m, PortalLoadingScreen=True, LoadTimeout=60 s, DebugLogging=False", LogText);
        // At the entrance with the plugin active, the interior skeleton is held back from loading.
        Assert.False(Example.IsLoaded(Skeleton));

        Object.Destroy(Manager);
        Example.Frames(1);
        // With the manager destroyed, the patches are gone and the skeleton loads on the next
        // frame.
        Assert.True(Example.IsLoaded(Skeleton));
    }

    [Fact]
    public void AnEditedSettingIsReadAtTheNextStartAndHeldInItsRange()
    {
        Load();
        Object.Destroy(Manager);
        // Destroying the manager first lets the second Load start fresh with the edited file.
        File.WriteAllText(ConfigPath, File.ReadAllText(ConfigPath).Replace("InteriorRadius = 256", "InteriorRadius = 5000"));
        Load();
        Example.Frames(1);
        // The out-of-range 5000 is clamped to 1024, and the clamped value is written back to the
        // file.
        Assert.Contains("InteriorRadius=1024 m", LogText);
        Assert.Contains("\nInteriorRadius = 1024\n", File.ReadAllText(ConfigPath));
    }

    [Fact]
    public void DisabledLeavesTheGamesOwnLoading()
    {
        Load("[1 - General]\nEnabled = false\n");
        PlayerAtTheEntrance();
        Assert.True(Example.Objects.All(Example.IsLoaded));
    }

    [Fact]
    public void LazyInfoOutsideAWorld()
    {
        Load();
        Console.TryRunCommand("lazy_info");
        Assert.Equal(new[]
        {
            "[LD] LazyDungeons 0.1.0",
            "[LD] Enabled=True, InteriorRadius=256 m, PortalLoadingScreen=True, LoadTimeout=60 s, DebugLogging=False",
            "[LD] Interior objects dropped from load lists so far: " + Interior.HiddenTotal,
            "[LD] Not in a world."
        }, Console.m_output);
        Assert.All(Console.m_output, line => Assert.Contains(line, LogText));
    }

    [Fact]
    public void LazyInfoInAWorldSurveysTheGeneratorsAndInteriorObjects()
    {
        ZDO surfaceGenerator = Example.Spawn("Crypt", new Vector3(20f, 0f, 60f));
        surfaceGenerator.SetOwner(7L);
        ZNet.instance.m_peers.Add(new ZNetPeer(7L, new Vector3(20f, 0f, 60f)));
        Load();
        Player player = PlayerAtTheEntrance();
        Console.TryRunCommand("lazy_info");
        // Skip(3) passes over the version, settings and dropped-total lines, which the previous
        // test checks. The surface generator is 40 m from the player at (20, 0, 20), while the
        // interior one is 5000 m away at height 5000.
        Assert.Equal(new[]
        {
            "[LD] You are at (20, 0, 20) (outside), reference position (20, 0, 20)",
            "[LD] Generator Crypt at (20, 5000, 20) (interior, 5000 m): not loaded, owner nobody",
            "[LD] Generator Crypt at (20, 0, 60) (surface, 40 m): loaded, owner 7",
            "[LD] Interior objects within 2 zones: 4, hidden here 4, loaded 0"
        }, Console.m_output.Skip(3));

        player.transform.position = Example.Inside;
        Example.Frames(2);
        Console.m_output.Clear();
        Console.TryRunCommand("lazy_info");
        // Index 4 follows the three header lines and the position line, so it is the interior
        // generator.
        Assert.Equal("[LD] Generator Crypt at (20, 5000, 20) (interior, 0 m): loaded, owner you", Console.m_output[4]);
        // Index 6 comes after the surface generator's line at index 5.
        Assert.Equal("[LD] Interior objects within 2 zones: 4, hidden here 0, loaded 4", Console.m_output[6]);
        Assert.All(Console.m_output, line => Assert.Contains(line, LogText));
    }
}
