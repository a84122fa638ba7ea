/*
 * A BepInEx plugin entry point that sets up configuration and Harmony patches for station material
 * exchange. Awake stores the logger, calls UIStationWindowPatch.CaptureMainThread, and binds
 * ModConfig before any patch is applied. It then patches the main classes directly, patches the
 * OrbitalRingCompat guards through SafePatchAll, and installs the item picker patch. OnDestroy
 * removes the patches made by the shared Harmony instance. ModConfig holds the static config
 * entries, including the U, X and Y speed and exchange settings and the point weights for each
 * matrix and material. Tr and ItemName are small text helpers for the other classes.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace DarkFogWorkshop
{
    [BepInPlugin(PLUGIN_GUID, PLUGIN_NAME, PLUGIN_VERSION)]
    public class DarkFogWorkshop : BaseUnityPlugin
    {
        public const string PLUGIN_GUID = "SeldeVia.DSP.DarkFogWorkshop";
        public const string PLUGIN_NAME = "DarkFogWorkshop";
        public const string HELP_TITLE = "黑雾工坊 DarkFogWorkshop";
        public const string PLUGIN_VERSION = "1.1.3";

        /// <summary>
        /// This is static so the static patch classes can log through it. It stays null until Awake
        /// runs, which is why callers use ?. when they use it.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// This one instance, keyed by PLUGIN_GUID, applies every patch here, so UnpatchSelf in
        /// OnDestroy undoes the patches made through it.
        /// </summary>
        private static readonly Harmony harmony = new Harmony(PLUGIN_GUID);

        private void Awake()
        {
            Log = Logger;

            UIStationWindowPatch.CaptureMainThread();

            // 配置必须先落地，之后所有补丁才能安全读取 ModConfig
            ModConfig.Bind(Config);

            // These two calls are not wrapped. If one throws, the exception leaves Awake and the
            // later patches and log lines never run. The OrbitalRingCompat guards below go through
            // SafePatchAll, so a failure there only logs a warning.
            harmony.PatchAll(typeof(DarkFogWorkshopPatch));
            harmony.PatchAll(typeof(UIStationWindowPatch));
            SafePatchAll(typeof(OrbitalRingCompat.OnStationIdChangeGuard), "OrbitalRing.OnStationIdChangeGuard");
            SafePatchAll(typeof(OrbitalRingCompat.OnUpdateGuard), "OrbitalRing.OnUpdateGuard");
            SafePatchAll(typeof(OrbitalRingCompat.OnOpenGuard), "OrbitalRing.OnOpenGuard");
            // Install has its own try/catch, so it can't break loading.
            DarkFogItemPickerPatch.Install(harmony);

            Log.LogInfo($"DarkFogWorkshop v{PLUGIN_VERSION} 已加载（作者 SeldeVia）");
            // Logs the settings in effect. When UseGameTechSpeed is true, Y is shown as text
            // instead of the TechSpeedPercent number.
            Log.LogInfo($"U={ModConfig.MatrixPointPerMinute.Value}/分钟  X={ModConfig.ExchangeFactor.Value}  " +
                "Y=" + (ModConfig.UseGameTechSpeed.Value ? "存档矩阵转化算力速度" : ModConfig.TechSpeedPercent.Value + "%") +
                $"  每分钟算力={DarkFogWorkshopPatch.CreditPerMinute():0.##}");
        }

        /// <summary>
        /// Catches any exception from PatchAll and logs it with the label, so one guard class
        /// failing doesn't stop the rest of Awake.
        /// </summary>
        private void SafePatchAll(Type patchClass, string label)
        {
            try { harmony.PatchAll(patchClass); }
            catch (Exception e) { Log.LogWarning("注册补丁 " + label + " 失败（不影响其它功能）：" + e.Message); }
        }

        private void OnDestroy() => harmony.UnpatchSelf();

        /// <summary>按游戏语言返回文本；非中文客户端显示英文。</summary>
        internal static string Tr(string zh, string en) => Localization.isZHCN ? zh : en;

        /// <summary>
        /// A non-positive id returns "-", an id with no ItemProto returns the number as text, and
        /// any other id returns the item's name. For example, 0 gives "-" and an unknown 9999 gives
        /// "9999".
        /// </summary>
        internal static string ItemName(int itemId)
        {
            if (itemId <= 0) return "-";
            ItemProto p = LDB.items.Select(itemId);
            return p == null ? itemId.ToString() : p.name;
        }
    }

    /// <summary>
    /// Every entry is null until Bind runs, so code that reads ModConfig must run after Awake's
    /// Bind call.
    /// </summary>
    internal static class ModConfig
    {
        internal static ConfigEntry<double> ExchangeFactor;     // X：矩阵点 = X × 材料算力
        internal static ConfigEntry<int> MatrixPointPerMinute;   // U：物流塔每分钟可进行兑换的矩阵点数（Y=100%）
        internal static ConfigEntry<int> TechSpeedPercent;       // Y：「矩阵转化算力速度」倍率（%）；UseGameTechSpeed=true 时改用存档值
        internal static ConfigEntry<bool> UseGameTechSpeed;      // true → 读 GameMain.history.techSpeed
        internal static ConfigEntry<double> SpeedMultiplier;     // 调试倍率（默认 1）
        internal static ConfigEntry<bool> AccumulatePartialPoints; // 单帧算力不足 1 个材料时，是否攒到够 1 个再发
        internal static ConfigEntry<int> MetadataMatrixPerMinute;  // 元数据兑换速率（个/分钟）
        internal static ConfigEntry<bool> VerboseLog;            // 详细诊断日志

        /// <summary>
        /// These are the exchange weights read by the rest of the plugin. The bracketed ids in
        /// their labels are only description text.
        /// </summary>
        internal static ConfigEntry<int> ElectromagneticMatrixPoints;
        internal static ConfigEntry<int> EnergyMatrixPoints;
        internal static ConfigEntry<int> StructureMatrixPoints;
        internal static ConfigEntry<int> InformationMatrixPoints;
        internal static ConfigEntry<int> GravityMatrixPoints;
        internal static ConfigEntry<int> UniverseMatrixPoints;
        internal static ConfigEntry<int> EnergyFragmentPoints;
        internal static ConfigEntry<int> DarkFogMatrixPoints;
        internal static ConfigEntry<int> SiliconNeuronPoints;
        internal static ConfigEntry<int> NegentropySingularityPoints;
        internal static ConfigEntry<int> MatterReassemblerPoints;
        internal static ConfigEntry<int> CoreElementPoints;
        internal static ConfigEntry<int> OutputSlotLimit;
        internal static ConfigEntry<bool> DiagnosticLog;

        /// <summary>
        /// Each Bind call looks up the entry by section and key in the config file. A stored value
        /// is used if present; otherwise the default here is written. Values are clamped to the
        /// given ranges.
        /// </summary>
        internal static void Bind(ConfigFile config)
        {
            // The lower bound of 0.0001 keeps X above zero, as the description requires.
            ExchangeFactor = config.Bind("1. 通用", "ExchangeFactor", 1.0, new ConfigDescription(
                "兑换系数 X：矩阵点数 = X × 黑雾材料算力。可小数（如 0.5、2.5），必须大于 0。\n" +
                "X=1 时 1 个宇宙矩阵(3000) 可换 1 个核心素(3000) 或 60 个能量碎片(50)。",
                new AcceptableValueRange<double>(0.0001, 1000000)));

            // With U=7200 and Y=1500% (15×), the credit is 108000 points per minute.
            MatrixPointPerMinute = config.Bind("1. 通用", "MatrixPointPerMinute", 7200, new ConfigDescription(
                "矩阵转化算力速度 U：物流塔**每分钟**可进行兑换的算力（Y=100% 时）。默认 7200。\n" +
                "最终**每分钟算力 = U × Y**（Y 为「矩阵转化算力速度」百分比，如 1500% 即 15 倍）。\n" +
                "例：U=7200、Y=1500% ⇒ 7200 × 15 = 108000 点/分钟。",
                new AcceptableValueRange<int>(1, 100000000)));

            TechSpeedPercent = config.Bind("1. 通用", "TechSpeedPercent", 100, new ConfigDescription(
                "矩阵转化算力速度 Y 的默认值（百分比）。100 表示 100%，即 1 倍。\n" +
                "举例：研究速度 14 级（游戏内显示 1500%）就填 1500。\n" +
                "UseGameTechSpeed = true 时本项被忽略。", new AcceptableValueRange<int>(1, 100000000)));

            // This has no range; when true, it makes the TechSpeedPercent value unused.
            UseGameTechSpeed = config.Bind("1. 通用", "UseGameTechSpeed", true, new ConfigDescription(
                "true：Y 自动取存档的研究速度数值（GameMain.history.techSpeed 是**倍率**，\n" +
                "  14 级为 15，等价于游戏面板显示的 1500%）。\n" +
                "false：Y 恒定使用上面的 TechSpeedPercent。\n" +
                "若发现实际速率与预期不符，把它设为 false 并手填数值。"));

            // Unlike most of the numeric settings, the range starts at 0.
            SpeedMultiplier = config.Bind("1. 通用", "SpeedMultiplier", 1.0, new ConfigDescription(
                "调试倍率，默认 1（不放大）。最终每分钟算力 = U × Y × 本项。",
                new AcceptableValueRange<double>(0, 1000000)));

            // With false, 3600 points per minute gives 1 point per frame, so anything priced above
            // that is never produced.
            AccumulatePartialPoints = config.Bind("1. 通用", "AccumulatePartialPoints", true, new ConfigDescription(
                "单帧算力买不起 1 个矩阵 / 1 个材料时，是否把这笔算力攒着、凑够 1 个再扣。\n" +
                "true（推荐）：结余仍然不结转，只会攒「没凑满 1 个」的零头。\n" +
                "  矩阵侧等效吞吐 = 材料种数 × 每分钟算力；每种材料的产出 = 每分钟算力 / 单价 个/分钟。\n" +
                "false：严格按单帧算力结算。此时若「每分钟算力 / 3600」小于单价，就会永远兑换不出来——\n" +
                "  例如每分钟算力 3600 点（=1 点/帧）时，物质重组器 100 点、核心素 300 点都买不起，\n" +
                "  结果是「只有能量碎片(50 点)能产出」，其它材料永远为 0。"));

            MetadataMatrixPerMinute = config.Bind("1. 通用", "MetadataMatrixPerMinute", 600, new ConfigDescription(
                "勾选物流塔上的「元数据兑换科学矩阵」后，按此速率兑换对应矩阵（个/分钟）。默认 600。",
                new AcceptableValueRange<int>(1, 1000000)));

            VerboseLog = config.Bind("1. 通用", "VerboseLog", false, new ConfigDescription(
                "详细诊断日志：每次真正发生兑换时，逐槽位打印 物品/数量/上限/单价/配额/本帧产出。\n" +
                "**默认关闭**（会把日志刷满）。排查「某些材料不产出」时临时改成 true。"));

            // The same default table and description format are used for each weight through
            // BindPoints.
            ElectromagneticMatrixPoints = BindPoints(config, "2. 科学矩阵算力", "ElectromagneticMatrix", 50, "电磁矩阵 (1201)");
            EnergyMatrixPoints = BindPoints(config, "2. 科学矩阵算力", "EnergyMatrix", 100, "能量矩阵 (1202)");
            StructureMatrixPoints = BindPoints(config, "2. 科学矩阵算力", "StructureMatrix", 250, "结构矩阵 (1203)");
            InformationMatrixPoints = BindPoints(config, "2. 科学矩阵算力", "InformationMatrix", 750, "信息矩阵 (1204)");
            GravityMatrixPoints = BindPoints(config, "2. 科学矩阵算力", "GravityMatrix", 1500, "引力矩阵 (1205)");
            UniverseMatrixPoints = BindPoints(config, "2. 科学矩阵算力", "UniverseMatrix", 3000, "宇宙矩阵 (1206)");

            EnergyFragmentPoints = BindPoints(config, "3. 黑雾材料算力", "EnergyFragment", 50, "能量碎片 (5206)");
            DarkFogMatrixPoints = BindPoints(config, "3. 黑雾材料算力", "DarkFogMatrix", 150, "黑雾矩阵 (5201)");
            SiliconNeuronPoints = BindPoints(config, "3. 黑雾材料算力", "SiliconNeuron", 100, "硅基神经元 (5202)");
            NegentropySingularityPoints = BindPoints(config, "3. 黑雾材料算力", "NegentropySingularity", 100, "负熵奇点 (5204)");
            MatterReassemblerPoints = BindPoints(config, "3. 黑雾材料算力", "MatterReassembler", 100, "物质重组器 (5203)");
            CoreElementPoints = BindPoints(config, "3. 黑雾材料算力", "CoreElement", 300, "核心素 (5205)");

            // The range is 2–20, so at least one output cell always takes part along with the
            // first cell.
            OutputSlotLimit = config.Bind("1. 通用", "OutputSlotLimit", 6, new ConfigDescription(
                "参与兑换的材料槽位上限（第几格）。默认 6：原版塔的全部槽位都能兑换。\n" +
                "本项只限制产出侧；第 1 格（矩阵）始终参与。装运输塔扩容后想用更多格就填更大。\n" +
                "每种材料各占一份算力，格数越多矩阵消耗越快。",
                new AcceptableValueRange<int>(2, 20)));

            // This is in a separate section from VerboseLog: it logs per-tower decisions every 2
            // seconds, while VerboseLog logs per-slot details on each exchange.
            DiagnosticLog = config.Bind("4. 界面", "DiagnosticLog", false, new ConfigDescription(
                "把每座塔每 2 秒的兑换判定过程写入 BepInEx 日志，用于排查「不兑换」的问题。\n" +
                "排查完可以改成 false 关掉。"));
        }

        /// <summary>
        /// The range 1–100000000 is what enforces the "positive integer" rule stated in the
        /// description.
        /// </summary>
        private static ConfigEntry<int> BindPoints(ConfigFile config, string section, string key, int value, string label)
        {
            return config.Bind(section, key, value, new ConfigDescription(
                $"{label} 的算力（兑换权重）。必须为正整数。", new AcceptableValueRange<int>(1, 100000000)));
        }
    }
}
