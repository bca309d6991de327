/*
 * Moves settings that older saves packed into game fields into GameState's dictionaries, then puts
 * those fields back. Run walks every factory. Building settings come from bit-packed
 * working_length and prepare_length values in each entity's animation data. Blackbox settings come
 * from a station's warperMaxCount header plus a bit string spread across three other station
 * fields. Each migrated entity or station then has its borrowed fields reset, to the prefab's
 * animation lengths or to fixed station values. Two Harmony postfixes run after game import: one
 * unlocks the module's recipes when its tech is already unlocked, the other grows super miner and
 * blackbox station arrays to current prefab sizes.
 */
using System;
using PelleRex.Buildings.Buildings;
using PelleRex.Buildings.Protos;

namespace PelleRex.Buildings.Persistence
{
    /// <summary>
    /// 旧存档迁移：
    /// ① 把旧版塞进建筑动画字段的设置搬进 <see cref="GameState"/> 的字典，<br/>
    /// ② 把旧黑箱设置从物流站字段里读出来，
    /// 迁移完成后把这些字段还原为原版默认值。
    /// </summary>
    internal static class LegacyStateImport
    {
        /// <summary>
        /// 遍历所有星球工厂，迁移建筑和物流站里的旧设置。
        /// </summary>
        public static void Run()
        {
            GameData data = GameMain.data;
            if (data == null || data.factories == null)
            {
                return;
            }
            int machines = 0, blackboxes = 0;
            // Uses the full length of the factories array and skips null slots, rather than
            // relying on a separate factory count.
            for (int i = 0; i < data.factories.Length; i++)
            {
                PlanetFactory factory = data.factories[i];
                if (factory == null)
                {
                    continue;
                }
                machines += ImportFactory(factory);
                blackboxes += ImportStations(factory);
            }
            // The two totals feed only this one log line, and nothing is logged when no entity or
            // station carried old data.
            if (machines > 0 || blackboxes > 0)
            {
                Plugin.Log.LogInfo(string.Format(
                    "旧存档载体迁移完成：建筑 {0} 项，黑箱设置 {1} 项；载体已还原为原版默认值。",
                    machines, blackboxes));
            }
        }

        /// <summary>
        /// These markers are compared against the top 16 bits of an entity's working_length bits,
        /// and each one selects one case of the switch below.
        /// </summary>
        private const int MinerMark = 19291;
        private const int TurretMark = 19034;
        private const int BlackboxMark = 19548;
        private const int EjectorMark = 23130;
        private const int DefenseMark = 19035;
        /// <summary>
        /// Unlike the markers above, this is a single-bit mask (bit 30) tested against
        /// prepare_length.
        /// </summary>
        private const int MachineMark = 1073741824;
        /// <summary>
        /// Compared with the top 16 bits of a station's warperMaxCount to pick out stations that
        /// carry blackbox settings.
        /// </summary>
        private const int CfgMagic = 19266;

