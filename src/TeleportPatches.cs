/*
 * Tracks the local player's entry into a dungeon across frames, logs its progress and can force
 * the portal loading screen. UpdateTeleportPostfix compares IsEnteringDungeon with the previous
 * frame's value. The first entering frame records the target and resets the wait state, and later
 * frames log a debug line every two seconds with the last reason passed to NoteWaiting. The first
 * frame that is no longer entering reports whether the player ended up inside.
 */
using HarmonyLib;
using UnityEngine;

namespace LazyDungeons
{
    /// <summary>
    /// Watches the local player's dungeon entry: shows the portal loading screen while
    /// holding the player in the portal, and reports when the dungeon or the timeout lets go.
    /// ScenePatches.IsAreaReadyPostfix does the actual holding.
    /// </summary>
    [HarmonyPatch]
    internal static class TeleportPatches
    {
        /// <summary>
        /// Static state for the one local player, carried between UpdateTeleport calls.
        /// </summary>
        private static bool _wasEntering;
        private static float _waitLogTimer;
        private static string _lastWaiting;
        private static Vector3 _target;

        /// <summary>
        /// Called by ScenePatches on every frame the hold continues; the value lasts until the next
        /// entry resets it.
        /// </summary>
        public static void NoteWaiting(string waitingFor)
        {
            _lastWaiting = waitingFor;
        }

        // Keep the teleport screen up while we are holding the player, instead of the plain fade.
        [HarmonyPatch(typeof(Player), nameof(Player.ShowTeleportAnimation))]
        [HarmonyPostfix]
        private static void ShowTeleportAnimationPostfix(Player __instance, ref bool __result)
        {
            // Only turns false into true; the game's own decision to show the screen is never
            // overridden.
            if (!__result && PluginConfig.On && PluginConfig.PortalScreen.Value && Interior.IsEnteringDungeon(__instance))
            {
                __result = true;
            }
        }

        [HarmonyPatch(typeof(Player), "UpdateTeleport")]
        [HarmonyPostfix]
        private static void UpdateTeleportPostfix(Player __instance, float dt)
        {
            // UpdateTeleport runs for every Player instance; only the local player's entry is
            // tracked.
            if (__instance != Player.m_localPlayer || !PluginConfig.On) return;
            Log.Guard("UpdateTeleport watch", () =>
            {
                bool entering = Interior.IsEnteringDungeon(__instance);

                if (entering && !_wasEntering)
                {
                    _target = Interior.TeleportTarget(__instance);
                    _lastWaiting = null;
                    _waitLogTimer = 0f;
                    Log.Debug($"Entering dungeon at {_target:F0}: loading interior.");
                }
                else if (entering)
                {
                    _waitLogTimer += dt;
                    // Accumulates frame time, e.g. at 60 fps the line appears about every 120
                    // frames.
                    if (_waitLogTimer >= 2f)
                    {
                        _waitLogTimer = 0f;
                        Log.Debug($"Still holding player ({Interior.TeleportTime(__instance):0.0} s): " +
                                  $"{_lastWaiting ?? "waiting for objects/floor"}");
                    }
                }
                else if (_wasEntering)
                {
                    Vector3 pos = __instance.transform.position;
                    // Success is judged by the player's actual height afterwards, not by the
                    // target.
                    Log.Info(Interior.IsInterior(pos)
                        ? $"Entered dungeon at {_target:F0}."
                        : $"Dungeon entry to {_target:F0} did not complete; you are at {pos:F0}.");
                }

                // Updated every frame so the next start or end edge is detected.
                _wasEntering = entering;
            });
        }
    }
}
