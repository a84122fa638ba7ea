/*
 * Wraps three UIStationWindow methods in Harmony finalizers so an exception thrown inside them can
 * be dropped, whether it comes from the method itself or from any patch on it. Harmony hands each
 * finalizer the exception, or null when there is none, and rethrows whatever the finalizer
 * returns. All three delegate to Swallow, which decides only from the exception's stack-trace
 * text.
 */
using System;
using HarmonyLib;

namespace DarkFogWorkshop
{
    /// <summary>
    /// OrbitalRing 插件也改了物流塔窗口。它在这三个方法里抛出的异常被拦下并记一条警告，
    /// 窗口照常工作；其它来源的异常原样抛出。
    /// </summary>
    internal static class OrbitalRingCompat
    {
        [HarmonyPatch(typeof(UIStationWindow), "OnStationIdChange")]
        internal static class OnStationIdChangeGuard
        {
            [HarmonyFinalizer]
            public static Exception Finalizer(Exception __exception) => Swallow(__exception, "OnStationIdChange");
        }

        [HarmonyPatch(typeof(UIStationWindow), "_OnUpdate")]
        internal static class OnUpdateGuard
        {
            [HarmonyFinalizer]
            public static Exception Finalizer(Exception __exception) => Swallow(__exception, "_OnUpdate");
        }

        [HarmonyPatch(typeof(UIStationWindow), "_OnOpen")]
        internal static class OnOpenGuard
        {
            [HarmonyFinalizer]
            public static Exception Finalizer(Exception __exception) => Swallow(__exception, "_OnOpen");
        }

        /// <summary>返回 null 表示吞掉异常；堆栈里没有 OrbitalRing 的异常原样返回。</summary>
        private static Exception Swallow(Exception e, string method)
        {
            // The match is an ordinal, case-sensitive search of the whole trace, so any frame
            // whose type or namespace contains OrbitalRing qualifies; an exception with no trace
            // passes through unchanged.
            if (e == null || e.StackTrace == null || e.StackTrace.IndexOf("OrbitalRing", StringComparison.Ordinal) < 0)
                return e;
            DarkFogWorkshop.Log?.LogWarning($"[兼容] 已拦截 OrbitalRing 在 UIStationWindow.{method} 中抛出的异常：" +
                $"{e.GetType().Name}: {e.Message}");
            return null;
        }
    }
}
