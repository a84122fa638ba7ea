/*
 * Adds the dark-fog materials to the item picker's icon grid after the game refreshes it. Install
 * looks up UIItemPicker.RefreshIcons by reflection and attaches RefreshIcons_Postfix as a Harmony
 * postfix; any failure only logs a warning. The postfix calls AppendDarkFogItems, which reads the
 * picker's private protoArray and indexArray and edits them in place. For each material not
 * already in the first 112 cells, it writes the ItemProto and icon index into the first empty cell
 * at or after that material's preferred cell. Only pickers whose return callback targets a
 * UIStationStorage are changed, and only when currentType, if readable, is 1.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace DarkFogWorkshop
{
    /// <summary>
    /// 物流塔存储槽位「选择物品」窗口补丁：RefreshIcons 之后，
    /// 把列表里还没有的黑雾材料（5201-5206）补进空格位。
    /// </summary>
    internal static class DarkFogItemPickerPatch
    {
        /// <summary>
        /// Both methods are resolved by name, so a missing target logs and returns instead of
        /// throwing, and the catch keeps a failing Patch call from stopping the other patches.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            try
            {
                var original = AccessTools.Method(typeof(UIItemPicker), "RefreshIcons");
                var postfix = AccessTools.Method(typeof(DarkFogItemPickerPatch), nameof(RefreshIcons_Postfix));
                if (original == null || postfix == null)
                {
                    DarkFogWorkshop.Log?.LogWarning("[选物品] 未找到 UIItemPicker.RefreshIcons，黑雾材料不会出现在选择物品界面。");
                    return;
                }
                harmony.Patch(original, postfix: new HarmonyMethod(postfix));
            }
            catch (Exception e)
            {
                DarkFogWorkshop.Log?.LogWarning("[选物品] 补丁注册失败（不影响其它功能）：" + e.Message);
            }
        }

        /// <summary>
        /// 14 × 8 = 112 cells. The scan length is capped at this, so cells past the visible grid
        /// are never filled.
        /// </summary>
        private const int GridCols = 14;
        private const int GridRows = 8;
        private const int GridSlots = GridCols * GridRows;

        /// <summary>
        /// Order matters: DarkFogItemIds[n] uses VanillaSlots[n] as its preferred cell.
        /// </summary>
        private static readonly int[] DarkFogItemIds = { 5201, 5202, 5203, 5204, 5205, 5206 };

        /// <summary>
        /// 各黑雾材料的首选格位（与 DarkFogItemIds 一一对应）；
        /// 该格已被占用时向后找第一个空格。
        /// </summary>
        private static readonly int[] VanillaSlots = { 104, 106, 108, 107, 11, 105 };

        /// <summary>
        /// Harmony fills the __instance parameter with the picker that was refreshed. The catch
        /// keeps an exception here from reaching the game's own refresh.
        /// </summary>
        internal static void RefreshIcons_Postfix(UIItemPicker __instance)
        {
            try
            {
                AppendDarkFogItems(__instance);
            }
            catch (Exception e)
            {
                DarkFogWorkshop.Log?.LogWarning("[选物品] 补充黑雾材料失败：" + e.Message);
            }
        }

        /// <summary>
        /// This is static and is set on the first run, so the placement summary is logged once per
        /// process even if later refreshes place different items.
        /// </summary>
        private static bool _diagLogged;

        private static void AppendDarkFogItems(UIItemPicker picker)
        {
            if (picker == null || GameMain.history == null || GameMain.iconSet == null) return;

            // 只处理从物流塔存储槽位打开的选物品窗口
            if (picker.onReturn == null || !(picker.onReturn.Target is UIStationStorage)) return;
            // 读得到 currentType 时，只在 currentType=1 时补充
            var curType = AccessTools.Field(typeof(UIItemPicker), "currentType")?.GetValue(picker);
            // If the field can't be found or isn't an int, the pattern fails and the code goes on.
            // Only a readable int other than 1 stops it.
            if (curType is int type && type != 1) return;

            var protoObj = AccessTools.Field(typeof(UIItemPicker), "protoArray")?.GetValue(picker);
            var idxObj = AccessTools.Field(typeof(UIItemPicker), "indexArray")?.GetValue(picker);
            // Both arrays must be present. They are changed in place, so the picker shows the new
            // entries when it reads them later.
            if (!(protoObj is ItemProto[] protoArray) || !(idxObj is uint[] indexArray)) return;

            // For example, arrays of length 120 give 112, and arrays of length 100 give 100.
            int scanLen = Math.Min(Math.Min(protoArray.Length, indexArray.Length), GridSlots);
            var placed = new List<string>();
            for (int n = 0; n < DarkFogItemIds.Length; n++)
            {
                int id = DarkFogItemIds[n];
                bool already = false;
                for (int i = 0; i < scanLen; i++)
                {
                    if (protoArray[i] != null && protoArray[i].ID == id) { already = true; break; }
                }
                // The duplicate check looks only within scanLen.
                if (already) continue;
                ItemProto p = LDB.items.Select(id);
                if (p == null) continue;
                // 从首选格位起向后找第一个空格，找不到就不放
                int target = VanillaSlots[n];
                while (target < scanLen && protoArray[target] != null) target++;
                // The search moves forward and never wraps. For example, with preferred cell 104
                // and cells 104–111 all filled, target reaches 112 = scanLen and the item is
                // skipped.
                if (target >= scanLen) continue;
                protoArray[target] = p;
                indexArray[target] = GameMain.iconSet.itemIconIndex[id];
                // Each entry is recorded as "id@cell" for the one-time log.
                placed.Add($"{id}@{target}");
            }

            if (!_diagLogged)
            {
                _diagLogged = true;
                DarkFogWorkshop.Log?.LogInfo($"[选物品] currentType={curType} 本次摆放=[{string.Join(", ", placed)}] "
                    + "（原版格位 1807-1811→末行列6-10，1112→首行列11）");
            }
        }
    }
}
