/*
 * Two Harmony prefixes adjust station windows for the mod's super miner and super blackbox
 * stations. The first takes over drone-slot clicks on those stations. It only accepts drones from
 * the hand, caps them at the prototype's maximum, and will not release the last LockedDrones idle
 * drones. It returns false to skip the game's handler and true for any other station or on
 * failure. The second runs when a super miner's storage opens the item picker. It gathers the item
 * ids of the factory's veins, the planet's water and the orbited planet's gas items, then starts
 * an ItemPickerFilter limited to that set.
 */
using System;
using PelleRex.Buildings.Buildings;
using PelleRex.Buildings.Protos;
using PelleRex.Framework.Items;
using PelleRex.Framework.UI;
using HarmonyLib;

namespace PelleRex.Buildings.UI
{
    /// <summary>
    /// 超级采矿机 / 超级黑雾探测器的站内运输机存取：只能放入运输机，内置的 20 架不能取出。
    /// </summary>
    [HarmonyPatch(typeof(UIStationWindow), "OnDroneIconClick")]
    internal static class Patch_StationWindowLockedDrones
    {
        /// <summary>
        /// Reads the window's private _stationId field through a Harmony field reference.
        /// </summary>
        private static readonly AccessTools.FieldRef<UIStationWindow, int> StationIdRef =
            AccessTools.FieldRefAccess<UIStationWindow, int>("_stationId");

        /// <summary>
        /// The only item id accepted into the drone slot, and the id handed back when drones are
        /// withdrawn.
        /// </summary>
        private const int DroneItemId = 5001;

        private static bool Prefix(UIStationWindow __instance)
        {
            try
            {
                int id = StationIdRef(__instance);
                var factory = __instance.factory;
                var transport = __instance.transport;
                // A missing factory or transport, or an id outside stationPool, leaves the click
                // to the game's handler.
                if (id <= 0 || factory == null || transport == null || transport.stationPool == null || id >= transport.stationPool.Length)
                    return true;
                var st = transport.stationPool[id];
                // A reused or empty slot (id mismatch) and collector stations also fall through to
                // the original handler.
                if (st == null || st.id != id || st.isCollector || st.isVeinCollector)
                    return true;
                if (!Patch_StationWindowColumns.IsOurStation(__instance, st, ProtoInjector.SuperMiner)
                    && !Patch_StationWindowColumns.IsOurStation(__instance, st, ProtoInjector.SuperBlackbox))
                    return true;

                var player = GameMain.mainPlayer;
                if (player == null) return true;
                // The cap comes from the entity's item prototype. If Select returns null, the cap
                // falls back to 10.
                int max = LDB.items.Select(factory.entityPool[st.entityId].protoId)?.prefabDesc.stationMaxDroneCount ?? 10;

                // 手持物品数量为 0 → 清空后返回
                if (player.inhandItemId > 0 && player.inhandItemCount == 0)
                {
                    // An item id left in hand with a zero count is cleared, and the click is
                    // consumed.
                    player.SetHandItems(0, 0, 0);
                    return false;
                }

                // —— 放入：手持任意物品 ——
                if (player.inhandItemId > 0 && player.inhandItemCount > 0)
                {
                    if (player.inhandItemId != DroneItemId)
                    {
                        UIRealtimeTip.Popup(Localization.Translate("只能放入") + LDB.items.Select(DroneItemId).name);
                        return false;
                    }
                    // Counts both idle and working drones against the cap. For example, with max
                    // 30, 20 idle and 5 working, space is 5; holding 8 gives enter 5 and leaves 3
                    // in hand. The clamp keeps an over-full station from giving a negative space.
                    int space = max - (st.idleDroneCount + st.workDroneCount);
                    if (space < 0) space = 0;
                    int enter = System.Math.Min(player.inhandItemCount, space);
                    if (enter <= 0)
                    {
                        UIRealtimeTip.Popup(Localization.Translate("栏位已满"));
                        return false;
                    }
                    int heldCount = player.inhandItemCount;
                    int heldInc = player.inhandItemInc;
                    // SplitInc works on local copies of count and inc and returns the inc share
                    // that goes with the entering drones. The player's hand is then reduced by
                    // enter and by that inc through the setters below.
                    int incTake = ItemStack.SplitInc(ref heldCount, ref heldInc, enter);
                    st.idleDroneCount += enter;
                    player.AddHandItemCount_Unsafe(-enter);
                    player.SetHandItemInc_Unsafe(player.inhandItemInc - incTake);
                    // Once the hand count reaches zero, the id and inc are reset too, so no empty
                    // stack stays in hand.
                    if (player.inhandItemCount <= 0)
                    {
                        player.SetHandItemId_Unsafe(0);
                        player.SetHandItemCount_Unsafe(0);
                        player.SetHandItemInc_Unsafe(0);
                    }
                    return false;
                }

                // —— 取出：手持为空 ——
                if (player.inhandItemId != 0 || player.inhandItemCount != 0) return true;

                int free = st.idleDroneCount;
                // Only idle drones count, and working drones are never withdrawn. With the locked
                // count at 20, 27 idle drones give take 7.
                int take = free - BuildingLogic.LockedDrones;            // 留 20 架保底
                if (take <= 0)
                {
                    // The tip is shown only when idle drones exist. With none idle, the click is
                    // consumed silently.
                    if (free > 0) UIRealtimeTip.Popup("内置的 " + BuildingLogic.LockedDrones + " 架运输机不能取出");
                    return false;
                }
                if (VFInput.shift || VFInput.control)
                {
                    // Shift or Ctrl sends the drones to the inventory. Only the count actually
                    // added is removed from the station, so a full inventory loses nothing. The
                    // drones leave with zero inc.
                    int added = player.TryAddItemToPackage(DroneItemId, take, 0, false, 0, false);
                    UIItemup.Up(DroneItemId, added);
                    st.idleDroneCount -= added;
                }
                else
                {
                    // Without a modifier, all withdrawable drones go to the hand at once with zero
                    // inc.
                    player.SetHandItemId_Unsafe(DroneItemId);
                    player.SetHandItemCount_Unsafe(take);
                    player.SetHandItemInc_Unsafe(0);
                    st.idleDroneCount -= take;
                }
                return false;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[EasyBuildings] 运输机存取失败：" + ex.Message);
                // On an exception, the game's own drone handling runs instead.
                return true;
            }
        }

    }

