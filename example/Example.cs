/*
 * The start: does the host's part, as the game and BepInEx would. It builds a small world in the
 * stand-ins, loads the plugin as BepInEx does, types lazy_info, spawns the local player at a
 * dungeon entrance and plays frames, printing what the world shows between the steps. The tests
 * build the same world through these methods.
 */
using System.Collections.Generic;
using LazyDungeons;
using UnityEngine;

public static class Example
{
    public static readonly Vector3 Entrance = new Vector3(20f, 0f, 20f);
    /// <summary>Dungeon interiors lie high above the world, here right above the entrance.</summary>
    public static readonly Vector3 Inside = new Vector3(20f, 5000f, 20f);
    public static readonly List<ZDO> Objects = new List<ZDO>();
    /// <summary>The second player: a client standing at the entrance.</summary>
    public const long PeerUid = 2L;

    /// <summary>
    /// A dungeon entrance and three surface objects; above it the interior: a generator of 36
    /// rooms, three creatures, and a chest 300 m away, farther than the interior radius. A second
    /// player, a peer at the entrance, owns the first creature.
    /// </summary>
    public static void BuildWorld()
    {
        Objects.Clear();
        var net = new GameObject("_NetScene");
        net.AddComponent<ZNet>();
        net.AddComponent<ZNetScene>();
        foreach (string name in new[] { "Player", "DungeonEntrance", "Tree", "Rock", "Skeleton", "Chest" })
        {
            ZNetScene.instance.m_prefabs.Add(new GameObject(name));
        }
        var crypt = new GameObject("Crypt");
        crypt.AddComponent<DungeonGenerator>().m_roomCount = 36;
        ZNetScene.instance.m_prefabs.Add(crypt);

        Spawn("DungeonEntrance", Entrance);
        Spawn("Tree", new Vector3(60f, 0f, 20f));
        Spawn("Tree", new Vector3(20f, 0f, -40f));
        Spawn("Rock", new Vector3(-30f, 0f, 50f));
        Spawn("Crypt", Inside);
        Spawn("Skeleton", new Vector3(30f, 5000f, 30f)).SetOwner(PeerUid);
        ZNet.instance.m_peers.Add(new ZNetPeer(PeerUid, Entrance));
        Spawn("Skeleton", new Vector3(0f, 5000f, 40f));
        Spawn("Skeleton", new Vector3(50f, 5000f, 10f));
        Spawn("Chest", new Vector3(320f, 5000f, 20f));
    }

    public static ZDO Spawn(string prefab, Vector3 position)
    {
        ZDO zdo = ZDOMan.instance.CreateNewZDO(position, prefab.GetStableHashCode());
        Objects.Add(zdo);
        return zdo;
    }

    /// <summary>As BepInEx loads a plugin: added to its manager object, which wakes it.</summary>
    public static GameObject LoadPlugin()
    {
        var manager = new GameObject("BepInEx_Manager");
        manager.AddComponent<Plugin>();
        return manager;
    }

    public static Player SpawnPlayer(Vector3 position)
    {
        var go = new GameObject("Player");
        go.transform.position = position;
        return Player.m_localPlayer = go.AddComponent<Player>();
    }

    public static void Frames(int count, float dt = 0.1f)
    {
        for (int i = 0; i < count; i++) MonoBehaviour.RunFrame(dt);
    }

    public static bool IsLoaded(ZDO zdo) => ZNetScene.instance.FindInstance(zdo) != null;

    public static string Loaded()
    {
        int interior = 0, interiorLoaded = 0, surface = 0, surfaceLoaded = 0;
        foreach (ZDO zdo in Objects)
        {
            bool loaded = IsLoaded(zdo);
            if (zdo.GetPosition().y > 3000f)
            {
                interior++;
                if (loaded) interiorLoaded++;
            }
            else
            {
                surface++;
                if (loaded) surfaceLoaded++;
            }
        }
        return $"loaded: {interiorLoaded} of {interior} interior objects, {surfaceLoaded} of {surface} surface objects";
    }

    public static string Owner(ZDO zdo)
    {
        if (!zdo.HasOwner()) return "nobody";
        return zdo.GetOwner() == ZDOMan.GetSessionID() ? "this session" : $"peer {zdo.GetOwner()}";
    }

    public static void Main()
    {
        BuildWorld();
        System.Console.WriteLine($"World built: {Objects.Count} objects, the dungeon entrance at {Entrance:F0}, its interior at {Inside:F0}.");
        ZDO creature = Objects[5];
        System.Console.WriteLine($"A peer stands at the entrance and owns the creature at {creature.GetPosition():F0}.");
        GameObject manager = LoadPlugin();
        var console = new Terminal();
        System.Console.WriteLine("> lazy_info (before the player exists)");
        console.TryRunCommand("lazy_info");

        Player player = SpawnPlayer(Entrance);
        Frames(10);
        System.Console.WriteLine($"Player at the entrance, after 10 frames: {Loaded()}; the peer's creature is owned by {Owner(creature)}.");
        System.Console.WriteLine("> lazy_info");
        console.TryRunCommand("lazy_info");

        System.Console.WriteLine("The player steps through the dungeon door.");
        player.TeleportTo(Inside, false);
        for (int frame = 1; player.IsTeleporting(); frame++)
        {
            Frames(1);
            if (frame % 10 != 0) continue;
            System.Console.WriteLine($"{frame / 10} s: the screen shows {(player.ShowTeleportAnimation() ? "the portal" : "the black fade")}, " +
                                     $"{(player.IsTeleporting() ? "still held" : "arrived")}.");
        }
        Frames(10);
        System.Console.WriteLine($"Player inside at {player.transform.position:F0}: {Loaded()}; the peer's creature is owned by {Owner(creature)}.");
        System.Console.WriteLine("> lazy_info");
        console.TryRunCommand("lazy_info");

        Object.Destroy(manager);
        System.Console.WriteLine("Plugin destroyed.");
    }
}
