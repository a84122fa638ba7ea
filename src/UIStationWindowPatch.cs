/*
 * Adds a detail text and a metadata toggle to each station window and keeps them in step with the
 * station the window shows. The three Harmony postfixes all call Refresh. Refresh builds the
 * window's Panel on first use, looks up the shown station, then sets visibility, text and toggle
 * state from what DarkFogWorkshopPatch reports. The toggle's listener is the only path back: a
 * user click calls SetMetadataExchangeEnabled with the station that Refresh last stored in the
 * panel.
 */
using System.Runtime.CompilerServices;
using System.Threading;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace DarkFogWorkshop
{
    // =====================================================================
    //  物流塔窗口补丁 —— 显示黑雾工坊说明，提供「元数据兑换科学矩阵」开关
    // =====================================================================
    [HarmonyPatch]
    public static class UIStationWindowPatch
    {
        private const string DetailName = "DarkFogWorkshopDetail";
        private const string MetadataToggleName = "DarkFogWorkshopMetadataToggle";

        /// <summary>Unity 主线程；窗口补丁只在这个线程上动界面。</summary>
        private static int mainThreadId = -1;

        /// <summary>每个窗口里注入的控件，以及开关当前对应的运输塔。</summary>
        private class Panel
        {
            internal Text detail;
            internal Toggle metadataToggle;
            internal Text metadataLabel;
            internal StationComponent station;
        }

        /// <summary>
        /// Windows are held weakly as keys: a panel lives only as long as its window object, and a
        /// new window gets a fresh Panel.
        /// </summary>
        private static readonly ConditionalWeakTable<UIStationWindow, Panel> panels =
            new ConditionalWeakTable<UIStationWindow, Panel>();

        internal static void CaptureMainThread()
        {
            mainThreadId = Thread.CurrentThread.ManagedThreadId;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(UIStationWindow), "_OnOpen")]
        public static void OnOpen_Postfix(UIStationWindow __instance) => Refresh(__instance);

        [HarmonyPostfix]
        [HarmonyPatch(typeof(UIStationWindow), "_OnUpdate")]
        public static void OnUpdate_Postfix(UIStationWindow __instance) => Refresh(__instance);

        [HarmonyPostfix]
        [HarmonyPatch(typeof(UIStationWindow), "OnStationIdChange")]
        public static void OnStationIdChange_Postfix(UIStationWindow __instance) => Refresh(__instance);

        private static void Refresh(UIStationWindow window)
        {
            if (window == null || Thread.CurrentThread.ManagedThreadId != mainThreadId) return;
            // GetValue calls CreatePanel only the first time a window is seen; later calls reuse
            // the same controls.
            Panel panel = panels.GetValue(window, CreatePanel);
            StationComponent station = ShownStation(window);
            // This is stored before the toggle is touched, so a click made after this refresh acts
            // on the station now shown, or passes null when there is none.
            panel.station = station;
            bool refill = DarkFogWorkshopPatch.IsMetadataExchangeEnabled(station);

            // 工坊形态或已开启补货的塔才显示说明，其它塔隐藏
            bool showDetail = station != null && (DarkFogWorkshopPatch.IsWorkshopShape(station) || refill);
            panel.detail.gameObject.SetActive(showDetail);
            if (showDetail)
                panel.detail.text = DarkFogWorkshop.HELP_TITLE + "\n" + DarkFogWorkshopPatch.DescribeDetail(station);

            // 开关只跟随状态，不触发回调
            bool showToggle = station != null && (DarkFogWorkshopPatch.IsMetadataExchangeEligible(station) || refill);
            panel.metadataToggle.gameObject.SetActive(showToggle);
            panel.metadataLabel.text = DarkFogWorkshop.Tr("元数据兑换科学矩阵", "Exchange metadata for matrices");
            panel.metadataToggle.SetIsOnWithoutNotify(refill);
        }

        /// <summary>窗口当前显示的运输塔；没有就返回 null。</summary>
        private static StationComponent ShownStation(UIStationWindow window)
        {
            StationComponent[] pool = window.transport?.stationPool;
            int id = window.stationId;
            // Id 0 and ids past the end of the pool are treated as no station.
            if (pool == null || id <= 0 || id >= pool.Length) return null;
            StationComponent station = pool[id];
            // A pool entry whose own id differs from its index also counts as no station.
            return station != null && station.id == id ? station : null;
        }

        /// <summary>每个窗口只建一次：一段说明文字和一个开关。</summary>
        private static Panel CreatePanel(UIStationWindow window)
        {
            Panel panel = new Panel();
            panel.detail = AddChild(window, DetailName).AddComponent<Text>();
            GameObject toggle = AddChild(window, MetadataToggleName);
            panel.metadataToggle = toggle.AddComponent<Toggle>();
            panel.metadataLabel = toggle.AddComponent<Text>();
            panel.metadataToggle.onValueChanged.AddListener(isOn =>
                DarkFogWorkshopPatch.SetMetadataExchangeEnabled(panel.station, isOn));
            return panel;
        }

        private static GameObject AddChild(UIStationWindow window, string name)
        {
            GameObject go = new GameObject(name);
            // false keeps the child's local position rather than preserving a world position; the
            // fixed names let callers reach the controls through transform.Find.
            go.transform.SetParent(window.transform, false);
            return go;
        }
    }
}
