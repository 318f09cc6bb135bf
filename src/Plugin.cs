/*
 * BepInEx entry point: Awake sets up logging, binds the config, registers the console command and
 * then applies every Harmony patch in the assembly; OnDestroy removes them. The attributes require
 * Jotunn and the mod on every peer at a matching minor version.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Utils;

namespace LazyDungeons
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    [SynchronizationMode(AdminOnlyStrictness.IfOnServer)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "ValvoVex.LazyDungeons";
        public const string PluginName = "LazyDungeons";
        public const string PluginVersion = "0.1.0";

        /// <summary>
        /// The Harmony ID is the plugin GUID, so UnpatchSelf removes only these patches.
        /// </summary>
        private readonly Harmony _harmony = new Harmony(PluginGuid);

        private void Awake()
        {
            // Logging comes first so later failures can be reported, and the config is bound
            // before patching because the patches read PluginConfig.
            Log.Init(Logger);
            PluginConfig.Bind(Config);
            InfoCommand.Register();

            _harmony.PatchAll(typeof(Plugin).Assembly);
        }

        private void Start()
        {
            // Start runs after Awake, so the config is bound and Describe has values to read.
            Log.Info($"{PluginName} {PluginVersion} loaded (Valheim {Version.CurrentVersion}). Config: {PluginConfig.Describe()}");
        }

        private void OnDestroy()
        {
            _harmony.UnpatchSelf();
        }
    }
}
