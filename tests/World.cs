using System;
using System.IO;
using BepInEx;
using DarkFogWorkshop;
using Xunit;

// Harmony patches, the game's statics and the console are shared: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DarkFogWorkshop.Tests
{
    /// <summary>The example's world with the plug-in loaded from a config folder of its own; the log is captured.</summary>
    internal sealed class World : IDisposable
    {
        internal readonly PlanetTransport Transport = Host.BuildWorld();
        internal readonly string ConfigFile;
        private readonly StringWriter log = new StringWriter();
        private readonly TextWriter console = Console.Out;
        private DarkFogWorkshop plugin;

        /// <summary>Each edit, "Key = value", replaces that line of the written file before a second load.</summary>
        internal World(params string[] edits)
        {
            Paths.ConfigPath = Directory.CreateTempSubdirectory("dfw").FullName;
            ConfigFile = Path.Combine(Paths.ConfigPath, DarkFogWorkshop.PLUGIN_GUID + ".cfg");
            Console.SetOut(log);
            plugin = Host.LoadPlugin();
            if (edits.Length == 0) return;
            Unload();
            string[] lines = File.ReadAllLines(ConfigFile);
            foreach (string edit in edits)
                lines[Array.FindIndex(lines, l => l.StartsWith(edit.Substring(0, edit.IndexOf(" =")) + " ="))] = edit;
            File.WriteAllLines(ConfigFile, lines);
            plugin = Host.LoadPlugin();
        }

        internal StationComponent Workshop => Transport.stationPool[1];
        internal StationComponent Refill => Transport.stationPool[2];
        internal FactoryProductionStat Stat => GameMain.statistics.production.factoryStatPool[0];
        internal string Log => log.ToString();

        internal int[] Counts(StationComponent station) => Array.ConvertAll(station.storage, s => s.count);

        internal void Unload() => UnityEngine.Object.Destroy(plugin.gameObject);

        public void Dispose()
        {
            Unload();
            foreach (StationComponent station in Transport.stationPool) DarkFogWorkshopPatch.ResetState(station);
            Console.SetOut(console);
            Directory.Delete(Paths.ConfigPath, true);
        }
    }
}
