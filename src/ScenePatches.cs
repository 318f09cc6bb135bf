/*
 * Harmony patches that make the game's own loading path skip hidden interior objects and hold a
 * dungeon teleport until the interior is ready. Prefixes and finalizers on CreateDestroyObjects
 * and IsAreaReady raise and lower a per-thread depth counter. The FindSectorObjects postfix
 * filters its result lists only while that counter is positive, so other callers see every object.
 * A second IsAreaReady postfix turns a true result into false while DungeonReady reports work
 * pending, until the teleport timer passes the configured timeout.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace LazyDungeons
{
    /// <summary>
    /// Core of "players outside don't load interior objects" and the hold on the teleport screen.
    /// Everything here is defensive (guarded, with Harmony finalizers) because it touches
    /// core loading functions.
    /// </summary>
    [HarmonyPatch]
    internal static class ScenePatches
    {
        // True while ZNetScene.CreateDestroyObjects / IsAreaReady runs, so the FindSectorObjects
        // filter only affects those calls; refcounted so nested calls behave.
        [ThreadStatic] private static int _filterDepth;

        [HarmonyPatch(typeof(ZNetScene), "CreateDestroyObjects")]
        [HarmonyPrefix] private static void CreateDestroyPrefix() { _filterDepth++; }

        /// <summary>
        /// A finalizer runs even when the original throws, so the counter is always lowered again.
        /// </summary>
        [HarmonyPatch(typeof(ZNetScene), "CreateDestroyObjects")]
        [HarmonyFinalizer] private static void CreateDestroyFinalizer() { _filterDepth--; }

        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.IsAreaReady))]
        [HarmonyPrefix] private static void IsAreaReadyPrefix() { _filterDepth++; }

        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.IsAreaReady))]
        [HarmonyFinalizer] private static void IsAreaReadyFinalizer() { _filterDepth--; }

        [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.FindSectorObjects))]
        [HarmonyPostfix]
        private static void FindSectorObjectsPostfix(List<ZDO> sectorObjects, List<ZDO> distantSectorObjects)
        {
            // The postfix runs after the original filled the lists, so removals change only what
            // the calling load step sees.
            if (_filterDepth <= 0 || !PluginConfig.On) return;
            Log.Guard("FindSectorObjects filter", () =>
            {
                Interior.FilterList(sectorObjects);
                Interior.FilterList(distantSectorObjects);
            });
        }

        /// <summary>
        /// While a teleport to an interior position is in progress, hold it on the loading
        /// screen until the local interior is ready: the generator instance exists and its
        /// room prefabs finished loading. Only the call for the current teleport target is held.
        /// </summary>
        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.IsAreaReady))]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Low)]
        private static void IsAreaReadyPostfix(Vector3 point, ref bool __result)
        {
            // Only ever turns true into false: an area the game already considers not ready is
            // left alone, and surface points are never held.
            if (!__result || !PluginConfig.On || !Interior.IsInterior(point)) return;

            Player local = Player.m_localPlayer;
            // Exact equality with the stored teleport target lets IsAreaReady calls for other
            // points pass through unchanged.
            if (local == null || !local.IsTeleporting() || Interior.TeleportTarget(local) != point) return;

            bool ready = true;
            string waitingFor = null;
            // If DungeonReady throws, ready stays true and the teleport goes ahead.
            Log.Guard("Dungeon readiness", () => { ready = Interior.DungeonReady(point, out waitingFor); });
            if (ready) return;

            float waited = Interior.TeleportTime(local);
            // Example with the default 60 s: at a timer of 61 s the hold is released, with one
            // warning per target point.
            if (waited > PluginConfig.LoadTimeout.Value)
            {
                Log.WarnOnce("timeout@" + point.ToString("F0"),
                    $"Gave up waiting for the dungeon at {point:F0} after {waited:0} s ({waitingFor}). Letting the game place you.");
                return;
            }

            // Keeps the reason for the periodic debug line in UpdateTeleportPostfix.
            TeleportPatches.NoteWaiting(waitingFor);
            __result = false;
        }
    }
}
