/*
 * Loads the plug-in into a World and checks the side effects of Awake and OnDestroy. These are the
 * written config, the Harmony patches on each hooked method and the start-up and diagnostic log
 * lines. The tests also check that config lines passed to World change the conversion.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using Xunit;

namespace DarkFogWorkshop.Tests
{
    /// <summary>Load, config, logs and unload.</summary>
    public class PluginTests
    {
        [Fact]
        public void Awake_WritesConfig_InstallsEveryPatch_AndLogsVersionAndRates()
        {
            using var world = new World();
            string file = File.ReadAllText(world.ConfigFile);
            // ConfigFile.Save writes each bound entry as one "Key = value" line starting at the
            // beginning of a line, so 22 matches means 22 bound entries.
            Assert.Equal(22, Regex.Matches(file, @"^\w+ = ", RegexOptions.Multiline).Count);
            Assert.Contains("[3. 黑雾材料算力]", file);
            foreach (string method in new[] { "_OnOpen", "_OnUpdate", "OnStationIdChange" })
            {
                Patches window = Harmony.GetPatchInfo(AccessTools.Method(typeof(UIStationWindow), method));
                // Each window method carries exactly one postfix, from UIStationWindowPatch, and
                // one finalizer, from OrbitalRingCompat.
                Assert.Single(window.Postfixes);
                Assert.Single(window.Finalizers);
            }
            Assert.Single(Harmony.GetPatchInfo(AccessTools.Method(typeof(PlanetTransport), "GameTick")).Postfixes);
            Assert.Single(Harmony.GetPatchInfo(AccessTools.Method(typeof(GameMain), "Update")).Postfixes);
            Assert.Single(Harmony.GetPatchInfo(AccessTools.Method(typeof(UIItemPicker), "RefreshIcons")).Postfixes);
            Assert.Contains("DarkFogWorkshop v1.1.3 已加载", world.Log);
            Assert.Contains("U=7200/分钟  X=1  Y=存档矩阵转化算力速度  每分钟算力=7200", world.Log);
            Assert.DoesNotContain("失败", world.Log);
        }

        [Fact]
        public void EditedConfig_ChangesConversion_AndOutOfRangeValueIsHeld()
        {
            using (var world = new World("EnergyFragment = 25"))
            {
                Host.RunFrames(3600);
                // Slot 2's material now costs 25 points, so 7200 / 25 = 288 are made a minute.
                Assert.Equal(288, world.Workshop.storage[1].count);
            }
            // OutputSlotLimit is held to 2: only slot 2 converts.
            using (var world = new World("OutputSlotLimit = 1"))
            {
                Host.RunFrames(3600);
                // With two output slots only slot 2 converts: 144 made from 7200 / 50 = 144
                // matrices. The file holds the clamped value because Bind saves after setting
                // Value.
                Assert.Equal(new[] { 1000 - 144, 144, 0, 0, 0, 0 }, world.Counts(world.Workshop));
                Assert.Contains("OutputSlotLimit = 2", File.ReadAllText(world.ConfigFile));
            }
        }

        [Fact]
        public void DiagnosticAndVerboseLogs()
        {
            using var world = new World("DiagnosticLog = True", "VerboseLog = True");
            Host.RunFrames(240);
            Assert.Equal(2, Regex.Matches(world.Log, @"\[诊断\] 塔1 ").Count);
            Assert.Equal(2, Regex.Matches(world.Log, @"\[诊断\] 塔2 阶段=未勾本地需求").Count);
            // One detail block for each frame that burned a matrix.
            Assert.Equal(world.Stat.consumeRegister[6001], Regex.Matches(world.Log, @"\[槽位明细\] 塔1 ").Count);
            Assert.Contains("第2格 itemId=5206", world.Log);
        }

        [Fact]
        public void OnDestroy_RemovesPatches_AndFramesConvertNothing()
        {
            using var world = new World();
            world.Unload();
            Host.RunFrames(600);
            Assert.Equal(new[] { 1000, 0, 0, 0, 0, 0 }, world.Counts(world.Workshop));
            // No patched method keeps any owner, so the finalizers and postfixes are all gone.
            Assert.Empty(Harmony.GetAllPatchedMethods().SelectMany(m => Harmony.GetPatchInfo(m).Owners));
        }
    }
}
