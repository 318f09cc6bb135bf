/*
 * Replaces the server's ZDOMan.ReleaseNearbyZDOS, which hands out ownership of objects around a
 * client's reference position, with a version that keeps the interior radius rule. For each
 * persistent ZDO within the synced near simulation distance of that position, the candidate uid
 * drops objects it may no longer simulate. It takes objects that are unowned or whose current
 * owner may not simulate them. Both tests go through PeerMaySimulate. If the replacement throws,
 * the original method runs instead.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace LazyDungeons
{
    /// <summary>
    /// Server side: the natural owner of a dungeon object is whoever is nearest to it, so walking
    /// nearby gave you ownership of interior objects and you ran their AI even outside. Here they
    /// go to a player inside, or are released: interior objects are only simulated for you while
    /// you are inside.
    /// </summary>
    [HarmonyPatch]
    internal static class OwnershipPatches
    {
        /// <summary>
        /// Reused scratch list, cleared before and after each call.
        /// </summary>
        private static readonly List<ZDO> Near = new List<ZDO>();

        /// <summary>
        /// Replaces the engine's algorithm: persistent objects in the active area are eligible,
        /// interior ones only within the configured radius of the owner candidate.
        /// </summary>
        [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.ReleaseNearbyZDOS))]
        [HarmonyPrefix]
        private static bool ReleaseNearbyZDOSPrefix(ZDOMan __instance, Vector3 refPosition, long uid)
        {
            // When disabled, the engine's own algorithm runs.
            if (!PluginConfig.On) return true;

            bool handled = false;
            Log.Guard("ReleaseNearbyZDOS", () =>
            {
                Vector2s zone = ZoneSystem.GetZone(refPosition);
                SimulationDistance sim = ZNet.instance.GetSyncedSimulationDistance();
                Near.Clear();
                // Far distance 0, so only the near simulation area is searched.
                __instance.FindSectorObjects(zone, new SimulationDistance(sim.NearSimulationDistance, 0, sim.IsClassic), Near, null);
                foreach (ZDO z in Near)
                {
                    // Non-persistent objects are neither released nor adopted here.
                    if (!z.Persistent)
                    {
                        continue;
                    }

                    Vector3 pos = z.GetPosition();
                    // Example: a candidate standing on the surface is never eligible for an
                    // interior object, so if it owns one it is released below.
                    bool eligible = ZNetScene.InActiveArea(pos, zone) && Interior.PeerMaySimulate(refPosition, pos);
                    long owner = z.GetOwner();
                    if (owner == uid)
                    {
                        if (!eligible)
                        {
                            // The object stays unowned until a call for a client that may simulate
                            // it adopts it.
                            z.SetOwner(0L);
                        }
                    }
                    else if (eligible)
                    {
                        // Leave it to its current owner while that owner may simulate it (them passing
                        // by doesn't steal it); otherwise adopt it. Bound to the owner candidate,
                        // not refPosition, so several players don't fight over it.
                        if (!z.HasOwner() || !OwnerMaySimulate(__instance, pos, owner))
                        {
                            z.SetOwner(uid);
                        }
                    }
                }
                Near.Clear();
                handled = true;
            });
            // Returning false skips the original. If Guard caught an exception, handled stays
            // false and the original runs after the partial pass.
            return !handled;
        }

        /// <summary>Whether the given object owner may currently simulate an object at pos.</summary>
        private static bool OwnerMaySimulate(ZDOMan man, Vector3 pos, long owner)
        {
            Vector3 refPos;
            if (owner == ZDOMan.GetSessionID())
            {
                // The server's own session takes its reference position from ZNet instead of a
                // peer entry.
                refPos = ZNet.instance.GetReferencePosition();
            }
            else
            {
                // An owner that is no longer connected must not stop the object being adopted.
                ZNetPeer peer = ZNet.instance.GetPeer(owner);
                // A disconnected owner counts as unable, so the candidate adopts the object.
                if (peer == null) return false;
                refPos = peer.GetRefPos();
            }
            return ZNetScene.InActiveArea(pos, refPos) && Interior.PeerMaySimulate(refPos, pos);
        }
    }
}
