/*
 * Stand-in for the game, in the global namespace as the game has it: 64 m zones, the object
 * database (ZDO, ZDOMan), the network host acting as the server (ZNet, ZNetPeer), the scene that
 * gives listed objects an instance (ZNetScene, ZNetView), dungeon generators, the player's teleport
 * and the console (Terminal). The methods the plugin patches are each the only one of their name
 * and are never inlined, so no caller runs past a patch.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>The same number for the same text on every run, unlike string.GetHashCode.</summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            int hash = 5381;
            foreach (char c in text) hash = hash * 33 ^ c;
            return hash;
        }
    }
}

public static class Version
{
    public static string CurrentVersion => "stand-in";
}

public struct Vector2s
{
    public short x, y;

    public Vector2s(int x, int y)
    {
        this.x = (short)x;
        this.y = (short)y;
    }
}

public static class ZoneSystem
{
    /// <summary>The 64 m zone holding pos, zone (0, 0) centred on the origin; height is ignored.</summary>
    public static Vector2s GetZone(Vector3 pos)
    {
        return new Vector2s((int)System.Math.Floor((pos.x + 32f) / 64f), (int)System.Math.Floor((pos.z + 32f) / 64f));
    }

    /// <summary>How many zones apart two zones are, counting diagonals as one.</summary>
    internal static int Distance(Vector2s a, Vector2s b)
    {
        return System.Math.Max(System.Math.Abs(a.x - b.x), System.Math.Abs(a.y - b.y));
    }
}

/// <summary>In zones: the near area is simulated, the far ring beyond it only shown.</summary>
public class SimulationDistance
{
    public readonly int NearSimulationDistance;
    public readonly int FarSimulationDistance;
    public readonly bool IsClassic;

    public SimulationDistance(int near, int far, bool classic)
    {
        NearSimulationDistance = near;
        FarSimulationDistance = far;
        IsClassic = classic;
    }
}

public class ZDO
{
    private readonly Vector3 m_position;
    private readonly int m_prefab;
    private long m_owner;
    public bool Persistent = true;

    internal ZDO(Vector3 position, int prefab)
    {
        m_position = position;
        m_prefab = prefab;
    }

    public Vector3 GetPosition() => m_position;
    public int GetPrefab() => m_prefab;
    public bool HasOwner() => m_owner != 0L;
    public long GetOwner() => m_owner;

    public void SetOwner(long uid)
    {
        m_owner = uid;
    }
}

public class ZDOMan
{
    public static ZDOMan instance;
    /// <summary>This process's session; each peer has a uid of its own.</summary>
    private static readonly long s_sessionID = 1L;
    private readonly List<ZDO> m_objects = new List<ZDO>();

    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(position, prefabHash);
        m_objects.Add(zdo);
        return zdo;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FindSectorObjects(Vector2s sector, SimulationDistance distance, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects)
    {
        int near = distance.NearSimulationDistance;
        foreach (ZDO zdo in m_objects)
        {
            int d = ZoneSystem.Distance(sector, ZoneSystem.GetZone(zdo.GetPosition()));
            if (d <= near) sectorObjects.Add(zdo);
            else if (d <= near + distance.FarSimulationDistance) distantSectorObjects?.Add(zdo);
        }
    }

    /// <summary>
    /// The server's ownership pass for the client uid standing at refPosition: unowned persistent
    /// objects in its active area go to it, and those it owns outside that area are released.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReleaseNearbyZDOS(Vector3 refPosition, long uid)
    {
        Vector2s zone = ZoneSystem.GetZone(refPosition);
        var around = new List<ZDO>();
        FindSectorObjects(zone, ZNet.instance.GetSyncedSimulationDistance(), around, around);
        foreach (ZDO zdo in around)
        {
            if (!zdo.Persistent) continue;
            bool active = ZNetScene.InActiveArea(zdo.GetPosition(), zone);
            if (active && !zdo.HasOwner()) zdo.SetOwner(uid);
            else if (!active && zdo.GetOwner() == uid) zdo.SetOwner(0L);
        }
    }
}

public class ZNetPeer
{
    public readonly long m_uid;
    public Vector3 m_refPos;

    public ZNetPeer(long uid, Vector3 refPos)
    {
        m_uid = uid;
        m_refPos = refPos;
    }

    public Vector3 GetRefPos() => m_refPos;
}

/// <summary>The network host, always the server here. It owns the object database.</summary>
public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    /// <summary>The reference position while there is no local player.</summary>
    public Vector3 m_referencePosition;
    public SimulationDistance m_simulationDistance = new SimulationDistance(5, 2, false);
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    private void Awake()
    {
        instance = this;
        ZDOMan.instance = new ZDOMan();
    }

    private void OnDestroy()
    {
        instance = null;
        ZDOMan.instance = null;
    }

    public Vector3 GetReferencePosition()
    {
        return Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : m_referencePosition;
    }

    public SimulationDistance GetSyncedSimulationDistance() => m_simulationDistance;

    /// <summary>Null when no connected client has that uid.</summary>
    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);

    private void Update()
    {
        ZDOMan.instance.ReleaseNearbyZDOS(GetReferencePosition(), ZDOMan.GetSessionID());
        foreach (ZNetPeer peer in m_peers) ZDOMan.instance.ReleaseNearbyZDOS(peer.GetRefPos(), peer.m_uid);
    }
}

public class ZNetView : MonoBehaviour
{
    public ZDO m_zdo;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public readonly List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        foreach (ZNetView view in m_instances.Values) Destroy(view.gameObject);
        instance = null;
    }

    private void Update()
    {
        CreateDestroyObjects();
    }

    public GameObject GetPrefab(int hash) => m_prefabs.Find(p => p.name.GetStableHashCode() == hash);

    /// <summary>Null while the ZDO has no instance.</summary>
    public ZNetView FindInstance(ZDO zdo) => m_instances.TryGetValue(zdo, out ZNetView view) ? view : null;

    /// <summary>Gives every object listed around the reference position an instance, and destroys the rest.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CreateDestroyObjects()
    {
        var listed = new List<ZDO>();
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(ZNet.instance.GetReferencePosition()),
            ZNet.instance.GetSyncedSimulationDistance(), listed, listed);
        foreach (ZDO zdo in listed)
        {
            if (m_instances.ContainsKey(zdo)) continue;
            ZNetView view = Instantiate(GetPrefab(zdo.GetPrefab()), zdo.GetPosition()).AddComponent<ZNetView>();
            view.m_zdo = zdo;
            m_instances[zdo] = view;
        }
        foreach (ZDO zdo in new List<ZDO>(m_instances.Keys))
        {
            if (listed.Contains(zdo)) continue;
            Destroy(m_instances[zdo].gameObject);
            m_instances.Remove(zdo);
        }
    }

    /// <summary>True when every object listed near point's zone has its instance.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsAreaReady(Vector3 point)
    {
        var listed = new List<ZDO>();
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(point), ZNet.instance.GetSyncedSimulationDistance(), listed, null);
        return listed.TrueForAll(m_instances.ContainsKey);
    }

    /// <summary>The active area is the near simulation distance around a zone.</summary>
    public static bool InActiveArea(Vector3 pos, Vector2s zone)
    {
        return ZoneSystem.Distance(ZoneSystem.GetZone(pos), zone) <= ZNet.instance.GetSyncedSimulationDistance().NearSimulationDistance;
    }

    public static bool InActiveArea(Vector3 pos, Vector3 refPos) => InActiveArea(pos, ZoneSystem.GetZone(refPos));
}

public class DungeonGenerator : MonoBehaviour
{
    /// <summary>Set on the prefab: how many rooms a spawned generator places, one a frame.</summary>
    public int m_roomCount;
    /// <summary>The rooms still loading.</summary>
    private object[] m_loadedRooms;

    private void Awake()
    {
        m_loadedRooms = new object[m_roomCount];
    }

    private void Update()
    {
        if (m_loadedRooms.Length > 0) m_loadedRooms = new object[m_loadedRooms.Length - 1];
    }
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    private Vector3 m_teleportTargetPos;
    private Vector3 m_teleportFromPos;
    private float m_teleportTimer;
    private bool m_teleporting;
    private bool m_distantTeleport;

    private void OnDestroy()
    {
        if (m_localPlayer == this) m_localPlayer = null;
    }

    private void Update()
    {
        UpdateTeleport(Time.deltaTime);
    }

    /// <summary>A portal's teleport is distant; a dungeon door's is not.</summary>
    public bool TeleportTo(Vector3 pos, bool distantTeleport)
    {
        if (m_teleporting) return false;
        m_teleporting = true;
        m_distantTeleport = distantTeleport;
        m_teleportFromPos = transform.position;
        m_teleportTargetPos = pos;
        m_teleportTimer = 0f;
        return true;
    }

    public bool IsTeleporting() => m_teleporting;

    /// <summary>The portal loading screen; other teleports get the black fade.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ShowTeleportAnimation() => m_teleporting && m_distantTeleport;

    /// <summary>Puts the player at the target once the area there is ready.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateTeleport(float dt)
    {
        if (!m_teleporting) return;
        m_teleportTimer += dt;
        if (!ZNetScene.instance.IsAreaReady(m_teleportTargetPos)) return;
        transform.position = m_teleportTargetPos;
        m_teleporting = false;
    }
}

/// <summary>The game's console.</summary>
public class Terminal
{
    /// <summary>The registered console commands, by name.</summary>
    public static readonly Dictionary<string, System.Action<string[], Terminal>> Commands =
        new Dictionary<string, System.Action<string[], Terminal>>();
    /// <summary>The lines the console shows.</summary>
    public readonly List<string> m_output = new List<string>();

    public void AddString(string text)
    {
        m_output.Add(text);
    }

    /// <summary>Runs a typed line: its first word names the command, the rest are its arguments.</summary>
    public void TryRunCommand(string text)
    {
        string[] words = text.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
        if (words.Length > 0 && Commands.TryGetValue(words[0], out System.Action<string[], Terminal> run)) run(words[1..], this);
    }
}
