/*
 * Registers a console command that prints the mod's settings, the running count of interior
 * objects dropped from load lists, and a survey of what lies around the local player. In a world,
 * it gathers every ZDO within two zones of the player's zone. It counts the interior ones, how
 * many of those the filter would hide right now and how many have a live instance, and lists each
 * dungeon generator with its load state and owner. Every line goes both to the console that ran
 * the command and to the mod's log.
 */
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace LazyDungeons
{
    internal sealed class InfoCommand : ConsoleCommand
    {
        public override string Name => "lazy_info";
        public override string Help => "LazyDungeons: settings, and the dungeon interiors near you (hidden or loaded)";

        /// <summary>
        /// Called once from Plugin.Awake, before any world is loaded.
        /// </summary>
        public static void Register()
        {
            CommandManager.Instance.AddConsoleCommand(new InfoCommand());
        }

        public override void Run(string[] args, Terminal context)
        {
            var lines = new List<string>
            {
                $"[LD] {Plugin.PluginName} {Plugin.PluginVersion}",
                $"[LD] {PluginConfig.Describe()}",
                $"[LD] Interior objects dropped from load lists so far: {Interior.HiddenTotal}"
            };

            Player local = Player.m_localPlayer;
            // Without a local player or the networking singletons there is nothing to scan, so
            // only the header lines are printed.
            if (local == null || ZDOMan.instance == null || ZNetScene.instance == null)
            {
                lines.Add("[LD] Not in a world.");
            }
            else
            {
                Vector3 pos = local.transform.position;
                lines.Add($"[LD] You are at {pos:F0} ({(Interior.IsInterior(pos) ? "inside a dungeon" : "outside")}), reference position {ZNet.instance.GetReferencePosition():F0}");

                var zdos = new List<ZDO>();
                // Same query shape as DungeonReady uses, so the counts here reflect the objects
                // the readiness check looks at.
                ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(pos), new SimulationDistance(2, 0, false), zdos, null);
                int interior = 0, hiddenHere = 0, loadedHere = 0;
                foreach (ZDO z in zdos)
                {
                    Vector3 zp = z.GetPosition();
                    bool inside = Interior.IsInterior(zp);
                    if (inside)
                    {
                        interior++;
                        // HiddenHere uses this frame's focus points, so this count can differ from
                        // what the filter dropped in earlier frames.
                        if (Interior.HiddenHere(z)) hiddenHere++;
                        if (ZNetScene.instance.FindInstance(z) != null) loadedHere++;
                    }

                    // every dungeon generator near you, interior or not
                    if (Interior.IsGeneratorPrefab(z.GetPrefab()))
                    {
                        GameObject prefab = ZNetScene.instance.GetPrefab(z.GetPrefab());
                        ZNetView view = ZNetScene.instance.FindInstance(z);
                        // The owner shows as "you" when it matches this session's ID, otherwise as
                        // the raw numeric ID.
                        string owner = z.HasOwner() ? (z.GetOwner() == ZDOMan.GetSessionID() ? "you" : z.GetOwner().ToString()) : "nobody";
                        lines.Add($"[LD] Generator {(prefab != null ? prefab.name : z.GetPrefab().ToString())} at {zp:F0} " +
                                  $"({(inside ? "interior" : "surface")}, {Vector3.Distance(pos, zp):0} m): " +
                                  $"{(view != null ? "loaded" : "not loaded")}, owner {owner}");
                    }
                }

                lines.Add($"[LD] Interior objects within 2 zones: {interior}, hidden here {hiddenHere}, loaded {loadedHere}");
            }

            foreach (string line in lines)
            {
                // With a null context the line still reaches the log.
                context?.AddString(line);
                Log.Info(line);
            }
        }
    }
}
