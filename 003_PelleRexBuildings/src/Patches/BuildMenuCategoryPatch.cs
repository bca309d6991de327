/*
 * Hooks three UIBuildMenu methods with Harmony so ModBuildCategory can add and run a mod-specific
 * category. The _OnCreate postfix calls Ensure, the SetCurrentCategory prefix hands the switch to
 * BeginSwitch, and the _OnUpdate postfix calls Tick. Each hook catches and logs its own
 * exceptions, so a failure never reaches the menu code.
 */
using System;
using PelleRex.Buildings.Protos;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace PelleRex.Buildings.Patches {
    /// <summary>
    /// 在建造菜单里加入本模组建筑的专属类别：创建时建好，切换类别时交给它处理，每帧刷新。
    /// </summary>
    [HarmonyPatch(typeof(UIBuildMenu), "_OnCreate")]
    internal static class Patch_BuildMenuCategoryCreate {
        private static void Postfix(UIBuildMenu __instance) {
            try {
                ModBuildCategory.Ensure(__instance);
            } catch (Exception ex) {
                Plugin.Log.LogWarning("[EasyBuildings] 创建建造栏专属类别失败：" + ex.Message);
            }
        }
    }

    [HarmonyPatch(typeof(UIBuildMenu), "SetCurrentCategory")]
    internal static class Patch_BuildMenuCategorySwitch {
        private static bool Prefix(UIBuildMenu __instance, int category) {
            try {
                // BeginSwitch's return value is the prefix result, so it decides whether the
                // game's own SetCurrentCategory still runs.
                return ModBuildCategory.BeginSwitch(__instance, category);
            } catch (Exception ex) {
                Plugin.Log.LogWarning("[EasyBuildings] 切换建造栏专属类别失败：" + ex.Message);
                // On error the original method runs, so the menu falls back to normal switching.
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(UIBuildMenu), "_OnUpdate")]
    internal static class Patch_BuildMenuCategoryUpdate {
        private static void Postfix(UIBuildMenu __instance) {
            try {
                ModBuildCategory.Tick(__instance);
            } catch (Exception ex) {
                Plugin.Log.LogWarning("[EasyBuildings] 刷新建造栏专属类别失败：" + ex.Message);
            }
        }
    }
}
