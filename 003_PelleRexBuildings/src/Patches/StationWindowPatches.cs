/*
 * Harmony patches for the station window of the mod's SuperMiner and SuperBlackbox buildings, and
 * a whitelist for the item picker. Patch_StationWindowLockedDrones takes over drone icon clicks on
 * those stations. Held drones are stored up to the building's slot count, and an empty hand can
 * take out only the drones above the 20 built in. Item filtering runs in three steps that share
 * two static sets. A select-item click on a SuperMiner fills Pending, UIItemPicker.Popup moves
 * Pending into Allowed, and each RefreshIcons then edits the picker's icon arrays to match
 * Allowed. A null Allowed means no filtering.
 */
using System;
using System.Collections.Generic;
using PelleRex.Buildings.Protos;
using PelleRex.Framework.Items;
using HarmonyLib;
using UnityEngine;

namespace PelleRex.Buildings.Patches {
    /// <summary>
    /// 超级采集器 / 超级防卫站的物流站窗口：点击运输机图标时接管运输机的存取。
    /// 手持运输机时按栏位上限放入；空手时只能取出内置数量以外的运输机。
    /// </summary>
    [HarmonyPatch(typeof(UIStationWindow), "OnDroneIconClick")]
    internal static class Patch_StationWindowLockedDrones {
        /// <summary>
        /// The only item this handler accepts from the hand or gives back.
        /// </summary>
        const int DroneItemId = 5001;

        /// <summary>
        /// Reads the window's private _stationId, which is then used as the index into the
        /// transport's stationPool.
        /// </summary>
        static readonly AccessTools.FieldRef<UIStationWindow, int> StationIdRef =
            AccessTools.FieldRefAccess<UIStationWindow, int>("_stationId");

        /// <summary>
        /// Returning false skips the game's click handler. Every path that is not about one of the
        /// mod's stations, or that throws, returns true so the original runs unchanged.
        /// </summary>
        private static bool Prefix(UIStationWindow __instance) {
            try {
                int id = StationIdRef.Invoke(__instance);
                PlanetFactory f = __instance.factory;
                PlanetTransport tr = __instance.transport;
                // Id 0 and ids past the pool fall back to the game's own behavior.
                if (id <= 0 || f == null || tr == null || tr.stationPool == null || id >= tr.stationPool.Length) {
                    return true;
                }
                StationComponent cmp = tr.stationPool[id];
                // The slot must still hold this same station, and collector stations are left to
                // the game.
                if (cmp == null || cmp.id != id || cmp.isCollector || cmp.isVeinCollector) return true;
                if (!Patch_StationWindowColumns.IsOurStation(__instance, cmp, ProtoInjector.SuperMiner)
                    && !Patch_StationWindowColumns.IsOurStation(__instance, cmp, ProtoInjector.SuperBlackbox)) {
                    return true;
                }
                Player player = GameMain.mainPlayer;
                if (player == null) return true;

                // 建筑原型的运输机栏位数，取不到时按 10
                int cap = LDB.items.Select((int)f.entityPool[cmp.entityId].protoId)
                            ?.prefabDesc.stationMaxDroneCount ?? 10;

                // 手持物品数量为 0 时只清空手持
                if (player.inhandItemId > 0 && player.inhandItemCount == 0) {
                    // A hand that names an item but holds zero of it is cleared, and the click
                    // does nothing else.
                    player.SetHandItems(0, 0, 0);
                    return false;
                }
                // 手持运输机：按剩余栏位放入
                if (player.inhandItemId > 0 && player.inhandItemCount > 0) {
                    // Any other held item is refused with a tip, and the game's handler is still
                    // skipped.
                    if (player.inhandItemId != DroneItemId) {
                        UIRealtimeTip.Popup(Localization.Translate("只能放入") + LDB.items.Select(DroneItemId).name, true, 0);
                        return false;
                    }
                    // Free slots are the cap minus idle and working drones. For example, cap 10
                    // with 6 idle and 2 working leaves 2, so holding 5 places 2 and leaves 3 in
                    // hand.
                    int can = cap - (cmp.idleDroneCount + cmp.workDroneCount);
                    if (can < 0) can = 0;
                    int place = Math.Min(player.inhandItemCount, can);
                    if (place <= 0) {
                        UIRealtimeTip.Popup(Localization.Translate("栏位已满"), true, 0);
                        return false;
                    }
                    int heldCount = player.inhandItemCount;
                    int heldInc = player.inhandItemInc;
                    // SplitInc is given copies of the held count and inc, so the hand changes only
                    // through the calls below. Its return value is what gets subtracted from the
                    // hand's inc.
                    int incSpill = ItemStack.SplitInc(ref heldCount, ref heldInc, place);
                    cmp.idleDroneCount += place;
                    player.AddHandItemCount_Unsafe(-place);
                    player.SetHandItemInc_Unsafe(player.inhandItemInc - incSpill);
                    // When the whole stack went in, the hand is fully reset so no item id is left
                    // with a zero count.
                    if (player.inhandItemCount <= 0) {
                        player.SetHandItemId_Unsafe(0);
                        player.SetHandItemCount_Unsafe(0);
                        player.SetHandItemInc_Unsafe(0);
                    }
                    return false;
                }
                // Only a fully empty hand reaches the withdraw path. Any other mixed hand state is
                // left to the game.
                if (player.inhandItemId != 0 || player.inhandItemCount != 0) return true;

                // 空手：内置的 20 架不能取出，只取多出来的部分
                int onStation = cmp.idleDroneCount;
                // Only idle drones count toward the surplus. For example, 27 idle gives 7 to take,
                // and working drones are never handed out here.
                int surplus = onStation - 20;
                if (surplus <= 0) {
                    // The refusal tip appears only when there are drones on the station. An empty
                    // station gives no message.
                    if (onStation > 0) {
                        UIRealtimeTip.Popup("内置的 " + 20.ToString() + " 架运输机不能取出", true, 0);
                    }
                    return false;
                }

                // With Shift or Ctrl the surplus goes to the inventory, and only the amount
                // TryAddItemToPackage reports as added leaves the station, so a full inventory
                // keeps the rest. Otherwise the whole surplus goes into the hand with zero inc.
                if (VFInput.shift || VFInput.control) {
                    int give = player.TryAddItemToPackage(DroneItemId, surplus, 0, false, 0, false);
                    UIItemup.Up(DroneItemId, give);
                    cmp.idleDroneCount -= give;
                } else {
                    player.SetHandItemId_Unsafe(DroneItemId);
                    player.SetHandItemCount_Unsafe(surplus);
                    player.SetHandItemInc_Unsafe(0);
                    cmp.idleDroneCount -= surplus;
                }
                return false;
            } catch (Exception ex) {
                Plugin.Log.LogWarning("[EasyBuildings] 运输机存取失败：" + ex.Message);
                return true;
            }
        }
    }

