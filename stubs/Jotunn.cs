/*
 * Stand-in for the Jotunn library: its GUID, the network attributes (metadata only, as there is no
 * network here), BindConfig handing on to ConfigFile.Bind, and console commands registered with the
 * game's Terminal.
 */
using BepInEx.Configuration;
using Jotunn.Entities;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { EveryoneMustHaveMod }
    public enum VersionStrictness { Minor }
    public enum AdminOnlyStrictness { IfOnServer }

    [System.AttributeUsage(System.AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : System.Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceMod, VersionStrictness enforceVersion)
        {
        }
    }

    [System.AttributeUsage(System.AttributeTargets.Class)]
    public class SynchronizationModeAttribute : System.Attribute
    {
        public SynchronizationModeAttribute(AdminOnlyStrictness enforceAdminOnly)
        {
        }
    }
}

namespace Jotunn.Extensions
{
    public static class ConfigFileExtensions
    {
        /// <summary>synced and order only matter to a server's config sync, which this stand-in has not.</summary>
        public static ConfigEntry<T> BindConfig<T>(this ConfigFile config, string section, string key, T defaultValue,
            string description, bool synced = true, int? order = null, AcceptableValueRange<T> acceptableValues = null)
        {
            return config.Bind(section, key, defaultValue, description, acceptableValues);
        }
    }
}

namespace Jotunn.Entities
{
    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        public abstract void Run(string[] args, Terminal context);
    }
}

namespace Jotunn.Managers
{
    public class CommandManager
    {
        public static CommandManager Instance { get; } = new CommandManager();

        public void AddConsoleCommand(ConsoleCommand command)
        {
            Terminal.Commands[command.Name] = command.Run;
        }
    }
}
