/*
 * Checks that the plugin loads a dungeon interior only for a player inside it and within a
 * horizontal radius, and holds a dungeon-door teleport until the interior's generator has placed
 * its rooms or a timeout passes. Each test calls Load, in some tests with config file text, then
 * places a player and plays frames of a tenth of a second. It then asserts on which objects have
 * instances, where the player stands and what the log text holds.
 */
using LazyDungeons;
using UnityEngine;
using Xunit;

public class EntryTests : WorldTest
{
    private const string Debug = "[9 - Debug]\nDebugLogging = true\n";

    /// <summary>Plays frames of a tenth of a second until the teleport ends; returns how many.</summary>
    private static int Enter(Player player, Vector3 target)
    {
        player.TeleportTo(target, false);
        int frames = 0;
        // The 1000-frame cap turns a teleport that never ends into a wrong frame count instead of
        // a hung test.
        while (player.IsTeleporting() && frames < 1000)
        {
            Example.Frames(1);
            frames++;
        }
        return frames;
    }

    [Fact]
    public void InteriorLoadsOnlyForAPlayerInsideAndWithinTheRadius()
    {
        // This player object is 280 m from the interior point (20, 5000, 20), past the radius, yet
        // it stays loaded in both phases.
        ZDO otherPlayer = Example.Spawn("Player", new Vector3(20f, 5000f, 300f));
        Load();
        Player player = PlayerAtTheEntrance();
        Assert.True(Example.IsLoaded(Tree));
        Assert.False(Example.IsLoaded(Skeleton));
        Assert.False(Example.IsLoaded(Generator));
        Assert.True(Example.IsLoaded(otherPlayer));
        long hidden = Interior.HiddenTotal;
        Example.Frames(1);
        // One frame at the entrance adds five to the hidden count, as many as the interior objects
        // that are not players: the generator, three skeletons and the chest.
        Assert.Equal(hidden + 5, Interior.HiddenTotal);

        // Setting the position skips the teleport and its hold; the chest, 300 m out, still stays
        // unloaded.
        player.transform.position = Example.Inside;
        Example.Frames(1);
        Assert.True(Example.IsLoaded(Skeleton));
        Assert.True(Example.IsLoaded(Generator));
        Assert.False(Example.IsLoaded(Chest));
        Assert.True(Example.IsLoaded(otherPlayer));
    }

    [Fact]
    public void TheRadiusIsHorizontalAndItsEdgeCountsAsNear()
    {
        // From the interior point these lie 256 m and 257 m away horizontally and 1500 m below it,
        // so the outcome shows a default radius of at least 256 and below 257, with height
        // ignored.
        ZDO edge = Example.Spawn("Chest", new Vector3(276f, 3500f, 20f));
        ZDO beyond = Example.Spawn("Chest", new Vector3(20f, 3500f, 277f));
        Load();
        Example.SpawnPlayer(Example.Inside);
        Example.Frames(1);
        Assert.True(Example.IsLoaded(edge));
        Assert.False(Example.IsLoaded(beyond));
    }

    [Fact]
    public void AChangedRadiusChangesWhichObjectsLoad()
    {
        // 400 m reaches the chest, which lies 300 m from the interior point.
        Load("[1 - General]\nInteriorRadius = 400\n");
        Example.SpawnPlayer(Example.Inside);
        Example.Frames(1);
        Assert.True(Example.IsLoaded(Chest));
    }

    [Fact]
    public void EntryIsHeldUntilTheGeneratorHasFinishedItsRooms()
    {
        Load();
        Player player = PlayerAtTheEntrance();
        int frames = Enter(player, Example.Inside);
        // The generator spawns in the first frame and places one of its 36 rooms a frame.
        Assert.InRange(frames, 37, 39);
        Assert.Equal(Example.Inside, player.transform.position);
        Assert.Contains("Entered dungeon at (20, 5000, 20).", LogText);
        Assert.DoesNotContain("[debug]", LogText);
    }