        private static int ImportFactory(PlanetFactory f)
        {
            if (f.entityPool == null || f.entityAnimPool == null)
            {
                return 0;
            }
            int migrated = 0;
            int n = Math.Min(f.entityPool.Length, f.entityAnimPool.Length);
            // Slot 0 is skipped, and an entry is used only if its id equals its slot index and its
            // protoId is positive; any other entry is passed over.
            for (int i = 1; i < n; i++)
            {
                EntityData ed = f.entityPool[i];
                if (ed.id != i || ed.protoId <= 0)
                {
                    continue;
                }
                AnimData anim = f.entityAnimPool[i];
                // 设置在 working_length 里：高 16 位是标记，低位是载荷
                int workingBits = (int)BitConverter.ToUInt32(BitConverter.GetBytes(anim.working_length), 0);
                int mark = (workingBits >> 16) & 0xFFFF;
                bool migratedOne = false;
                switch (mark)
                {
                    case MinerMark:
                        // The low 12 bits hold the rate, clamped to 50..300. For example, 20
                        // becomes 50 and 400 becomes 300.
                        int scale = workingBits & 0xFFF;
                        if (scale < 50) scale = 50;
                        if (scale > 300) scale = 300;
                        GameState.MinerRates[GameState.Key(f, i)] = scale;
                        migratedOne = true;
                        break;
                    case TurretMark:
                        // The range is the low byte in tenths, capped below at 15 AU: a byte of
                        // 120 gives 12.0, while 200 gives 20.0 and is cut to 15. Bits 8 and 9 hold
                        // the two attack flags.
                        var turret = new BuildingLogic.TurretConfig
                        {
                            RangeAU = (workingBits & 0xFF) / 10f,
                            AttackRelay = ((workingBits >> 8) & 1) != 0,
                            AttackSpace = ((workingBits >> 9) & 1) != 0,
                        };
                        if (turret.RangeAU > 15f) turret.RangeAU = 15f;
                        GameState.Turrets[GameState.Key(f, i)] = turret;
                        migratedOne = true;
                        break;
                    case BlackboxMark:
                        // A zero target is not stored, but the entity still counts as migrated, so
                        // its animation fields are restored.
                        int target = workingBits & 0xFFFF;
                        if (target > 0)
                        {
                            GameState.BlackboxTargets[GameState.Key(f, i)] = target;
                        }
                        migratedOne = true;
                        break;
                    case EjectorMark:
                        // Only the low two bits are kept, giving a value of 0..3.
                        GameState.Ejectors[GameState.Key(f, i)] = workingBits & 0x3;
                        migratedOne = true;
                        break;
                    case DefenseMark:
                        // 只有两个开关
                        var defense = new BuildingLogic.DefenseConfig
                        {
                            AttackRelay = ((workingBits >> 8) & 1) != 0,
                            AttackSpace = ((workingBits >> 9) & 1) != 0,
                        };
                        GameState.Defenses[GameState.Key(f, i)] = defense;
                        migratedOne = true;
                        break;
                }
                // prepare_length 里带标记位时存的是产物：低 16 位物品 ID，再 5 位数量
                int prepareBits = BitConverter.ToInt32(BitConverter.GetBytes(anim.prepare_length), 0);
                // This test is independent of the switch, so one entity can migrate both a
                // working_length setting and a stored product while still being counted once.
                if ((prepareBits & MachineMark) != 0)
                {
                    int id = prepareBits & 0xFFFF;
                    // For example, prepareBits = 0x40030457 gives item 0x0457 = 1111 and count
                    // (prepareBits >> 16) & 0x1F = 3.
                    int count = (prepareBits >> 16) & 0x1F;
                    // An empty item or count is not written to Machines, but the flag bit alone
                    // still triggers the restore.
                    if (id > 0 && count > 0)
                    {
                        GameState.Machines[GameState.Key(f, i)]
                            = new MachineSlot { ItemId = id, Count = count };
                    }
                    migratedOne = true;
                }
                if (migratedOne)
                {
                    RestoreAnim(f, i, ed.protoId);
                    migrated++;
                }
            }
            return migrated;
        }

        /// <summary>
        /// 迁完后把 working_length / prepare_length 都还原为 PrefabDesc 里的
        /// 原版默认值。
        /// </summary>
        private static void RestoreAnim(PlanetFactory f, int entityId, int protoId)
        {
            // Looks up the item proto for the entity's protoId. Without a prefabDesc the fields
            // are left unchanged, even though the caller has already counted the entity.
            ItemProto ip = LDB.items.Select(protoId);
            PrefabDesc pd = ip == null ? null : ip.prefabDesc;
            if (pd == null)
            {
                return;
            }
            f.entityAnimPool[entityId].working_length = pd.anim_working_length;
            f.entityAnimPool[entityId].prepare_length = pd.anim_prepare_length;
        }

        /// <summary>
        /// 迁一个工厂里带旧黑箱设置的物流站，并把借用的
        /// warperMaxCount / deliveryShips / tripRangeShips / warpEnableDist 还原。
        /// </summary>
        private static int ImportStations(PlanetFactory factory)
        {
            var transport = factory.transport;
            if (transport == null || transport.stationPool == null)
            {
                return 0;
            }
            int migrated = 0;
            StationComponent[] pool = transport.stationPool;
            // Only slots whose station id equals their index are considered. The magic test shifts
            // a signed int, so a negative warperMaxCount stays negative after the shift and never
            // matches.
            for (int i = 0; i < pool.Length; i++)
            {
                StationComponent st = pool[i];
                if (st == null || st.id != i)
                {
                    continue;
                }
                if ((st.warperMaxCount >> 16) != CfgMagic)
                {
                    continue;
                }
                // The four borrowed fields are reset whether or not ReadStationSettings accepted
                // the header, so a station with the magic value but an invalid header is still
                // cleared and counted.
                ReadStationSettings(st, factory);
                st.warperMaxCount = 0;
                st.deliveryShips = 100;
                st.tripRangeShips = 2.4e10;
                st.warpEnableDist = 480000.0;
                migrated++;
            }
            return migrated;
        }

