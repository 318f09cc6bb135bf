/*
 * Classifies positions and ZDOs as dungeon interior purely by height, and decides whether the
 * local client should load each interior object. A per-frame focus list holds the reference
 * position and, during a teleport, its destination, each only if it is itself interior. An
 * interior ZDO is hidden unless it lies within the configured horizontal radius of a focus point.
 * FilterList applies that test to load lists, PeerMaySimulate applies the same radius rule to any
 * client's reference position for ownership, and DungeonReady inspects nearby generators to decide
 * whether a teleport into a dungeon may finish.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace LazyDungeons
{
    /// <summary>
    /// Decides which objects count as dungeon interior and whether the local player is near them.
    /// Everything in a dungeon is generated far from the surface, so its height says "dungeon".
    /// Takes effect as soon as the player starts entering (the teleport target counts as "focus"),
    /// not just once they arrive.
    /// </summary>
    internal static class Interior
    {
        /// <summary>
        /// Compared against ZDO prefab hashes so player ZDOs are never filtered out.
        /// </summary>
        private static readonly int PlayerHash = "Player".GetStableHashCode();

        /// <summary>
        /// The accessors are bound once when the class initialises and read private teleport state
        /// of Player; the field name strings must match the game's fields.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, Vector3> TeleportTargetPos =
            AccessTools.FieldRefAccess<Player, Vector3>("m_teleportTargetPos");

        private static readonly AccessTools.FieldRef<Player, Vector3> TeleportFromPos =
            AccessTools.FieldRefAccess<Player, Vector3>("m_teleportFromPos");

        private static readonly AccessTools.FieldRef<Player, float> TeleportTimer =
            AccessTools.FieldRefAccess<Player, float>("m_teleportTimer");

        // private list of rooms still loading in DungeonGenerator
        private static readonly FieldInfo LoadedRooms = AccessTools.Field(typeof(DungeonGenerator), "m_loadedRooms");

        /// <summary>
        /// Maps a prefab hash to whether that prefab has a DungeonGenerator; filled lazily by
        /// IsGeneratorPrefab.
        /// </summary>
        private static readonly Dictionary<int, bool> GeneratorPrefabs = new Dictionary<int, bool>();
        /// <summary>
        /// Reused scratch list for DungeonReady, so that method must not be called re-entrantly.
        /// </summary>
        private static readonly List<ZDO> TempZdos = new List<ZDO>();

        /// <summary>
        /// Total ZDOs removed by FilterList since startup, shown by the info command; never reset.
        /// </summary>
        public static long HiddenTotal;

        /// <summary>True for objects that are part of a dungeon interior.</summary>
        public static bool IsInterior(Vector3 pos)
        {
            // dungeon interiors are generated high above the world
            return pos.y > 3000f;
        }

        public static bool IsPlayerZdo(ZDO zdo)
        {
            return zdo.GetPrefab() == PlayerHash;
        }

        public static float TeleportTime(Player p)
        {
            return TeleportTimer(p);
        }

        public static Vector3 TeleportTarget(Player p)
        {
            return TeleportTargetPos(p);
        }

        public static Vector3 TeleportFrom(Player p)
        {
            return TeleportFromPos(p);
        }

        /// <summary>True while a teleport to an interior position is in progress.</summary>
        public static bool IsEnteringDungeon(Player p)
        {
            // Requires both ends: an interior target and a non-interior origin, so a teleport from
            // one interior point to another does not count as entering.
            return p != null && p.IsTeleporting() && IsInterior(TeleportTargetPos(p)) && !IsInterior(TeleportFromPos(p));
        }

        // Focus points are computed once per frame and reused for all candidates of that frame.
        private static int _focusFrame = -1;
        /// <summary>
        /// Number of valid entries in Focus, from 0 to 2.
        /// </summary>
        private static int _focusCount;
        private static readonly Vector3[] Focus = new Vector3[2];

        private static void RefreshFocus()
        {
            int frame = Time.frameCount;
            // All HiddenHere calls within one frame share the same focus points, so a large filter
            // pass costs one refresh.
            if (frame == _focusFrame) return;
            _focusFrame = frame;
            _focusCount = 0;

            if (ZNet.instance != null)
            {
                Vector3 refPos = ZNet.instance.GetReferencePosition();
                // An outside reference position adds no focus point, so from outside every
                // interior ZDO is hidden unless an interior teleport destination is pending.
                if (IsInterior(refPos)) Focus[_focusCount++] = refPos;
            }

            Player local = Player.m_localPlayer;
            if (local != null && local.IsTeleporting())
            {
                Vector3 dest = TeleportTargetPos(local);
                if (IsInterior(dest)) Focus[_focusCount++] = dest;
            }
        }

        /// <summary>
        /// Horizontal distance only. Example with radius 256: an offset of 200 m east and 150 m
        /// north gives 40000 + 22500 = 62500, which is at most 65536, so it counts as near.
        /// </summary>
        private static bool Near(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x;
            float dz = a.z - b.z;
            float r = PluginConfig.Radius;
            return dx * dx + dz * dz <= r * r;
        }

        /// <summary>True if a ZDO is interior and we are not near it (player entering a dungeon included).</summary>
        public static bool HiddenHere(ZDO zdo)
        {
            Vector3 pos = zdo.GetPosition();
            // Surface objects and player ZDOs are never hidden, so other players stay loaded even
            // inside a dungeon.
            if (!IsInterior(pos) || IsPlayerZdo(zdo)) return false;
            RefreshFocus();
            for (int i = 0; i < _focusCount; i++)
            {
                // Being near any one focus point is enough to keep the object.
                if (Near(Focus[i], pos)) return false;
            }
            return true;
        }

        // Cached predicate so filtering doesn't create a delegate per call.
        private static readonly System.Predicate<ZDO> HiddenHerePredicate = HiddenHere;

        public static void FilterList(List<ZDO> list)
        {
            if (list == null || list.Count == 0) return;
            // RemoveAll drops hidden entries in place and returns how many it removed.
            HiddenTotal += list.RemoveAll(HiddenHerePredicate);
        }

        /// <summary>
        /// True if a client whose reference position is refPos may simulate/own an object at pos.
        /// Surface objects anywhere; interior objects only when that client is inside and within
        /// the configured radius.
        /// </summary>
        public static bool PeerMaySimulate(Vector3 refPos, Vector3 pos)
        {
            // Example: a client on the surface gets false for any interior object, however close.
            // A client inside gets true for interior objects within the radius.
            return !IsInterior(pos) || (IsInterior(refPos) && Near(refPos, pos));
        }

        // --- readiness for the teleport screen ----------------------------------

        /// <summary>Prefabs with a DungeonGenerator component (cached).</summary>
        public static bool IsGeneratorPrefab(int prefabHash)
        {
            if (GeneratorPrefabs.TryGetValue(prefabHash, out bool known)) return known;

            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabHash) : null;
            known = prefab != null && prefab.GetComponent<DungeonGenerator>() != null;
            // Only resolved prefabs are cached, so an unknown hash or a call made before ZNetScene
            // exists is checked again next time rather than stuck at false.
            if (prefab != null) GeneratorPrefabs[prefabHash] = known; // prefabs don't change
            return known;
        }

        /// <summary>
        /// True when the interior around point looks ready: no generator sitting there
        /// without its instance yet, and no generator still working on rooms.
        /// </summary>
        public static bool DungeonReady(Vector3 point, out string waitingFor)
        {
            waitingFor = null;
            // With no scene to inspect, readiness never holds the player.
            if (ZDOMan.instance == null || ZNetScene.instance == null) return true;

            TempZdos.Clear();
            // The zone query also returns surface objects and objects outside the radius; the loop
            // skips them.
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(point), new SimulationDistance(2, 0, false), TempZdos, null);

            int generators = 0;
            foreach (ZDO z in TempZdos)
            {
                Vector3 p = z.GetPosition();
                if (!IsInterior(p) || !Near(point, p) || !IsGeneratorPrefab(z.GetPrefab())) continue;
                generators++;

                ZNetView view = ZNetScene.instance.FindInstance(z);
                // A generator ZDO without an instance cannot have placed its rooms yet.
                if (view == null)
                {
                    waitingFor = $"dungeon generator at {p:F0} not spawned yet";
                    return false;
                }

                DungeonGenerator gen = view.GetComponent<DungeonGenerator>();
                // The room list is read by reflection; if the field is not found, only the spawn
                // check applies. A non-empty array means rooms are still pending.
                if (gen != null && LoadedRooms != null &&
                    LoadedRooms.GetValue(gen) is System.Array rooms && rooms.Length > 0)
                {
                    waitingFor = $"dungeon generator at {p:F0} still loading {rooms.Length} rooms";
                    return false;
                }
            }
            TempZdos.Clear();

            // Finding no generator is not a failure: the method returns true and warns once per
            // session under the key "nogen".
            if (generators == 0)
            {
                Log.WarnOnce("nogen", $"No dungeon generator found near interior point {point:F0}; waiting only for objects and floor.");
            }
            return true;
        }
    }
}
