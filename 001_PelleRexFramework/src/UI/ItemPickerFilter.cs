using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PelleRex.Framework.UI;

/// <summary>Begin 时附带的选项。</summary>
public sealed class ItemPickerPolicy
{
    /// <summary>筛选生效期间隐藏模组自己的页签。</summary>
    public bool HideModTab;
}

/// <summary>
/// 原版物品选择器的白名单：<see cref="Begin"/> 暂存可选集合，紧随其后的 Popup 把它接过来，
/// RefreshIcons 之后只留下白名单里的物品，并把没显示出来的补进空格。
/// 其它地方打开的选择器拿到的是空白名单，不过滤。
/// </summary>
public static class ItemPickerFilter
{
    private const string HarmonyId = "PelleRex.Framework.ItemPickerFilter";

    private static HashSet<int> pending;
    private static ItemPickerPolicy pendingPolicy;
    private static HashSet<int> allowed;
    private static ItemPickerPolicy policy;
    private static bool installed;
    private static Action<string> logWarn = _ => { };

    private static readonly AccessTools.FieldRef<UIItemPicker, ItemProto[]> ProtoArrayRef =
        AccessTools.FieldRefAccess<UIItemPicker, ItemProto[]>("protoArray");
    private static readonly AccessTools.FieldRef<UIItemPicker, uint[]> IndexArrayRef =
        AccessTools.FieldRefAccess<UIItemPicker, uint[]>("indexArray");
    private static readonly AccessTools.FieldRef<UIItemPicker, ComputeBuffer> IndexBufferRef =
        AccessTools.FieldRefAccess<UIItemPicker, ComputeBuffer>("indexBuffer");
    private static readonly AccessTools.FieldRef<UIItemPicker, int> CurrentTypeRef =
        AccessTools.FieldRefAccess<UIItemPicker, int>("currentType");

    /// <summary>当前打开的选择器要不要藏起模组页签。</summary>
    public static bool ShouldHideModTab => allowed != null && policy != null && policy.HideModTab;

    /// <summary>幂等；两个插件都会调用。</summary>
    public static void Install(Action<string> warn)
    {
        if (warn != null) logWarn = warn;
        if (installed) return;
        try
        {
            Patches patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(UIItemPicker), "RefreshIcons"));
            if (patches == null || !patches.Postfixes.Any(p => p.owner == HarmonyId))
                new Harmony(HarmonyId).CreateClassProcessor(typeof(ItemPickerFilterPatches)).Patch();
            installed = true;
        }
        catch (Exception e)
        {
            logWarn("[EasyFramework] 物品选择器筛选补丁安装失败：" + e.Message);
        }
    }

    /// <summary>下一次 Popup 只列出 items。</summary>
    public static void Begin(HashSet<int> items, ItemPickerPolicy options)
    {
        pending = items;
        pendingPolicy = options ?? new ItemPickerPolicy();
    }

    /// <summary>撤销还没被 Popup 接走的筛选，以及当前生效的筛选。</summary>
    public static void Cancel()
    {
        pending = null;
        pendingPolicy = null;
        allowed = null;
        policy = null;
    }

    internal static void OnPopup()
    {
        // Consumed once, so a picker opened by anything else afterwards is not filtered.
        allowed = pending;
        policy = pendingPolicy;
        pending = null;
        pendingPolicy = null;
    }

    internal static void OnRefreshIcons(UIItemPicker picker)
    {
        if (allowed == null) return;
        try
        {
            ItemProto[] protos = ProtoArrayRef(picker);
            uint[] indices = IndexArrayRef(picker);
            if (protos == null || indices == null) return;
            int currentType = Math.Max(1, CurrentTypeRef(picker));

            // Items stay on their own page (GridIndex / 1000) and only once unlocked.
            var needed = new HashSet<int>();
            foreach (int id in allowed)
            {
                ItemProto item = id > 0 ? LDB.items.Select(id) : null;
                if (item == null || item.GridIndex / 1000 != currentType) continue;
                if (GameMain.history != null && !GameMain.history.ItemUnlocked(id)) continue;
                needed.Add(id);
            }

            bool changed = false;
            var present = new HashSet<int>();
            int n = Math.Min(protos.Length, indices.Length);
            for (int i = 0; i < n; i++)
            {
                if (protos[i] == null) continue;
                if (needed.Contains(protos[i].ID))
                {
                    present.Add(protos[i].ID);
                    continue;
                }
                protos[i] = null;
                indices[i] = 0;
                changed = true;
            }

            uint[] iconIndex = GameMain.iconSet != null ? GameMain.iconSet.itemIconIndex : null;
            int free = 0;
            foreach (int id in needed)
            {
                if (iconIndex == null || present.Contains(id) || id >= iconIndex.Length || iconIndex[id] == 0) continue;
                // A free cell is a null proto with a zero icon index.
                while (free < n && (protos[free] != null || indices[free] != 0)) free++;
                if (free >= n) break;
                protos[free] = LDB.items.Select(id);
                indices[free] = iconIndex[id];
                changed = true;
            }

            // The icons are drawn from the GPU buffer, so the edits show only once uploaded.
            if (changed) IndexBufferRef(picker)?.SetData(indices);
        }
        catch (Exception e)
        {
            logWarn("[EasyFramework] 过滤物品选择器失败：" + e.Message);
        }
    }
}

[HarmonyPatch]
internal static class ItemPickerFilterPatches
{
    [HarmonyPatch(typeof(UIItemPicker), nameof(UIItemPicker.Popup))]
    [HarmonyPrefix]
    private static void Popup() => ItemPickerFilter.OnPopup();

    [HarmonyPatch(typeof(UIItemPicker), "RefreshIcons")]
    [HarmonyPostfix]
    private static void RefreshIcons(UIItemPicker __instance) => ItemPickerFilter.OnRefreshIcons(__instance);
}