        private static void ReadStationSettings(StationComponent st, PlanetFactory f)
        {
            // Header bits 0-7 hold a product count that must be 1 or 2, bits 8-10 hold flags (bit
            // 0 WorkOn, bit 1 LogisticsOn), and bits 11-15 give the number of 18-bit entries, at
            // most 8. For example, prodUsed 1, flags 3 and entryUsed 2 turn both switches on and
            // read two entries.
            int header = st.warperMaxCount;
            int prodUsed = header & 0xFF;
            int flags = (header >> 8) & 0x07;
            int entryUsed = (header >> 11) & 0x1F;
            if (prodUsed < 1 || prodUsed > 2 || entryUsed > 8)
            {
                return; // 不是黑箱载体（含空记录）
            }
            var s = new BuildingLogic.BlackboxSettings();
            s.WorkOn = (flags & 1) != 0;
            s.LogisticsOn = (flags & 2) != 0;
            for (int i = 0; i < entryUsed; i++)
            {
                // Entry i starts at bit 18*i of the packed string, so eight entries use bits
                // 0..143 of the 160 available. Bits 0-13 hold the item ID; bit 17 marks a raw
                // entry, and otherwise bits 14-16 hold a recipe choice of 0..7.
                ulong entry = GetBits(st, i * 18, 18);
                int id = (int)(entry & 0x3FFFu);
                if (id <= 0)
                {
                    continue;
                }
                if (((entry >> 17) & 1) != 0)
                {
                    s.Raw.Add(id);
                }
                else
                {
                    s.RecipeChoice[id] = (int)((entry >> 14) & 0x7u);
                }
            }
            s.Rehash();
            // Keyed with the station's entityId rather than its index in the station pool.
            GameState.Blackboxes[GameState.Key(f, st.entityId)] = s;
        }

        /// <summary>
        /// 从 deliveryShips（32 位）、tripRangeShips（64 位）、warpEnableDist（64 位）
        /// 依次拼成的位串里，自 <paramref name="bit"/> 起取 <paramref name="length"/> 位。
        /// </summary>
        private static ulong GetBits(StationComponent st, int bit, int length)
        {
            // deliveryShips supplies bits 0-31, the raw IEEE bits of tripRangeShips supply bits
            // 32-95, and those of warpEnableDist supply bits 96-159. For example, bit 18 with
            // length 18 takes bits 18-31 of deliveryShips as result bits 0-13 and bits 0-3 of
            // tripRangeShips as result bits 14-17.
            ulong l0 = (uint)st.deliveryShips;
            ulong l1 = (ulong)BitConverter.DoubleToInt64Bits(st.tripRangeShips);
            ulong l2 = (ulong)BitConverter.DoubleToInt64Bits(st.warpEnableDist);

            ulong result = 0;
            for (int i = 0; i < length; i++)
            {
                int b = bit + i;
                ulong bitVal;
                if (b < 32)
                {
                    bitVal = (l0 >> b) & 1UL;
                }
                else if (b < 32 + 64)
                {
                    bitVal = (l1 >> (b - 32)) & 1UL;
                }
                else
                {
                    bitVal = (l2 >> (b - 32 - 64)) & 1UL;
                }
                // Bits are assembled least significant first, so result bit i is packed bit bit+i.
                result |= bitVal << i;
            }
            return result;
        }

    }