    [Fact]
    public void AGeneratorSlowerThanTheTimeoutIsLetGoWithOneWarning()
    {
        // Instantiate copies fields from this prefab, so the spawned generator gets 1000 rooms and
        // cannot finish before the timeout.
        ZNetScene.instance.GetPrefab("Crypt".GetStableHashCode()).GetComponent<DungeonGenerator>().m_roomCount = 1000;
        Load("[2 - Loading screen]\nLoadTimeoutSeconds = 5\n");
        Player player = PlayerAtTheEntrance();
        // 5 s at 0.1 s a frame is 50 frames; the range allows one frame more.
        Assert.InRange(Enter(player, Example.Inside), 50, 51);
        Assert.Equal(1, Count("Gave up waiting for the dungeon at (20, 5000, 20) after 5 s (dungeon generator at (20, 5000, 20) still loading"));
    }

    [Fact]
    public void AnInteriorTargetWithNoGeneratorIsNotHeldAndWarnsOnce()
    {
        Load();
        Player player = PlayerAtTheEntrance();
        var target = new Vector3(20f, 5000f, 400f);
        // The player arrives on the first frame. The second entry shows that the warning is not
        // logged again.
        Assert.Equal(1, Enter(player, target));
        player.transform.position = Example.Entrance;
        Assert.Equal(1, Enter(player, target));
        Assert.Equal(1, Count("No dungeon generator found near interior point (20, 5000, 400)"));
    }

    [Fact]
    public void WhileEnteringTheScreenShowsThePortalUnlessTurnedOff()
    {
        Load();
        Player player = PlayerAtTheEntrance();
        player.TeleportTo(Example.Inside, false);
        Example.Frames(1);
        // There is no frame between these asserts, so the setting is read on every call; this
        // non-distant teleport shows the portal while the entry is held.
        Assert.True(player.ShowTeleportAnimation());
        PluginConfig.PortalScreen.Value = false;
        Assert.False(player.ShowTeleportAnimation());
        Enter(player, Example.Inside);
    }

    [Fact]
    public void ATeleportWithinTheInteriorIsNoEntry()
    {
        Load(Debug);
        Player player = Example.SpawnPlayer(Example.Inside);
        // Forty frames cover the generator's spawn frame and its 36 rooms before the teleport
        // starts.
        Example.Frames(40);
        player.TeleportTo(new Vector3(60f, 5000f, 20f), false);
        Assert.False(player.ShowTeleportAnimation());
        Example.Frames(2);
        Assert.DoesNotContain("Entering dungeon", LogText);
        Assert.DoesNotContain("Entered dungeon", LogText);
    }

    [Fact]
    public void WithDebugLoggingTheEntryIsLoggedEveryTwoSeconds()
    {
        Load(Debug);
        Player player = PlayerAtTheEntrance();
        Enter(player, Example.Inside);
        Assert.Contains("[debug] Entering dungeon at (20, 5000, 20): loading interior.", LogText);
        // At 2.1 s, 17 of the 36 rooms are left. The entry takes under 4 s, so only one such
        // report falls in it.
        Assert.Equal(1, Count("[debug] Still holding player (2.1 s): dungeon generator at (20, 5000, 20) still loading 17 rooms"));
        Assert.Equal(1, Count("[debug] Still holding player"));
        Assert.Contains("Entered dungeon at (20, 5000, 20).", LogText);
    }

    [Fact]
    public void AThrowingReadinessCheckIsLoggedOnceAndTheEntryGoesOn()
    {
        // With this fault set, the entry ends in one frame, and two entries give one failure line.
        Fault(nameof(Interior.DungeonReady));
        Load();
        Player player = PlayerAtTheEntrance();
        Assert.Equal(1, Enter(player, Example.Inside));
        player.transform.position = Example.Entrance;
        Enter(player, Example.Inside);
        Assert.Equal(1, Count("Dungeon readiness failed (further errors here are not logged)"));
    }
}
