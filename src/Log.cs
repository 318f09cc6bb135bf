/*
 * Wraps the BepInEx log source handed over at startup; messages sent before Init are dropped
 * silently. Debug output is gated by a callback that PluginConfig.Bind replaces. Guard, Once and
 * WarnOnce share one set of keys, so each site or warning reports only its first occurrence.
 */
using BepInEx.Logging;

namespace LazyDungeons
{
    internal static class Log
    {
        private static ManualLogSource _source;
        /// <summary>
        /// Shared by error sites and warning keys: a key used by both would let only the first
        /// report through.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> Reported =
            new System.Collections.Generic.HashSet<string>();

        /// <summary>
        /// Off by default, so Debug calls before the config is bound print nothing.
        /// </summary>
        public static System.Func<bool> DebugEnabled { get; set; } = () => false;

        public static void Init(ManualLogSource source)
        {
            _source = source;
        }

        public static void Info(string message)
        {
            _source?.LogInfo(message);
        }

        public static void Warning(string message)
        {
            _source?.LogWarning(message);
        }

        public static void Error(string message)
        {
            _source?.LogError(message);
        }

        public static void Debug(string message)
        {
            if (DebugEnabled != null && DebugEnabled()) _source?.LogInfo($"[debug] {message}");
        }

        /// <summary>
        /// Run a callback the mod must not crash inside; logs the problem once per site and moves on.
        /// Callbacks around teleports, readiness and ownership run every frame, so logging every
        /// frame would drown the log.
        /// </summary>
        public static void Guard(string site, System.Action body)
        {
            try
            {
                // Exceptions are swallowed and the caller goes on with whatever state the body
                // left, e.g. IsAreaReadyPostfix keeps ready as true if DungeonReady throws.
                body();
            }
            catch (System.Exception e)
            {
                Once(site, e);
            }
        }

        public static void Once(string site, System.Exception e)
        {
            // HashSet.Add returns false for a key seen before, so only the first failure per site
            // is logged, with the full exception text.
            if (Reported.Add(site)) Error($"{site} failed (further errors here are not logged): {e}");
        }

        public static void WarnOnce(string key, string message)
        {
            if (Reported.Add(key)) Warning(message);
        }
    }
}