    /// <summary>
    /// 超级采集器选择物品时，收集本星球矿脉的产物、海洋物品和所绕行星的气体，
    /// 作为物品选择器的白名单。
    /// </summary>
    [HarmonyPatch(typeof(UIStationStorage), "OnSelectItemButtonClick")]
    internal static class Patch_MinerItemFilter {
        /// <summary>
        /// Whitelist built by the last select-item click on a SuperMiner, waiting for the picker to
        /// open. It is reset to null at the start of every click, so a click on another station
        /// leaves nothing pending.
        /// </summary>
        internal static HashSet<int> Pending;
        /// <summary>
        /// Whitelist of the picker now shown. Null turns filtering off.
        /// </summary>
        internal static HashSet<int> Allowed;

        internal static bool WhitelistActive => Allowed != null;

        private static void Prefix(UIStationStorage __instance) {
            Pending = null;
            try {
                StationComponent cmp = __instance.station;
                UIStationWindow win = __instance.stationWindow;
                if (cmp == null || win == null) return;

                PlanetFactory f = win.factory;
                if (f == null || f.entityPool == null || cmp.entityId <= 0 || cmp.entityId >= f.entityPool.Length) return;
                // Only the SuperMiner prototype gets a whitelist, and Pending stays null for
                // anything else.
                if (f.entityPool[cmp.entityId].protoId != ProtoInjector.SuperMiner) return;

                var candidates = new HashSet<int>();
                if (f.veinPool != null) {
                    // Vein slots from 1 up to veinCursor are scanned, also bounded by the pool
                    // length. Ids of 0 or below are skipped and the set drops duplicates, so ten
                    // iron veins add one entry.
                    int end = f.veinCursor;
                    for (int i = 1; i < end && i < f.veinPool.Length; i++) {
                        int pid = f.veinPool[i].productId;
                        if (pid > 0) candidates.Add(pid);
                    }
                }
                PlanetData p = f.planet;
                if (p != null) {
                    if (p.waterItemId > 0) candidates.Add(p.waterItemId);
                    // Gas items come from the planet this one orbits, not from this planet itself.
                    PlanetData orbit = p.orbitAroundPlanet;
                    if (orbit != null && orbit.gasItems != null) {
                        for (int g = 0; g < orbit.gasItems.Length; g++) {
                            if (orbit.gasItems[g] > 0) candidates.Add(orbit.gasItems[g]);
                        }
                    }
                }
                // Pending is set only after every source is gathered, so an exception part-way
                // leaves it null and the picker unfiltered.
                Pending = candidates;
            } catch (Exception ex) {
                Plugin.Log.LogWarning("[EasyBuildings] 采矿机物品筛选取矿脉失败：" + ex.Message);
            }
        }
    }

