/*
 * Holds the mod's BepInEx settings, bound once by Bind from Plugin.Awake, and exposes null-safe
 * shortcuts for the two values read in hot paths. Bind turns off saving while the five entries are
 * bound, writes the file once, then restores the previous save setting and hooks DebugLogging into
 * Log.
 */
using BepInEx.Configuration;
using Jotunn.Extensions;

namespace LazyDungeons
{
    internal static class PluginConfig
    {
        private const string General = "1 - General";
        private const string Loading = "2 - Loading screen";
        private const string Debug = "9 - Debug";

        public static ConfigEntry<bool> Enabled { get; private set; }
        public static ConfigEntry<float> InteriorRadius { get; private set; }
        public static ConfigEntry<bool> PortalScreen { get; private set; }
        public static ConfigEntry<float> LoadTimeout { get; private set; }
        public static ConfigEntry<bool> DebugLogging { get; private set; }

        /// <summary>
        /// False before Bind, so any patch that runs that early does nothing.
        /// </summary>
        public static bool On => Enabled != null && Enabled.Value;
        /// <summary>
        /// Falls back to 256 before Bind, the same as the default.
        /// </summary>
        public static float Radius => InteriorRadius == null ? 256f : InteriorRadius.Value;

        public static void Bind(ConfigFile config)
        {
            bool save = config.SaveOnConfigSet;
            config.SaveOnConfigSet = false;

            // Entries bound with true as the fifth argument are the shared ones; PortalScreen and
            // DebugLogging pass false and are described as local only.
            Enabled = config.BindConfig(General, "Enabled", true,
                "Dungeon interiors are only loaded for players inside them (or entering them). " +
                "Players outside don't load the rooms, creatures or loot, and don't simulate the creatures. " +
                "Needed on the server and every client.",
                true, 2);

            // Range 64 to 1024 m. Interior objects farther than this from the player stay unloaded
            // even within the same dungeon.
            InteriorRadius = config.BindConfig(General, "InteriorRadius", 256f,
                "While you are inside a dungeon, interior objects within this many meters (horizontally) of you are loaded. " +
                "Must be larger than the biggest dungeon. Interior objects further away stay unloaded.",
                true, 1, new AcceptableValueRange<float>(64f, 1024f));

            PortalScreen = config.BindConfig(Loading, "PortalLoadingScreen", true,
                "Show the portal loading screen (swirl and tips) while entering a dungeon, instead of the plain black fade. Local only.",
                false, 2);

            // Compared against the player's teleport timer in IsAreaReadyPostfix.
            LoadTimeout = config.BindConfig(Loading, "LoadTimeoutSeconds", 60f,
                "If the dungeon still hasn't loaded after this many seconds, stop waiting. " +
                "The game then either drops you in or, if there is no floor yet, sends you back to the entrance.",
                true, 1, new AcceptableValueRange<float>(5f, 300f));

            DebugLogging = config.BindConfig(Debug, "DebugLogging", false,
                "Log dungeon loading steps (hidden object counts, generator state while you wait). Local only.",
                false);

            config.Save();
            config.SaveOnConfigSet = save;

            // The lambda reads the entry on every call, so toggling the setting at runtime takes
            // effect at once.
            Log.DebugEnabled = () => DebugLogging != null && DebugLogging.Value;
        }

        public static string Describe()
        {
            // Reads the entries without null checks, so it needs Bind to have run first.
            return $"Enabled={Enabled.Value}, InteriorRadius={InteriorRadius.Value:0} m, PortalLoadingScreen={PortalScreen.Value}, " +
                   $"LoadTimeout={LoadTimeout.Value:0} s, DebugLogging={DebugLogging.Value}";
        }
    }
}
