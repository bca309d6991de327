/*
 * Harmony patches hook three UIBuildMenu methods and pass each one on to ModBuildCategory. After
 * the menu is created, Ensure adds the extra category. A category switch goes to BeginSwitch, and
 * its return value decides whether the game's own switch runs. Each update runs a factory guard
 * before the original method and a refresh after it. Every hook catches and logs its exceptions,
 * so a failure here leaves the game's own menu behaviour in place.
 */
using System;
using PelleRex.Buildings.Protos;
using PelleRex.Framework.UI;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace PelleRex.Buildings.UI;

/// <summary>建造栏创建后补上专属类别「超级建筑」。</summary>
[HarmonyPatch(typeof(UIBuildMenu), "_OnCreate")]
internal static class Patch_BuildMenuCategoryCreate
{
    private static void Postfix(UIBuildMenu __instance)
    {
        try { ModBuildCategory.Ensure(__instance); }
        catch (Exception ex) { Plugin.Log.LogWarning("[EasyBuildings] 创建建造栏专属类别失败：" + ex.Message); }
    }
}

/// <summary>切换类别时交给专属类别处理。</summary>
[HarmonyPatch(typeof(UIBuildMenu), "SetCurrentCategory")]
internal static class Patch_BuildMenuCategorySwitch
{
    private static bool Prefix(UIBuildMenu __instance, int category)
    {
        // Returning false skips the game's SetCurrentCategory. If BeginSwitch throws, true lets
        // the original run so switching still works.
        try { return ModBuildCategory.BeginSwitch(__instance, category); }
        catch (Exception ex) { Plugin.Log.LogWarning("[EasyBuildings] 切换建造栏专属类别失败：" + ex.Message); return true; }
    }
}

/// <summary>工厂守卫（Prefix）；刷新专属类别（Postfix）。</summary>
[HarmonyPatch(typeof(UIBuildMenu), "_OnUpdate")]
internal static class Patch_BuildMenuCategoryUpdate
{
    private static void Prefix(UIBuildMenu __instance)
    { try { ModBuildCategory.GuardFactoryGone(__instance); } catch (Exception ex) { Plugin.Log.LogWarning("[EasyBuildings] 建造栏工厂守卫失败：" + ex.Message); } }

    private static void Postfix(UIBuildMenu __instance)
    {
        try { ModBuildCategory.Tick(__instance); }
        catch (Exception ex) { Plugin.Log.LogWarning("[EasyBuildings] 刷新建造栏专属类别失败：" + ex.Message); }
    }
}
