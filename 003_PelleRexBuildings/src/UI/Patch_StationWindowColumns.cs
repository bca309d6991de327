/*
 * A Harmony postfix on UIStationWindow.RefreshTrans lays the storage slots out in two columns and
 * widens the window when the shown station is a SuperBlackbox. For any other station it restores
 * the window width and, when leaving a blackbox layout, the native single-column positions. Two
 * static fields carry state across refreshes: the width captured on the first run and whether the
 * last layout applied was the blackbox one. The slots come from the private storageUIs array,
 * which the _OnCreate postfix has grown to 12 entries.
 */
using BepInEx.Logging;
using HarmonyLib;
using System;
using UnityEngine;
using PelleRex.Buildings.Buildings;
using PelleRex.Buildings.Protos;

namespace PelleRex.Buildings.UI
{
    /// <summary>
    /// 黑箱站窗口双列显示：仅当站点建筑为超级黑箱时生效；其他站复原窗口宽度与单列布局。
    /// </summary>
    [HarmonyPatch(typeof(UIStationWindow), "RefreshTrans")]
    internal static class Patch_StationWindowColumns
    {
        /// <summary>
        /// The field accessor is built once and reads the private storageUIs array on every refresh
        /// without a reflection lookup each time.
        /// </summary>
        private static readonly AccessTools.FieldRef<UIStationWindow, UIStationStorage[]> SlotsRef =
            AccessTools.FieldRefAccess<UIStationWindow, UIStationStorage[]>("storageUIs");

        private static float _originalWidth = -1f;

        /// <summary>记录上一次生效的状态：从黑箱切回其他站时用它恢复原版单列布局。</summary>
        private static bool _wasBlackbox;

        private static void Postfix(UIStationWindow __instance, StationComponent station)
        {
            try
            {
                UIStationStorage[] slots = SlotsRef(__instance);
                RectTransform win = __instance.windowTrans;
                if (slots == null || win == null) return;

                // −1 marks "not captured yet". The width is taken before any resize below, so it
                // holds the native value even if the first station shown is a blackbox.
                if (_originalWidth <= 0f) _originalWidth = win.sizeDelta.x;

                if (station != null && IsOurStation(__instance, station, ProtoInjector.SuperBlackbox))
                {
                    // Only storages the station actually has are laid out in columns.
                    int active = System.Math.Min(station.storage.Length, slots.Length);
                    if (active <= 0) return;

                    // For example, 12 active slots give col0 = 6 (6 + 6), and 7 give col0 = 4 (4 +
                    // 3).
                    int col0 = (active + 1) / 2;   // ceil：偶数均分，奇数第一列多 1

                    RectTransform first = slots[0].transform as RectTransform;
                    float slotW = first.rect.width;
                    // If the slot has not been laid out yet (width of 1 or less), an assumed width
                    // of 400 is used.
                    if (slotW <= 1f) slotW = 400f;
                    const float margin = 40f;
                    const float gap = 16f;
                    const float step = 76f;
                    const float topOffset = 90f;

                    // With slotW 400 the new width is 40×2 + 400×2 + 16 = 896.
                    float newWidth = margin * 2f + slotW * 2f + gap;
                    // 去掉多余行数的高度：少 N 行就收 N×76，避免下方大空白
                    float newHeight = win.sizeDelta.y - step * (active - col0);
                    win.sizeDelta = new Vector2(newWidth, newHeight);

                    for (int i = 0; i < slots.Length; i++)
                    {
                        if (slots[i] == null) continue;
                        int columnIdx = i >= col0 ? 1 : 0;
                        // Since active never exceeds 2 × col0, i % col0 equals i − col0 in the
                        // second column. With active 7 and col0 4, slot 5 lands in column 1, row
                        // 1.
                        int rowIdx = i % col0;
                        // Slots beyond the station's storage stay in column 0 at row i.
                        if (i >= active) { columnIdx = 0; rowIdx = i; }   // 隐藏格：归第一列隐身，不占第二列
                        // With slotW 400, the columns start at x = 40 and x = 456, and the rows
                        // step down 76 from −90.
                        float cx = margin + columnIdx * (slotW + gap);
                        float cy = -topOffset - step * rowIdx;
                        (slots[i].transform as RectTransform).anchoredPosition = new Vector2(cx, cy);
                    }
                    _wasBlackbox = true;
                }
                else
                {
                    // 非黑箱：窗口宽度复原；若上一次还在黑箱布局，把槽位复位回原单列
                    if (win.sizeDelta.x != _originalWidth) win.sizeDelta = new Vector2(_originalWidth, win.sizeDelta.y);
                    // The single-column reset runs only after a blackbox layout and not for vein
                    // collectors; in that case _wasBlackbox stays true until another kind of
                    // station is shown.
                    if (_wasBlackbox && station != null && !station.isVeinCollector) { LayoutVertical(slots); _wasBlackbox = false; }
                }
            }
            catch (Exception ex)
            {
                // ErrorLogged is a shared counter, so only the first three failures, counted
                // together with its other users, are logged.
                if (BuildingLogic.ErrorLogged++ < 3)
                    Plugin.Log.LogWarning("[EasyBuildings] 黑箱双列布局失败：" + ex.Message);
            }
        }

        /// <summary>原版单列布局：40, -90 - 76i</summary>
        private static void LayoutVertical(UIStationStorage[] slots)
        {
            // Slot i goes to (40, −90 − 76i); for example, slot 2 sits at (40, −242).
            for (int i = 0; i < slots.Length; i++)
            {
                if (slots[i] == null) continue;
                (slots[i].transform as RectTransform).anchoredPosition = new Vector2(40f, -90f - 76f * i);
            }
        }

        internal static bool IsOurStation(UIStationWindow win, StationComponent station, int protoId)
        {
            // The station's entityId indexes the window's factory entityPool. Missing pools and
            // ids that are not positive or are out of range yield false instead of a wrong lookup.
            PlanetFactory fac = win.factory;
            if (fac == null || fac.entityPool == null) return false;
            if (station.entityId <= 0 || station.entityId >= fac.entityPool.Length) return false;
            return fac.entityPool[station.entityId].protoId == protoId;
        }
    }
}
