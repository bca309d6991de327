/*
 * Harmony patches that change how the game's labs and logistics stations behave for this module's
 * buildings. The research prefix multiplies speed only for labs whose entity proto is the module's
 * super lab. The new-station postfix seeds idle drones for super miners and blackboxes. Stations
 * with more than six storage slots have AddItem, UpdateNeeds and the four-argument TakeItem
 * redirected so that every slot is searched and reported; AddItem and TakeItem lock the storage
 * array while they touch it. A finalizer on the entity brief-info panel absorbs the
 * index-out-of-range errors those larger stations can cause.
 */
using System;
using System.Reflection;
using HarmonyLib;
using PelleRex.Framework.Items;
using PelleRex.Buildings.Buildings;
using PelleRex.Buildings.Protos;

namespace PelleRex.Buildings.Patches
{
    /// <summary>
    /// 超级研究站提速：把有电有料时的研究速度抬到 10x。
    /// </summary>
    [HarmonyPatch(typeof(LabComponent), nameof(LabComponent.InternalUpdateResearch))]
    static class Patch_LabResearchSpeed
    {
        // 只抬我们的超级研究站
        static void Prefix(LabComponent __instance, ref float research_speed)
        {
            try
            {
                // A speed of zero or less is passed through unchanged, so the tenfold multiplier
                // never makes an idle lab work. For example, 2 becomes 20 but 0 stays 0.
                if (research_speed <= 0f) return;          // 没电 / 没料 / 矩阵空
                if (!IsOurs(__instance)) return;
                research_speed = research_speed * 10f;
            }
            catch (Exception e)
            {
                // The increment happens after the comparison, so only counter values 0 to 4 log.
                // This counter is shared with the other patches here, so only the first five
                // failures across all of them are written and later ones are dropped silently.
                if (BuildingLogic.ErrorLogged++ < 5)
                    Plugin.Log.LogWarning("[EasyBuildings] 研究站提速 Patch: " + e.Message);
            }
        }

        /// <summary>
        /// Returns true only when both speed fields of the lab are zero and its entity, found
        /// through the factory entity pools, carries the super lab proto ID.
        /// </summary>
        private static bool IsOurs(LabComponent lab)
        {
            // 超级研究站的 speed 与 speedOverride 都是 0，再按实体的 protoId 确认
            if (lab.speed != 0f || lab.speedOverride != 0f) return false;
            int entityId = lab.entityId;
            // An entity ID of zero or less cannot index a real entity slot, so such a lab is
            // rejected before any factory is scanned.
            if (entityId <= 0) return false;
            GameData data = GameMain.data;
            if (data == null || data.factories == null) return false;
            // The entity ID is looked up in the first factory whose slot holds a lab entity with
            // that ID and this lab's id; that factory decides the result.
            for (int i = 0; i < data.factoryCount; i++)
            {
                PlanetFactory f = data.factories[i];
                if (f == null || f.entityPool == null) continue;
                // A factory whose pool is too short for this ID is skipped rather than indexed out
                // of range.
                if (entityId >= f.entityPool.Length) continue;
                ref EntityData e = ref f.entityPool[entityId];
                if (e.id != entityId || e.labId != lab.id) continue;
                return e.protoId == Protos.ProtoInjector.SuperLab;
            }
            return false;
        }
    }

