/*
 * Each test gets the example's world in a fresh working directory, with the log captured, and
 * loads the plugin as the example does. The stand-ins' world is static, so tests run one at a time.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using HarmonyLib;
using LazyDungeons;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public abstract class WorldTest : System.IDisposable
{
    protected const string ConfigPath = "BepInEx/config/" + Plugin.PluginGuid + ".cfg";
    private readonly TextWriter _stdout = System.Console.Out;
    private readonly StringWriter _log = new StringWriter();
    protected readonly Terminal Console = new Terminal();
    protected GameObject Manager;

    protected WorldTest()
    {
        string dir = Path.Combine(Path.GetTempPath(), "lazydungeons-tests", System.Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Directory.SetCurrentDirectory(dir);
        System.Console.SetOut(_log);
        // The plugin reports each error site and warning once per process; each test is a new start.
        Traverse.Create(typeof(Log)).Field<HashSet<string>>("Reported").Value.Clear();
        Example.BuildWorld();
    }

    protected string LogText => _log.ToString();
    protected int Count(string text) => Regex.Matches(LogText, Regex.Escape(text)).Count;

    protected void Load(string config = null)
    {
        if (config != null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            File.WriteAllText(ConfigPath, config);
        }
        Manager = Example.LoadPlugin();
    }

    /// <summary>Spawns the local player at the dungeon entrance and plays two frames there.</summary>
    protected static Player PlayerAtTheEntrance()
    {
        Player player = Example.SpawnPlayer(Example.Entrance);
        Example.Frames(2);
        return player;
    }

    protected static ZDO Tree => Example.Objects[1];
    protected static ZDO Generator => Example.Objects[4];
    protected static ZDO Skeleton => Example.Objects[5];
    protected static ZDO Chest => Example.Objects[8];

    /// <summary>Makes Interior's method of that name throw until the test ends.</summary>
    protected static void Fault(string method)
    {
        Faults.Harmony.Patch(AccessTools.Method(typeof(Interior), method), prefix: new HarmonyMethod(typeof(Faults), nameof(Faults.Throw)));
    }

    public void Dispose()
    {
        Faults.Harmony.UnpatchSelf();
        MonoBehaviour.DestroyAll();
        System.Console.SetOut(_stdout);
    }
}

/// <summary>A prefix that makes the patched method throw, to reach the plugin's error paths.</summary>
public static class Faults
{
    public static readonly Harmony Harmony = new Harmony("tests.faults");
    public static bool Throw() => throw new System.InvalidOperationException("injected fault");
}