    /// <summary>
    /// 超级采矿机：物品筛选按当前星球的资源分布只列出矿脉/流体/气体。
    /// </summary>
    [HarmonyPatch(typeof(UIStationStorage), "OnSelectItemButtonClick")]
    internal static class Patch_MinerItemFilter
    {
        /// <summary>收集星球可采资源加入筛选。</summary>
        private static void Prefix(UIStationStorage __instance)
        {
            // Runs before any check, so a filter left from another station never carries into a
            // picker that is not a super miner's.
            ItemPickerFilter.Cancel();  // 先撤销上一个站的筛选
            try
            {
                var st = __instance.station;
                var statWin = __instance.stationWindow;
                if (st == null || statWin == null) return;
                var factory = statWin.factory;
                // Guards the entityPool index before reading the entity's protoId.
                if (factory == null || factory.entityPool == null || st.entityId <= 0 || st.entityId >= factory.entityPool.Length) return;
                if (factory.entityPool[st.entityId].protoId != ProtoInjector.SuperMiner) return;

                var items = new System.Collections.Generic.HashSet<int>();
                if (factory.veinPool != null)
                    for (int cursor = factory.veinCursor, i = 1; i < cursor && i < factory.veinPool.Length; i++)
                    {
                        int productId = factory.veinPool[i].productId;
                        if (productId > 0) items.Add(productId);
                    }
                var planet = factory.planet;
                if (planet != null)
                {
                    if (planet.waterItemId > 0) items.Add(planet.waterItemId);
                    // Gas items come from the planet this planet orbits, when it has one. Entries
                    // of zero or below are skipped.
                    var gasGiant = planet.orbitAroundPlanet;
                    if (gasGiant != null && gasGiant.gasItems != null)
                        for (int i = 0; i < gasGiant.gasItems.Length; i++) if (gasGiant.gasItems[i] > 0) items.Add(gasGiant.gasItems[i]);
                }
                // The picker shows only the gathered ids, with the mod's own tab hidden.
                ItemPickerFilter.Begin(items, new ItemPickerPolicy { HideModTab = true });
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[EasyBuildings] 采矿机物品筛选取矿脉失败：" + ex.Message); }
        }
    }
}