    /// <summary>
    /// 科技已解锁的老存档补解锁本模块的配方。
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(GameHistoryData), "Import")]
    static class Patch_SaveMigration
    {
        /// <summary>
        /// Runs after the history import and unlocks recipes only when the module's tech exists in
        /// techStates and is marked unlocked.
        /// </summary>
        static void Postfix(GameHistoryData __instance)
        {
            try
            {
                // 科技没做出来就不动：这时查出来的配方本该是锁的
                if (!Protos.ProtoInjector.Injected
                    || Protos.ProtoInjector.tech == null
                    || __instance == null)
                {
                    return;
                }
                if (__instance.techStates == null)
                {
                    return;
                }
                if (!__instance.techStates.TryGetValue(
                        Protos.ProtoInjector.tech.ID, out TechState ts)
                    || !ts.unlocked)
                {
                    return;
                }
                int added = 0;
                // Each non-null module recipe that is not yet unlocked gets unlocked and counted.
                // Recipes already unlocked are left alone, so a second import adds nothing.
                for (int i = 0; i < Protos.ProtoInjector.recipes.Length; i++)
                {
                    RecipeProto r = Protos.ProtoInjector.recipes[i];
                    if (r != null && !__instance.RecipeUnlocked(r.ID))
                    {
                        __instance.UnlockRecipe(r.ID);
                        added++;
                    }
                }
                if (added > 0)
                {
                    Plugin.Log.LogInfo("[EasyBuildings] 老存档补解锁配方 "
                        + added + " 条");
                }
            }
            catch (Exception e)
            {
                // Unlike the station patches, failures here are logged every time and do not go
                // through the shared counter.
                Plugin.Log.LogWarning("[EasyBuildings] 存档配方迁移失败：" + e.Message);
            }
        }
    }

    /// <summary>
    /// 老存档里的超级采集机 / 黑箱按当前 PrefabDesc 补齐货格与运输机容量。
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(PlanetTransport), "Import")]
    static class Patch_StationCapacityMigration
    {
        /// <summary>
        /// Runs after each PlanetTransport import and touches only stations whose entity proto is
        /// SuperMiner or SuperBlackbox, taking target sizes from that proto's prefab.
        /// </summary>
        static void Postfix(PlanetTransport __instance)
        {
            try
            {
                PlanetFactory factory = __instance.factory;
                if (factory == null || factory.entityPool == null
                    || __instance.stationPool == null)
                {
                    return;
                }
                int resized = 0;
                // Starts at slot 1, and a station is used only if its id matches its index and its
                // entity ID falls inside the entity pool.
                for (int i = 1; i < __instance.stationPool.Length; i++)
                {
                    StationComponent st = __instance.stationPool[i];
                    if (st == null || st.id != i
                        || st.entityId <= 0 || st.entityId >= factory.entityPool.Length)
                    {
                        continue;
                    }
                    int pid = factory.entityPool[st.entityId].protoId;
                    if (pid != Protos.ProtoInjector.SuperMiner
                        && pid != Protos.ProtoInjector.SuperBlackbox)
                    {
                        continue;
                    }
                    ItemProto ip = LDB.items.Select(pid);
                    PrefabDesc pd = ip != null ? ip.prefabDesc : null;
                    if (pd == null)
                    {
                        continue;
                    }
                    // resized counts changed arrays, not stations, so one station can add up to
                    // three.
                    resized += ResizeStorage(st, pd.stationMaxItemKinds);
                    resized += ResizeDrones(st, pd.stationMaxDroneCount);
                }
                if (resized > 0)
                {
                    Plugin.Log.LogInfo("[EasyBuildings] 老存档建筑容量已补齐（"
                        + resized + " 处）");
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[EasyBuildings] 存档容量迁移失败：" + e.Message);
            }
        }

        /// <summary>
        /// Only ever grows the arrays: new slots after the copied ones hold default StationStore
        /// values. For example, 6 slots with want 12 give 12 slots, and if priorityLocks had 6
        /// entries it gets 12, returning 2.
        /// </summary>
        private static int ResizeStorage(StationComponent st, int want)
        {
            int changed = 0;
            if (st.storage != null && want > st.storage.Length)
            {
                StationStore[] grown = new StationStore[want];
                Array.Copy(st.storage, grown, st.storage.Length);
                st.storage = grown;
                changed++;
            }
            // Locks are sized to the larger of want and the current storage length, so a storage
            // already bigger than want still gets one lock per slot. A null priorityLocks array is
            // left null.
            int lockLen = st.storage != null ? Math.Max(want, st.storage.Length) : want;
            if (st.priorityLocks != null && lockLen > st.priorityLocks.Length)
            {
                StationPriorityLock[] locks = new StationPriorityLock[lockLen];
                Array.Copy(st.priorityLocks, locks, st.priorityLocks.Length);
                st.priorityLocks = locks;
                changed++;
            }
            return changed;
        }

        /// <summary>
        /// Grows workDroneDatas and workDroneOrders together to want, copying the existing entries.
        /// A drone array that is already at or above want is left untouched.
        /// </summary>
        private static int ResizeDrones(StationComponent st, int want)
        {
            if (st.workDroneDatas == null || want <= st.workDroneDatas.Length)
            {
                return 0;
            }
            int old = st.workDroneDatas.Length;
            DroneData[] datas = new DroneData[want];
            Array.Copy(st.workDroneDatas, datas, old);
            st.workDroneDatas = datas;
            LocalLogisticOrder[] orders = new LocalLogisticOrder[want];
            if (st.workDroneOrders != null)
            {
                // Orders are copied only up to the old drone array length, so any orders beyond it
                // are not carried over.
                Array.Copy(st.workDroneOrders, orders,
                           Math.Min(st.workDroneOrders.Length, old));
            }
            st.workDroneOrders = orders;
            // The idle and working counts are kept within the new capacity.
            if (st.idleDroneCount > want)
            {
                st.idleDroneCount = want;
            }
            if (st.workDroneCount > want)
            {
                st.workDroneCount = want;
            }
            return 1;
        }
    }
}