    /// <summary>
    /// 超级采集机 / 黑箱新建时自带运输机：空闲运输机数补到 20，
    /// 不超过运输机上限，也不减少已有的数量。
    /// </summary>
    [HarmonyPatch(typeof(PlanetTransport), nameof(PlanetTransport.NewStationComponent))]
    static class Patch_NewStationDrones
    {
        /// <summary>
        /// Runs after the game builds a station. It reads the entity pool at _entityId, so the
        /// proto check depends on that slot already holding the new entity.
        /// </summary>
        static void Postfix(PlanetTransport __instance, int _entityId,
                            PrefabDesc _desc, StationComponent __result)
        {
            try
            {
                if (!Protos.ProtoInjector.Injected || __result == null || _desc == null)
                {
                    return;
                }
                // Station types whose desc allows no drones are skipped, so seeding only touches
                // stations that have a drone capacity.
                if (_desc.stationMaxDroneCount <= 0)
                {
                    return;
                }
                PlanetFactory factory = __instance.planet != null
                    ? __instance.planet.factory : null;
                if (factory == null || factory.entityPool == null
                    || _entityId <= 0 || _entityId >= factory.entityPool.Length)
                {
                    return;
                }
                int pid = factory.entityPool[_entityId].protoId;
                if (pid != Protos.ProtoInjector.SuperMiner
                    && pid != Protos.ProtoInjector.SuperBlackbox)
                {
                    return;
                }
                // The capacity comes from the station's real drone array when it exists and falls
                // back to the desc maximum. LockedDrones is then clamped to it; for example,
                // LockedDrones 20 with a 10-slot array gives 10.
                int cap = __result.workDroneDatas != null
                    ? __result.workDroneDatas.Length
                    : _desc.stationMaxDroneCount;
                int builtInDrones = BuildingLogic.LockedDrones;
                if (builtInDrones > cap)
                {
                    builtInDrones = cap;
                }
                // The idle count is only ever raised. For example, a station with 30 idle drones
                // and a clamped value of 20 keeps 30.
                if (builtInDrones < __result.idleDroneCount)
                {
                    return;
                }
                __result.idleDroneCount = builtInDrones;
            }
            catch (Exception e)
            {
                if (BuildingLogic.ErrorLogged++ < 5)
                    Plugin.Log.LogWarning("[EasyBuildings] 初始化内置运输机失败：" + e.Message);
            }
        }
    }