    /// <summary>
    /// 选物弹窗打开时启用待定的白名单；不是超级采集器打开的弹窗则不过滤。
    /// </summary>
    [HarmonyPatch(typeof(UIItemPicker), "Popup")]
    internal static class Patch_ItemPickerPopup {
        private static void Prefix() {
            // Each popup consumes Pending. A picker opened without a preceding SuperMiner click
            // gets a null Allowed and shows every item.
            Patch_MinerItemFilter.Allowed = Patch_MinerItemFilter.Pending;
            Patch_MinerItemFilter.Pending = null;
        }
    }

    [HarmonyPatch(typeof(UIItemPicker), "RefreshIcons")]
    internal static class Patch_ItemPickerFilter {
        static readonly AccessTools.FieldRef<UIItemPicker, ItemProto[]> ProtoArrayRef =
            AccessTools.FieldRefAccess<UIItemPicker, ItemProto[]>("protoArray");
        static readonly AccessTools.FieldRef<UIItemPicker, uint[]> IndexArrayRef =
            AccessTools.FieldRefAccess<UIItemPicker, uint[]>("indexArray");
        static readonly AccessTools.FieldRef<UIItemPicker, ComputeBuffer> IndexBufferRef =
            AccessTools.FieldRefAccess<UIItemPicker, ComputeBuffer>("indexBuffer");
        static readonly AccessTools.FieldRef<UIItemPicker, int> CurrentTypeRef =
            AccessTools.FieldRefAccess<UIItemPicker, int>("currentType");

        /// <summary>
        /// Runs after the picker fills its arrays for the current tab and rewrites those arrays in
        /// place. Slots not in the whitelist are emptied, and whitelisted items the game left out
        /// are added.
        /// </summary>
        private static void Postfix(UIItemPicker __instance) {
            HashSet<int> allowed = Patch_MinerItemFilter.Allowed;
            if (allowed == null) return;
            try {
                ItemProto[] protoArr = ProtoArrayRef.Invoke(__instance);
                uint[] indexArr = IndexArrayRef.Invoke(__instance);
                if (protoArr == null || indexArr == null) return;

                // currentType is the picker tab. It falls back to 1 when the field cannot be read
                // or holds a value below 1.
                int type = 1;
                try { type = CurrentTypeRef.Invoke(__instance); } catch { type = 1; }
                if (type < 1) type = 1;

                var shouldShow = new HashSet<int>();
                foreach (int id in allowed) {
                    if (id <= 0) continue;
                    ItemProto proto = LDB.items.Select(id);
                    if (proto == null) continue;
                    // An item belongs to the tab given by GridIndex divided by 1000, so GridIndex
                    // 1101 lands on tab 1 and is dropped from any other tab.
                    if (proto.GridIndex / 1000 != type) continue;
                    // Items not yet unlocked stay hidden even if a vein produces them.
                    if (GameMain.history != null && !GameMain.history.ItemUnlocked(id)) continue;
                    shouldShow.Add(id);
                }

                bool changed = false;
                var present = new HashSet<int>();
                // Each slot whose item is not in shouldShow is cleared by nulling the proto and
                // zeroing the icon index, which is exactly what the free-slot search below looks
                // for.
                for (int i = 0; i < protoArr.Length && i < indexArr.Length; i++) {
                    ItemProto pr = protoArr[i];
                    if (pr == null) continue;
                    if (shouldShow.Contains(pr.ID)) {
                        present.Add(pr.ID);
                    } else {
                        protoArr[i] = null;
                        indexArr[i] = 0u;
                        changed = true;
                    }
                }

                // Allowed items missing from this tab are added with their icon index from the
                // game's icon set. An index of 0 means there is no icon, and the item is skipped.
                uint[] iconIndex = GameMain.iconSet != null ? GameMain.iconSet.itemIconIndex : null;
                if (iconIndex != null) {
                    foreach (int id in shouldShow) {
                        if (id <= 0 || id >= iconIndex.Length) continue;
                        if (present.Contains(id)) continue;
                        uint idx = iconIndex[id];
                        if (idx == 0u) continue;
                        // 缺失的物品放进第一个空位；没有空位就停止
                        int free = -1;
                        for (int i = 0; i < protoArr.Length && i < indexArr.Length; i++) {
                            if (protoArr[i] == null && indexArr[i] == 0u) { free = i; break; }
                        }
                        // Once no empty slot is left, the remaining items are not added.
                        if (free < 0) break;
                        ItemProto add = LDB.items.Select(id);
                        if (add != null) {
                            protoArr[free] = add;
                            indexArr[free] = idx;
                            present.Add(id);
                            changed = true;
                        }
                    }
                }

                // The index buffer is uploaded again only when a slot changed, so the drawn icons
                // match the edited arrays.
                if (!changed) return;
                ComputeBuffer cb = IndexBufferRef.Invoke(__instance);
                if (cb != null) cb.SetData(indexArr);
            } catch (Exception ex) {
                Plugin.Log.LogWarning("[EasyBuildings] 过滤物品选择器失败：" + ex.Message);
            }
        }
    }
}
