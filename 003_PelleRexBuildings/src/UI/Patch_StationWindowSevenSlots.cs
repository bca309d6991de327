/*
 * Two Harmony postfixes on the station window. After _OnCreate, the storage slot array grows to 12
 * entries by instantiating extra slots from the prefab under the same parent. After each
 * RefreshTrans, if the shown station's entity uses the SuperBlackbox proto, the window is widened
 * and the slots are split into two columns. For other stations, the first recorded width is
 * restored, and after a blackbox station the single-column layout is restored too. The static
 * fields _originalWidth and _wasBlackbox carry this state from one refresh to the next.
 */
using System;
using PelleRex.Buildings.Buildings;
using PelleRex.Buildings.Protos;
using HarmonyLib;
using UnityEngine;

namespace PelleRex.Buildings.UI
{
    // UIStationWindow 的仓储格由 storageUIPrefab 实例化；这里在 _OnCreate 之后把 storageUIs 扩到 12 格。
    [HarmonyPatch(typeof(UIStationWindow), "_OnCreate")]
    internal static class Patch_StationWindowSevenSlots
    {
        private static void Postfix(UIStationWindow __instance)
        {
            try
            {
                Traverse tr = Traverse.Create(__instance);
                UIStationStorage[] current = tr.Field("storageUIs").GetValue<UIStationStorage[]>();
                // An array already holding 12 or more slots is left alone, so a second run adds
                // nothing; otherwise the existing slots are copied to the front of the new array.
                if (current == null || current.Length >= 12)
                    return;

                UIStationStorage prefab = tr.Field("storageUIPrefab").GetValue<UIStationStorage>();
                if (prefab == null)
                    return;

                UIStationStorage[] slots = new UIStationStorage[12];
                Array.Copy(current, slots, current.Length);

                for (int i = current.Length; i < slots.Length; i++)
                {
                    UIStationStorage clone = UnityEngine.Object.Instantiate(prefab, prefab.transform.parent);
                    // 沿用 76px 行距接着纵向排。
                    ((RectTransform)clone.transform).anchoredPosition = new Vector2(40f, -90f - 76f * i);
                    clone.stationWindow = __instance;
                    clone._Create();
                    slots[i] = clone;
                }

                // The whole array is replaced through reflection; any failure is logged with the
                // full exception text.
                tr.Field("storageUIs").SetValue(slots);
                Plugin.Log.LogInfo("[EasyBuildings] 物流站窗口已扩展到 " + slots.Length + " 个仓储格");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[EasyBuildings] 扩展仓储格失败：" + e);
            }
        }
    }

    // 黑箱站点的仓储格排成两列并加宽窗口；其余站点恢复原始宽度与纵列布局。
    [HarmonyPatch(typeof(UIStationWindow), "RefreshTrans")]
    internal static class Patch_StationWindowColumns
    {
        private static readonly AccessTools.FieldRef<UIStationWindow, UIStationStorage[]> SlotsRef =
            AccessTools.FieldRefAccess<UIStationWindow, UIStationStorage[]>("storageUIs");

        /// <summary>
        /// A value of −1 means no width has been recorded yet; the first refresh with a positive
        /// width stores it, and it is never updated afterwards.
        /// </summary>
        private static float _originalWidth = -1f;

        /// <summary>
        /// The vertical layout is restored at the first station after a blackbox one that is not a
        /// vein collector. Vein collectors are left as they are and keep the flag set.
        /// </summary>
        private static bool _wasBlackbox;

        private static void Postfix(UIStationWindow __instance, StationComponent station)
        {
            try
            {
                UIStationStorage[] slots = SlotsRef(__instance);
                RectTransform win = __instance.windowTrans;
                if (slots == null || win == null)
                    return;

                if (_originalWidth <= 0f)
                    _originalWidth = win.sizeDelta.x;

                bool ours = station != null && IsOurStation(__instance, station, ProtoInjector.SuperBlackbox);

                if (!ours)
                {
                    // Every station that is not a blackbox gets the recorded width back, even when
                    // the slot layout stays as it is.
                    if (win.sizeDelta.x != _originalWidth)
                        win.sizeDelta = new Vector2(_originalWidth, win.sizeDelta.y);
                    if (_wasBlackbox && station != null && !station.isVeinCollector)
                    {
                        LayoutVertical(slots);
                        _wasBlackbox = false;
                    }
                    return;
                }

                int count = Math.Min(station.storage.Length, slots.Length);
                if (count <= 0)
                    return;

                // The first column takes the larger half: count 7 gives topCount 4, so slots 0–3
                // fill column 0 and slots 4–6 fill rows 0–2 of column 1.
                int topCount = (count + 1) / 2;
                float colWidth = ((RectTransform)slots[0].transform).rect.width;
                if (colWidth <= 1f)
                    colWidth = 400f;
                // With the 400 px fallback, the width is 80 + 800 + 16 = 896. For count 7, three
                // rows move to the second column, so the height shrinks by 3×76 = 228.
                float expandedWidth = 80f + colWidth * 2f + 16f;
                float expandedHeight = win.sizeDelta.y - 76f * (count - topCount);
                win.sizeDelta = new Vector2(expandedWidth, expandedHeight);

                for (int i = 0; i < slots.Length; i++)
                {
                    if (slots[i] == null)
                        continue;

                    int column = i >= topCount ? 1 : 0;
                    int row = i % topCount;

                    // 超出站点仓储数的格子仍按纵列排。
                    if (i >= count)
                    {
                        column = 0;
                        row = i;
                    }

                    ((RectTransform)slots[i].transform).anchoredPosition = new Vector2(40f + column * (colWidth + 16f), -90f - 76f * row);
                }

                _wasBlackbox = true;
            }
            catch (Exception e)
            {
                // Only while BuildingLogic.ErrorLogged is below 3 is a warning written; the
                // counter is incremented on every failure.
                if (BuildingLogic.ErrorLogged++ < 3)
                    Plugin.Log.LogWarning("[EasyBuildings] 黑箱双列布局失败：" + e.Message);
            }
        }

        private static void LayoutVertical(UIStationStorage[] slots)
        {
            for (int i = 0; i < slots.Length; i++)
            {
                if (slots[i] == null)
                    continue;
                ((RectTransform)slots[i].transform).anchoredPosition = new Vector2(40f, -90f - 76f * i);
            }
        }

        // 按实体的 protoId 判断是不是本插件的站点。
        internal static bool IsOurStation(UIStationWindow win, StationComponent station, int protoId)
        {
            PlanetFactory factory = win.factory;
            if (factory == null || factory.entityPool == null)
                return false;

            int entityId = station.entityId;
            // Id 0 and ids outside the entity pool return false instead of indexing out of range.
            if (entityId <= 0 || entityId >= factory.entityPool.Length)
                return false;

            return factory.entityPool[entityId].protoId == protoId;
        }
    }
}
