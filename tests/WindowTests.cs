/*
 * Opens station windows through Host and checks the injected detail text and toggle, the
 * main-thread guard and the OrbitalRing exception filter. The detail is read back by the fixed
 * child name that UIStationWindowPatch gives it.
 */
using System;
using System.Threading;
using HarmonyLib;
using UnityEngine.UI;
using Xunit;

namespace DarkFogWorkshop.Tests
{
    /// <summary>The station window shows the workshop's detail; OrbitalRing's exceptions there are caught.</summary>
    public class WindowTests
    {
        private static Text Detail(UIStationWindow window) =>
            window.transform.Find("DarkFogWorkshopDetail").GetComponent<Text>();

        [Fact]
        public void WorkshopStation_ShowsTitleAndDetail_OtherStationHidesIt()
        {
            using var world = new World();
            UIStationWindow window = Host.OpenStationWindow(world.Transport, 1);
            Text detail = Detail(window);
            Assert.True(detail.gameObject.activeSelf);
            Assert.StartsWith(DarkFogWorkshop.HELP_TITLE + "\n", detail.text);
            Assert.Contains("第 1 槽位 ( <color=#ff965e>消耗</color> ) : 电磁矩阵", detail.text);
            // These totals match ConversionTests: 432 matrices a minute go in, and 24 core
            // elements a minute come out of slot 4 (7200 / 300).
            Assert.Contains("合计 432/分钟", detail.text);
            Assert.Contains("第 4 槽位 ( <color=#61D8FF>产出</color> ) : 核心素", detail.text);
            Assert.Contains("转化速度 24/分钟", detail.text);
            // The language flag is restored in finally so later tests see Chinese text; _OnUpdate
            // runs Refresh again, which rebuilds the text in English.
            Localization.isZHCN = false;
            try
            {
                window._OnUpdate();
                Assert.Contains("convert 144/min", detail.text);
            }
            finally { Localization.isZHCN = true; }

            world.Refill.storage[0].itemId = 0;
            window.stationId = 2;
            // These pass only if setting stationId alone leads to a Refresh; station 2 with an
            // empty slot 1 is neither workshop-shaped, enabled nor eligible.
            Assert.False(detail.gameObject.activeSelf);
            Assert.False(window.transform.Find("DarkFogWorkshopMetadataToggle").gameObject.activeSelf);
        }

        [Fact]
        public void WindowOffTheMainThread_IsLeftAlone()
        {
            using var world = new World();
            UIStationWindow window = Host.OpenStationWindow(world.Transport, 1);
            var other = new Thread(() => window.stationId = 2);
            other.Start();
            other.Join();
            // Refresh returns at once off the main thread, so the detail still shows station 1's
            // state.
            Assert.True(Detail(window).gameObject.activeSelf);
        }

        [Fact]
        public void OrbitalRingException_IsCaughtAndLogged_OthersReachTheCaller()
        {
            using var world = new World();
            var harmony = new Harmony("test.window.thrower");
            var open = AccessTools.Method(typeof(UIStationWindow), "_OnOpen");
            try
            {
                // Thrown from a type in the OrbitalRing namespace, the exception's trace contains
                // that name, so the finalizer swallows it and the window still opens.
                harmony.Patch(open, prefix: new HarmonyMethod(typeof(global::OrbitalRing.ThrowingWindowPatch), "Prefix"));
                Host.OpenStationWindow(world.Transport, 1);
                Assert.Contains("[兼容] 已拦截 OrbitalRing 在 UIStationWindow._OnOpen", world.Log);

                harmony.UnpatchAll(harmony.Id);
                harmony.Patch(open, prefix: new HarmonyMethod(typeof(ThrowingWindowPatch), "Prefix"));
                // The same exception type, thrown from a namespace without that name, reaches the
                // caller.
                Assert.Throws<InvalidOperationException>(() => Host.OpenStationWindow(world.Transport, 1));
            }
            finally { harmony.UnpatchAll(harmony.Id); }
        }
    }

    /// <summary>
    /// Twin of OrbitalRing.ThrowingWindowPatch below; only the namespace differs, and that is all
    /// Swallow looks at.
    /// </summary>
    internal static class ThrowingWindowPatch
    {
        public static void Prefix() => throw new InvalidOperationException("another plug-in failed");
    }
}

namespace OrbitalRing
{
    internal static class ThrowingWindowPatch
    {
        public static void Prefix() => throw new InvalidOperationException("window patch failed");
    }
}
