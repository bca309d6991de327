/*
 * A Harmony postfix on UIStationWindow._OnCreate grows the window's private storageUIs array to 12
 * entries. Existing slots keep their indices, and each missing index gets a clone of
 * storageUIPrefab, bound to this window and initialised. The larger array is written back through
 * Traverse so later code sees all 12, and the RefreshTrans postfix then positions them.
 */
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using PelleRex.Buildings.Protos;

namespace PelleRex.Buildings.UI
{
    /// <summary>
    /// 物流站窗口仓储格扩到 12 个：在 UIStationWindow._OnCreate 末尾用 storageUIPrefab 克隆补齐 storageUIs。
    /// 多出的格由 Patch_StationWindowColumns 在黑箱站上按双列摆位。
    /// </summary>
    [HarmonyPatch(typeof(UIStationWindow), "_OnCreate")]
    internal static class Patch_StationWindowSevenSlots
    {
        private static void Postfix(UIStationWindow __instance)
        {
            try
            {
                Traverse tr = Traverse.Create(__instance);
                UIStationStorage[] slots = tr.Field("storageUIs").GetValue<UIStationStorage[]>();
                // An array that already holds 12 or more entries is left alone, so repeated
                // creation adds nothing.
                if (slots == null || slots.Length >= 12) return;   // 已扩展过（反复 OnCreate）：幂等

                UIStationStorage prefab = tr.Field("storageUIPrefab").GetValue<UIStationStorage>();
                if (prefab == null) return;

                UIStationStorage[] extended = new UIStationStorage[12];
                System.Array.Copy(slots, extended, slots.Length);
                // With 5 original slots, indices 5 through 11 are filled, giving seven clones.
                for (int i = slots.Length; i < extended.Length; i++)
                {
                    // Clones are parented like the prefab, so they live beside the native slots.
                    UIStationStorage clone = Object.Instantiate(prefab, prefab.transform.parent);
                    RectTransform rect = clone.transform as RectTransform;
                    // 沿用原版步进（40, -90 - 76i）；列位置由 Patch_StationWindowColumns 统一管
                    rect.anchoredPosition = new Vector2(40f, -90f - 76f * i);
                    // stationWindow is set before _Create runs, so the slot is linked to this
                    // window during initialisation.
                    clone.stationWindow = __instance;
                    // 手动调用 _Create 完成初始化
                    clone._Create();
                    extended[i] = clone;
                }
                tr.Field("storageUIs").SetValue(extended);
                Plugin.Log.LogInfo("[EasyBuildings] 物流站窗口已扩展到 " + extended.Length + " 个仓储格");
            }
            catch (System.Exception ex)
            {
                // The whole exception, stack trace included, is logged rather than only its
                // message.
                Plugin.Log.LogWarning("[EasyBuildings] 扩展仓储格失败：" + ex);
            }
        }
    }
}
