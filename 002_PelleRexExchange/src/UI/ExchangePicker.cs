/*
 * Limits the game's item picker to buyable items when the exchange panel opens it. Open stores the
 * buyable IDs in Pending and calls UIItemPicker.Popup. A prefix on Popup moves Pending into
 * Allowed and clears Pending, so only the popup right after Open is filtered, and any other popup
 * resets the filter. A postfix on RefreshIcons edits the picker's private prototype and icon-index
 * arrays through field references. It blanks slots holding disallowed items, fills empty slots
 * with allowed items the current tab lacks, and uploads the changed indices to the GPU buffer.
 */
using System;
using System.Collections.Generic;
using PelleRex.Exchange.Trade;
using UnityEngine;

namespace PelleRex.Exchange.UI;

/// <summary>
/// 交易面板用的物品选择器：复用原版 <c>UIItemPicker</c>，打开时只显示可购买的物品。
/// <para>
/// <see cref="Open"/> 暂存可选集合，Popup 的 Prefix 把它交给 <see cref="Allowed"/>，
/// RefreshIcons 的 Postfix 再按它过滤图标格子。
/// </para>
/// </summary>
public static class ExchangePicker
{
    internal static HashSet<int> Pending;   // Open 后、Popup 前短暂存在
    internal static HashSet<int> Allowed;   // 当前打开的选择器只能挑这些

    public static void Open(Vector2 position, Action<ItemProto> onPick)
    {
        Pending = new HashSet<int>(TradeService.BuyableItems());
        UIItemPicker.showAll = false;
        // Wrapping the callback means a null onPick is tolerated.
        UIItemPicker.Popup(position, proto => onPick?.Invoke(proto));
    }
}

[HarmonyLib.HarmonyPatch(typeof(UIItemPicker), nameof(UIItemPicker.Popup))]
internal static class Patch_ExchangePickerPopup
{
    private static void Prefix()
    {
        // Open() 置入的筛选由紧随其后的 Popup 消费；原版直接打开选择器时 Pending 为空，过滤随之清除
        ExchangePicker.Allowed = ExchangePicker.Pending;
        ExchangePicker.Pending = null;
    }
}

/// <summary>
/// 选择器由交易面板打开时，只保留可购买的物品图标，并把还没显示的可选物品补进空格。
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(UIItemPicker), "RefreshIcons")]
internal static class Patch_ExchangePickerFilter
{
    /// <summary>
    /// References to the picker's private fields, resolved by name once. The postfix changes the
    /// arrays they return in place.
    /// </summary>
    private static readonly HarmonyLib.AccessTools.FieldRef<UIItemPicker, ItemProto[]> ProtoArrayRef =
        HarmonyLib.AccessTools.FieldRefAccess<UIItemPicker, ItemProto[]>("protoArray");
    private static readonly HarmonyLib.AccessTools.FieldRef<UIItemPicker, uint[]> IndexArrayRef =
        HarmonyLib.AccessTools.FieldRefAccess<UIItemPicker, uint[]>("indexArray");
    private static readonly HarmonyLib.AccessTools.FieldRef<UIItemPicker, ComputeBuffer> IndexBufferRef =
        HarmonyLib.AccessTools.FieldRefAccess<UIItemPicker, ComputeBuffer>("indexBuffer");
    private static readonly HarmonyLib.AccessTools.FieldRef<UIItemPicker, int> CurrentTypeRef =
        HarmonyLib.AccessTools.FieldRefAccess<UIItemPicker, int>("currentType");

    private static void Postfix(UIItemPicker __instance)
    {
        HashSet<int> allowed = ExchangePicker.Allowed;
        // A null Allowed means the picker was not opened through ExchangePicker.Open, so the icons
        // are left as the game built them.
        if (allowed == null)
        {
            return;
        }
        try
        {
            ItemProto[] protos = ProtoArrayRef.Invoke(__instance);
            uint[] indices = IndexArrayRef.Invoke(__instance);
            if (protos == null || indices == null)
            {
                return;
            }

            // 当前标签读不到或不合法时按第 1 页处理
            int currentType;
            try { currentType = CurrentTypeRef.Invoke(__instance); } catch { currentType = 1; }
            if (currentType < 1)
            {
                currentType = 1;
            }

            // 需要补进图标表的物品：可选 ∩ 当前标签范围内的物品
            HashSet<int> needed = new();
            foreach (int id in allowed)
            {
                if (id <= 0)
                {
                    continue;
                }
                ItemProto item = LDB.items.Select(id);
                if (item == null)
                {
                    continue;
                }
                // The tab is GridIndex divided by 1000; for example, 2105 gives tab 2. Items whose
                // tab is neither 1 nor 2 are shown while tab 1 is current.
                int tab = item.GridIndex / 1000;
                if (tab == currentType || (tab != 1 && tab != 2 && currentType == 1))
                {
                    needed.Add(id);
                }
            }

            bool changed = false;
            HashSet<int> present = new();
            // Each occupied slot whose item is not needed is blanked by nulling its prototype and
            // zeroing its index. Kept IDs go into present so they are not added a second time.
            for (int i = 0; i < protos.Length && i < indices.Length; i++)
            {
                ItemProto p = protos[i];
                if (p == null)
                {
                    continue;
                }
                if (needed.Contains(p.ID))
                {
                    present.Add(p.ID);
                    continue;
                }
                protos[i] = null;
                indices[i] = 0;
                changed = true;
            }

            // 把还没显示的可选物品补进空格
            uint[] iconIndex = GameMain.iconSet != null ? GameMain.iconSet.itemIconIndex : null;
            if (iconIndex != null)
            {
                foreach (int id in needed)
                {
                    // Skips IDs outside the icon table, IDs already shown and IDs with no icon
                    // index.
                    if (id <= 0 || id >= iconIndex.Length || present.Contains(id))
                    {
                        continue;
                    }
                    uint iconId = iconIndex[id];
                    if (iconId == 0)
                    {
                        continue;
                    }
                    // A free slot has no prototype and a zero index, which is the state the loop
                    // above leaves blanked slots in. The first one found is used.
                    int freeSlot = -1;
                    for (int i = 0; i < protos.Length && i < indices.Length; i++)
                    {
                        if (protos[i] == null && indices[i] == 0)
                        {
                            freeSlot = i;
                            break;
                        }
                    }
                    if (freeSlot < 0)
                    {
                        // Once no free slot is left, none of the remaining needed items can be
                        // placed, so the loop stops.
                        break;
                    }
                    ItemProto add = LDB.items.Select(id);
                    if (add != null)
                    {
                        protos[freeSlot] = add;
                        indices[freeSlot] = iconId;
                        present.Add(id);
                        changed = true;
                    }
                }
            }

            // Nothing is uploaded if no slot changed.
            if (!changed)
            {
                return;
            }
            // 把改过的图标索引写回 GPU
            ComputeBuffer indexBuffer = IndexBufferRef.Invoke(__instance);
            indexBuffer?.SetData(indices);
        }
        catch (Exception e)
        {
            // Any failure only logs a warning, and the arrays keep whatever edits were made before
            // it.
            Plugin.Log.LogWarning($"[EasyExchange] 过滤物品选择器失败：{e.Message}");
        }
    }
}