    /// <summary>
    /// 超过 6 格的站收货：在全部格里找放着同种物品的格叠进去；
    /// 找不到就回 0。6 格及以下的站走原版。
    /// </summary>
    [HarmonyPatch(typeof(StationComponent), nameof(StationComponent.AddItem))]
    static class Patch_StationAddItemAnySlot
    {
        /// <summary>
        /// Returning false skips the game's AddItem, and __result then tells the caller how many
        /// items were accepted.
        /// </summary>
        static bool Prefix(StationComponent __instance, int itemId, int count,
                           int inc, ref int __result)
        {
            StationStore[] store = __instance.storage;
            // Item IDs of zero or less and a missing storage array also fall through to the game's
            // own method, along with stations of six slots or fewer.
            if (itemId <= 0 || store == null || store.Length <= 6)
            {
                return true;             // 标准站走原版
            }
            try
            {
                // Locks the storage array instance itself. The TakeItem prefix below locks the
                // same array, so an add and a take on one station cannot interleave.
                lock (store)
                {
                    // The first slot whose itemId matches receives the whole count and inc, and
                    // the full count is reported back. Empty slots are never claimed here, so an
                    // item that has no slot yet falls through to the zero result.
                    for (int i = 0; i < store.Length; i++)
                    {
                        if (store[i].itemId == itemId)
                        {
                            store[i].count += count;
                            store[i].inc += inc;
                            __result = count;
                            return false;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (BuildingLogic.ErrorLogged++ < 5)
                {
                    Plugin.Log.LogWarning("[EasyBuildings] 多格站收货 Patch: " + e.Message);
                }
                // After an exception the game's own AddItem runs, so the items are still offered
                // through the normal path.
                return true;
            }
            __result = 0;               // 没格装这种货
            return false;
        }
    }

    /// <summary>
    /// 行星站的格数多于 <c>needs</c> 时，按全部格重写 <c>needs</c>：
    /// 未满的格报它的物品，满了的报 0。星际站不动。
    /// </summary>
    [HarmonyPatch(typeof(StationComponent), nameof(StationComponent.UpdateNeeds))]
    static class Patch_StationNeedsAllSlots
    {
        static void Postfix(StationComponent __instance)
        {
            StationStore[] store = __instance.storage;
            int[] needs = __instance.needs;
            if (store == null || needs == null)
            {
                return;
            }
            if (__instance.isStellar)
            {
                return;
            }
            // Only stations that have more slots than the needs array are rewritten. A six-slot
            // station with a six-entry needs array keeps the array the game built.
            if (store.Length <= needs.Length)
            {
                return;
            }
            // A new array sized to storage replaces the game's array instead of being written into
            // it. For a 12-slot station whose slot 3 is full, entry 3 is 0 and every other slot
            // reports its itemId.
            int[] allNeeds = new int[store.Length];
            for (int i = 0; i < allNeeds.Length; i++)
            {
                allNeeds[i] = store[i].count < store[i].max ? store[i].itemId : 0;
            }
            __instance.needs = allNeeds;
        }
    }

    /// <summary>
    /// 带 <c>_needs</c> 的取货：<c>_needs</c> 超过 6 项时，只要物品在
    /// <c>_needs</c> 里，就从 <c>storage</c> 全格里找有货的格取出；
    /// 不在 <c>_needs</c> 里的物品不取。
    /// </summary>
    [HarmonyPatch]
    static class Patch_StationTakeItemNeeds
    {
        /// <summary>
        /// Resolves the patch target by reflection: it returns the first public instance TakeItem
        /// overload that has exactly four parameters, or null if there is none.
        /// </summary>
        static MethodBase TargetMethod()
        {
            MethodInfo[] methods = typeof(StationComponent).GetMethods(
                BindingFlags.Public | BindingFlags.Instance);
            for (int i = 0; i < methods.Length; i++)
            {
                if (methods[i].Name == "TakeItem" && methods[i].GetParameters().Length == 4)
                {
                    return methods[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Every call with more than six needs is handled entirely here. The prefix returns false
        /// on each such path, leaving _itemId, _count and _inc as the result.
        /// </summary>
        static bool Prefix(StationComponent __instance, ref int _itemId, ref int _count,
                           int[] _needs, out int _inc)
        {
            _inc = 0;
            // 需求不超过 6 项就让原版自己处理
            if (_needs == null || _needs.Length <= 6) return true;

            // A request with no item or a non-positive count goes straight to the zeroed result at
            // the end.
            if (_itemId > 0 && _count > 0)
            {
                bool need = false;
                for (int i = 0; i < _needs.Length; i++)
                {
                    if (_needs[i] == _itemId) { need = true; break; }
                }
                // 只捞 _needs 里的物品
                if (need)
                {
                    StationStore[] store = __instance.storage;   // 局部引用，中途容量变化也安全
                    lock (store)
                    {
                        for (int i = 0; i < store.Length; i++)
                        {
                            // The first slot holding this item with stock is used, even if a later
                            // slot holds more. _count is capped to that slot's count, so asking
                            // for 50 from a slot of 30 returns 30. The slot's count and inc are
                            // passed by reference to ItemStack.SplitInc, whose return value
                            // becomes _inc.
                            if (store[i].itemId == _itemId && store[i].count > 0)
                            {
                                _count = _count < store[i].count ? _count : store[i].count;
                                _itemId = store[i].itemId;
                                _inc = ItemStack.SplitInc(ref store[i].count,
                                                          ref store[i].inc, _count);
                                return false;
                            }
                        }
                    }
                }
            }
            // Reached when the item is not in _needs or no slot has any of it; all outputs are
            // zeroed so the caller sees that nothing was taken.
            _itemId = 0;
            _count = 0;
            _inc = 0;
            return false;
        }
    }

    /// <summary>
    /// 实体简要信息面板遇到多格站可能越界：Finalizer 吞掉
    /// IndexOutOfRangeException，首次记一条警告。
    /// </summary>
    [HarmonyPatch(typeof(UIEntityBriefInfo), "_OnUpdate")]
    static class Patch_BriefInfoGuard
    {
        /// <summary>
        /// Set once the first intercepted exception has been logged. Nothing here resets it, so at
        /// most one warning is written.
        /// </summary>
        static bool _logged;

        /// <summary>
        /// Harmony passes in the exception _OnUpdate threw, or null. Any exception other than
        /// IndexOutOfRangeException is returned and therefore rethrown, while the null returned
        /// below suppresses the out-of-range case.
        /// </summary>
        static System.Exception Finalizer(System.Exception __exception)
        {
            if (!(__exception is System.IndexOutOfRangeException)) return __exception;
            if (!_logged)
            {
                _logged = true;
                try
                {
                    // Reads the non-public icons field from the first UIEntityBriefInfo found in
                    // the scene so its length can be logged, or -1 when it is null. Any failure
                    // while doing this is swallowed, so the warning path itself cannot throw.
                    var icons = HarmonyLib.Traverse.Create(UnityEngine.Object.FindObjectOfType<UIEntityBriefInfo>())
                        .Field("icons").GetValue<System.Array>();
                    Plugin.Log.LogWarning("[EasyBuildings] UIEntityBriefInfo 图标越界已拦截；icons.Length=" + (icons == null ? -1 : icons.Length));
                }
                catch { }
            }
            return null;
        }
    }
}
