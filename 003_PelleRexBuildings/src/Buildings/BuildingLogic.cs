/*
 * Runs the per-tick behaviour of the mod's custom buildings on one planet factory. Tick keeps a
 * roster of entity ids whose proto belongs to the mod and sends each entity to its handler: miner,
 * charger, generator, turret, defense station, sorter, lab, blackbox or ejector. The blackbox path
 * turns a target item into a cached BlackboxTree through the shared RecipeSolver. It keeps station
 * slots for the tree's inputs and outputs, and runs rounds that add work each tick before taking
 * inputs and adding outputs. Persistent per-entity settings live in GameState dictionaries, while
 * runtime caches held here are emptied by ResetRuntimeCaches. Station slot writes raise the shared
 * SlotWrote flag, which FlushStationSlotChanges turns into one traffic refresh.
 */
using System;
using System.Collections.Generic;
using PelleRex.Buildings.Persistence;
using PelleRex.Buildings.Protos;
using HarmonyLib;
using UnityEngine;
namespace PelleRex.Buildings.Buildings
{
    public static class BuildingLogic
    {
        /// <summary>
        /// One row of DescribeTree output. Role holds one of the Role constants. Chosen is the
        /// stored recipe choice index, or -1 when none is stored. IsRaw is true only for an item
        /// that has producers and that the user marked raw. Blocked is BlockedCapacity when the
        /// item appears in the tree's OverflowIds, otherwise 0.
        /// </summary>
        public sealed class BlackboxLine { public int ItemId, Consume, Produce, Role, Count; public List<RecipeProto> Producers; public int Chosen; public bool IsRaw; public int Blocked; }
        /// <summary>
        /// Flattened solver plan for one target under one settings signature, stored as parallel
        /// id/count arrays. Raw comes from plan.External, By from Byprod, Prod from Produced, and
        /// Cons from consumed items other than the target and the externals. OutIds and OutCounts
        /// hold only the target and its output per batch. Instances are shared through TreeCache,
        /// so callers copy the arrays rather than change them.
        /// </summary>
        internal sealed class BlackboxTree { public int Target; public int[] RawIds, RawCounts, OutIds, OutCounts, ByIds, ByCounts, ConsIds, ConsCounts, ProdIds, ProdCounts; public int Ticks; public int[] OverflowIds; }
        /// <summary>
        /// Per-entity snapshot of a tree's arrays, plus WorkTotal (work needed for one round) and
        /// BatchTicks. GetBatchProfile reuses it only while Tree is the very object GetTree
        /// returns. A replanned or re-cached tree therefore forces a fresh copy.
        /// </summary>
        internal sealed class BlackboxBatchProfile
        {
            /// <summary>
            /// Reference to the source tree, compared with ReferenceEquals to decide whether the
            /// copied arrays are still current.
            /// </summary>
            internal BlackboxTree Tree;
            public int Target;
            public int TargetOut;
            public int[] RawIds, RawCounts;
            public int[] ByproductIds, ByproductCounts;
            public int[] ConsumeIds, ConsumeCounts;
            public int[] ProduceIds, ProduceCounts;
            /// <summary>
            /// Work units a round must accumulate before it settles; filled from BlackboxWorkTotal,
            /// so never below 1.
            /// </summary>
            public float WorkTotal;
            public int BatchTicks;
        }
        /// <summary>
        /// Keyed by the combined target, signature and extraKinds value built in GetTree; emptied
        /// entirely once it holds more than 64 trees.
        /// </summary>
        private static readonly Dictionary<long, BlackboxTree> TreeCache = new Dictionary<long, BlackboxTree>();
        /// <summary>
        /// Keyed by planet/entity key; emptied entirely once it holds more than 256 profiles, after
        /// which each blackbox rebuilds its profile on next use.
        /// </summary>
        private static readonly Dictionary<long, BlackboxBatchProfile> BatchProfiles = new Dictionary<long, BlackboxBatchProfile>();
        /// <summary>
        /// Values for BlackboxLine.Role, assigned in EmitTreeLine.
        /// </summary>
        public const int RoleTarget = 0, RoleCrafted = 1, RoleRaw = 2, RoleByproduct = 3;
        /// <summary>
        /// Flag value OverflowOf writes into BlackboxLine.Blocked for items the solver reported as
        /// overflow.
        /// </summary>
        public const byte BlockedCapacity = 1;
        /// <summary>
        /// Lowest slot cap EnsureSlots gives a byproduct, and the fallback cap when a byproduct
        /// slot's max is not positive. It also bounds the ejector's demand slot size.
        /// </summary>
        public const int BlackboxByproductCap = 1000;
        /// <summary>
        /// The drones a super miner or blackbox station is built with; they cannot be taken out.
        /// </summary>
        public const int LockedDrones = 20;
        /// <summary>
        /// Set by every helper that writes station slots. FlushStationSlotChanges clears it and
        /// issues one RefreshStationTraffic, so several writes in a tick cost only one refresh. The
        /// flag is shared across all stations and factories.
        /// </summary>
        private static bool SlotWrote;
        /// <summary>
        /// Returned by GetSettings when an entity has no stored settings. Every setter in this
        /// class clones before changing anything, so this shared instance stays at its defaults.
        /// </summary>
        private static readonly BlackboxSettings DefaultBlackboxSettings = new BlackboxSettings();
        /// <summary>
        /// One solver serves every blackbox. GetTree lowers MaxKinds for a single Plan call and
        /// restores it in a finally block, so other callers always see the configured value.
        /// </summary>
        private static readonly PelleRex.Framework.Recipes.RecipeSolver Solver = new PelleRex.Framework.Recipes.RecipeSolver { MaxKinds = ProtoInjector.BlackboxKinds, SpeedScale = ProtoInjector.BlackboxSpeedScale, MaxRounds = 24 };
        /// <summary>
        /// Status codes GetBlackboxProgress returns for the UI.
        /// </summary>
        public const int BlackboxNoTarget = 0, BlackboxWorkOff = 1, BlackboxWaiting = 2, BlackboxRunning = 3;
        /// <summary>
        /// Slot maintenance in TickBlackbox runs when (gameTick + entity id) is a multiple of 30.
        /// Adding the id spreads blackboxes across different ticks.
        /// </summary>
        private const int BlackboxMaintTicks = 30;
        /// <summary>
        /// Starts far in the past so the first WarnNoSlot call at any non-negative tick passes the
        /// 600-tick throttle.
        /// </summary>
        private static long slotWarnAt = -100000;
        /// <summary>
        /// Caches item display names by id; emptied once it holds more than 512 names.
        /// </summary>
        private static readonly Dictionary<int, string> ItemNameCache = new Dictionary<int, string>();
        /// <summary>
        /// Per-blackbox settings: a recipe choice per item, the set of items treated as raw inputs,
        /// and the work and logistics switches. Signature summarises only RecipeChoice and Raw.
        /// Anyone who edits those collections must call Rehash before the settings are used as a
        /// cache key or compared with a run.
        /// </summary>
        public sealed class BlackboxSettings
        {
            /// <summary>
            /// Item id to producer index; SetRecipeChoice stores indexes masked to 0..7, and
            /// BlackboxPolicy.Choose ignores indexes outside the producer list.
            /// </summary>
            public readonly Dictionary<int, int> RecipeChoice = new Dictionary<int, int>();
            /// <summary>
            /// Items the solver must treat as external inputs instead of crafting; ToggleRaw keeps
            /// this set and RecipeChoice free of shared keys.
            /// </summary>
            public readonly HashSet<int> Raw = new HashSet<int>();
            /// <summary>
            /// Turning work off leaves any run in GameState paused rather than discarded, since the
            /// switch is not part of the signature.
            /// </summary>
            public bool WorkOn = true;
            /// <summary>
            /// When false, EnsureSlot sets each slot's local logic to None; PruneStaleSlots still
            /// sets unrelated stocked slots to Supply.
            /// </summary>
            public bool LogisticsOn;
            public int Signature = 17;   // what Rehash gives with no choices and no raws
            /// <summary>
            /// Adds a term for each entry, so the result does not depend on dictionary or set
            /// enumeration order. Integer overflow wraps silently under C#'s default unchecked
            /// arithmetic.
            /// </summary>
            public void Rehash()
            {
                int h = 17;
                // Each choice adds (item × 73856093) XOR (index × 19349663), so the same item with
                // a different index gives a different term.
                foreach (KeyValuePair<int, int> c in RecipeChoice) h += (c.Key * 73856093) ^ (c.Value * 19349663);
                foreach (int r in Raw) h += r * 83492791;
                Signature = h;
            }
            /// <summary>
            /// Deep copy: the collections are copied entry by entry and Signature is recomputed, so
            /// changes to the copy never reach GameState until WriteSettings stores it.
            /// </summary>
            public BlackboxSettings Clone()
            {
                BlackboxSettings s = new BlackboxSettings();
                foreach (KeyValuePair<int, int> c in RecipeChoice) s.RecipeChoice[c.Key] = c.Value;
                foreach (int r in Raw) s.Raw.Add(r);
                s.WorkOn = WorkOn;
                s.LogisticsOn = LogisticsOn;
                s.Rehash();
                return s;
            }
        }

        /// <summary>
        /// Adapts BlackboxSettings to the solver's policy interface. With null settings the
        /// signature is 0, nothing is raw, and the first producer is always chosen.
        /// </summary>
        private sealed class BlackboxPolicy : PelleRex.Framework.Recipes.IRecipePolicy
        {
            private readonly BlackboxSettings cfg;
            public BlackboxPolicy(BlackboxSettings settings) { cfg = settings; }
            /// <summary>
            /// Passes the settings signature to the solver, presumably for its own caching; 0 when
            /// there are no settings.
            /// </summary>
            public int Signature { get { return cfg != null ? cfg.Signature : 0; } }
            public bool IsRaw(int itemId) { return cfg != null && cfg.Raw.Contains(itemId); }
            /// <summary>
            /// Returns the stored index only when it is a valid position in producers; otherwise 0.
            /// For example, a stored index of 3 with two producers falls back to 0.
            /// </summary>
            public int Choose(int itemId, List<RecipeProto> producers)
            {
                if (cfg == null) return 0;
                int c;
                if (cfg.RecipeChoice.TryGetValue(itemId, out c) && c >= 0 && c < producers.Count) return c;
                return 0;
            }
        }
        /// <summary>
        /// Counts warnings from several catch blocks; each logs only while the count before
        /// incrementing is below 5. ResetRuntimeCaches does not reset it.
        /// </summary>
        public static int ErrorLogged;
        /// <summary>
        /// Incremental list of mod entity ids on one planet. Scanned is the next pool index to
        /// inspect. Cursor and Count record entityCursor and entityCount as last seen. RebuiltTick
        /// is when Ids was last cleared.
        /// </summary>
        private sealed class PlanetRoster { public int Scanned, Cursor, Count; public long RebuiltTick; public readonly List<int> Ids = new List<int>(); }
        /// <summary>
        /// One roster per planet id, created on the first Tick for that planet.
        /// </summary>
        private static readonly Dictionary<int, PlanetRoster> Rosters = new Dictionary<int, PlanetRoster>();
        /// <summary>
        /// Base amounts per miner cycle for gas, water and each vein product; AmountOf scales them
        /// by efficiency and rounds, with a minimum of 1.
        /// </summary>
        private const int GasPerTick = 1;
        private const int WaterPerTick = 1;
        private const int VeinPerTick = 3;
        /// <summary>
        /// Per miner key, the vein index MineProduct resumes from for each product, so successive
        /// cycles rotate over matching veins.
        /// </summary>
        private static readonly Dictionary<long, Dictionary<int, int>> VeinCursor = new Dictionary<long, Dictionary<int, int>>();
        /// <summary>
        /// Per miner key, the fractional vein depletion left over between cycles; shared by all
        /// products of that miner.
        /// </summary>
        private static readonly Dictionary<long, float> CostAcc = new Dictionary<long, float>();
        /// <summary>
        /// Last target each blackbox ticked with; TickBlackbox compares it with the current target
        /// to detect a switch.
        /// </summary>
        private static readonly Dictionary<long, int> BlackboxLastTarget = new Dictionary<long, int>();
        /// <summary>
        /// Runs before a blackbox is removed, in an order that matters. An in-flight round's held
        /// inputs go back into storage first, so the slot pass below sees them. Water slots are
        /// then emptied, and naturally occurring raw items are emptied only if a vein takes them
        /// back. Installed machines are stored into the station, falling back to the player's
        /// package, and their record is cleared. The last step drops every GameState entry for the
        /// entity.
        /// </summary>
        public static void BeforeBlackboxDemolish(PlanetFactory f, int entityId)
        {
            if (!IsBlackbox(f, entityId)) return;
            StationComponent st = StationOf(f, entityId);
            long key = GameState.Key(f, entityId);
            BlackboxRunState run;
            if (st != null && GameState.BlackboxRuns.TryGetValue(key, out run) && run != null)
            {
                RefundBlackboxRound(st, run);
                GameState.BlackboxRuns.Remove(key);
            }
            if (st != null && st.storage != null)
            {
                for (int i = 0; i < st.storage.Length; i++)
                {
                    int item = st.storage[i].itemId;
                    // IsWater is tested first, so water stock is dropped without touching veins.
                    // Other natural raw stock stays in its slot when RefundToVein finds no vein
                    // with that product.
                    if (item > 0 && st.storage[i].count > 0 &&
                        (IsWater(f, item) || (IsNaturalRaw(item) && RefundToVein(f, item, st.storage[i].count))))
                        ResetSlot(st, i, 0, 0);
                }
                // GetMachineItem and GetMachineCount return 0 unless a valid assembler record
                // exists, so a missing or invalid record skips this block.
                int mItem = GetMachineItem(f, entityId);
                int mCount = GetMachineCount(f, entityId);
                if (mItem > 0 && mCount > 0)
                {
                    // StoreAddOvershoot ignores slot max and, with no free slot, hands the items
                    // to the player.
                    int over = StoreAddOvershoot(st, mItem, mCount, ProtoInjector.BlackboxItemCount);
                    int refund = mCount - over;
                    if (refund > 0) GiveToPlayer(mItem, refund);
                    SetMachine(f, entityId, 0, 0);
                }
                // One flush covers all the slot resets and additions above.
                FlushStationSlotChanges(f);
            }
            // Done after the station work, which needs the run record that this call deletes.
            ForgetBlackboxState(f, entityId);
        }
        /// <summary>
        /// Adds to the main player's package. Only the count AddItemStacked reports as added is
        /// announced through NotifyPackageAddItem. Exceptions are logged as warnings rather than
        /// thrown.
        /// </summary>
        private static void GiveToPlayer(int itemId, int count)
        {
            Player p = GameMain.mainPlayer;
            if (p == null || p.package == null || count <= 0) return;
            try
            {
                int inc, addCount = p.package.AddItemStacked(itemId, count, 0, out inc);
                if (addCount > 0) p.NotifyPackageAddItem(itemId, addCount, 0);
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[EasyBuildings] 拆除返还进背包失败：" + ex.Message); }
        }
        /// <summary>
        /// Removes target, settings, run, machine and last-target entries for one blackbox.
        /// BatchProfiles and TreeCache entries are left alone.
        /// </summary>
        private static void ForgetBlackboxState(PlanetFactory f, int entityId)
        {
            long key = GameState.Key(f, entityId);
            GameState.BlackboxTargets.Remove(key);
            GameState.Blackboxes.Remove(key);
            GameState.BlackboxRuns.Remove(key);
            GameState.Machines.Remove(key);
            BlackboxLastTarget.Remove(key);
        }
        /// <summary>
        /// Clears miner rate, turret, defense and ejector records plus turret and defense runtime
        /// state. Blackbox state is handled separately by ForgetBlackboxState. Out-of-range ids
        /// return early.
        /// </summary>
        public static void ForgetEntity(PlanetFactory f, int entityId)
        {
            if (f == null || f.entityPool == null || entityId <= 0 || entityId >= f.entityPool.Length) return;
            long k = GameState.Key(f, entityId);
            GameState.MinerRates.Remove(k);
            GameState.Turrets.Remove(k);
            GameState.Defenses.Remove(k);
            GameState.Ejectors.Remove(k);
            ForgetDefenseState(f, entityId);
            ForgetTurretState(f, entityId);
        }
        /// <summary>
        /// Returns the normal tree unless unrelated stocked slots leave too few slots for it. Kinds
        /// needed are raws plus byproducts plus one for the target plus parked slots. If that
        /// exceeds BlackboxKinds, the solver replans with that many fewer kinds. Example: 4 raws, 1
        /// byproduct, the target and 3 parked slots give 9, which is compared with BlackboxKinds.
        /// </summary>
        private static BlackboxTree GetTreeForSlots(PlanetFactory f, int target, BlackboxSettings cfg, StationComponent st)
        {
            BlackboxTree full = GetTree(target, cfg);
            if (full == null || st == null) return full;
            int parked = CountParkedKinds(st, full);
            if (parked <= 0) return full;
            // The 1 counts the target's own slot.
            if (full.RawIds.Length + full.ByIds.Length + 1 + parked <= ProtoInjector.BlackboxKinds) return full;
            // The parked count goes into the tree cache key, so each count gets its own cached
            // plan.
            return GetTree(target, cfg, parked);
        }
        /// <summary>
        /// Counts slots, not distinct items, that hold stock of something the tree does not use as
        /// target, raw or byproduct. Two slots of the same unrelated item count twice.
        /// </summary>
        private static int CountParkedKinds(StationComponent st, BlackboxTree tree)
        {
            int parked = 0;
            for (int i = 0; i < st.storage.Length; i++)
            {
                int it = st.storage[i].itemId;
                if (it > 0 && st.storage[i].count > 0
                    && it != tree.Target && !Contains(tree.RawIds, it) && !Contains(tree.ByIds, it))
                    parked++;
            }
            return parked;
        }
        /// <summary>
        /// Called when the stored target differs from the last one ticked. An in-flight round's
        /// held inputs are refunded and the run dropped. Work and logistics are then switched off,
        /// so the player must re-enable them for the new target. Slots are cleaned against the new
        /// target's tree and the new target is recorded.
        /// </summary>
        private static void SwitchBlackboxTarget(PlanetFactory f, ref EntityData e, StationComponent st,
            long key, int newTarget)
        {
            BlackboxRunState run;
            if (GameState.BlackboxRuns.TryGetValue(key, out run) && run != null)
            {
                RefundBlackboxRound(st, run);
                GameState.BlackboxRuns.Remove(key);
            }
            // Cloned so neither the stored object nor the shared default is changed before
            // WriteSettings replaces it.
            BlackboxSettings cfg = GetSettings(f, e.id).Clone();
            cfg.LogisticsOn = false;
            cfg.WorkOn = false;
            // WorkOn and LogisticsOn are not part of the signature, so this keeps Signature equal
            // to the unchanged choices and raws.
            cfg.Rehash();
            WriteSettings(f, e.id, cfg);
            BlackboxTree newTree = GetTree(newTarget, cfg);
            // A target with no plan skips slot cleanup, leaving the station as it was.
            if (newTree != null) CleanupSlotsForTargetSwitch(f, st, newTree);
            BlackboxLastTarget[key] = newTarget;
            FlushStationSlotChanges(f);
        }
        /// <summary>
        /// Every slot not used by the new tree is handled. An empty slot is freed. Water, or a
        /// natural raw item a vein accepts back, is dropped and the slot freed. Any other stocked
        /// item stays as local Supply with remote logic None, so it can drain away. Slots are then
        /// reordered so the tree's items come first.
        /// </summary>
        private static void CleanupSlotsForTargetSwitch(PlanetFactory f, StationComponent st, BlackboxTree tree)
        {
            for (int i = 0; i < st.storage.Length; i++)
            {
                int it = st.storage[i].itemId;
                // Items the new tree uses keep their slots, counts and logic untouched.
                if (it <= 0 || it == tree.Target || Contains(tree.RawIds, it) || Contains(tree.ByIds, it)) continue;
                if (st.storage[i].count <= 0)
                {
                    ResetSlot(st, i, 0, 0);
                }
                else if (IsWater(f, it) || (IsNaturalRaw(it) && RefundToVein(f, it, st.storage[i].count)))
                {
                    ResetSlot(st, i, 0, 0);
                }
                else
                {
                    st.storage[i].localLogic = ELogisticStorage.Supply;
                    st.storage[i].remoteLogic = ELogisticStorage.None;
                    SlotWrote = true;
                }
            }
            // Runs after the loop so freed slots count as empty during reordering.
            RelocateSlots(st, tree);
        }
        /// <summary>
        /// Reorders the storage array in place. Slots used by the tree come first, ordered target,
        /// byproducts, raws, then other tree items. Empty slots follow, and unrelated items go
        /// last. Relative order within each group is kept. Every slot lands in exactly one group,
        /// so the write index ends at the array length.
        /// </summary>
        private static void RelocateSlots(StationComponent st, BlackboxTree tree)
        {
            StationStore[] arr = st.storage;
            List<StationStore> active = new List<StationStore>(arr.Length);
            List<StationStore> empty = new List<StationStore>();
            List<StationStore> others = new List<StationStore>();
            bool ranked = false;
            // Scanning once per rank gives rank-major order while keeping original slot order
            // within a rank, since RankOf returns a single rank per item.
            for (int rank = 0; rank < 4; rank++)
                for (int i = 0; i < arr.Length; i++)
                {
                    StationStore s = arr[i];
                    if (s.itemId > 0 && RankOf(tree, s.itemId) == rank) active.Add(s);
                }
            for (int i = 0; i < arr.Length; i++)
            {
                StationStore s = arr[i];
                if (s.itemId <= 0) empty.Add(s);
                else if (RankOf(tree, s.itemId) < 0) others.Add(s);
            }
            // With no unrelated items the array is left exactly as it was.
            if (others.Count == 0) return;
            int w = 0;
            for (int i = 0; i < active.Count; i++) arr[w++] = active[i];
            // Slots from here on are the empty and unrelated ones, whose order counters are zeroed
            // below.
            int hintStart = w;
            for (int i = 0; i < empty.Count; i++) arr[w++] = empty[i];
            for (int i = 0; i < others.Count; i++) arr[w++] = others[i];
            for (int i = 0; i < arr.Length; i++)
                if (i >= hintStart) { arr[i].localOrder = 0; arr[i].remoteOrder = 0; }
            if (active.Count + empty.Count + others.Count > 0) ranked = true;
            if (ranked) SlotWrote = true;
        }
        /// <summary>
        /// Rank 0 target, 1 byproduct, 2 raw, 3 any other item the tree consumes or produces, -1
        /// for items the tree does not use.
        /// </summary>
        private static int RankOf(BlackboxTree tree, int itemId)
        {
            if (itemId == tree.Target) return 0;
            if (Contains(tree.ByIds, itemId)) return 1;
            if (Contains(tree.RawIds, itemId)) return 2;
            if (TreeConsume(tree, itemId) > 0 || TreeProduce(tree, itemId) > 0) return 3;
            return -1;
        }
        private static bool IsWater(PlanetFactory f, int itemId)
        { return f != null && f.planet != null && f.planet.waterItemId > 0 && f.planet.waterItemId == itemId; }
        /// <summary>
        /// An item counts as naturally occurring when no recipe produces it.
        /// </summary>
        private static bool IsNaturalRaw(int itemId) { return itemId > 0 && Producers(itemId).Count == 0; }
        /// <summary>
        /// Returns the items to the first live vein, scanning indices 1 to min(veinCursor, pool
        /// length) - 1, whose product matches, and refreshes that vein's group. Returns false when
        /// no such vein exists, so callers keep the stock.
        /// </summary>
        private static bool RefundToVein(PlanetFactory f, int itemId, int count)
        {
            if (f == null || f.veinPool == null || itemId <= 0 || count <= 0) return false;
            int limit = Math.Min(f.veinCursor, f.veinPool.Length);
            for (int i = 1; i < limit; i++)
            {
                if (f.veinPool[i].id != i || f.veinPool[i].productId != itemId) continue;
                // If adding would pass int.MaxValue the vein is left unchanged but true is still
                // returned, so callers clear the slot.
                if (f.veinPool[i].amount > int.MaxValue - count) return true;
                VeinData v = f.veinPool[i];
                v.amount += count;
                f.veinPool[i] = v;
                // The group is recalculated after writing back the vein's new amount.
                f.RecalculateVeinGroup(v.groupIndex);
                return true;
            }
            return false;
        }
        /// <summary>
        /// Makes sure the target, each byproduct and each raw has a slot with suitable logic. Caps
        /// are BlackboxItemCount for the target, max(BlackboxByproductCap, count × 101) for
        /// byproducts, and max(BlackboxItemCount, count × 101) for raws. Example: a byproduct made
        /// 12 per batch gets max(1000, 1212) = 1212. The cap only applies when a slot is newly
        /// opened.
        /// </summary>
        private static void EnsureSlots(StationComponent st, BlackboxTree tree, bool logistics)
        {
            int scale = 101;
            const int cap = ProtoInjector.BlackboxItemCount;
            if (tree.Target > 0) EnsureSlot(st, tree.Target, cap, ELogisticStorage.Supply, logistics);
            for (int i = 0; i < tree.ByIds.Length; i++)
            {
                // Example: 5 per batch gives max(1000, 505) = 1000.
                int c = Math.Max(BlackboxByproductCap, tree.ByCounts[i] * scale);
                EnsureSlot(st, tree.ByIds[i], c, ELogisticStorage.Supply, logistics);
            }
            for (int i = 0; i < tree.RawIds.Length; i++)
            {
                int c = Math.Max(cap, tree.RawCounts[i] * scale);
                EnsureSlot(st, tree.RawIds[i], c, ELogisticStorage.Demand, logistics);
            }
            // Pruning runs last so freshly opened slots are never treated as stale.
            PruneStaleSlots(st, tree, logistics);
        }
        /// <summary>
        /// Uses the item's existing slot or opens the first empty one with the given cap. With no
        /// empty slot a throttled warning is logged and nothing changes. An existing slot keeps its
        /// max. Only local logic is managed here; remote logic is left as it is.
        /// </summary>
        private static void EnsureSlot(StationComponent st, int itemId, int cap, ELogisticStorage logic, bool logistics)
        {
            int slot = -1;
            for (int i = 0; i < st.storage.Length; i++) if (st.storage[i].itemId == itemId) { slot = i; break; }
            if (slot < 0)
            {
                for (int i = 0; i < st.storage.Length; i++) if (st.storage[i].itemId == 0) { slot = i; break; }
                if (slot < 0) { WarnNoSlot("没有空格，无法为 " + ItemName(itemId) + " 开格（尾部无关物资占用过多）"); return; }
                ResetSlot(st, slot, itemId, cap);
            }
            // With logistics off every managed slot's local logic becomes None.
            ELogisticStorage want = logistics ? logic : ELogisticStorage.None;
            // Skipping unchanged slots keeps SlotWrote, and so traffic refreshes, from firing on
            // every maintenance pass.
            if (st.storage[slot].localLogic == want) return;
            st.storage[slot].localLogic = want;
            SlotWrote = true;
        }
        /// <summary>
        /// Sets every field of the slot, count included, so any stock in it is discarded. Callers
        /// use it on slots with no stock, or after water was dropped or stock returned to a vein.
        /// </summary>
        private static void ResetSlot(StationComponent st, int slot, int itemId, int cap)
        {
            StationStore s = st.storage[slot];
            s.itemId = itemId;
            s.max = cap;
            s.count = 0;
            s.inc = 0;
            s.localOrder = 0;
            s.remoteOrder = 0;
            s.localLogic = ELogisticStorage.None;
            s.remoteLogic = ELogisticStorage.None;
            s.keepMode = 0;
            st.storage[slot] = s;
            // The written slot contents change logistics pairing, so a flush must follow.
            SlotWrote = true;
        }
        /// <summary>
        /// For slots the tree does not use, stocked ones are forced to local Supply so logistics
        /// can drain them, whatever the logistics switch says. Empty ones are freed for future use.
        /// </summary>
        private static void PruneStaleSlots(StationComponent st, BlackboxTree tree, bool logistics)
        {
            for (int i = 0; i < st.storage.Length; i++)
            {
                int it = st.storage[i].itemId;
                if (it == 0 || it == tree.Target || Contains(tree.RawIds, it) || Contains(tree.ByIds, it)) continue;
                if (st.storage[i].count > 0)
                {
                    if (st.storage[i].localLogic != ELogisticStorage.Supply)
                    {
                        st.storage[i].localLogic = ELogisticStorage.Supply;
                        SlotWrote = true;
                    }
                }
                else ResetSlot(st, i, 0, 0);
            }
        }
        /// <summary>
        /// Linear search; a null array contains nothing.
        /// </summary>
        private static bool Contains(int[] arr, int value)
        {
            if (arr == null) return false;
            for (int i = 0; i < arr.Length; i++) if (arr[i] == value) return true;
            return false;
        }
        /// <summary>
        /// Returns the stored machine item only when a record exists, both item and count are
        /// positive, and the item's prefab is an assembler; otherwise 0.
        /// </summary>
        public static int GetMachineItem(PlanetFactory f, int entityId)
        {
            if (f == null || f.entityPool == null || entityId <= 0 || entityId >= f.entityPool.Length) return 0;
            MachineSlot m;
            if (!GameState.Machines.TryGetValue(GameState.Key(f, entityId), out m)) return 0;
            if (m.ItemId <= 0 || m.Count <= 0) return 0;
            ItemProto p = LDB.items.Select(m.ItemId);
            // Rejects records whose item is not an assembler, so a bad entry never adds speed.
            if (p == null || p.prefabDesc == null || !p.prefabDesc.isAssembler) return 0;
            return m.ItemId;
        }
        /// <summary>
        /// Reuses GetMachineItem's checks, so an invalid record reads as zero machines.
        /// </summary>
        public static int GetMachineCount(PlanetFactory f, int entityId)
        {
            if (GetMachineItem(f, entityId) <= 0) return 0;
            MachineSlot m;
            return GameState.Machines.TryGetValue(GameState.Key(f, entityId), out m) ? m.Count : 0;
        }
        /// <summary>
        /// Clamps count to BlackboxMaxMachines before storing. A non-positive item or count removes
        /// the record instead.
        /// </summary>
        public static void SetMachine(PlanetFactory f, int entityId, int itemId, int count)
        {
            if (f == null || f.entityPool == null || entityId <= 0 || entityId >= f.entityPool.Length) return;
            long key = GameState.Key(f, entityId);
            if (itemId > 0 && count > 0)
            {
                if (count > ProtoInjector.BlackboxMaxMachines) count = ProtoInjector.BlackboxMaxMachines;
                GameState.Machines[key] = new MachineSlot { ItemId = itemId, Count = count };
            }
            else GameState.Machines.Remove(key);
        }
        /// <summary>
        /// Adds up to want machines of one assembler item and returns how many were accepted. A
        /// different item already installed gives 0. Example: with 3 places free and want 5, it
        /// adds 3 and returns 3.
        /// </summary>
        public static int AddMachines(PlanetFactory f, int entityId, int itemId, int want)
        {
            if (itemId <= 0 || want <= 0) return 0;
            ItemProto p = LDB.items.Select(itemId);
            if (p == null || p.prefabDesc == null || !p.prefabDesc.isAssembler) return 0;
            int curItem = GetMachineItem(f, entityId);
            int curCount = GetMachineCount(f, entityId);
            if (curItem != 0 && curItem != itemId) return 0;
            // space never exceeds the cap because SetMachine clamps stored counts.
            int space = ProtoInjector.BlackboxMaxMachines - curCount;
            if (space <= 0) return 0;
            int add = want < space ? want : space;
            SetMachine(f, entityId, itemId, curCount + add);
            return add;
        }
        /// <summary>
        /// Returns the removed count with its item through itemId and clears the record; the caller
        /// is responsible for giving the items back.
        /// </summary>
        public static int ClearMachines(PlanetFactory f, int entityId, out int itemId)
        {
            itemId = GetMachineItem(f, entityId);
            int count = GetMachineCount(f, entityId);
            SetMachine(f, entityId, 0, 0);
            return count;
        }
        /// <summary>
        /// speedSum is count × each machine's speed, where speed is assemblerSpeed / 10000 with a
        /// floor of 0.1, or 1 when the proto is missing. Example: 4 machines with assemblerSpeed
        /// 15000 give 4 × 1.5 = 6.0. Count is clamped to BlackboxMaxMachines.
        /// </summary>
        private static void MachineBoost(PlanetFactory f, int entityId, out int count, out float speedSum)
        {
            count = GetMachineCount(f, entityId);
            speedSum = 0f;
            if (count <= 0) return;
            ItemProto p = LDB.items.Select(GetMachineItem(f, entityId));
            float sp = 1f;
            if (p != null && p.prefabDesc != null) sp = Math.Max(0.1f, p.prefabDesc.assemblerSpeed / 10000f);
            if (count > ProtoInjector.BlackboxMaxMachines) count = ProtoInjector.BlackboxMaxMachines;
            speedSum = sp * count;
        }
        /// <summary>
        /// Builds the UI rows for a blackbox's recipe tree. Rows appear in the order target,
        /// consumed intermediates, raws, then byproducts. The shared seen set means each item
        /// appears once, in the first role reached. Target and crafted rows also recurse into their
        /// chosen recipe's inputs, so nested intermediates follow their parent row.
        /// </summary>
        public static List<BlackboxLine> DescribeTree(PlanetFactory f, int entityId)
        {
            List<BlackboxLine> lines = new List<BlackboxLine>();
            int target = GetBlackboxTarget(f, entityId);
            if (target <= 0) return lines;
            BlackboxSettings cfg = GetSettings(f, entityId);
            BlackboxTree tree = GetTree(target, cfg);
            if (tree == null) return lines;
            // Shared across all top-level calls, so an item first met inside the target's
            // recursion is not repeated in a later list.
            HashSet<int> seen = new HashSet<int>();
            EmitTreeLine(tree, cfg, target, RoleTarget, lines, seen, 0);
            for (int i = 0; i < tree.ConsIds.Length; i++) EmitTreeLine(tree, cfg, tree.ConsIds[i], RoleCrafted, lines, seen, 0);
            for (int i = 0; i < tree.RawIds.Length; i++) EmitTreeLine(tree, cfg, tree.RawIds[i], RoleRaw, lines, seen, 0);
            for (int i = 0; i < tree.ByIds.Length; i++) EmitTreeLine(tree, cfg, tree.ByIds[i], RoleByproduct, lines, seen, 0);
            return lines;
        }
        /// <summary>
        /// Adds one row and, for target and crafted items, recurses into the chosen recipe's
        /// inputs. Recursion deeper than DeployPerRebuild (64) stops.
        /// </summary>
        private static void EmitTreeLine(BlackboxTree t, BlackboxSettings cfg, int itemId, int hintRole,
            List<BlackboxLine> lines, HashSet<int> seen, int depth)
        {
            if (itemId <= 0 || depth > DeployPerRebuild) return;
            // HashSet.Add returns false for an item already emitted, which stops cycles and
            // repeats.
            if (!seen.Add(itemId)) return;
            List<RecipeProto> prods = Producers(itemId);
            bool userRaw = prods.Count > 0 && cfg != null && cfg.Raw.Contains(itemId);
            int blocked = OverflowOf(t, itemId);
            int role = hintRole;
            // Role precedence: the tree's target always wins. A byproduct hint is kept next. Items
            // without producers become raw. A tree byproduct that the tree never consumes becomes
            // a byproduct.
            if (itemId == t.Target) role = RoleTarget;
            else if (hintRole == RoleByproduct) role = RoleByproduct;
            else if (prods.Count == 0) role = RoleRaw;
            else if (Contains(t.ByIds, itemId) && TreeConsume(t, itemId) == 0) role = RoleByproduct;
            int cons, prod, count;
            // For the target, Produce is the per-batch output and Consume is whatever of it the
            // tree uses internally.
            if (role == RoleTarget)
            {
                cons = TreeConsume(t, itemId);
                prod = t.OutCounts.Length > 0 ? t.OutCounts[0] : 0;
                count = prod;
            }
            else if (role == RoleByproduct)
            {
                cons = 0;
                prod = TreeByCount(t, itemId);
                count = prod;
            }
            else
            {
                // For crafted or raw rows, the raw per-batch need wins when the item is a tree
                // input; otherwise its consumed amount is used.
                int raw = RawIndex(t, itemId);
                cons = raw >= 0 ? t.RawCounts[raw] : TreeConsume(t, itemId);
                prod = TreeProduce(t, itemId);
                // Count shows the larger of consumption and production, for example consumed 6 and
                // produced 8 shows 8.
                count = Math.Max(cons, prod);
                if (count <= 0) count = cons;
            }
            lines.Add(new BlackboxLine
            {
                ItemId = itemId, Consume = cons, Produce = prod, Count = count, Role = role,
                Producers = prods, Chosen = ChosenIndex(itemId, cfg), IsRaw = prods.Count > 0 && userRaw, Blocked = blocked
            });
            // Raw and byproduct rows are leaves.
            if (role != RoleCrafted && role != RoleTarget) return;
            // Items the user marked raw, or that the solver flagged as overflow, are not expanded.
            if (userRaw || blocked != 0) return;
            int outIdx, per;
            // Uses the same policy as planning, so the expansion follows the recipe the solver
            // picked.
            RecipeProto pr = ChooseProducer(itemId, cfg, out outIdx, out per);
            if (pr == null || pr.Items == null) return;
            for (int i = 0; i < pr.Items.Length; i++)
                EmitTreeLine(t, cfg, pr.Items[i], RoleCrafted, lines, seen, depth + 1);
        }
        /// <summary>
        /// -1 means no stored choice; the solver then uses index 0.
        /// </summary>
        private static int ChosenIndex(int itemId, BlackboxSettings cfg)
        {
            int c;
            return cfg != null && cfg.RecipeChoice.TryGetValue(itemId, out c) ? c : -1;
        }
        /// <summary>
        /// BlockedCapacity when the item is in the tree's overflow list, otherwise 0.
        /// </summary>
        private static int OverflowOf(BlackboxTree t, int itemId)
        {
            if (t.OverflowIds == null) return 0;
            for (int i = 0; i < t.OverflowIds.Length; i++) if (t.OverflowIds[i] == itemId) return BlockedCapacity;
            return 0;
        }
        /// <summary>
        /// Per-batch consumed count of an intermediate, or 0 when absent; TreeProduce and
        /// TreeByCount below work the same way on their arrays.
        /// </summary>
        private static int TreeConsume(BlackboxTree t, int itemId)
        {
            for (int i = 0; i < t.ConsIds.Length; i++) if (t.ConsIds[i] == itemId) return t.ConsCounts[i];
            return 0;
        }
        private static int TreeProduce(BlackboxTree t, int itemId)
        {
            for (int i = 0; i < t.ProdIds.Length; i++) if (t.ProdIds[i] == itemId) return t.ProdCounts[i];
            return 0;
        }
        private static int TreeByCount(BlackboxTree t, int itemId)
        {
            for (int i = 0; i < t.ByIds.Length; i++) if (t.ByIds[i] == itemId) return t.ByCounts[i];
            return 0;
        }
        /// <summary>
        /// Returns this entity's profile while it still refers to the given tree object. Otherwise
        /// it copies the tree's arrays into a fresh profile and caches it. TargetOut falls back to
        /// 1 when the tree lists no outputs.
        /// </summary>
        private static BlackboxBatchProfile GetBatchProfile(PlanetFactory f, int entityId, BlackboxTree tree)
        {
            long key = GameState.Key(f, entityId);
            BlackboxBatchProfile cached;
            if (BatchProfiles.TryGetValue(key, out cached) && cached != null && ReferenceEquals(cached.Tree, tree)) return cached;
            cached = new BlackboxBatchProfile
            {
                Tree = tree,
                Target = tree.Target,
                TargetOut = tree.OutCounts.Length > 0 ? tree.OutCounts[0] : 1,
                RawIds = (int[])tree.RawIds.Clone(),
                RawCounts = (int[])tree.RawCounts.Clone(),
                ByproductIds = (int[])tree.ByIds.Clone(),
                ByproductCounts = (int[])tree.ByCounts.Clone(),
                ConsumeIds = (int[])tree.ConsIds.Clone(),
                ConsumeCounts = (int[])tree.ConsCounts.Clone(),
                ProduceIds = (int[])tree.ProdIds.Clone(),
                ProduceCounts = (int[])tree.ProdCounts.Clone(),
                WorkTotal = BlackboxWorkTotal(tree),
                BatchTicks = tree.Ticks
            };
            // Wholesale clear keeps the dictionary bounded; evicted profiles are rebuilt on next
            // use.
            if (BatchProfiles.Count > 256) BatchProfiles.Clear();
            BatchProfiles[key] = cached;
            return cached;
        }
        private static void ForgetBatchProfile(PlanetFactory f, int entityId)
        {
            BatchProfiles.Remove(GameState.Key(f, entityId));
        }
        /// <summary>
        /// True when the target or any byproduct already holds at least its slot cap: slot max, or
        /// the given fallback when max is not positive. An item with no slot counts 0 against the
        /// fallback and so is not full.
        /// </summary>
        private static bool BlackboxOutputFull(StationComponent st, BlackboxTree tree)
        {
            if (StoreCount(st, tree.Target) >= SlotCap(st, tree.Target, ProtoInjector.BlackboxItemCount)) return true;
            for (int i = 0; i < tree.ByIds.Length; i++)
                if (StoreCount(st, tree.ByIds[i]) >= SlotCap(st, tree.ByIds[i], BlackboxByproductCap)) return true;
            return false;
        }
        private static bool HasSlotFor(StationComponent st, int itemId)
        {
            for (int i = 0; i < st.storage.Length; i++) if (st.storage[i].itemId == itemId) return true;
            return false;
        }
        /// <summary>
        /// Output is blocked when it is full, or when the outputs lacking slots outnumber the empty
        /// slots. Example: target slot present, two byproducts without slots and one empty slot
        /// give need 2 &gt; free 1, so blocked.
        /// </summary>
        private static bool BlackboxOutputBlocked(StationComponent st, BlackboxTree tree)
        {
            if (BlackboxOutputFull(st, tree)) return true;
            int free = 0;
            for (int i = 0; i < st.storage.Length; i++) if (st.storage[i].itemId == 0) free++;
            int need = HasSlotFor(st, tree.Target) ? 0 : 1;
            for (int i = 0; i < tree.ByIds.Length; i++) if (!HasSlotFor(st, tree.ByIds[i])) need++;
            return need > free;
        }
        /// <summary>
        /// Removes raw inputs for n batches from storage. It then records consumption in production
        /// statistics for both intermediates and raws. Intermediates are only counted; they never
        /// pass through storage.
        /// </summary>
        private static void ConsumeBatches(PlanetFactory f, StationComponent st, BlackboxBatchProfile p, int n)
        {
            if (n <= 0) return;
            for (int i = 0; i < p.RawIds.Length; i++)
            {
                int c = p.RawCounts[i];
                // n comes from BlackboxStockBatches just before this call, so the stock normally
                // covers raw count × n.
                if (c > 0) StoreTake(st, p.RawIds[i], c * n);
            }
            for (int i = 0; i < p.ConsumeIds.Length; i++)
                RegisterConsume(f, p.ConsumeIds[i], p.ConsumeCounts[i] * n);
            for (int i = 0; i < p.RawIds.Length; i++)
                RegisterConsume(f, p.RawIds[i], p.RawCounts[i] * n);
        }
        /// <summary>
        /// Opens a round only when output is not blocked and stock covers at least one batch;
        /// otherwise idle power is requested. The new run holds no inputs; they are taken when the
        /// round settles in AdvanceBlackboxRound.
        /// </summary>
        private static void StartBlackboxRound(PlanetFactory f, ref EntityData e, StationComponent st, BlackboxTree tree,
            BlackboxBatchProfile p, BlackboxSettings cfg, long key, int machines)
        {
            if (BlackboxOutputBlocked(st, tree) || BlackboxStockBatches(st, p, machines) <= 0)
            {
                SetBlackboxPower(f, ref e, ProtoInjector.BlackboxIdleEnergy);
                return;
            }
            // Signature ties the run to the current choices and raws; TickBlackbox drops a run
            // whose signature no longer matches.
            BlackboxRunState r = new BlackboxRunState
            {
                Target = tree.Target,
                Signature = cfg.Signature,
                Batches = 0,
                Work = 0f,
                Total = p.WorkTotal,
                Ticks = 0
            };
            // Stored in GameState so the run survives between ticks and across saves handled
            // elsewhere.
            GameState.BlackboxRuns[key] = r;
            SetBlackboxPower(f, ref e, ProtoInjector.BlackboxWorkEnergy);
            FlushStationSlotChanges(f);
        }
        /// <summary>
        /// Each tick adds speed to Work until it reaches Total. Settlement can happen on the same
        /// tick work completes. It waits, at idle power, while output is blocked or stock covers no
        /// batch. Settlement consumes n batches of inputs, adds outputs beyond slot caps, records
        /// statistics and removes the run. Example: Total 300 at speed 7 reaches 301 on the 43rd
        /// tick.
        /// </summary>
        private static void AdvanceBlackboxRound(PlanetFactory f, ref EntityData e, StationComponent st, BlackboxTree tree,
            BlackboxBatchProfile p, long key, BlackboxRunState run, float speed, int machines)
        {
            if (run.Work < run.Total)
            {
                run.Work += speed;
                run.Ticks++;
                if (run.Work < run.Total)
                {
                    SetBlackboxPower(f, ref e, ProtoInjector.BlackboxWorkEnergy);
                    return;
                }
            }
            if (BlackboxOutputBlocked(st, tree))
            {
                SetBlackboxPower(f, ref e, ProtoInjector.BlackboxIdleEnergy);
                return;
            }
            // n is computed at settlement, so it is min(1 + machines, stock ÷ need per raw) at
            // that moment.
            int n = BlackboxStockBatches(st, p, machines);
            if (n <= 0)
            {
                SetBlackboxPower(f, ref e, ProtoInjector.BlackboxIdleEnergy);
                return;
            }
            ConsumeBatches(f, st, p, n);
            // Overshoot adding lets one settlement push a slot past its cap; the full check then
            // blocks the next round.
            StoreAddOvershoot(st, p.Target, p.TargetOut * n, SlotCap(st, p.Target, ProtoInjector.BlackboxItemCount));
            for (int i = 0; i < p.ByproductIds.Length; i++)
                StoreAddOvershoot(st, p.ByproductIds[i], p.ByproductCounts[i] * n,
                    SlotCap(st, p.ByproductIds[i], BlackboxByproductCap));
            // ProduceIds covers every item the plan produces, intermediates included, so
            // statistics count internal crafting too.
            for (int i = 0; i < p.ProduceIds.Length; i++)
                RegisterProduction(f, p.ProduceIds[i], p.ProduceCounts[i] * n);
            for (int i = 0; i < p.ByproductIds.Length; i++)
                RegisterProduction(f, p.ByproductIds[i], p.ByproductCounts[i] * n);
            // Removing the run lets the next tick start a fresh round through StartBlackboxRound.
            GameState.BlackboxRuns.Remove(key);
            SetBlackboxPower(f, ref e, ProtoInjector.BlackboxIdleEnergy);
            FlushStationSlotChanges(f);
        }
        /// <summary>
        /// Puts a run's held raw inputs back into storage, multiplied by max(1, Batches). Runs made
        /// by StartBlackboxRound leave RawIds null, so only runs whose arrays are set return
        /// anything. Overshoot adding means refunded items are never lost to a full slot.
        /// </summary>
        private static void RefundBlackboxRound(StationComponent st, BlackboxRunState run)
        {
            if (st == null || run == null || run.RawIds == null || run.RawCounts == null) return;
            // A zero or negative Batches counts as one batch.
            int batches = Math.Max(1, run.Batches);
            int limit = Math.Min(run.RawIds.Length, run.RawCounts.Length);
            for (int i = 0; i < limit; i++)
            {
                int item = run.RawIds[i];
                int count = run.RawCounts[i] * batches;
                if (item > 0 && count > 0)
                    StoreAddOvershoot(st, item, count, SlotCap(st, item, ProtoInjector.BlackboxItemCount));
            }
        }
        /// <summary>
        /// Returns the stored settings, or the shared default for invalid ids or missing entries.
        /// Callers must clone before changing the result.
        /// </summary>
        public static BlackboxSettings GetSettings(PlanetFactory f, int entityId)
        {
            if (f == null || f.entityPool == null || entityId <= 0 || entityId >= f.entityPool.Length) return DefaultBlackboxSettings;
            BlackboxSettings s;
            return GameState.Blackboxes.TryGetValue(GameState.Key(f, entityId), out s) && s != null ? s : DefaultBlackboxSettings;
        }
        /// <summary>
        /// Stores the object itself, so callers pass a clone they will not change afterwards.
        /// </summary>
        public static void WriteSettings(PlanetFactory f, int entityId, BlackboxSettings s)
        {
            if (f == null || f.entityPool == null || entityId <= 0 || entityId >= f.entityPool.Length || s == null) return;
            GameState.Blackboxes[GameState.Key(f, entityId)] = s;
        }
        /// <summary>
        /// A negative index removes the choice. Otherwise the index is masked to 0..7 and the item
        /// is taken out of Raw, so an item is never both chosen and raw. Example: index 9 is stored
        /// as 1. The new signature makes TickBlackbox refund and drop any running round.
        /// </summary>
        public static void SetRecipeChoice(PlanetFactory f, int entityId, int itemId, int index)
        {
            if (!IsBlackbox(f, entityId)) return;
            BlackboxSettings cfg = GetSettings(f, entityId).Clone();
            if (index < 0) cfg.RecipeChoice.Remove(itemId);
            else { cfg.RecipeChoice[itemId] = index & 7; cfg.Raw.Remove(itemId); }
            cfg.Rehash(); WriteSettings(f, entityId, cfg);
        }
        /// <summary>
        /// Toggles the item in Raw; marking it raw also drops its recipe choice. Rehash changes the
        /// signature, which invalidates the current tree and run.
        /// </summary>
        public static void ToggleRaw(PlanetFactory f, int entityId, int itemId)
        {
            if (!IsBlackbox(f, entityId)) return;
            BlackboxSettings cfg = GetSettings(f, entityId).Clone();
            if (cfg.Raw.Contains(itemId)) cfg.Raw.Remove(itemId);
            else { cfg.Raw.Add(itemId); cfg.RecipeChoice.Remove(itemId); }
            cfg.Rehash(); WriteSettings(f, entityId, cfg);
        }
        /// <summary>
        /// No Rehash, because WorkOn is outside the signature; a running round keeps matching and
        /// simply pauses or resumes.
        /// </summary>
        public static void SetWorkOn(PlanetFactory f, int entityId, bool on)
        {
            if (!IsBlackbox(f, entityId)) return;
            BlackboxSettings cfg = GetSettings(f, entityId).Clone();
            cfg.WorkOn = on;
            WriteSettings(f, entityId, cfg);
        }
        public static void SetLogisticsOn(PlanetFactory f, int entityId, bool on)
        {
            if (!IsBlackbox(f, entityId)) return;
            BlackboxSettings cfg = GetSettings(f, entityId).Clone();
            cfg.LogisticsOn = on;
            WriteSettings(f, entityId, cfg);
        }
        /// <summary>
        /// Checks only the proto id at the entity slot.
        /// </summary>
        public static bool IsBlackbox(PlanetFactory f, int entityId)
        {
            return f != null && f.entityPool != null && entityId > 0 && entityId < f.entityPool.Length &&
                f.entityPool[entityId].protoId == ProtoInjector.SuperBlackbox;
        }
        /// <summary>
        /// 0 for non-blackboxes, missing entries, non-positive ids, and ids the item database does
        /// not know.
        /// </summary>
        public static int GetBlackboxTarget(PlanetFactory f, int entityId)
        {
            if (!IsBlackbox(f, entityId)) return 0;
            int itemId;
            if (!GameState.BlackboxTargets.TryGetValue(GameState.Key(f, entityId), out itemId)) return 0;
            if (itemId <= 0 || LDB.items.Select(itemId) == null) return 0;
            return itemId;
        }
        /// <summary>
        /// Ids outside 1..65535 clear the target. The running round is not touched here;
        /// TickBlackbox notices the change through BlackboxLastTarget.
        /// </summary>
        public static void SetBlackboxTarget(PlanetFactory f, int entityId, int itemId)
        {
            if (!IsBlackbox(f, entityId)) return;
            int val = itemId > 0 && itemId <= ushort.MaxValue ? itemId : 0;
            if (val == 0) GameState.BlackboxTargets.Remove(GameState.Key(f, entityId));
            else GameState.BlackboxTargets[GameState.Key(f, entityId)] = val;
        }
        private static int RawIndex(BlackboxTree t, int itemId)
        {
            for (int i = 0; i < t.RawIds.Length; i++) if (t.RawIds[i] == itemId) return i;
            return -1;
        }
        /// <summary>
        /// Recipes that can produce the item; an empty list marks a naturally occurring item.
        /// </summary>
        public static List<RecipeProto> Producers(int itemId) { return Solver.Producers(itemId); }
        private static RecipeProto ChooseProducer(int itemId, BlackboxSettings cfg, out int outIdx, out int per)
        { return Solver.Choose(itemId, new BlackboxPolicy(cfg), out outIdx, out per); }
        private static BlackboxTree GetTree(int target, BlackboxSettings cfg) { return GetTree(target, cfg, 0); }
        /// <summary>
        /// Plans and caches the tree for target, settings signature and extraKinds. Key = (target ×
        /// 1000003 + signature) × 64 + extraKinds, so extraKinds values below 64 never collide with
        /// a neighbouring signature. A failed plan returns null and is not cached, so it is retried
        /// on every call.
        /// </summary>
        private static BlackboxTree GetTree(int target, BlackboxSettings cfg, int extraKinds)
        {
            long key = (target * 1000003L + (cfg != null ? cfg.Signature : 0)) * 64L + extraKinds;
            BlackboxTree cached;
            if (TreeCache.TryGetValue(key, out cached)) return cached;
            int saved = Solver.MaxKinds;
            // The kind limit shrinks by the parked count but never below 3; the finally block
            // restores it even if planning throws.
            if (extraKinds > 0) Solver.MaxKinds = Math.Max(3, saved - extraKinds);
            PelleRex.Framework.Recipes.RecipePlan plan;
            try { plan = Solver.Plan(target, new BlackboxPolicy(cfg)); }
            finally { Solver.MaxKinds = saved; }
            if (plan == null) return null;
            // At least 1, so every later multiplication by the per-batch output yields a positive
            // amount.
            int outPer = Math.Max(1, plan.OutPer);
            int cons = 0;
            // Counts consumed items other than the target and externals to size the arrays. The
            // identical filter in the fill loop below must match it, or indices would run past the
            // array.
            foreach (KeyValuePair<int, int> kv in plan.Consumed)
                if (kv.Key != target && !plan.External.ContainsKey(kv.Key)) cons++;
            // Ticks is plan.Ticks divided by BlackboxSpeedScale using integer division, at least
            // 1. Example: 600 plan ticks at scale 5 gives 120.
            BlackboxTree t = new BlackboxTree
            {
                Target = target,
                RawIds = new int[plan.External.Count],
                RawCounts = new int[plan.External.Count],
                OutIds = new[] { target },
                OutCounts = new[] { outPer },
                ByIds = new int[plan.Byprod.Count],
                ByCounts = new int[plan.Byprod.Count],
                ConsIds = new int[cons],
                ConsCounts = new int[cons],
                ProdIds = new int[plan.Produced.Count],
                ProdCounts = new int[plan.Produced.Count],
                Ticks = Math.Max(1, plan.Ticks / Math.Max(1, ProtoInjector.BlackboxSpeedScale)),
                OverflowIds = plan.Overflow
            };
            // Each loop refills the parallel arrays in dictionary enumeration order, pairing ids
            // and counts by the same index.
            int i = 0;
            foreach (KeyValuePair<int, int> kv in plan.External) { t.RawIds[i] = kv.Key; t.RawCounts[i] = kv.Value; i++; }
            i = 0;
            foreach (KeyValuePair<int, int> kv in plan.Byprod) { t.ByIds[i] = kv.Key; t.ByCounts[i] = kv.Value; i++; }
            i = 0;
            foreach (KeyValuePair<int, int> kv in plan.Consumed)
                if (kv.Key != target && !plan.External.ContainsKey(kv.Key)) { t.ConsIds[i] = kv.Key; t.ConsCounts[i] = kv.Value; i++; }
            i = 0;
            foreach (KeyValuePair<int, int> kv in plan.Produced) { t.ProdIds[i] = kv.Key; t.ProdCounts[i] = kv.Value; i++; }
            // Wholesale clear bounds the cache; trees already held by profiles stay valid objects.
            if (TreeCache.Count > 64) TreeCache.Clear();
            TreeCache[key] = t;
            return t;
        }
        /// <summary>
        /// Text summary of machine boost. Concurrency is 1 + machines and speed is scale + 0.1 ×
        /// speedSum. Seconds per batch are round(Ticks × scale ÷ speed) ticks over 60. Example:
        /// Ticks 120, scale 5 and speedSum 6 give speed 5.6, about 107 ticks, or 1.78 s.
        /// </summary>
        public static string DescribeBoost(PlanetFactory f, int entityId)
        {
            int target = GetBlackboxTarget(f, entityId);
            if (target <= 0) return "";
            BlackboxTree tree = GetTree(target, GetSettings(f, entityId));
            if (tree == null) return "";
            int n; float speedSum;
            MachineBoost(f, entityId, out n, out speedSum);
            int concurrency = 1 + n;
            float secs = ProtoInjector.BlackboxSpeedScale + 0.1f * speedSum;
            // Rounding adds 0.5 before truncating, with at least 1 tick; the divisor is at least
            // 1.
            float batchSecs = Math.Max(1, (int)(tree.Ticks * ProtoInjector.BlackboxSpeedScale / Math.Max(1f, secs) + 0.5f)) / 60f;
            if (n <= 0) return string.Format("制造机槽空着：1 并发，{0:0.##}x 倍速，单批 {1:0.##} 秒。\n塞入制造台可提升并发与倍速（每台 +1 并发、+单台倍率的 10%，最多 {2} 台）。", ProtoInjector.BlackboxSpeedScale, batchSecs, ProtoInjector.BlackboxMaxMachines);
            return string.Format("塞入制造台 {0} 台：{1} 并发，{2:0.##}x 倍速，单批 {3:0.##} 秒。", n, concurrency, secs, batchSecs);
        }
        /// <summary>
        /// One shared timestamp throttles these warnings to one per 600 ticks across all stations.
        /// </summary>
        private static void WarnNoSlot(string what)
        {
            long now = GameMain.gameTick;
            if (now - slotWarnAt < 600) return;
            slotWarnAt = now;
            Plugin.Log.LogWarning("[EasyBuildings] 超级黑箱仓储格不足：" + what);
        }
        /// <summary>
        /// Takes from every slot holding the item, in slot order, until count is met; returns the
        /// amount actually taken, which may be less.
        /// </summary>
        private static int StoreTake(StationComponent st, int itemId, int count)
        {
            int taken = 0;
            for (int i = 0; i < st.storage.Length && taken < count; i++)
            {
                if (st.storage[i].itemId != itemId) continue;
                int d = Math.Min(count - taken, st.storage[i].count);
                st.storage[i].count -= d;
                taken += d;
            }
            return taken;
        }
        /// <summary>
        /// Does nothing unless a slot write happened. The flag is cleared before the refresh, so a
        /// throwing refresh is not retried each tick. Failures log only while ErrorLogged is below
        /// 5.
        /// </summary>
        private static void FlushStationSlotChanges(PlanetFactory f)
        {
            if (!SlotWrote || f == null || f.transport == null) return;
            SlotWrote = false;
            try { f.transport.RefreshStationTraffic(0); }
            catch (Exception ex) { if (ErrorLogged++ < 5) Plugin.Log.LogWarning("[EasyBuildings] 重建物流配对失败：" + ex.Message); }
        }
        /// <summary>
        /// Adds to the first slot holding the item, up to that slot's max, or cap when max is not
        /// positive, and returns the amount added. With no slot it claims the first empty one as
        /// local Supply with max cap. Returns 0 when the slot is full or no slot is free.
        /// </summary>
        private static int StoreAdd(StationComponent st, int itemId, int count, int cap)
        {
            if (count <= 0 || itemId <= 0) return 0;
            for (int i = 0; i < st.storage.Length; i++)
            {
                if (st.storage[i].itemId != itemId) continue;
                // Only the first matching slot is filled; a second slot of the same item is never
                // reached.
                int maxC = st.storage[i].max > 0 ? st.storage[i].max : cap;
                int add = Math.Min(count, maxC - st.storage[i].count);
                if (add <= 0) return 0;
                st.storage[i].count += add;
                return add;
            }
            for (int i = 0; i < st.storage.Length; i++)
            {
                if (st.storage[i].itemId != 0) continue;
                st.storage[i].itemId = itemId;
                st.storage[i].max = cap;
                st.storage[i].localLogic = ELogisticStorage.Supply;
                st.storage[i].remoteLogic = ELogisticStorage.None;
                int add = Math.Min(count, cap);
                st.storage[i].count = add;
                SlotWrote = true;
                return add;
            }
            return 0;
        }
        /// <summary>
        /// Same as above with a default cap of 10000.
        /// </summary>
        private static int StoreAdd(StationComponent st, int itemId, int count)
        { return StoreAdd(st, itemId, count, 10000); }
        /// <summary>
        /// Adds the full count whatever the slot's max: first to an existing slot, else to a new
        /// local Supply slot capped at cap, else into the player's package with a warning. Returns
        /// count in every case where both arguments are positive.
        /// </summary>
        private static int StoreAddOvershoot(StationComponent st, int itemId, int count, int cap)
        {
            if (count <= 0 || itemId <= 0) return 0;
            // No max check here, so counts can exceed max; the output-full checks rely on that to
            // block further rounds.
            for (int i = 0; i < st.storage.Length; i++)
                if (st.storage[i].itemId == itemId) { st.storage[i].count += count; return count; }
            for (int i = 0; i < st.storage.Length; i++)
            {
                if (st.storage[i].itemId != 0) continue;
                st.storage[i].itemId = itemId;
                st.storage[i].max = cap;
                st.storage[i].localLogic = ELogisticStorage.Supply;
                st.storage[i].remoteLogic = ELogisticStorage.None;
                st.storage[i].count = count;
                SlotWrote = true;
                return count;
            }
            GiveToPlayer(itemId, count);
            WarnNoSlot("装不下 " + ItemName(itemId) + " × " + count + "，已直接放进玩家背包");
            return count;
        }
        /// <summary>
        /// Station component for the entity, or null when any pool is missing or the station id is
        /// out of range.
        /// </summary>
        public static StationComponent StationOf(PlanetFactory f, int entityId)
        {
            if (f == null || f.entityPool == null || f.transport == null) return null;
            if (entityId <= 0 || entityId >= f.entityPool.Length) return null;
            int sid = f.entityPool[entityId].stationId;
            if (sid <= 0 || sid >= f.transport.stationPool.Length) return null;
            return f.transport.stationPool[sid];
        }
        /// <summary>
        /// Fills UI progress values and returns a status code. Without a matching run, periodTicks
        /// is an estimate from the profile. With a run of the same target and signature, ratio is
        /// elapsed ÷ (elapsed + remaining) and remainTicks is the remaining work over speed,
        /// rounded up. Example: Total 600, speed 6, Work 300 and Ticks 50 give remain 50 and ratio
        /// 0.5.
        /// </summary>
        public static int GetBlackboxProgress(PlanetFactory f, int entityId, out float ratio, out int periodTicks, out int remainTicks, out string reason)
        {
            ratio = 0f; periodTicks = 0; remainTicks = 0; reason = "";
            int target = GetBlackboxTarget(f, entityId);
            if (target <= 0) return BlackboxNoTarget;
            StationComponent st = StationOf(f, entityId);
            if (st == null) return BlackboxWaiting;
            BlackboxSettings cfg = GetSettings(f, entityId);
            BlackboxTree tree = GetTree(target, cfg);
            // With no plan the status is waiting, or work-off when the switch is off.
            if (tree == null) return cfg.WorkOn ? BlackboxWaiting : BlackboxWorkOff;
            int n; float speedSum;
            MachineBoost(f, entityId, out n, out speedSum);
            float s = BlackboxSpeed(speedSum);
            BlackboxBatchProfile p = GetBatchProfile(f, entityId, tree);
            // Round length estimate: WorkTotal ÷ speed, rounded to nearest, at least 1 tick.
            periodTicks = Math.Max(1, (int)(p.WorkTotal / s + 0.5f));
            BlackboxRunState run;
            // Same validity rule TickBlackbox uses: a run for another target or signature is
            // treated as absent.
            if (GameState.BlackboxRuns.TryGetValue(GameState.Key(f, entityId), out run) && run != null && run.Target == target && run.Signature == cfg.Signature)
            {
                float total = Math.Max(1f, run.Total);
                periodTicks = Math.Max(1, (int)(total / s + 0.5f));
                // Work is done but the round has not settled, so the reason explains what blocks
                // settlement.
                if (run.Work >= run.Total)
                {
                    ratio = 1f;
                    remainTicks = 0;
                    if (!cfg.WorkOn) return BlackboxWorkOff;
                    reason = BlackboxOutputBlocked(st, tree) ? "本轮已完成，产物/副产物格已满（或 12 格被占满），等清格" : BlackboxWaitReason(st, p, n);
                    return BlackboxWaiting;
                }
                // Mathf.Max keeps the remaining work non-negative before dividing.
                int remain = (int)Math.Ceiling((Mathf.Max(0f, total - run.Work)) / s);
                int elapsed = Math.Max(0, run.Ticks);
                ratio = elapsed <= 0 ? 0f : Mathf.Clamp01((float)elapsed / (elapsed + Math.Max(0, remain)));
                remainTicks = remain;
                if (!cfg.WorkOn) return BlackboxWorkOff;
                return BlackboxRunning;
            }
            if (!cfg.WorkOn) return BlackboxWorkOff;
            reason = BlackboxWaitReason(st, p, n);
            return BlackboxWaiting;
        }
        /// <summary>
        /// Picks the first reason that applies. A full target slot comes first, then a full
        /// byproduct slot. Next is the first raw whose stock is below one batch, noting when its
        /// slot cap is itself below one batch. Otherwise it reports plain waiting with the batch
        /// count when above one.
        /// </summary>
        private static string BlackboxWaitReason(StationComponent st, BlackboxBatchProfile p, int machines)
        {
            int cap = SlotCap(st, p.Target, ProtoInjector.BlackboxItemCount); int have = StoreCount(st, p.Target);
            if (have >= cap) return "产物已满（" + ItemName(p.Target) + " " + have + "/" + cap + "），等物流拉走";
            for (int i = 0; i < p.ByproductIds.Length; i++)
            {
                int c = SlotCap(st, p.ByproductIds[i], BlackboxByproductCap); int h = StoreCount(st, p.ByproductIds[i]);
                if (h >= c) return "副产物已满（" + ItemName(p.ByproductIds[i]) + " " + h + "/" + c + "）";
            }
            int batches = BlackboxStockBatches(st, p, machines);
            for (int i = 0; i < p.RawIds.Length; i++)
            {
                int need = p.RawCounts[i]; int stock = StoreCount(st, p.RawIds[i]);
                if (stock < need)
                {
                    int slotCap = SlotCap(st, p.RawIds[i], ProtoInjector.BlackboxItemCount);
                    string msg = "缺料（可能是中间产物）：" + ItemName(p.RawIds[i]) + " " + stock + "/" + need;
                    // A slot cap below one batch's need means stock can never reach a full batch
                    // in that slot.
                    if (slotCap < need) msg += "；仓储格上限 " + slotCap + " 小于单批用量 " + need;
                    else if (batches > 1) msg += "（当前原料可造 " + batches + " 批）";
                    return msg;
                }
            }
            return batches > 1 ? "等待中（结算时最多 " + batches + " 批）" : "等待中";
        }
        /// <summary>
        /// Display name from the item database, falling back to the numeric id as text.
        /// </summary>
        private static string ItemName(int itemId)
        {
            string n;
            if (ItemNameCache.TryGetValue(itemId, out n)) return n;
            ItemProto p = LDB.items.Select(itemId);
            n = p != null ? p.Name : itemId.ToString();
            if (ItemNameCache.Count > 512) ItemNameCache.Clear();
            ItemNameCache[itemId] = n;
            return n;
        }
        /// <summary>
        /// Builds the info text. It lists inputs with per-batch counts, then output per batch and
        /// base time from Ticks. With a station it adds the batches current stock allows, the round
        /// time at current speed, and a note about parked slots. An unplannable target returns an
        /// explanation string instead.
        /// </summary>
        public static string DescribeBlackbox(PlanetFactory f, int entityId)
        {
            int target = GetBlackboxTarget(f, entityId);
            if (target <= 0) return "";
            BlackboxTree t = GetTree(target, GetSettings(f, entityId));
            if (t == null) return "该产物无法拆解（需要输入的物品 + 产物 + 副产物超过 " + ProtoInjector.BlackboxKinds + " 格，或没有配方）。";
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append("需要输入（可能是中间产物）：");
            for (int i = 0; i < t.RawIds.Length; i++)
            {
                if (i > 0) sb.Append("、");
                ItemProto p = LDB.items.Select(t.RawIds[i]);
                sb.Append(p != null ? p.Name : t.RawIds[i].ToString());
                sb.Append(" ×").Append(t.RawCounts[i]);
            }
            sb.Append("\n一批产出 ").Append(t.OutCounts[0]).Append(" 个，耗时 ").Append((t.Ticks / 60f).ToString("0.0")).Append(" 秒（5.0x）");
            int mn; float speedSum;
            MachineBoost(f, entityId, out mn, out speedSum);
            StationComponent st = StationOf(f, entityId);
            if (st != null)
            {
                BlackboxBatchProfile p = GetBatchProfile(f, entityId, t);
                int batches = BlackboxStockBatches(st, p, mn);
                float s = BlackboxSpeed(speedSum);
                // Round time in seconds is WorkTotal ÷ speed ÷ 60 ticks per second.
                float roundSecs = p.WorkTotal / s / 60f;
                sb.Append("；按当前原料最多 ").Append(batches).Append(" 批，本轮耗时 ").Append(roundSecs.ToString("0.0")).Append(" 秒");
                int parked = CountParkedKinds(st, t);
                if (parked > 0) sb.Append("\n尾部有 ").Append(parked).Append(" 格与当前目标无关的物资（已设为供给）。");
            }
            sb.Append("。");
            return sb.ToString();
        }
        /// <summary>
        /// Replaces settings with fresh defaults: work on, logistics off, no choices or raws,
        /// signature 17.
        /// </summary>
        public static void ResetSettings(PlanetFactory f, int entityId)
        {
            if (!IsBlackbox(f, entityId)) return;
            BlackboxSettings cfg = new BlackboxSettings();
            cfg.Rehash(); WriteSettings(f, entityId, cfg);
        }
        /// <summary>
        /// First matching slot's max when positive; otherwise, or when no slot exists, the
        /// fallback.
        /// </summary>
        private static int SlotCap(StationComponent st, int itemId, int fallback)
        {
            for (int i = 0; i < st.storage.Length; i++)
                if (st.storage[i].itemId == itemId) return st.storage[i].max > 0 ? st.storage[i].max : fallback;
            return fallback;
        }
        /// <summary>
        /// Sums counts across all slots holding the item.
        /// </summary>
        private static int StoreCount(StationComponent st, int itemId)
        {
            int n = 0;
            for (int i = 0; i < st.storage.Length; i++) if (st.storage[i].itemId == itemId) n += st.storage[i].count;
            return n;
        }
        /// <summary>
        /// Per-tick blackbox driver, in this order. It validates target and station and handles a
        /// target switch. It gets a tree that fits beside parked slots and runs slot maintenance
        /// every 30 ticks. It tops up station energy, flushes slot writes and drops a run that no
        /// longer matches. Finally it starts a round when none exists, or advances the current one.
        /// </summary>
        private static void TickBlackbox(PlanetFactory f, ref EntityData e)
        {
            int target = GetBlackboxTarget(f, e.id);
            if (target <= 0) return;
            if (e.stationId <= 0) return;
            PlanetTransport tr = f.transport;
            if (tr == null || tr.stationPool == null) return;
            StationComponent st = tr.stationPool[e.stationId];
            if (st == null || st.id != e.stationId || st.storage == null) return;
            long key = Key(f, e.id);
            int lastTarget;
            // On the first tick after caches are reset there is no recorded target, so no switch
            // is performed.
            if (BlackboxLastTarget.TryGetValue(key, out lastTarget) && lastTarget != target)
                SwitchBlackboxTarget(f, ref e, st, key, target);
            BlackboxLastTarget[key] = target;
            BlackboxSettings cfg = GetSettings(f, e.id);
            // A null tree means the target cannot be planned, and the blackbox does nothing this
            // tick.
            BlackboxTree tree = GetTreeForSlots(f, target, cfg, st);
            if (tree == null) return;
            // Maintenance only asks for a traffic refresh and fixes slots; the actual refresh
            // happens in Tick or FlushStationSlotChanges.
            if ((GameMain.gameTick + e.id) % BlackboxMaintTicks == 0)
            {
                using (BuildingStats.BlackboxMaint.Measure())
                {
                    RequestTrafficRefresh(st);
                    EnsureSlots(st, tree, cfg.LogisticsOn);
                }
            }
            // Energy fill and slot flush run every tick, including ticks between maintenance
            // passes.
            EnsureStationEnergy(f, ref e, st);
            FlushStationSlotChanges(f);
            BlackboxRunState run;
            GameState.BlackboxRuns.TryGetValue(key, out run);
            if (run != null)
            {
                // A run started for another target or recipe setup is refunded and dropped, so a
                // fresh round starts with the current tree.
                if (run.Target != target || run.Signature != cfg.Signature)
                {
                    RefundBlackboxRound(st, run);
                    GameState.BlackboxRuns.Remove(key);
                    run = null;
                    FlushStationSlotChanges(f);
                }
            }
            // A run that still holds input arrays has them returned to storage once and cleared;
            // the run then continues and settles from storage like any other.
            if (run != null && run.RawIds != null && run.RawIds.Length > 0)
            {
                RefundBlackboxRound(st, run);
                run.Batches = 0;
                run.RawIds = null;
                run.RawCounts = null;
                FlushStationSlotChanges(f);
            }
            // With work off the run stays in GameState, paused, at idle power.
            if (!cfg.WorkOn) { SetBlackboxPower(f, ref e, ProtoInjector.BlackboxIdleEnergy); return; }
            using (BuildingStats.BlackboxProgress.Measure())
            {
                int machineCount; float speedSum;
                MachineBoost(f, e.id, out machineCount, out speedSum);
                float speed = BlackboxSpeed(speedSum);
                BlackboxBatchProfile p = GetBatchProfile(f, e.id, tree);
                // Starting and advancing never happen on the same tick, so a round begins
                // accumulating on the tick after it opens.
                if (run == null)
                {
                    StartBlackboxRound(f, ref e, st, tree, p, cfg, key, machineCount);
                    return;
                }
                AdvanceBlackboxRound(f, ref e, st, tree, p, key, run, speed, machineCount);
            }
        }
        /// <summary>
        /// Work added per tick: BlackboxSpeedScale + 0.1 × summed machine speed, at least 1.
        /// Example: scale 5 with speedSum 6 gives 5.6.
        /// </summary>
        private static float BlackboxSpeed(float machineSpeed)
        {
            float sp = ProtoInjector.BlackboxSpeedScale + 0.1f * machineSpeed;
            return sp < 1f ? 1f : sp;
        }
        /// <summary>
        /// Work needed per round: Ticks × BlackboxSpeedScale, at least 1. With no machines speed
        /// equals the scale, so a round lasts Ticks ticks. Example: Ticks 120 at scale 5 needs 600
        /// work at 5 per tick, so 120 ticks.
        /// </summary>
        private static float BlackboxWorkTotal(BlackboxTree tree)
        {
            return Math.Max(1f, (float)(tree.Ticks * ProtoInjector.BlackboxSpeedScale));
        }
        /// <summary>
        /// Batches per settlement: 1 + machines, reduced to stock ÷ need for each raw with a
        /// positive need. Example: 3 machines and a raw needing 4 with 10 in stock give min(4, 2) =
        /// 2. With no raws the result is 1 + machines.
        /// </summary>
        private static int BlackboxStockBatches(StationComponent st, BlackboxBatchProfile p, int machines)
        {
            int batches = 1 + machines;
            for (int i = 0; i < p.RawIds.Length; i++)
            {
                int need = p.RawCounts[i];
                if (need > 0)
                    batches = Math.Min(batches, StoreCount(st, p.RawIds[i]) / need);
            }
            return Math.Max(0, batches);
        }

        /// <summary>
        /// Writes the given amount divided by 60 as the consumer's per-tick requiredEnergy;
        /// entities without a consumer or with an out-of-range id are skipped.
        /// </summary>
        private static void SetBlackboxPower(PlanetFactory f, ref EntityData e, long energy)
        {
            if (e.powerConId <= 0) return;
            PowerSystem sys = f.powerSystem;
            if (sys == null || sys.consumerPool == null || e.powerConId >= sys.consumerPool.Length) return;
            sys.consumerPool[e.powerConId].requiredEnergy = energy / 60L;
        }
        /// <summary>
        /// Raises a charger node's demand so the player's core can draw spare network power. This
        /// happens only when the network has surplus, the player is within ChargerChargeRadius and
        /// the core lacks more than 0.5. Demand is idle energy plus min(surplus, core shortfall),
        /// clamped to int range. Example: surplus 2000 and shortfall 500 add 500 to idle. Otherwise
        /// requiredEnergy is left as it was.
        /// </summary>
        private static void TickCharger(PlanetFactory f, ref EntityData e)
        {
            if (e.powerNodeId <= 0) return;
            PowerSystem sys = f.powerSystem;
            if (sys == null || sys.nodePool == null || sys.netPool == null) return;
            ref PowerNodeComponent node = ref sys.nodePool[e.powerNodeId];
            if (node.id != e.powerNodeId || !node.isCharger) return;
            int netId = node.networkId;
            if (netId <= 0 || netId >= sys.netCursor) return;
            PowerNetwork net = sys.netPool[netId];
            if (net == null || net.id != netId) return;
            // Surplus is network capacity minus what is already served; no spare power means no
            // boost.
            long surplus = net.energyCapacity - net.energyServed;
            if (surplus <= 0) return;
            Player p = GameMain.mainPlayer;
            Mecha m = p != null ? p.mecha : null;
            if (m == null || p == null) return;
            const float Range = ProtoInjector.ChargerChargeRadius;
            // Squared distances are compared to avoid a square root.
            if ((p.position - node.powerPoint).sqrMagnitude > Range * Range) return;
            const double MinStore = 0.5;
            double coreNeed = m.coreEnergyCap - m.coreEnergy;
            if (coreNeed <= MinStore) return;
            long demand = (long)Math.Min((double)surplus, coreNeed);
            long req = node.idleEnergyPerTick + demand;
            if (req < 1L) req = 1L;
            // Clamped because requiredEnergy here is cast to int.
            node.requiredEnergy = req > int.MaxValue ? int.MaxValue : (int)req;
        }
        /// <summary>
        /// Planet id in the high 32 bits, entity id in the low 32; the uint cast keeps a negative
        /// id from sign-extending into the planet bits.
        /// </summary>
        private static long Key(PlanetFactory f, int entityId)
        { return ((long)f.planetId << 32) | (uint)entityId; }
        /// <summary>
        /// Asks for a traffic rebuild only when the station has idle drones but no local pairs.
        /// Tick performs at most one rebuild per 60 ticks.
        /// </summary>
        private static void RequestTrafficRefresh(StationComponent st)
        {
            if (st == null || st.idleDroneCount <= 0) return;
            if (st.localPairCount > 0) return;
            NeedTrafficRefresh = true;
        }
        private static bool NeedTrafficRefresh;
        private static int LastTrafficRefreshTick;
        /// <summary>
        /// Counts diagnostic lines written; diagnosis stops after three.
        /// </summary>
        private static int DiagLogs;
        /// <summary>
        /// Raises the station's energyMax to at least 4,000,000. When the entity's power network is
        /// served at 5% or more it fills station energy to max. Below that, or without a valid
        /// consumer, energy is left unchanged.
        /// </summary>
        private static void EnsureStationEnergy(PlanetFactory f, ref EntityData e, StationComponent st)
        {
            if (st == null) return;
            if (st.energyMax < 4000000L) st.energyMax = 4000000L;
            if (st.energy >= st.energyMax) return;
            PowerSystem sys = f.powerSystem;
            if (sys == null || sys.consumerPool == null || sys.networkServes == null) return;
            if (e.powerConId <= 0 || e.powerConId >= sys.consumerPool.Length) return;
            PowerConsumerComponent c = sys.consumerPool[e.powerConId];
            if (c.networkId <= 0 || c.networkId >= sys.networkServes.Length) return;
            if (sys.networkServes[c.networkId] < 0.05f) return;
            st.energy = st.energyMax;
        }
        /// <summary>
        /// Logs drone, energy and slot details for mod miner and blackbox stations, stopping once
        /// three lines have been written in total.
        /// </summary>
        private static void DiagnoseTransport(PlanetFactory f)
        {
            if (f.transport == null || f.transport.stationPool == null) return;
            for (int i = 1; i < f.entityCursor; i++)
            {
                ref EntityData e = ref f.entityPool[i];
                if (e.id != i) continue;
                if (e.protoId != ProtoInjector.SuperMiner && e.protoId != ProtoInjector.SuperBlackbox) continue;
                if (e.stationId <= 0 || e.stationId >= f.transport.stationPool.Length) continue;
                StationComponent st = f.transport.stationPool[e.stationId];
                if (st == null || st.id != e.stationId) continue;
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                sb.Append("[EasyBuildings] 物流诊断 id=").Append(e.id).Append(" station=").Append(st.id)
                  .Append(" pairs=").Append(st.localPairCount).Append(" idle=").Append(st.idleDroneCount)
                  .Append(" work=").Append(st.workDroneCount).Append(" energy=").Append(st.energy)
                  .Append('/').Append(st.energyMax).Append(" et=").Append(st.energyPerTick)
                  .Append(" rangeDrones=").Append(st.tripRangeDrones).Append(" dock=").Append(st.droneDock.ToString("0.0"))
                  .Append(" slots=");
                for (int s = 0; s < st.storage.Length; s++)
                    if (st.storage[s].itemId > 0)
                        sb.Append('[').Append(st.storage[s].itemId).Append(':').Append(st.storage[s].localLogic)
                          .Append(':').Append(st.storage[s].count).Append('/').Append(st.storage[s].max)
                          .Append(":o").Append(st.storage[s].localOrder).Append(']');
                Plugin.Log.LogInfo(sb.ToString());
                if (++DiagLogs >= 3) return;
            }
        }
        /// <summary>
        /// True for each proto id the mod adds; Tick uses this to build its roster and to drop
        /// stale entries.
        /// </summary>
        private static bool IsOursProto(int protoId)
        {
            return protoId == ProtoInjector.SuperMiner ||
                protoId == ProtoInjector.RemoteCharger ||
                protoId == ProtoInjector.SuperGenerator ||
                protoId == ProtoInjector.SuperTurret ||
                protoId == ProtoInjector.SuperDefenseStation ||
                protoId == ProtoInjector.SuperSorter ||
                protoId == ProtoInjector.SuperLab ||
                protoId == ProtoInjector.SuperBlackbox ||
                protoId == ProtoInjector.SuperEjector;
        }
        /// <summary>
        /// Removes in constant time by moving the last element into the gap, which changes order;
        /// callers step the index back to visit the moved element.
        /// </summary>
        private static void SwapRemove(List<int> list, int index)
        {
            int last = list.Count - 1;
            list[index] = list[last];
            list.RemoveAt(last);
        }
        /// <summary>
        /// Per-tick entry for one factory. The roster is cleared and rescanned when Scanned is past
        /// the entity cursor, when cursor or count changed other than by pure appending, or every
        /// 60 ticks. Otherwise only indices added since the last scan are examined. Each listed
        /// entity is dispatched to its handler, and a throttled traffic refresh and periodic
        /// diagnosis follow.
        /// </summary>
        public static void Tick(PlanetFactory factory)
        {
            if (!ProtoInjector.Injected || factory == null || factory.entityPool == null) return;
            EntityData[] pool = factory.entityPool;
            int cursor = factory.entityCursor;
            int count = factory.entityCount;
            PlanetRoster roster;
            // Scanned starts at 1 because slot 0 of the entity pool is not used.
            if (!Rosters.TryGetValue(factory.planetId, out roster))
            {
                roster = new PlanetRoster { Scanned = 1 };
                Rosters[factory.planetId] = roster;
            }
            bool cursorGrew = cursor != roster.Cursor || count != roster.Count;
            // Append-only means cursor and count both grew by the same amount, so new entities sit
            // past the old cursor. Example: cursor 100→103 and count 90→93 scans only 100..102.
            // Cursor 100→101 with count 90→89 forces a rebuild.
            bool appendOnly = cursorGrew && cursor > roster.Cursor
                && count > roster.Count && cursor - roster.Cursor == count - roster.Count;
            // The periodic rebuild also catches entities replaced in reused slots, which an
            // append-only scan would miss.
            if (roster.Scanned > cursor || (cursorGrew && !appendOnly)
                || GameMain.gameTick - roster.RebuiltTick >= RosterRebuildTicks)
            {
                roster.Ids.Clear();
                roster.Scanned = 1;
                roster.Cursor = cursor;
                roster.Count = count;
                roster.RebuiltTick = GameMain.gameTick;
            }
            // Never scans past the pool length even if entityCursor is larger.
            int limit = cursor < pool.Length ? cursor : pool.Length;
            for (int i = roster.Scanned; i < limit; i++)
                if (pool[i].id == i && IsOursProto(pool[i].protoId)) roster.Ids.Add(i);
            roster.Scanned = limit;
            roster.Cursor = cursor;
            roster.Count = count;
            List<int> ids = roster.Ids;
            for (int k = 0; k < ids.Count; k++)
            {
                int idx = ids[k];
                // Ids that no longer exist or changed proto are removed; k-- revisits the element
                // swapped into this index.
                if (idx < 0 || idx >= pool.Length) { SwapRemove(ids, k--); continue; }
                ref EntityData e = ref pool[idx];
                if (e.id != idx || !IsOursProto(e.protoId)) { SwapRemove(ids, k--); continue; }
                int protoId = e.protoId;
                if (protoId == ProtoInjector.SuperMiner) { using (BuildingStats.Miner.Measure()) { TickMiner(factory, ref e); } }
                else if (protoId == ProtoInjector.RemoteCharger) { using (BuildingStats.Charger.Measure()) { TickCharger(factory, ref e); } }
                else if (protoId == ProtoInjector.SuperGenerator) { using (BuildingStats.Generator.Measure()) { TickGenerator(factory, ref e); } }
                else if (protoId == ProtoInjector.SuperTurret) { using (BuildingStats.Turret.Measure()) { TickTurret(factory, ref e); } }
                else if (protoId == ProtoInjector.SuperDefenseStation) { using (BuildingStats.Defense.Measure()) { TickDefenseStation(factory, ref e); } }
                else if (protoId == ProtoInjector.SuperSorter) { using (BuildingStats.Sorter.Measure()) { EnsureSorter(factory, ref e); } }
                else if (protoId == ProtoInjector.SuperLab) { using (BuildingStats.Lab.Measure()) { TickLab(factory, ref e); } }
                else if (protoId == ProtoInjector.SuperBlackbox) { using (BuildingStats.Blackbox.Measure()) { TickBlackbox(factory, ref e); } }
                else if (protoId == ProtoInjector.SuperEjector) { using (BuildingStats.Ejector.Measure()) { TickEjector(factory, ref e); } }
            }
            // The flag is cleared even when the 60-tick throttle skips the refresh, so a request
            // made inside that window is dropped until asked again.
            if (NeedTrafficRefresh)
            {
                NeedTrafficRefresh = false;
                if (GameMain.gameTick - LastTrafficRefreshTick > 60)
                {
                    LastTrafficRefreshTick = (int)GameMain.gameTick;
                    try { factory.transport.RefreshStationTraffic(0); }
                    catch (Exception ex) { if (ErrorLogged++ < 5) Plugin.Log.LogWarning("[EasyBuildings] 重建物流配对失败：" + ex.Message); }
                }
            }
            // Runs every 600 ticks until three diagnostic lines have been logged.
            if (DiagLogs < 3 && GameMain.gameTick % 600 == 0) DiagnoseTransport(factory);
        }
        /// <summary>
        /// Clears runtime-only caches and flags. GameState persistent records are untouched, so
        /// settings, targets and runs survive a reset.
        /// </summary>
        internal static void ResetRuntimeCaches()
        {
            Rosters.Clear();
            VeinCursor.Clear();
            CostAcc.Clear();
            TreeCache.Clear();
            BatchProfiles.Clear();
            BlackboxLastTarget.Clear();
            EnemyCaches.Clear();
            DefenseWindows.Clear();
            EnemyCensusStarTick.Clear();
            DefenseNextPoll.Clear();
            DefenseIdleSince.Clear();
            DefenseLastDeploy.Clear();
            DefenseLastLog.Clear();
            DefenseDeployedEnemies.Clear();
            TurretIdleSince.Clear();
            TurretNextPoll.Clear();
            TurretStickyStates.Clear();
            MatrixMissUntil.Clear();
            EjectorAutoNode.Clear();
            NeedTrafficRefresh = false;
        }
        /// <summary>
        /// Runs every DefenseIntervalTicks, offset by entity id. It gets the planet's defense
        /// window, powers down and backs off when idle, and fires only when the network is served
        /// above 90%. Each splash entry in the window takes damage of 25000 scaled by history
        /// multipliers, and enemies left with no hp are finalised.
        /// </summary>
        private static void TickDefenseStation(PlanetFactory f, ref EntityData e)
        {
            if ((GameMain.gameTick + e.id) % ProtoInjector.DefenseIntervalTicks != 0L) return;
            if (e.powerConId <= 0) return;
            PowerSystem sys = f.powerSystem;
            if (sys == null || sys.consumerPool == null || sys.networkServes == null) return;
            if (e.powerConId >= sys.consumerPool.Length) return;
            ref PowerConsumerComponent pc = ref sys.consumerPool[e.powerConId];
            if (pc.id != e.powerConId) return;
            SkillSystem skills = f.skillSystem;
            SpaceSector sector = GameMain.data != null ? GameMain.data.spaceSector : null;
            if (skills == null || f.planet == null || sector == null || sector.enemyPool == null) return;
            if (Verbose) LogEnemyCensus(f);
            DefenseConfig cfg = GetDefenseConfig(f, e.id);
            long key = Key(f, e.id);
            long now = GameMain.gameTick;
            bool wantSpace = cfg.AttackSpace, wantRelay = cfg.AttackRelay;
            if (!wantSpace && !wantRelay)
            {
                DefenseNextPoll.Remove(key);
                DefenseIdleSince.Remove(key);
                SetDefensePower(ref pc, false);
                return;
            }
            long next;
            // While backing off, power is kept at the idle level and no scan happens.
            if (DefenseNextPoll.TryGetValue(key, out next) && now < next)
            {
                SetDefensePower(ref pc, false);
                return;
            }
            DefenseWindow w;
            using (BuildingStats.DefenseWindow.Measure())
            {
                w = GetDefenseWindow(f, sector, skills, wantRelay, wantSpace, now);
                // A window at least 30 ticks old is checked again: if its target's pool slot no
                // longer holds that enemy, BuiltTick -1 forces an immediate rebuild.
                if (w.TargetId > 0 && now - w.BuiltTick >= DefenseWindowMinAge)
                {
                    int ti = w.TargetId;
                    if (ti >= sector.enemyPool.Length || sector.enemyPool[ti].id != ti)
                    {
                        w.BuiltTick = -1;
                        w = GetDefenseWindow(f, sector, skills, wantRelay, wantSpace, now);
                    }
                }
            }
            EnemyCache cache = w.Cache;
            int scanned = w.Scanned;
            int curStar = f.planet.star != null ? f.planet.star.index : -1;
            // With no target, idle time is tracked; after DefenseIdleThresholdTicks the next poll
            // is pushed DefenseIdlePollTicks ahead.
            if (w.TargetId <= 0)
            {
                long since;
                if (!DefenseIdleSince.TryGetValue(key, out since)) { since = now; DefenseIdleSince[key] = now; }
                if (now - since >= ProtoInjector.DefenseIdleThresholdTicks) DefenseNextPoll[key] = now + ProtoInjector.DefenseIdlePollTicks;
                SetDefensePower(ref pc, false);
                return;
            }
            DefenseNextPoll.Remove(key);
            DefenseIdleSince.Remove(key);
            SetDefensePower(ref pc, true);
            int net = pc.networkId;
            // Damage is dealt only when the network serves above 90%; at lower supply the station
            // keeps its working power request.
            if ((net > 0 && net < sys.networkServes.Length ? sys.networkServes[net] : 0f) <= 0.9f) return;
            int dmg;
            int hpBefore = int.MinValue;
            int splashN = 0, splashRelay = 0;
            using (BuildingStats.DefenseSplash.Measure())
            {
                GameHistoryData h = GameMain.history;
                float energyScale = h != null ? Math.Max(1f, h.energyDamageScale) : 1f;
                float shipScale = h != null ? Math.Max(1f, h.combatShipDamageRatio) : 1f;
                // Both multipliers are floored at 1. Example: 1.2 and 1.5 give 25000 × 1.8 =
                // 45000.
                dmg = (int)(25000d * energyScale * shipScale + 0.5);
                if (dmg < 1) dmg = 1;
                int statId = PrimaryCombatStat(skills, sector, w.TargetId);
                hpBefore = statId > 0 ? skills.combatStats.buffer[statId].hp : int.MinValue;
                SkillTarget caster;
                caster.type = ETargetType.None; caster.id = e.id; caster.astroId = f.planet.astroId;
                int cnt = 0, rly = 0;
                // Damage goes to the astro chosen by DamageAstro for each enemy. Invincible or
                // vanished entries are skipped, and each hit enemy is finalised if its hp has
                // reached zero.
                for (int si = 0; si < w.SplashCount; si++)
                {
                    int idx = w.SplashIdx[si];
                    int id = w.Ids[idx];
                    ref EnemyData en = ref sector.enemyPool[id];
                    if (en.id != id || en.isInvincible) continue;
                    int dAstro = w.DmgAstro[idx];
                    SkillTarget t;
                    t.type = ETargetType.Enemy; t.id = id; t.astroId = dAstro;
                    if (SpaceSector.IsSectorAstro(dAstro) && !sector.IsHiveAstro(dAstro)) rly++;
                    TryDamage(skills, dmg, ref t, ref caster);
                    cnt++;
                    FinalizeDeadEnemy(skills, sector, id);
                }
                splashN = cnt;
                splashRelay = rly;
            }
        }
        /// <summary>
        /// Bit flags in the ejector switch mask: bit 1 sails, bit 2 rockets.
        /// </summary>
        public const int EjectSail = 1;
        public const int EjectRocket = 2;
        public static bool IsEjector(PlanetFactory f, int entityId)
        {
            if (f == null || f.entityPool == null || entityId <= 0 || entityId >= f.entityPool.Length) return false;
            return f.entityPool[entityId].id == entityId && f.entityPool[entityId].protoId == ProtoInjector.SuperEjector;
        }
        /// <summary>
        /// Defaults to 3, both enabled, for non-ejectors or ejectors with no record; stored values
        /// are masked to two bits.
        /// </summary>
        public static int GetEjectorSwitches(PlanetFactory f, int entityId)
        {
            if (!IsEjector(f, entityId)) return 3;
            int v;
            return GameState.Ejectors.TryGetValue(GameState.Key(f, entityId), out v) ? (v & 3) : 3;
        }
        public static void SetEjectorSwitches(PlanetFactory f, int entityId, int mask)
        {
            if (!IsEjector(f, entityId)) return;
            GameState.Ejectors[GameState.Key(f, entityId)] = mask & 3;
        }
        /// <summary>
        /// Lowest live enabled swarm orbit index from 1 upward, or 0 when none exists.
        /// </summary>
        private static int FirstEnabledOrbit(DysonSwarm swarm)
        {
            if (swarm == null || swarm.orbits == null) return 0;
            int limit = swarm.orbitCursor < swarm.orbits.Length ? swarm.orbitCursor : swarm.orbits.Length;
            for (int i = 1; i < limit; i++)
                if (swarm.orbits[i].id == i && swarm.orbits[i].enabled) return i;
            return 0;
        }
        /// <summary>
        /// Launches on a global tick schedule with period 3600 ÷ per-minute rate. Example: 120 per
        /// minute gives a launch check every 30 ticks. Before launching, demand slots for sails and
        /// rockets exist, stock is present, a sphere exists or is created, and there is a target
        /// orbit or auto node with the network served above 10%. Each success takes one item from
        /// storage and records consumption.
        /// </summary>
        private static void TickEjector(PlanetFactory f, ref EntityData e)
        {
            if (e.stationId <= 0 || e.powerConId <= 0) return;
            PlanetTransport tr = f.transport;
            if (tr == null || tr.stationPool == null) return;
            if (e.stationId >= tr.stationPool.Length) return;
            StationComponent st = tr.stationPool[e.stationId];
            if (st == null || st.id != e.stationId || st.storage == null) return;
            int switches = GetEjectorSwitches(f, e.id);
            long tick = GameMain.gameTick;
            int sailPeriod = Math.Max(1, 3600 / Math.Max(1, ProtoInjector.SailPerMinute));
            int rocketPeriod = Math.Max(1, 3600 / Math.Max(1, ProtoInjector.RocketPerMinute));
            // All ejectors share the schedule, since the tick is not offset by entity id.
            bool sailReady = (switches & EjectSail) != 0 && tick % sailPeriod == 0L;
            bool rocketReady = (switches & EjectRocket) != 0 && tick % rocketPeriod == 0L;
            if (!sailReady && !rocketReady) { SetEjectorPower(f, ref e, false); return; }
            using (BuildingStats.EjectorLaunch.Measure())
            {
                // The slot flush runs right after, so new demand slots are paired this tick.
                EnsureEjectorSlots(st);
                FlushStationSlotChanges(f);
                int sails = ProtoInjector.SailItemId > 0 ? StoreCount(st, ProtoInjector.SailItemId) : 0;
                int rockets = ProtoInjector.RocketItemId > 0 ? StoreCount(st, ProtoInjector.RocketItemId) : 0;
                bool doSail = sailReady && sails > 0;
                bool doRocket = rocketReady && rockets > 0;
                if (!doSail && !doRocket) { SetEjectorPower(f, ref e, false); return; }
                DysonSphere sphere = f.dysonSphere;
                if (sphere == null)
                {
                    try { sphere = f.CheckOrCreateDysonSphere(); }
                    catch (Exception ex) { if (ErrorLogged++ < 5) Plugin.Log.LogWarning("[EasyBuildings] 创建戴森球失败：" + ex.Message); }
                }
                if (sphere == null) { SetEjectorPower(f, ref e, false); return; }
                DysonSwarm swarm = sphere.swarm;
                // Sails need an enabled orbit; 0 means no sail launch this time.
                int orbit = doSail ? FirstEnabledOrbit(swarm) : 0;
                bool wantSail = orbit > 0;
                int autoNodes = 0;
                if (doRocket)
                {
                    try { autoNodes = sphere.GetAutoNodeCount(); }
                    catch { autoNodes = 0; }
                }
                // Rockets need at least one node that accepts automatic construction.
                bool wantRocket = doRocket && autoNodes > 0;
                if (!wantSail && !wantRocket) { SetEjectorPower(f, ref e, false); return; }
                // Power is requested first, and launching proceeds only if the network is served
                // above 10%.
                if (!SetEjectorPower(f, ref e, true)) return;
                GalaxyData galaxy = GameMain.data != null ? GameMain.data.galaxy : null;
                AstroData[] astros = galaxy != null ? galaxy.astrosData : null;
                int planetId = f.planet != null ? f.planet.id : 0;
                if (astros == null || planetId <= 0 || planetId >= astros.Length) return;
                // Launch point is 2 units above the entity along the local up axis, converted to
                // universe space with the planet's position and rotation.
                Vector3 local = e.pos + Vector3.up * 2f;
                VectorLF3 upos = astros[planetId].uPos + Maths.QRotateLF(astros[planetId].uRot, (VectorLF3)local);
                if (wantSail && TryLaunchSail(swarm, orbit, astros, planetId, local, upos))
                {
                    // Stock is taken only after a successful launch, so a failed launch costs
                    // nothing.
                    StoreTake(st, ProtoInjector.SailItemId, 1);
                    RegisterConsume(f, ProtoInjector.SailItemId, 1);
                }
                if (wantRocket && TryLaunchRocket(sphere, f, ref e, astros, planetId, local, upos))
                {
                    StoreTake(st, ProtoInjector.RocketItemId, 1);
                    RegisterConsume(f, ProtoInjector.RocketItemId, 1);
                }
            }
        }
        /// <summary>
        /// Ensures one demand slot each for sails and rockets; nothing is added when the item id is
        /// not set.
        /// </summary>
        private static void EnsureEjectorSlots(StationComponent st)
        {
            EnsureDemandSlot(st, ProtoInjector.SailItemId);
            EnsureDemandSlot(st, ProtoInjector.RocketItemId);
        }
        /// <summary>
        /// Opens the item as local Demand in the first empty slot, with max min(1000,
        /// EjectorItemCount). Nothing changes if a slot already exists or none is empty.
        /// </summary>
        private static void EnsureDemandSlot(StationComponent st, int itemId)
        {
            if (itemId <= 0 || st.storage == null) return;
            for (int i = 0; i < st.storage.Length; i++) if (st.storage[i].itemId == itemId) return;
            for (int i = 0; i < st.storage.Length; i++)
            {
                if (st.storage[i].itemId != 0) continue;
                st.storage[i].itemId = itemId;
                st.storage[i].max = Math.Min(BlackboxByproductCap, ProtoInjector.EjectorItemCount);
                st.storage[i].localLogic = ELogisticStorage.Demand;
                st.storage[i].remoteLogic = ELogisticStorage.None;
                SlotWrote = true;
                return;
            }
        }
        /// <summary>
        /// Writes working or idle power divided by 60. Always returns false for idle. For working
        /// it returns true only when the network is served above 10%.
        /// </summary>
        private static bool SetEjectorPower(PlanetFactory f, ref EntityData e, bool working)
        {
            PowerSystem sys = f.powerSystem;
            if (sys == null || sys.consumerPool == null || sys.networkServes == null) return false;
            if (e.powerConId >= sys.consumerPool.Length) return false;
            ref PowerConsumerComponent c = ref sys.consumerPool[e.powerConId];
            if (c.id != e.powerConId) return false;
            long energy = working ? ProtoInjector.EjectorWorkEnergy : ProtoInjector.EjectorIdleEnergy;
            c.requiredEnergy = energy / 60L;
            if (!working) return false;
            return (c.networkId > 0 && c.networkId < sys.networkServes.Length ? sys.networkServes[c.networkId] : 0f) > 0.1f;
        }
        /// <summary>
        /// Builds a sail bullet from the launch point to a point on the orbit circle. The end lies
        /// at orbit radius from the star along orbit-up × (star - launch). Its velocity is tangent
        /// with magnitude sqrt(gravity ÷ radius), and flight time is distance ÷ 5000. Returns true
        /// when the swarm accepts the bullet.
        /// </summary>
        private static bool TryLaunchSail(DysonSwarm swarm, int orbit, AstroData[] astros, int planetId, Vector3 local, VectorLF3 upos)
        {
            if (swarm == null || swarm.orbits == null || orbit <= 0 || orbit >= swarm.orbits.Length) return false;
            SailOrbit o = swarm.orbits[orbit];
            if (o.radius <= 0f) return false;
            // The star's position is taken from the astro index planetId rounded down to a
            // multiple of 100.
            VectorLF3 star = astros[planetId / 100 * 100].uPos;
            VectorLF3 rel = star - upos;
            VectorLF3 axis = VectorLF3.Cross((VectorLF3)o.up, rel);
            VectorLF3 end = star + axis.normalized * (double)o.radius;
            VectorLF3 toEnd = end - upos;
            double dist = toEnd.magnitude;
            if (dist <= 0.0) return false;
            VectorLF3 tangent = VectorLF3.Cross(end - star, (VectorLF3)o.up);
            VectorLF3 velEnd = tangent.normalized * Math.Sqrt((double)(swarm.dysonSphere.gravity / o.radius));
            SailBullet s = new SailBullet
            {
                maxt = (float)(dist / 5000.0),
                lBegin = local, uBegin = upos, uEnd = end, uEndVel = (Vector3)velEnd
            };
            return swarm.AddBullet(s, orbit) > 0;
        }
        /// <summary>
        /// Finds a target node by trying up to 8 successive start indices. The next index is saved
        /// per ejector, so later launches continue rotating through nodes. Returns false with no
        /// node, otherwise whether the sphere accepted the rocket.
        /// </summary>
        private static bool TryLaunchRocket(DysonSphere sphere, PlanetFactory f, ref EntityData e, AstroData[] astros, int planetId, Vector3 local, VectorLF3 upos)
        {
            long key = ((long)planetId << 32) | (uint)e.id;
            int startIndex;
            if (!EjectorAutoNode.TryGetValue(key, out startIndex)) startIndex = 0;
            DysonNode target = null;
            for (int tries = 0; tries < 8; tries++)
            {
                try { target = sphere.GetAutoDysonNode(startIndex); }
                catch { target = null; }
                startIndex++;
                if (target != null) break;
            }
            EjectorAutoNode[key] = startIndex;
            if (target == null) return false;
            // Rocket orientation is the planet rotation times the entity rotation, pitched by -90°
            // about x; its initial velocity direction is that rotation's forward axis.
            Quaternion rot = astros[planetId].uRot * e.rot;
            DysonRocket rocket = new DysonRocket
            {
                planetId = planetId,
                uPos = upos,
                uRot = rot * Quaternion.Euler(-90f, 0f, 0f),
                uSpeed = 0f,
                launch = local.normalized
            };
            rocket.uVel = rocket.uRot * Vector3.forward;
            return sphere.AddDysonRocket(rocket, target) != 0;
        }
        /// <summary>
        /// Sets strength and warmup fields to 1 and warmupSpeed to 0 on every tick, holding the
        /// generator at full output whatever the game computes.
        /// </summary>
        private static void TickGenerator(PlanetFactory f, ref EntityData e)
        {
            if (e.powerGenId <= 0) return;
            PowerSystem sys = f.powerSystem;
            if (sys == null || sys.genPool == null) return;
            ref PowerGeneratorComponent gen = ref sys.genPool[e.powerGenId];
            if (gen.id != e.powerGenId) return;
            gen.gthStrength = 1f;
            gen.gthAffectStrength = 1f;
            gen.warmup = 1f;
            gen.warmupSpeed = 0f;
        }
        public static bool IsLab(PlanetFactory f, int entityId)
        {
            if (f == null || f.entityPool == null || entityId <= 0 || entityId >= f.entityPool.Length) return false;
            return f.entityPool[entityId].id == entityId && f.entityPool[entityId].protoId == ProtoInjector.SuperLab;
        }
        /// <summary>
        /// A lab counts as the sink when it has no valid next lab, or when the next lab's entity id
        /// is higher. Only that lab in a chain does the matrix top-up below.
        /// </summary>
        private static bool IsLabSink(PlanetFactory f, int entityId, int nextLabId)
        {
            if (nextLabId <= 0) return true;
            LabComponent[] pool = f.factorySystem.labPool;
            if (nextLabId >= pool.Length || pool[nextLabId].id != nextLabId) return true;
            return pool[nextLabId].entityId > entityId;
        }
        /// <summary>
        /// Once every 60 ticks, for a research-mode sink lab, tops up each matrix type.
        /// matrixServed holds 3600 units per item. Each type is filled toward LabMatrixTarget
        /// without passing LabMatrixMax. Example: target 10, max 20 and 3 held want min(17, 7) = 7,
        /// adding 7 × 3600.
        /// </summary>
        private static void TickLab(PlanetFactory f, ref EntityData e)
        {
            if (e.labId <= 0) return;
            LabComponent[] pool = f.factorySystem.labPool;
            if (pool == null || e.labId >= pool.Length) return;
            ref LabComponent lab = ref pool[e.labId];
            if (lab.id != e.labId || lab.entityId != e.id) return;
            if (!lab.researchMode || lab.matrixServed == null) return;
            if (GameMain.gameTick % 60L != 0L) return;
            if (!IsLabSink(f, e.id, lab.nextLabId)) return;
            using (BuildingStats.LabMatrix.Measure())
            {
                int[] ids = ProtoInjector.MatrixIds;
                for (int h = 0; h < ids.Length && h < lab.matrixServed.Length; h++)
                {
                    // Whole items currently held, from the 3600-per-item units.
                    int have = lab.matrixServed[h] / 3600;
                    if (have >= ProtoInjector.LabMatrixTarget) continue;
                    int want = ProtoInjector.LabMatrixMax - have;
                    int need = ProtoInjector.LabMatrixTarget - have;
                    if (need < want) want = need;
                    if (want <= 0) continue;
                    int add = TakeMatrixFromPlanet(f, ids[h], want);
                    if (add > 0)
                        lock (lab.matrixServed) lab.matrixServed[h] += add * 3600;
                }
            }
        }
        public static bool IsSuperLabEntity(PlanetFactory f, int entityId)
        {
            return f != null && f.entityPool != null && entityId > 0 && entityId < f.entityPool.Length
                && f.entityPool[entityId].id == entityId && f.entityPool[entityId].protoId == ProtoInjector.SuperLab;
        }
        /// <summary>
        /// Pulls matrices from across the planet. After a pull that finds nothing, that item on
        /// that planet is skipped for 60 ticks, avoiding a full planet scan every second.
        /// </summary>
        private static int TakeMatrixFromPlanet(PlanetFactory f, int itemId, int want)
        {
            long key = ((long)f.planetId << 32) | (uint)itemId;
            long now = GameMain.gameTick;
            long until;
            if (MatrixMissUntil.TryGetValue(key, out until) && now < until) return 0;
            int taken = TakeMatrixFromPlanetCore(f, itemId, want);
            if (taken <= 0) MatrixMissUntil[key] = now + MatrixMissTicks;
            else MatrixMissUntil.Remove(key);
            return taken;
        }
        /// <summary>
        /// Takes up to want items in this order: storage boxes, station slots, assembler output
        /// buffers, output buffers of labs not in research mode, then the player's package. Returns
        /// the total taken.
        /// </summary>
        private static int TakeMatrixFromPlanetCore(PlanetFactory f, int itemId, int want)
        {
            int taken = 0;
            if (f.factoryStorage != null && f.factoryStorage.storagePool != null)
            {
                StorageComponent[] pool = f.factoryStorage.storagePool;
                for (int i = 1; i < pool.Length && taken < want; i++)
                {
                    StorageComponent s = pool[i];
                    if (s == null || s.id != i) continue;
                    taken += TakeFromStorage(s, itemId, want - taken);
                }
            }
            // Station stock is decreased directly, without SlotWrote.
            if (f.transport != null && f.transport.stationPool != null)
            {
                StationComponent[] pool = f.transport.stationPool;
                for (int i = 1; i < pool.Length && taken < want; i++)
                {
                    StationComponent s = pool[i];
                    if (s == null || s.id != i || s.storage == null) continue;
                    for (int j = 0; j < s.storage.Length && taken < want; j++)
                    {
                        if (s.storage[j].itemId != itemId || s.storage[j].count <= 0) continue;
                        int d = Math.Min(want - taken, s.storage[j].count);
                        s.storage[j].count -= d;
                        taken += d;
                    }
                }
            }
            AssemblerComponent[] ap = f.factorySystem.assemblerPool;
            AssemblyOutput(ap, false, itemId, want, ref taken);
            LabComponent[] lp = f.factorySystem.labPool;
            AssemblyOutput(lp, true, itemId, want, ref taken);
            Player p = GameMain.mainPlayer;
            if (taken < want && p != null && p.package != null)
                taken += TakeFromStorage(p.package, itemId, want - taken);
            return taken;
        }
        /// <summary>
        /// Takes min(want, stock) from a storage component and returns what TakeItem reports.
        /// </summary>
        private static int TakeFromStorage(StorageComponent s, int itemId, int want)
        {
            if (s == null || want <= 0) return 0;
            int have = s.GetItemCount(itemId);
            if (have <= 0) return 0;
            int d = Math.Min(want, have);
            int inc;
            return s.TakeItem(itemId, d, out inc);
        }
        /// <summary>
        /// Takes items from assembler produced buffers whose recipe lists the item as a product,
        /// adding to taken until want is met.
        /// </summary>
        private static void AssemblyOutput(AssemblerComponent[] pool, bool unusedAssembler, int itemId, int want, ref int taken)
        {
            if (pool == null) return;
            for (int i = 1; i < pool.Length && taken < want; i++)
            {
                ref AssemblerComponent c = ref pool[i];
                if (c.id != i || c.recipeId <= 0 || c.recipeExecuteData == null || c.produced == null) continue;
                int[] products = c.recipeExecuteData.products;
                if (products == null) continue;
                for (int j = 0; j < products.Length && j < c.produced.Length; j++)
                {
                    if (products[j] != itemId || c.produced[j] <= 0) continue;
                    int d = Math.Min(want - taken, c.produced[j]);
                    c.produced[j] -= d;
                    taken += d;
                }
            }
        }
        /// <summary>
        /// Same for labs in production mode; research-mode labs are skipped.
        /// </summary>
        private static void AssemblyOutput(LabComponent[] pool, bool unusedLab, int itemId, int want, ref int taken)
        {
            if (pool == null) return;
            for (int i = 1; i < pool.Length && taken < want; i++)
            {
                ref LabComponent l = ref pool[i];
                if (l.id != i || l.researchMode || l.recipeId <= 0 || l.recipeExecuteData == null || l.produced == null) continue;
                int[] products = l.recipeExecuteData.products;
                if (products == null) continue;
                for (int j = 0; j < products.Length && j < l.produced.Length; j++)
                {
                    if (products[j] != itemId || l.produced[j] <= 0) continue;
                    int d = Math.Min(want - taken, l.produced[j]);
                    l.produced[j] -= d;
                    taken += d;
                }
            }
        }
        /// <summary>
        /// Requests power scaled by the miner's rate every tick; mining itself runs every 10 ticks.
        /// Efficiency is rate × network served, further scaled per item by MinerSpeedFactor. Each
        /// cycle adds the orbited planet's gas items and the planet's water, then mines veins for
        /// each station item not in demand mode that is below its cap.
        /// </summary>
        private static void TickMiner(PlanetFactory f, ref EntityData e)
        {
            // Rate is stored as a percentage.
            float rate = GetMinerRate(f, e.id) / 100f;
            ApplyMinerPower(f, ref e, rate);
            if (GameMain.gameTick % 10L != 0L) return;
            if (e.stationId <= 0) return;
            float serve = MinerPowerServe(f, ref e);
            if (serve <= 0.01f) return;
            // Below 1% served mining is skipped entirely; above it output scales with the served
            // fraction.
            float eff = rate * serve;
            PlanetTransport tr = f.transport;
            if (tr == null || tr.stationPool == null) return;
            StationComponent st = tr.stationPool[e.stationId];
            if (st == null || st.id != e.stationId || st.storage == null) return;
            RequestTrafficRefresh(st);
            EnsureStationEnergy(f, ref e, st);
            using (BuildingStats.MinerGlobal.Measure())
            {
            // Gas items come from the planet this one orbits, when there is one.
            PlanetData pdMine = f.planet != null ? f.planet.orbitAroundPlanet : null;
            if (pdMine != null && pdMine.gasItems != null)
                for (int i = 0; i < pdMine.gasItems.Length; i++)
                {
                    int item = pdMine.gasItems[i];
                    if (item <= 0) continue;
                    int add = AddItemToStation(st, item, AmountOf(GasPerTick, eff * MinerSpeedFactor(st, item)));
                    if (add > 0) RegisterProduction(f, item, add);
                }
            int water = f.planet != null ? f.planet.waterItemId : 0;
            if (water > 0)
            {
                int add = AddItemToStation(st, water, AmountOf(WaterPerTick, eff * MinerSpeedFactor(st, water)));
                if (add > 0) RegisterProduction(f, water, add);
            }
            // With no veins only gas and water are added.
            if (f.veinCursor <= 1) return;
            long key = Key(f, e.id);
            Dictionary<int, int> cursors;
            if (!VeinCursor.TryGetValue(key, out cursors) || cursors == null)
            {
                cursors = new Dictionary<int, int>();
                VeinCursor[key] = cursors;
            }
            for (int c = 0; c < st.storage.Length; c++)
            {
                int product = st.storage[c].itemId;
                // Demand slots are skipped, so they only receive deliveries.
                if (product <= 0 || st.storage[c].localLogic == ELogisticStorage.Demand) continue;
                if (CountOf(st, product) >= CapOf(st, product)) continue;
                int batch = AmountOf(VeinPerTick, eff * MinerSpeedFactor(st, product));
                MineProduct(f, st, key, cursors, product, batch);
            }
            }
        }
        /// <summary>
        /// Gives 100 while stock is below MinerLowStockRatio of the cap, otherwise
        /// MinerSpeedMultiplier. Example: cap 10000 and ratio 0.2 with 1500 in stock give 100.
        /// </summary>
        private static float MinerSpeedFactor(StationComponent st, int itemId)
        {
            int cap = CapOf(st, itemId);
            if (cap > 0 && CountOf(st, itemId) < cap * ProtoInjector.MinerLowStockRatio) return 100f;
            return ProtoInjector.MinerSpeedMultiplier;
        }
        /// <summary>
        /// Scans veins from the saved cursor, wrapping past 1, checking at most min(veinCursor - 1,
        /// 2048) entries. The first live vein with this product and positive amount supplies one
        /// batch. Depletion is 0.5 per item added, accumulated in CostAcc, with whole units taken
        /// from that vein. Example: batch 3 adds 1.5, taking 1 and leaving 0.5.
        /// </summary>
        private static void MineProduct(PlanetFactory f, StationComponent st, long key, Dictionary<int, int> cursors,
            int product, int batch)
        {
            int total = f.veinCursor;
            int cur;
            if (!cursors.TryGetValue(product, out cur) || cur < 1 || cur >= total) cur = 1;
            int seen = 0, limit = Math.Min(total - 1, 2048);
            while (seen < limit)
            {
                int idx = cur++;
                if (cur >= total) cur = 1;
                seen++;
                ref VeinData v = ref f.veinPool[idx];
                if (v.id != idx || v.amount <= 0 || v.productId != product) continue;
                int added = AddItemToStation(st, product, batch);
                // A full station stops the scan, leaving the cursor where the scan reached.
                if (added <= 0) break;
                RegisterProduction(f, product, added);
                float acc;
                CostAcc.TryGetValue(key, out acc);
                acc += added * 0.5f;
                while (acc >= 1f && v.amount > 0) { v.amount--; acc -= 1f; }
                CostAcc[key] = acc;
                idx++;
                if (idx >= total) idx = 1;
                // The next cycle starts at the vein after the one just mined, spreading mining
                // across matching veins.
                cursors[product] = idx;
                return;
            }
            cursors[product] = cur;
        }
        public static bool IsMiner(PlanetFactory f, int entityId)
        {
            if (f == null || f.entityPool == null || entityId <= 0 || entityId >= f.entityPool.Length) return false;
            return f.entityPool[entityId].id == entityId && f.entityPool[entityId].protoId == ProtoInjector.SuperMiner;
        }
        /// <summary>
        /// Stored rate clamped to the min and max rate constants; the default rate applies when
        /// none is stored or the id is invalid.
        /// </summary>
        public static int GetMinerRate(PlanetFactory f, int entityId)
        {
            if (f == null || f.entityPool == null || entityId <= 0 || entityId >= f.entityPool.Length) return ProtoInjector.MinerDefaultRate;
            int rate;
            if (!GameState.MinerRates.TryGetValue(GameState.Key(f, entityId), out rate)) return ProtoInjector.MinerDefaultRate;
            if (rate < ProtoInjector.MinerMinRate) rate = ProtoInjector.MinerMinRate;
            if (rate > ProtoInjector.MinerMaxRate) rate = ProtoInjector.MinerMaxRate;
            return rate;
        }
        public static void SetMinerRate(PlanetFactory f, int entityId, int rate)
        {
            if (f == null || f.entityPool == null || entityId <= 0 || entityId >= f.entityPool.Length) return;
            if (rate < ProtoInjector.MinerMinRate) rate = ProtoInjector.MinerMinRate;
            if (rate > ProtoInjector.MinerMaxRate) rate = ProtoInjector.MinerMaxRate;
            GameState.MinerRates[GameState.Key(f, entityId)] = rate;
        }
        /// <summary>
        /// Requests MinerWorkEnergy × scale ÷ 60 per tick, at least 1.
        /// </summary>
        private static void ApplyMinerPower(PlanetFactory f, ref EntityData e, float scale)
        {
            if (e.powerConId <= 0) return;
            PowerSystem sys = f.powerSystem;
            if (sys == null || sys.consumerPool == null || e.powerConId >= sys.consumerPool.Length) return;
            ref PowerConsumerComponent c = ref sys.consumerPool[e.powerConId];
            if (c.id != e.powerConId) return;
            long req = (long)(ProtoInjector.MinerWorkEnergy * scale) / 60L;
            c.requiredEnergy = req < 1L ? 1L : req;
        }
        /// <summary>
        /// Fraction of demand the entity's network serves, or 0 when any part of the lookup is
        /// missing.
        /// </summary>
        private static float MinerPowerServe(PlanetFactory f, ref EntityData e)
        {
            if (e.powerConId <= 0) return 0f;
            PowerSystem sys = f.powerSystem;
            if (sys == null || sys.consumerPool == null || sys.networkServes == null) return 0f;
            if (e.powerConId >= sys.consumerPool.Length) return 0f;
            int net = sys.consumerPool[e.powerConId].networkId;
            if (net <= 0 || net >= sys.networkServes.Length) return 0f;
            return sys.networkServes[net];
        }
        /// <summary>
        /// True when the item has a slot whose local logic is not Demand.
        /// </summary>
        private static bool Selected(StationComponent st, int itemId)
        {
            if (itemId <= 0) return false;
            for (int i = 0; i < st.storage.Length; i++)
                if (st.storage[i].itemId == itemId)
                    return st.storage[i].localLogic != ELogisticStorage.Demand;
            return false;
        }
        /// <summary>
        /// When stacking settings differ from SorterStack, enables stacking, sets both stack sizes
        /// and sets delay to 40000. When they already match, nothing is touched.
        /// </summary>
        private static void EnsureSorter(PlanetFactory f, ref EntityData e)
        {
            if (e.inserterId <= 0) return;
            FactorySystem fs = f.factorySystem;
            if (fs == null || fs.inserterPool == null || e.inserterId >= fs.inserterPool.Length) return;
            ref InserterComponent ins = ref fs.inserterPool[e.inserterId];
            if (ins.id != e.inserterId) return;
            bool ok = ins.canStack && ins.stackInput == ProtoInjector.SorterStack && ins.stackOutput == ProtoInjector.SorterStack;
            if (ok) return;
            ins.canStack = true;
            ins.stackInput = ProtoInjector.SorterStack;
            ins.stackOutput = ProtoInjector.SorterStack;
            ins.delay = 40000;
        }
        /// <summary>
        /// round(base × eff) with a minimum of 1. Math.Round rounds halves to even, so 2.5 gives 2.
        /// </summary>
        private static int AmountOf(int baseCount, float eff)
        {
            int c = (int)Math.Round(baseCount * eff);
            return c < 1 ? 1 : c;
        }
        /// <summary>
        /// Adds to the first slot holding the item, up to min(slot max, MinerMaxItemCount), using
        /// MinerMaxItemCount when max is not positive. Demand slots refuse. No slot is created, so
        /// unlisted items are not stored.
        /// </summary>
        private static int AddItemToStation(StationComponent st, int itemId, int count)
        {
            if (itemId <= 0 || count <= 0) return 0;
            for (int i = 0; i < st.storage.Length; i++)
            {
                if (st.storage[i].itemId != itemId) continue;
                if (st.storage[i].localLogic == ELogisticStorage.Demand) return 0;
                int maxC = st.storage[i].max;
                if (maxC <= 0) maxC = ProtoInjector.MinerMaxItemCount;
                if (maxC > ProtoInjector.MinerMaxItemCount) maxC = ProtoInjector.MinerMaxItemCount;
                int space = maxC - st.storage[i].count;
                int add = Math.Min(count, space);
                if (add <= 0) return 0;
                st.storage[i].count += add;
                return add;
            }
            return 0;
        }
        /// <summary>
        /// Adds to the factory's production register under a lock on the register array. Missing
        /// statistics or out-of-range ids are skipped, and exceptions are logged while ErrorLogged
        /// is below 5.
        /// </summary>
        private static void RegisterProduction(PlanetFactory f, int itemId, int count)
        {
            if (itemId <= 0 || count <= 0) return;
            try
            {
                GameStatData gs = GameMain.statistics;
                if (gs == null || gs.production == null) return;
                FactoryProductionStat[] pool = gs.production.factoryStatPool;
                if (pool == null || f.index < 0 || f.index >= pool.Length) return;
                FactoryProductionStat st = pool[f.index];
                if (st == null || st.productRegister == null) return;
                if (itemId >= st.productRegister.Length) return;
                lock (st.productRegister) { st.productRegister[itemId] += count; }
            }
            catch (Exception ex) { if (ErrorLogged++ < 5) Plugin.Log.LogWarning("[EasyBuildings] 统计登记失败：" + ex.Message); }
        }
        /// <summary>
        /// Same as RegisterProduction but for the consumption register.
        /// </summary>
        private static void RegisterConsume(PlanetFactory f, int itemId, int count)
        {
            if (itemId <= 0 || count <= 0) return;
            try
            {
                GameStatData gs = GameMain.statistics;
                if (gs == null || gs.production == null) return;
                FactoryProductionStat[] pool = gs.production.factoryStatPool;
                if (pool == null || f.index < 0 || f.index >= pool.Length) return;
                FactoryProductionStat st = pool[f.index];
                if (st == null || st.consumeRegister == null) return;
                if (itemId >= st.consumeRegister.Length) return;
                lock (st.consumeRegister) { st.consumeRegister[itemId] += count; }
            }
            catch (Exception ex) { if (ErrorLogged++ < 5) Plugin.Log.LogWarning("[EasyBuildings] 消耗登记失败：" + ex.Message); }
        }
        private static int CountOf(StationComponent st, int itemId)
        {
            int n = 0;
            for (int i = 0; i < st.storage.Length; i++) if (st.storage[i].itemId == itemId) n += st.storage[i].count;
            return n;
        }
        /// <summary>
        /// Slot max clamped to MinerMaxItemCount, 0 when the slot's max is not positive, or
        /// MinerMaxItemCount when no slot exists. A slot with max 0 reads as full to the miner,
        /// since 0 &gt;= 0.
        /// </summary>
        private static int CapOf(StationComponent st, int itemId)
        {
            for (int i = 0; i < st.storage.Length; i++)
                if (st.storage[i].itemId == itemId)
                {
                    int m = st.storage[i].max;
                    if (m <= 0) return 0;
                    return m < ProtoInjector.MinerMaxItemCount ? m : ProtoInjector.MinerMaxItemCount;
                }
            return ProtoInjector.MinerMaxItemCount;
        }
        /// <summary>
        /// Stored config, or default range with both space and relay attacks off.
        /// </summary>
        public static TurretConfig GetTurretConfig(PlanetFactory f, int entityId)
        {
            TurretConfig d = new TurretConfig { RangeAU = ProtoInjector.TurretDefaultRangeAU, AttackRelay = false, AttackSpace = false };
            if (f == null || f.entityPool == null || entityId <= 0 || entityId >= f.entityPool.Length) return d;
            TurretConfig c;
            if (!GameState.Turrets.TryGetValue(GameState.Key(f, entityId), out c)) return d;
            return c;
        }
        /// <summary>
        /// Clamps range to 0..TurretMaxRangeAU and clears the turret's backoff and sticky target so
        /// the new config applies on its next interval.
        /// </summary>
        public static void SetTurretConfig(PlanetFactory f, int entityId, TurretConfig cfg)
        {
            if (f == null || f.entityPool == null || entityId <= 0 || entityId >= f.entityPool.Length) return;
            float r = cfg.RangeAU;
            if (r < 0f) r = 0f;
            if (r > ProtoInjector.TurretMaxRangeAU) r = ProtoInjector.TurretMaxRangeAU;
            GameState.Turrets[GameState.Key(f, entityId)] = new TurretConfig
            {
                RangeAU = r,
                AttackRelay = cfg.AttackRelay,
                AttackSpace = cfg.AttackSpace
            };
            ForgetTurretState(f, entityId);
        }
        public static void ForgetTurretState(PlanetFactory f, int entityId)
        {
            if (f == null || entityId <= 0) return;
            long key = GameState.Key(f, entityId);
            TurretIdleSince.Remove(key);
            TurretNextPoll.Remove(key);
            TurretStickyStates.Remove(key);
        }
        public static bool IsTurret(PlanetFactory f, int entityId)
        {
            if (f == null || f.entityPool == null || entityId <= 0 || entityId >= f.entityPool.Length) return false;
            return f.entityPool[entityId].id == entityId && f.entityPool[entityId].protoId == ProtoInjector.SuperTurret;
        }
        /// <summary>
        /// One cache per star index, shared by turrets and defense stations, rebuilt at most every
        /// 30 ticks. A rebuild collects local frames, optionally activates dormant hive units, and
        /// counts hive units. It then scans the sector enemy pool, resolving each enemy's universe
        /// position through several frames and storing up to capacity entries, and appends hive
        /// units not yet listed. The deploy flag of whichever caller rebuilds decides whether
        /// activation runs.
        /// </summary>
        private static EnemyCache GetEnemyCache(SpaceSector sector, PlanetFactory f, ref VectorLF3 selfU, long now, bool deploy = true)
        {
            StarData sd = f.planet != null ? f.planet.star : null;
            int si = sd != null ? sd.index : -1;
            EnemyCache c;
            if (!EnemyCaches.TryGetValue(si, out c))
            {
                c = new EnemyCache();
                EnemyCaches[si] = c;
            }
            // Within 30 ticks of the last build the cache is returned unchanged, deploy flag
            // ignored.
            if (c.BuiltTick >= 0 && now - c.BuiltTick < EnemyCacheTicks) return c;
            c.BuiltTick = now;
            c.Count = 0;
            c.Skipped = 0;
            c.ClaimedNoFrame = 0;
            c.Truncated = 0;
            c.PoolLive = 0;
            c.SurfaceSkipped = 0;
            c.HiveOwned = 0;
            c.HiveFallback = 0;
            c.HiveUnits = 0;
            c.HiveUnitsInPool = 0;
            c.HiveUnitAdded = 0;
            c.HiveFormUnits = 0;
            c.DormantUnits = 0;
            c.Deployed = 0;
            c.RelayCount = 0;
            c.NearCount = 0;
            for (int i = 0; i < 5; i++) { c.NearAU[i] = float.MaxValue; c.NearInfo[i] = "-"; }
            // Without a star or enemy pool the cache stays empty but is still stamped as built.
            if (sd == null || sector.enemyPool == null) return c;
            VectorLF3 starU = sd.uPosition;
            CollectLocalFrames(sector, sd);
            if (deploy) DeployDormantUnits(sector, sd, ref selfU, c);
            c.HiveUnits = CountLocalHiveUnits(sector, sd, c);
            int poolLen = sector.enemyPool.Length;
            for (int e = 1; e < poolLen; e++)
            {
                ref EnemyData en = ref sector.enemyPool[e];
                if (en.id != e) continue;
                c.PoolLive++;
                if (en.isInvincible) continue;
                bool hiveOwned = IsLocalHiveAstro(en.originAstroId) || IsLocalHiveAstro(en.astroId);
                if (hiveOwned) c.HiveOwned++;
                if (Verbose)
                {
                    int anyFrame;
                    float anyAU = EnemyNearestAnyFrame(sector, ref en, ref starU, out anyFrame);
                    // Keeps the five nearest distances sorted ascending by insertion, shifting
                    // larger entries down.
                    if (c.NearCount < 5 || anyAU < c.NearAU[4])
                    {
                        int slot = c.NearCount < 5 ? c.NearCount++ : 4;
                        while (slot > 0 && anyAU < c.NearAU[slot - 1])
                        {
                            c.NearAU[slot] = c.NearAU[slot - 1];
                            c.NearInfo[slot] = c.NearInfo[slot - 1];
                            slot--;
                        }
                        c.NearAU[slot] = anyAU;
                        c.NearInfo[slot] = string.Format(
                            "id={0} proto={1} astro={2} origin={3} isSpace={4} relay={5} 帧={6} 距星={7:0.000}AU |pos|={8:0.0}",
                            e, en.protoId, en.astroId, en.originAstroId, en.isSpace, en.dfRelayId, FrameName(anyFrame), anyAU, en.pos.magnitude);
                    }
                }
                // Enemies that are not in space, not relays and not hive-owned are skipped unless
                // their astroId is 1000000 or more and one of this star's local frames.
                if (!en.isSpace && en.dfRelayId <= 0 && !hiveOwned)
                {
                    if (en.astroId < 1000000 || !IsLocalFrame(en.astroId))
                    {
                        c.SurfaceSkipped++;
                        continue;
                    }
                }
                VectorLF3 enemyU;
                int usedFrame;
                bool ok = TryPrimaryFrame(sector, ref en, ref starU, out enemyU, out usedFrame);
                // If the primary frame fails, the origin astro is tried and recorded as frame 1.
                if (!ok && en.originAstroId > 0 && en.originAstroId != en.astroId &&
                    TryAstroFrame(sector, ref en, en.originAstroId, ref starU, out enemyU))
                {
                    ok = true;
                    usedFrame = 1;
                }
                // Still unplaced: a non-hive enemy is kept only if either astro is local, using
                // the nearest frame from EnemyDistanceAU. A hive-owned enemy falls back to its
                // hive's astro position, frame 50.
                if (!ok)
                {
                    if (!hiveOwned)
                    {
                        c.Skipped++;
                        if (!IsLocalFrame(en.astroId) && !IsLocalFrame(en.originAstroId)) continue;
                        EnemyDistanceAU(sector, ref en, ref starU, ref starU, out enemyU, out usedFrame);
                        c.ClaimedNoFrame++;
                        if (usedFrame < 0) continue;
                    }
                    else
                    {
                        int fallbackAstro = IsLocalHiveAstro(en.originAstroId) ? en.originAstroId : en.astroId;
                        VectorLF3 center = default(VectorLF3);
                        sector.TransformFromAstro_ref(fallbackAstro, ref enemyU, ref center);
                        usedFrame = 50;
                        c.HiveFallback++;
                    }
                }
                // Past capacity, entries are counted as truncated instead of stored.
                if (c.Count >= EnemyCacheCapacity) { c.Truncated++; continue; }
                c.Ids[c.Count] = e;
                c.Pos[c.Count] = enemyU;
                c.DmgAstro[c.Count] = DamageAstro(sector, ref en);
                c.Frame[c.Count] = (byte)usedFrame;
                c.Count++;
                if (en.dfRelayId > 0) c.RelayCount++;
            }
            // Hive units appended here use the Seen set, so enemies already listed are not added
            // twice.
            AddHiveUnitCandidates(sector, sd, ref starU, c);
            return c;
        }
        /// <summary>
        /// Adds units from this star's hives that the pool scan missed. Positioning tries the
        /// primary frame, then the nearest-frame search, and drops the unit when neither works. The
        /// same capacity limit and relay count apply.
        /// </summary>
        private static void AddHiveUnitCandidates(SpaceSector sector, StarData star, ref VectorLF3 starU, EnemyCache cache)
        {
            if (sector == null || star == null || sector.enemyPool == null) return;
            if (sector.dfHives == null || star.index < 0 || star.index >= sector.dfHives.Length) return;
            cache.Seen.Clear();
            for (int i = 0; i < cache.Count; i++) cache.Seen.Add(cache.Ids[i]);
            int poolLen = sector.enemyPool.Length;
            for (EnemyDFHiveSystem hive = sector.dfHives[star.index]; hive != null; hive = hive.nextSibling)
            {
                DataPool<EnemyUnitComponent> up = hive.units;
                if (up == null || up.buffer == null) continue;
                int lim = up.cursor < up.buffer.Length ? up.cursor : up.buffer.Length;
                for (int i = 1; i < lim; i++)
                {
                    if (up.buffer[i].id != i) continue;
                    int eid = up.buffer[i].enemyId;
                    if (eid <= 0 || eid >= poolLen || cache.Seen.Contains(eid)) continue;
                    ref EnemyData en = ref sector.enemyPool[eid];
                    if (en.protoId <= 0 || en.isInvincible) continue;
                    VectorLF3 enemyU;
                    int usedFrame;
                    bool ok = TryPrimaryFrame(sector, ref en, ref starU, out enemyU, out usedFrame);
                    if (!ok)
                    {
                        EnemyDistanceAU(sector, ref en, ref starU, ref starU, out enemyU, out usedFrame);
                        if (usedFrame < 0) continue;
                    }
                    if (cache.Count >= EnemyCacheCapacity) { cache.Truncated++; continue; }
                    cache.Seen.Add(eid);
                    cache.Ids[cache.Count] = eid;
                    cache.Pos[cache.Count] = enemyU;
                    cache.DmgAstro[cache.Count] = DamageAstro(sector, ref en);
                    cache.Frame[cache.Count] = (byte)usedFrame;
                    cache.Count++;
                    cache.HiveUnitAdded++;
                    if (en.dfRelayId > 0) cache.RelayCount++;
                }
            }
        }
        /// <summary>
        /// True at most once per DefenseLogIntervalTicks for each key, recording the time when it
        /// returns true.
        /// </summary>
        private static bool DefenseWantLog(long entityId, long now)
        {
            long last;
            if (DefenseLastLog.TryGetValue(entityId, out last) && now - last < ProtoInjector.DefenseLogIntervalTicks) return false;
            DefenseLastLog[entityId] = now;
            return true;
        }
        /// <summary>
        /// Sums live entries across all entity pools of this star's hives. It also adds formation
        /// unit counts, dormant counts and units present in the sector pool into the cache's
        /// diagnostic counters.
        /// </summary>
        private static int CountLocalHiveUnits(SpaceSector sector, StarData star, EnemyCache cache)
        {
            if (sector == null || star == null || sector.dfHives == null) return 0;
            if (star.index < 0 || star.index >= sector.dfHives.Length) return 0;
            int n = 0;
            for (EnemyDFHiveSystem hive = sector.dfHives[star.index]; hive != null; hive = hive.nextSibling)
            {
                n += LiveCount(hive.units) + LiveCount(hive.cores) + LiveCount(hive.turrets) + LiveCount(hive.gammas);
                n += LiveCount(hive.nodes) + LiveCount(hive.connectors) + LiveCount(hive.replicators) + LiveCount(hive.builders) + LiveCount(hive.tinders);
                cache.HiveFormUnits += HiveFormUnitCount(hive);
                cache.DormantUnits += CountDormantUnits(hive);
                cache.HiveUnitsInPool += CountUnitsInPool(sector, hive);
            }
            return n;
        }
        /// <summary>
        /// Counts hive units whose enemy id points at a live sector enemy entry.
        /// </summary>
        private static int CountUnitsInPool(SpaceSector sector, EnemyDFHiveSystem hive)
        {
            DataPool<EnemyUnitComponent> up = hive.units;
            if (up == null || up.buffer == null || sector.enemyPool == null) return 0;
            int n = 0;
            int lim = up.cursor < up.buffer.Length ? up.cursor : up.buffer.Length;
            for (int i = 1; i < lim; i++)
            {
                if (up.buffer[i].id != i) continue;
                int eid = up.buffer[i].enemyId;
                if (eid > 0 && eid < sector.enemyPool.Length && sector.enemyPool[eid].id == eid) n++;
            }
            return n;
        }
        /// <summary>
        /// Counts pool entries 1..min(cursor, length) - 1 whose ID equals their index.
        /// </summary>
        private static int LiveCount<T>(DataPool<T> pool) where T : struct, IPoolElement
        {
            if (pool == null || pool.buffer == null) return 0;
            int n = 0;
            int lim = pool.cursor < pool.buffer.Length ? pool.cursor : pool.buffer.Length;
            for (int i = 1; i < lim; i++) if (pool.buffer[i].ID == i) n++;
            return n;
        }
        private static int HiveFormUnitCount(EnemyDFHiveSystem hive)
        {
            if (hive == null || hive.forms == null) return 0;
            int n = 0;
            for (int i = 0; i < hive.forms.Length; i++)
            {
                EnemyFormation f = hive.forms[i];
                if (f != null) n += f.unitCount;
            }
            return n;
        }
        /// <summary>
        /// Counts formation unit slots 1..portCount holding the value 1, with portCount bounded by
        /// the array length.
        /// </summary>
        private static int CountDormantUnits(EnemyDFHiveSystem hive)
        {
            if (hive == null || hive.forms == null) return 0;
            int n = 0;
            for (int i = 0; i < hive.forms.Length; i++)
            {
                EnemyFormation f = hive.forms[i];
                if (f == null || f.units == null) continue;
                int lim = f.portCount;
                if (lim > f.units.Length - 1) lim = f.units.Length - 1;
                for (int u = 1; u <= lim; u++) if (f.units[u] == 1) n++;
            }
            return n;
        }
        /// <summary>
        /// Logs a sector-wide enemy census at most once per 6000 ticks per star index; only the
        /// defense station calls it, and only when Verbose is true.
        /// </summary>
        internal static void LogEnemyCensus(PlanetFactory f)
        {
            int curStar = f != null && f.planet != null && f.planet.star != null ? f.planet.star.index : -1;
            long last;
            if (EnemyCensusStarTick.TryGetValue(curStar, out last) && last != 0 && GameMain.gameTick - last < 6000) return;
            EnemyCensusStarTick[curStar] = GameMain.gameTick;
            SpaceSector sector = GameMain.data != null ? GameMain.data.spaceSector : null;
            if (sector == null) return;
            int poolLen = sector.enemyPool != null ? sector.enemyPool.Length : 0;
            int cursor = sector.enemyCursor < poolLen ? sector.enemyCursor : poolLen;
            int live = 0, nfSpace = 0, hiveCls = 0, localCls = 0, freeCls = 0, protoOnly = 0;
            for (int e = 1; e < poolLen; e++)
            {
                ref EnemyData en = ref sector.enemyPool[e];
                if (en.id == e)
                {
                    live++;
                    if (en.isSpace) nfSpace++;
                    // Classifies live enemies by astroId: 1000000 or more, positive below that, or
                    // 0 or negative.
                    if (en.astroId >= 1000000) hiveCls++;
                    else if (en.astroId > 0) localCls++;
                    else freeCls++;
                }
                else if (en.protoId > 0) protoOnly++;
            }
            int hives = 0, hiveUnits = 0, curStarHives = 0, curStarForms = 0, curStarDormant = 0;
            if (sector.dfHives != null)
            {
                for (int s = 0; s < sector.dfHives.Length; s++)
                {
                    for (EnemyDFHiveSystem hive = sector.dfHives[s]; hive != null; hive = hive.nextSibling)
                    {
                        hives++;
                        hiveUnits += LiveCount(hive.units);
                    }
                }
                int key = f != null && f.planet != null && f.planet.star != null ? f.planet.star.index : -1;
                if (key >= 0 && key < sector.dfHives.Length)
                    for (EnemyDFHiveSystem hive = sector.dfHives[key]; hive != null; hive = hive.nextSibling)
                    {
                        curStarHives++;
                        curStarForms += HiveFormUnitCount(hive);
                        curStarDormant += CountDormantUnits(hive);
                    }
            }
            int surfPool = 0;
            if (f != null && f.enemyPool != null)
            {
                for (int e = 1; e < (f.enemyCursor < f.enemyPool.Length ? f.enemyCursor : f.enemyPool.Length); e++)
                    if (f.enemyPool[e].id == e) surfPool++;
            }
            int crafts = 0;
            if (sector.craftPool != null)
                for (int i = 1; i < sector.craftPool.Length; i++)
                    if (sector.craftPool[i].id == i) crafts++;
            string planetLive = "-";
            StarData csd = f != null && f.planet != null ? f.planet.star : null;
            if (csd != null && csd.planets != null)
            {
                for (int p = 0; p < csd.planetCount; p++)
                {
                    PlanetData pd = csd.planets[p];
                    PlanetFactory pf = pd != null ? pd.factory : null;
                    if (pf == null || pf.enemyPool == null) continue;
                    int n = 0;
                    int lim = pf.enemyCursor < pf.enemyPool.Length ? pf.enemyCursor : pf.enemyPool.Length;
                    for (int e = 1; e < lim; e++) if (pf.enemyPool[e].id == e) n++;
                    if (n > 0)
                        planetLive = planetLive == "-" ? pd.name + "(" + pd.astroId + ")=" + n : planetLive + " " + pd.name + "(" + pd.astroId + ")=" + n;
                }
            }
            Plugin.Log.LogInfo(string.Format(
                "[EasyBuildings] 黑雾普查：太空池 游标={0} 槽={1} 存活={2}（isSpace={3} 巢穴astro={4} 行星astro={5} 自由={6} 僵尸槽={7} proto>0={13}）｜巢穴 全银河={8} 本系={9} 巢穴单位总数={14} 编队单位={16} 休眠兵={17}｜本站行星池存活={10}｜太空craft存活={15}｜表面黑雾：{12}｜星={11}",
                cursor, poolLen, live, nfSpace, hiveCls, localCls, freeCls, protoOnly, hives, curStarHives, surfPool, curStar, planetLive, live + protoOnly, hiveUnits, crafts, curStarForms, curStarDormant));
        }
        /// <summary>
        /// Relay enemies follow the relay switch. Space enemies, or those with astroId of 1000000
        /// or more, follow the space switch. Any other enemy needs the space switch and an origin
        /// astro of 1000000 or more.
        /// </summary>
        private static bool DefenseTargetAllowed(ref EnemyData en, bool wantRelay, bool wantSpace)
        {
            if (en.dfRelayId > 0) return wantRelay;
            if (en.isSpace) return wantSpace;
            if (en.astroId >= 1000000) return wantSpace;
            int oa = en.originAstroId;
            return wantSpace && !(oa < 1000000);
        }
        /// <summary>
        /// Combat stat index of a live enemy when the stat slot is valid and live, otherwise 0.
        /// </summary>
        private static int PrimaryCombatStat(SkillSystem ss, SpaceSector sector, int enemyId)
        {
            if (ss == null || sector == null || enemyId <= 0 || enemyId >= sector.enemyPool.Length) return 0;
            ref EnemyData en = ref sector.enemyPool[enemyId];
            if (en.id != enemyId) return 0;
            int sid = en.combatStatId;
            if (sid <= 0 || ss.combatStats.buffer == null || sid >= ss.combatStats.buffer.Length) return 0;
            if (ss.combatStats.buffer[sid].id != sid) return 0;
            return sid;
        }
        /// <summary>
        /// int.MaxValue when no valid stat exists, so such enemies never count as dead.
        /// </summary>
        private static int EnemyHp(SkillSystem ss, SpaceSector sector, int enemyId)
        {
            int sid = PrimaryCombatStat(ss, sector, enemyId);
            return sid > 0 ? ss.combatStats.buffer[sid].hp : int.MaxValue;
        }
        /// <summary>
        /// Finalises an enemy whose combat stat hp is 0 or less and returns true. combatStatId is
        /// zeroed before KillEnemyFinal, so a repeat call for the same enemy fails the stat check
        /// and returns false.
        /// </summary>
        private static bool FinalizeDeadEnemy(SkillSystem ss, SpaceSector sector, int enemyId)
        {
            if (ss == null || sector == null || enemyId <= 0 || enemyId >= sector.enemyPool.Length) return false;
            ref EnemyData en = ref sector.enemyPool[enemyId];
            if (en.id != enemyId) return false;
            int sid = en.combatStatId;
            if (sid <= 0 || ss.combatStats.buffer == null || sid >= ss.combatStats.buffer.Length) return false;
            if (ss.combatStats.buffer[sid].id != sid) return false;
            if (ss.combatStats.buffer[sid].hp > 0) return false;
            en.combatStatId = 0;
            sector.KillEnemyFinal(enemyId, ref ss.combatStats.buffer[sid]);
            return true;
        }
        /// <summary>
        /// Writes 500000 when working and 33333 when idle straight into requiredEnergy, with no
        /// division by 60.
        /// </summary>
        private static void SetDefensePower(ref PowerConsumerComponent pc, bool working)
        {
            long w = working ? 500000L : 33333L;
            if (w < 1L) w = 1L;
            pc.requiredEnergy = w;
        }
        public static void ForgetDefenseState(PlanetFactory f, int entityId)
        {
            if (f == null || entityId <= 0) return;
            long key = Key(f, entityId);
            DefenseNextPoll.Remove(key);
            DefenseIdleSince.Remove(key);
        }
        /// <summary>
        /// Defaults to both switches on. A stored config with both off is overwritten by the
        /// default, so a defense station never runs with nothing enabled.
        /// </summary>
        public static DefenseConfig GetDefenseConfig(PlanetFactory f, int entityId)
        {
            DefenseConfig fallback = new DefenseConfig { AttackRelay = true, AttackSpace = true };
            if (f == null || f.entityPool == null || entityId <= 0 || entityId >= f.entityPool.Length) return fallback;
            DefenseConfig c;
            long key = GameState.Key(f, entityId);
            if (!GameState.Defenses.TryGetValue(key, out c))
                return fallback;
            if (!c.AttackRelay && !c.AttackSpace)
            {
                GameState.Defenses[key] = fallback;
                return fallback;
            }
            return c;
        }
        /// <summary>
        /// Stores the config as given and clears the station's poll backoff so it rescans on its
        /// next interval.
        /// </summary>
        public static void SetDefenseConfig(PlanetFactory f, int entityId, DefenseConfig cfg)
        {
            if (f == null || f.entityPool == null || entityId <= 0 || entityId >= f.entityPool.Length) return;
            GameState.Defenses[GameState.Key(f, entityId)] = cfg;
            ForgetDefenseState(f, entityId);
        }
        public static bool IsDefenseStation(PlanetFactory f, int entityId)
        {
            if (f == null || f.entityPool == null || entityId <= 0 || entityId >= f.entityPool.Length) return false;
            return f.entityPool[entityId].id == entityId && f.entityPool[entityId].protoId == ProtoInjector.SuperDefenseStation;
        }
        /// <summary>
        /// Activates dormant formation units of this star's hives, at most once per 300 ticks per
        /// star. Only hives with forms, a hive astro and rootEnemyId of 0 or less are used, and
        /// only when within 540000 units of selfU. Up to 64 units are activated in total, and a
        /// form is abandoned at its first failed activation.
        /// </summary>
        private static void DeployDormantUnits(SpaceSector sector, StarData star, ref VectorLF3 selfU, EnemyCache cache)
        {
            if (sector == null || star == null || sector.dfHives == null) return;
            if (star.index < 0 || star.index >= sector.dfHives.Length) return;
            long now = GameMain.gameTick;
            long last;
            if (DefenseLastDeploy.TryGetValue(star.index, out last) && now - last < 300) return;
            DefenseLastDeploy[star.index] = now;
            const double range = 540000.0;
            int budget = DeployPerRebuild;
            for (EnemyDFHiveSystem hive = sector.dfHives[star.index]; hive != null && budget > 0; hive = hive.nextSibling)
            {
                if (hive.forms == null || hive.hiveAstroId <= 0 || hive.rootEnemyId > 0) continue;
                VectorLF3 center = default(VectorLF3);
                VectorLF3 origin = default(VectorLF3);
                sector.TransformFromAstro_ref(hive.hiveAstroId, ref center, ref origin);
                if ((center - selfU).magnitude > range) continue;
                for (int fi = 0; fi < hive.forms.Length && budget > 0; fi++)
                {
                    EnemyFormation form = hive.forms[fi];
                    if (form == null || form.units == null) continue;
                    int hi = form.portCount;
                    if (hi > form.units.Length - 1) hi = form.units.Length - 1;
                    for (int ui = 1; ui <= hi && budget > 0; ui++)
                    {
                        if (form.units[ui] != 1) continue;
                        int uid = hive.ActivateUnit(fi, ui, now);
                        // A failed activation stops this form; the loop moves on to the next form.
                        if (uid <= 0) break;
                        budget--;
                        cache.Deployed++;
                        MarkDeployed(sector, hive, uid);
                    }
                }
            }
        }
        /// <summary>
        /// Records activated units with proto ids 8111 to 8113. It clears bit 7 of their stateFlags
        /// and adds them to DefenseDeployedEnemies, which lets the window target them whatever the
        /// switches or invincibility say.
        /// </summary>
        private static void MarkDeployed(SpaceSector sector, EnemyDFHiveSystem hive, int unitId)
        {
            if (sector == null || hive == null || hive.units == null || hive.units.buffer == null) return;
            if (unitId <= 0 || unitId >= hive.units.buffer.Length) return;
            int enemyId = hive.units.buffer[unitId].enemyId;
            if (enemyId <= 0 || enemyId >= sector.enemyPool.Length) return;
            ref EnemyData en = ref sector.enemyPool[enemyId];
            if (en.id != enemyId) return;
            if (en.protoId < 8111 || en.protoId > 8113) return;
            en.stateFlags = (byte)(en.stateFlags & 127);
            DefenseDeployedEnemies.Add(enemyId);
        }
        /// <summary>
        /// True for recorded deployed enemies still alive with a matching proto; stale ids are
        /// removed on the way.
        /// </summary>
        private static bool DefenseIsOurs(int enemyId, ref EnemyData en)
        {
            if (!DefenseDeployedEnemies.Contains(enemyId)) return false;
            if (en.id != enemyId || en.protoId < 8111 || en.protoId > 8113) { DefenseDeployedEnemies.Remove(enemyId); return false; }
            return true;
        }
        /// <summary>
        /// Adds the local position to the planet's universe position component-wise, without
        /// applying planet rotation.
        /// </summary>
        internal static VectorLF3 UniversePos(PlanetFactory f, Vector3 pos)
        {
            VectorLF3 u = f.planet.uPosition;
            u.x += pos.x; u.y += pos.y; u.z += pos.z;
            return u;
        }
        private static bool Verbose { get { return false; } }
        /// <summary>
        /// Fixed-size list of astro ids treated as local to the current star, with LocalFrameSet
        /// for fast lookup; capacity is 40.
        /// </summary>
        private static readonly int[] LocalFrames = new int[LocalFrameCapacity];
        private static readonly HashSet<int> LocalFrameSet = new HashSet<int>();
        private static readonly int[] LocalHiveAstros = new int[LocalFrameCapacity];
        private static readonly HashSet<int> LocalHiveAstroSet = new HashSet<int>();
        /// <summary>
        /// Rebuilds the local frame lists for a star: its own astro, its planets, and hives found
        /// through both hive lookups. Hives from the per-star list are also recorded as local hive
        /// astros. Called at the start of each cache rebuild, and the lists are shared statically.
        /// </summary>
        private static void CollectLocalFrames(SpaceSector sector, StarData star)
        {
            LocalFrameCount = 0;
            LocalHiveAstroCount = 0;
            LocalFrameSet.Clear();
            LocalHiveAstroSet.Clear();
            if (star == null) return;
            AddLocalFrame(star.astroId);
            if (star.planets != null)
                for (int i = 0; i < star.planets.Length; i++)
                    if (star.planets[i] != null) AddLocalFrame(star.planets[i].astroId);
            if (sector.dfHivesByAstro != null)
                for (int i = 0; i < sector.dfHivesByAstro.Length; i++)
                {
                    EnemyDFHiveSystem h = sector.dfHivesByAstro[i];
                    if (h != null && h.starData == star && h.hiveAstroId > 0) AddLocalFrame(h.hiveAstroId);
                }
            if (sector.dfHives != null && star.index >= 0 && star.index < sector.dfHives.Length)
                for (EnemyDFHiveSystem h = sector.dfHives[star.index]; h != null; h = h.nextSibling)
                {
                    if (h.hiveAstroId <= 0) continue;
                    AddLocalFrame(h.hiveAstroId);
                    if (LocalHiveAstroCount < LocalHiveAstros.Length) LocalHiveAstros[LocalHiveAstroCount++] = h.hiveAstroId;
                    LocalHiveAstroSet.Add(h.hiveAstroId);
                }
        }
        private static int LocalFrameCount, LocalHiveAstroCount;
        private static bool IsLocalHiveAstro(int astro) { return astro > 0 && LocalHiveAstroSet.Contains(astro); }
        /// <summary>
        /// Ignores non-positive ids, duplicates, and additions past 40 entries.
        /// </summary>
        private static void AddLocalFrame(int astro)
        {
            if (astro <= 0 || LocalFrameCount >= LocalFrameCapacity) return;
            if (!LocalFrameSet.Add(astro)) return;
            LocalFrames[LocalFrameCount++] = astro;
        }
        internal static bool IsLocalFrame(int astro) { return astro > 0 && LocalFrameSet.Contains(astro); }
        /// <summary>
        /// Tries the enemy's position in its astro frame (0), its origin frame (1), each other
        /// local frame (2 + index) and raw universe coordinates (99). It keeps the candidate
        /// nearest selfU among those within SystemRadiusAU of the star when gating is on. Returns
        /// float.MaxValue and frame -1 when nothing qualifies.
        /// </summary>
        internal static float EnemyDistanceAU(SpaceSector sector, ref EnemyData en, ref VectorLF3 selfU, ref VectorLF3 starU, out VectorLF3 upos, out int frame)
        {
            upos = default(VectorLF3);
            frame = -1;
            float best = float.MaxValue;
            TryEnemyFrame(sector, ref en, en.astroId, 0, ref selfU, ref starU, ref best, ref upos, ref frame);
            if (en.originAstroId > 0 && en.originAstroId != en.astroId)
                TryEnemyFrame(sector, ref en, en.originAstroId, 1, ref selfU, ref starU, ref best, ref upos, ref frame);
            for (int i = 0; i < LocalFrameCount; i++)
            {
                int a = LocalFrames[i];
                if (a == en.astroId || a == en.originAstroId) continue;
                TryEnemyFrame(sector, ref en, a, 2 + i, ref selfU, ref starU, ref best, ref upos, ref frame);
            }
            TryUniverseFrame(ref en, 99, ref selfU, ref starU, ref best, ref upos, ref frame);
            return best;
        }
        /// <summary>
        /// Turns frame gating off for one distance search, so frames far from the star are also
        /// considered; gating is switched back on afterwards.
        /// </summary>
        internal static float EnemyNearestAnyFrame(SpaceSector sector, ref EnemyData en, ref VectorLF3 refU, out int frame)
        {
            GateFrames = false;
            VectorLF3 u;
            float d = EnemyDistanceAU(sector, ref en, ref refU, ref refU, out u, out frame);
            GateFrames = true;
            return d;
        }
        /// <summary>
        /// astroId 0 means the stored position is already in universe coordinates (frame 99).
        /// Otherwise it is transformed from the enemy's astro (frame 0). Gating rejects results
        /// over SystemRadiusAU from the star.
        /// </summary>
        private static bool TryPrimaryFrame(SpaceSector sector, ref EnemyData en, ref VectorLF3 starU, out VectorLF3 upos, out int frame)
        {
            if (en.astroId == 0)
            {
                upos = en.pos;
                double dd = (upos - starU).magnitude / 40000.0;
                if (GateFrames && dd > SystemRadiusAU) { frame = -1; return false; }
                frame = 99;
                return true;
            }
            if (!TryAstroFrame(sector, ref en, en.astroId, ref starU, out upos))
            {
                frame = -1;
                return false;
            }
            frame = 0;
            return true;
        }
        /// <summary>
        /// Transforms the enemy's local position through the given astro. A throwing transform
        /// counts as failure, as does a gated result too far from the star.
        /// </summary>
        private static bool TryAstroFrame(SpaceSector sector, ref EnemyData en, int astro, ref VectorLF3 starU, out VectorLF3 upos)
        {
            upos = default(VectorLF3);
            if (astro <= 0) return false;
            VectorLF3 local = en.pos;
            try { sector.TransformFromAstro_ref(astro, ref upos, ref local); }
            catch (Exception) { return false; }
            double d = (upos - starU).magnitude / 40000.0;
            if (GateFrames && d > SystemRadiusAU) return false;
            return true;
        }
        /// <summary>
        /// When true, frame candidates farther than SystemRadiusAU from the star are discarded;
        /// EnemyNearestAnyFrame turns it off briefly.
        /// </summary>
        private static bool GateFrames = true;
        private static void TryEnemyFrame(SpaceSector sector, ref EnemyData en, int astro, int frameId,
            ref VectorLF3 selfU, ref VectorLF3 starU, ref float bestAU, ref VectorLF3 bestU, ref int bestFrame)
        {
            if (astro <= 0) return;
            VectorLF3 local = en.pos;
            VectorLF3 worldU = default(VectorLF3);
            sector.TransformFromAstro_ref(astro, ref worldU, ref local);
            double d = (worldU - starU).magnitude / 40000.0;
            if (GateFrames && d > SystemRadiusAU) return;
            float au = (float)((worldU - selfU).magnitude / 40000.0);
            if (au < bestAU) { bestAU = au; bestU = worldU; bestFrame = frameId; }
        }
        private static void TryUniverseFrame(ref EnemyData en, int frameId,
            ref VectorLF3 selfU, ref VectorLF3 starU, ref float bestAU, ref VectorLF3 bestU, ref int bestFrame)
        {
            VectorLF3 worldU = en.pos;
            double d = (worldU - starU).magnitude / 40000.0;
            if (GateFrames && d > SystemRadiusAU) return;
            float au = (float)((worldU - selfU).magnitude / 40000.0);
            if (au < bestAU) { bestAU = au; bestU = worldU; bestFrame = frameId; }
        }
        /// <summary>
        /// Labels for frame ids: 0 astro, 1 hive origin, 50 hive centre, 99 universe, 2 + k local
        /// frame k.
        /// </summary>
        private static string FrameName(int frame)
        {
            switch (frame)
            {
                case 0: return "astro";
                case 1: return "hive";
                case 50: return "hiveCenter";
                case 99: return "universe";
                default: return "local#" + (frame - 2);
            }
        }
        /// <summary>
        /// astroId of 1000000 or more gives (astroId - 1000001) ÷ 8, a positive smaller astroId
        /// gives astroId ÷ 100 - 1, and anything else -1. Examples: 1000017 gives 2, 305 gives 2.
        /// </summary>
        internal static int EnemyStarIndex(ref EnemyData en)
        {
            int a = en.astroId;
            if (a >= 1000000) return (a - 1000001) / 8;
            if (a > 0) return a / 100 - 1;
            return -1;
        }
        /// <summary>
        /// A window must be this many ticks old before its target is checked for liveness.
        /// </summary>
        private const int DefenseWindowMinAge = 30;
        private static readonly Dictionary<long, DefenseWindow> DefenseWindows = new Dictionary<long, DefenseWindow>();
        /// <summary>
        /// One window per planet and switch combination, rebuilt every 300 ticks from the star's
        /// enemy cache. Dead enemies are finalised and skipped, and the rest are tallied by
        /// distance band and by reason for rejection. Damageable targetable enemies within
        /// DefenseRangeAU are listed, the nearest becomes the target, and splash covers listed
        /// entries within 40000 units of it.
        /// </summary>
        private static DefenseWindow GetDefenseWindow(PlanetFactory f, SpaceSector sector, SkillSystem ss, bool wantRelay, bool wantSpace, long now)
        {
            int switchBits = (wantRelay ? 1 : 0) | (wantSpace ? 2 : 0);
            // Planet id shifted left 2 with the two switch bits below, so each switch combination
            // has its own window.
            long key = ((long)f.planetId << 2) | (uint)switchBits;
            DefenseWindow dw;
            if (!DefenseWindows.TryGetValue(key, out dw)) { dw = new DefenseWindow(); DefenseWindows[key] = dw; }
            if (dw.BuiltTick >= 0 && now - dw.BuiltTick < 300) return dw;
            VectorLF3 selfU = f.planet.uPosition;
            EnemyCache c = GetEnemyCache(sector, f, ref selfU, now, true);
            dw.Cache = c;
            dw.BuiltTick = now;
            dw.Scanned = c.Count;
            dw.Near10 = 0; dw.Near20 = 0; dw.Near60 = 0;
            dw.SwitchBlocked = 0; dw.InvincibleBlocked = 0; dw.CantDamage = 0;
            dw.NearestAU = float.MaxValue; dw.TargetId = 0; dw.TargetAU = float.MaxValue;
            dw.TargetU = default(VectorLF3);
            dw.Ids.Clear(); dw.Pos.Clear(); dw.DmgAstro.Clear(); dw.SplashOk.Clear(); dw.SplashIdx.Clear();
            dw.Count = 0; dw.SplashCount = 0;
            int targetIdx = -1;
            for (int i = 0; i < c.Count; i++)
            {
                int id = c.Ids[i];
                if (id <= 0 || id >= sector.enemyPool.Length) continue;
                ref EnemyData en = ref sector.enemyPool[id];
                if (en.id != id) continue;
                VectorLF3 u = c.Pos[i];
                float au = (float)((u - selfU).magnitude / 40000.0);
                // An enemy with no hp that cannot be finalised still goes through the checks
                // below.
                if (EnemyHp(ss, sector, id) <= 0)
                {
                    if (FinalizeDeadEnemy(ss, sector, id)) continue;
                }
                if (au <= 10f) dw.Near10++; else if (au <= 20f) dw.Near20++; else if (au <= 60f) dw.Near60++;
                bool switchOk = DefenseTargetAllowed(ref en, wantRelay, wantSpace);
                // Enemies this mod deployed are always targetable; others must be non-invincible
                // and allowed by the switches.
                bool targetable = DefenseIsOurs(id, ref en) || (!en.isInvincible && switchOk);
                int dmgAstro = c.DmgAstro[i];
                bool haveDmg = targetable && CanDamageAstro(f, dmgAstro);
                if (!targetable) { if (en.isInvincible) dw.InvincibleBlocked++; else dw.SwitchBlocked++; }
                else if (!haveDmg) dw.CantDamage++;
                else
                {
                    if (au < dw.NearestAU) dw.NearestAU = au;
                    // NearestAU counts damageable enemies at any distance, but only those within
                    // range enter the list.
                    if (au > ProtoInjector.DefenseRangeAU) continue;
                    if (au < dw.TargetAU) { dw.TargetAU = au; targetIdx = dw.Ids.Count; }
                    dw.Ids.Add(id);
                    dw.Pos.Add(u);
                    dw.DmgAstro.Add(dmgAstro);
                    dw.SplashOk.Add((byte)(switchOk ? 1 : 0));
                }
            }
            dw.Count = dw.Ids.Count;
            if (targetIdx >= 0)
            {
                dw.TargetId = dw.Ids[targetIdx];
                dw.TargetU = dw.Pos[targetIdx];
                // Splash test compares squared distance with 40000², so no square root is needed.
                const double splashRSqr = 40000.0 * 40000.0;
                for (int i = 0; i < dw.Count; i++)
                {
                    // Entries the switches disallow still get splash if they are the chosen target
                    // itself.
                    if (dw.SplashOk[i] == 0 && i != targetIdx) continue;
                    if ((dw.Pos[i] - dw.TargetU).sqrMagnitude > splashRSqr) continue;
                    dw.SplashIdx.Add(i);
                }
                dw.SplashCount = dw.SplashIdx.Count;
            }
            return dw;
        }
        /// <summary>
        /// True for the factory's own planet, any sector astro, or a planet astro whose factory is
        /// loaded.
        /// </summary>
        private static bool CanDamageAstro(PlanetFactory f, int astroId)
        {
            if (astroId <= 0) return false;
            if (f.planet != null && astroId == f.planet.astroId) return true;
            if (SpaceSector.IsSectorAstro(astroId)) return true;
            if (!SpaceSector.IsPlanetAstro(astroId)) return false;
            GalaxyData g = GameMain.data != null ? GameMain.data.galaxy : null;
            return g != null && g.astrosFactory != null && astroId < g.astrosFactory.Length && g.astrosFactory[astroId] != null;
        }
        /// <summary>
        /// Prefers a hive origin astro, then a hive astro, then a positive origin, else astroId.
        /// </summary>
        private static int DamageAstro(SpaceSector sector, ref EnemyData en)
        {
            int oa = en.originAstroId;
            if (sector != null)
            {
                if (sector.IsHiveAstro(oa)) return oa;
                if (sector.IsHiveAstro(en.astroId)) return en.astroId;
            }
            if (oa <= 0) return en.astroId;
            return oa;
        }
        /// <summary>
        /// Calls DamageObject, logging any exception while ErrorLogged is below 5.
        /// </summary>
        private static void TryDamage(SkillSystem ss, int damage, ref SkillTarget target, ref SkillTarget caster)
        {
            try
            {
                ss.DamageObject(damage, 1, ref target, ref caster);
            }
            catch (Exception ex) { if (ErrorLogged++ < 5) Plugin.Log.LogWarning("[EasyBuildings] 炮台结算伤害失败：" + ex.Message); }
        }
        /// <summary>
        /// With relay attacks on, picks the nearest damageable relay enemy within RangeAU from the
        /// star's cache, without deploying units. Beyond TurretFreeRangeAU, extra energy is whole
        /// AU beyond it, rounded up, times TurretExtraEnergyPerAU. Example: 3.2 AU with 1 AU free
        /// costs 3 × the per-AU energy.
        /// </summary>
        private static void TryPickSpaceTarget(PlanetFactory f, ref EntityData e, TurretConfig cfg, SpaceSector sector,
            out int targetId, out int targetAstro, out VectorLF3 spacePos, out float bestAU, out long extraEnergy, out EnemyCache usedCache, out bool targetInSpace)
        {
            targetId = 0;
            targetAstro = 0;
            spacePos = default(VectorLF3);
            bestAU = float.MaxValue;
            extraEnergy = 0L;
            usedCache = null;
            targetInSpace = false;
            if (!cfg.AttackRelay || sector == null || sector.enemyPool == null) return;
            VectorLF3 selfU = UniversePos(f, e.pos);
            EnemyCache cache = GetEnemyCache(sector, f, ref selfU, GameMain.gameTick, false);
            usedCache = cache;
            // The scan is skipped entirely when the cache holds no relay enemies.
            int relayScan = cache.RelayCount > 0 ? cache.Count : 0;
            for (int i = 0; i < relayScan; i++)
            {
                int id = cache.Ids[i];
                ref EnemyData en = ref sector.enemyPool[id];
                if (en.isInvincible || en.dfRelayId <= 0) continue;
                int dmAstro = cache.DmgAstro[i];
                if (!CanDamageAstro(f, dmAstro)) continue;
                float au = (float)((cache.Pos[i] - selfU).magnitude / 40000.0);
                if (au > cfg.RangeAU) continue;
                if (au < bestAU)
                {
                    bestAU = au;
                    targetId = id;
                    targetAstro = dmAstro;
                    spacePos = cache.Pos[i];
                }
            }
            if (targetId > 0)
            {
                targetInSpace = true;
                float extra = bestAU - ProtoInjector.TurretFreeRangeAU;
                if (extra > 0f) extraEnergy = (long)Math.Ceiling(extra) * ProtoInjector.TurretExtraEnergyPerAU;
            }
        }
        /// <summary>
        /// Keyed by star index, so planets of one star share a cache.
        /// </summary>
        private static readonly Dictionary<int, EnemyCache> EnemyCaches = new Dictionary<int, EnemyCache>();
        private const int EnemyCacheTicks = 30;
        private const int EnemyCacheCapacity = 16384;
        private const int LocalFrameCapacity = 40;
        internal const double SystemRadiusAU = 60.0;
        /// <summary>
        /// Fixed-capacity enemy snapshot: Ids, Pos, DmgAstro and Frame are parallel arrays valid up
        /// to Count. The other counters record why enemies were skipped or added during the last
        /// rebuild.
        /// </summary>
        private sealed class EnemyCache
        {
            public int Count;
            public int Skipped, ClaimedNoFrame, Truncated;
            public int PoolLive, SurfaceSkipped;
            public int HiveOwned, HiveFallback;
            public int HiveUnits, HiveUnitsInPool, HiveUnitAdded;
            public int HiveFormUnits, DormantUnits, Deployed;
            public int RelayCount;
            public int NearCount;
            public readonly HashSet<int> Seen = new HashSet<int>();
            public readonly float[] NearAU = new float[5];
            public readonly string[] NearInfo = new string[5];
            /// <summary>
            /// -1 marks a cache never built, so the first request always rebuilds.
            /// </summary>
            public long BuiltTick = -1;
            public readonly int[] Ids = new int[EnemyCacheCapacity];
            public readonly VectorLF3[] Pos = new VectorLF3[EnemyCacheCapacity];
            public readonly int[] DmgAstro = new int[EnemyCacheCapacity];
            public readonly byte[] Frame = new byte[EnemyCacheCapacity];
        }
        private static readonly Dictionary<long, long> DefenseNextPoll = new Dictionary<long, long>();
        private static readonly Dictionary<long, long> DefenseIdleSince = new Dictionary<long, long>();
        /// <summary>
        /// Per ejector key, the auto-node start index for its next rocket.
        /// </summary>
        private static readonly Dictionary<long, int> EjectorAutoNode = new Dictionary<long, int>();
        /// <summary>
        /// Per planet and item key, the tick until which matrix pulls for that item are skipped
        /// after a miss.
        /// </summary>
        private static readonly Dictionary<long, long> MatrixMissUntil = new Dictionary<long, long>();
        private const int MatrixMissTicks = 60;
        private static readonly Dictionary<long, long> TurretIdleSince = new Dictionary<long, long>();
        private static readonly Dictionary<long, long> TurretNextPoll = new Dictionary<long, long>();
        private static readonly Dictionary<int, long> DefenseLastDeploy = new Dictionary<int, long>();
        private static readonly Dictionary<long, long> DefenseLastLog = new Dictionary<long, long>();
        private static readonly Dictionary<int, long> EnemyCensusStarTick = new Dictionary<int, long>();
        /// <summary>
        /// Tick interval after which Tick rebuilds a planet roster from scratch.
        /// </summary>
        private const int RosterRebuildTicks = 60;
        /// <summary>
        /// Caps units activated per DeployDormantUnits call; EmitTreeLine also uses it as its
        /// recursion depth limit.
        /// </summary>
        private const int DeployPerRebuild = 64;
        private static readonly HashSet<int> DefenseDeployedEnemies = new HashSet<int>();
        /// <summary>
        /// Cached target selection for one planet and switch combination: listed enemies with
        /// positions, damage astros and splash permission. It holds the chosen target and the
        /// indices of splash entries, plus diagnostic tallies.
        /// </summary>
        private sealed class DefenseWindow
        {
            public EnemyCache Cache;
            public int Scanned, Near10, Near20, Near60;
            public int SwitchBlocked, InvincibleBlocked, CantDamage;
            public float NearestAU = float.MaxValue;
            public int TargetId;
            public VectorLF3 TargetU;
            public float TargetAU = float.MaxValue;
            public readonly List<int> Ids = new List<int>(64);
            public readonly List<VectorLF3> Pos = new List<VectorLF3>(64);
            public readonly List<int> DmgAstro = new List<int>(64);
            public readonly List<byte> SplashOk = new List<byte>(64);
            public readonly List<int> SplashIdx = new List<int>(64);
            public long BuiltTick = -1;
            public int Count, SplashCount;
        }
        private static readonly Dictionary<long, TurretSticky> TurretStickyStates = new Dictionary<long, TurretSticky>();
        /// <summary>
        /// Per-turret memory of recent surface targets. Cand holds up to TurretStickyCandCap enemy
        /// ids clustered around the last chosen target, with their squared distances to the turret.
        /// Shots counts intervals served from that list.
        /// </summary>
        private sealed class TurretSticky
        {
            public int Target, Shots, Count;
            public readonly int[] Cand = new int[ProtoInjector.TurretStickyCandCap];
            public readonly float[] CandSqr = new float[ProtoInjector.TurretStickyCandCap];
        }
        private static TurretSticky GetTurretStickyState(long key)
        {
            TurretSticky s;
            if (!TurretStickyStates.TryGetValue(key, out s))
            {
                s = new TurretSticky();
                TurretStickyStates[key] = s;
            }
            return s;
        }
        /// <summary>
        /// Returns the index of the largest CandSqr among the first Count entries and reports that
        /// value through worst; Count must be at least 1.
        /// </summary>
        private static int FindWorstCandidate(TurretSticky s, ref float worst)
        {
            int w = 0;
            float worstSqr = s.CandSqr[0];
            for (int i = 1; i < s.Count; i++)
                if (s.CandSqr[i] > worstSqr) { worstSqr = s.CandSqr[i]; w = i; }
            worst = worstSqr;
            return w;
        }
        public struct DefenseConfig { public bool AttackRelay, AttackSpace; }
        public struct TurretConfig { public float RangeAU; public bool AttackRelay, AttackSpace; }
        /// <summary>
        /// Runs every TurretIntervalTicks, offset by entity id, with poll backoff after idle
        /// periods. A relay target in space is tried first, then a surface enemy from the sticky
        /// list or a full pool scan. Power is set to match, and damage is dealt when the network is
        /// served above 90%. Damage is TurretBaseDamage × (blast + energy - 1) history scale, at
        /// least 0.01 times base. Example: 1.2 and 1.3 give 1.5.
        /// </summary>
        private static void TickTurret(PlanetFactory f, ref EntityData e)
        {
            if ((GameMain.gameTick + e.id) % ProtoInjector.TurretIntervalTicks != 0L) return;
            if (e.powerConId <= 0) return;
            PowerSystem sys = f.powerSystem;
            if (sys == null || sys.consumerPool == null || sys.networkServes == null) return;
            if (e.powerConId >= sys.consumerPool.Length) return;
            ref PowerConsumerComponent pc = ref sys.consumerPool[e.powerConId];
            if (pc.id != e.powerConId) return;
            SkillSystem ss = f.skillSystem;
            if (ss == null || f.planet == null) return;
            TurretConfig cfg = GetTurretConfig(f, e.id);
            long key = Key(f, e.id);
            long now = GameMain.gameTick;
            long next;
            // During backoff a fixed 1666 per tick is requested and no scan happens.
            if (TurretNextPoll.TryGetValue(key, out next) && now < next)
            {
                pc.requiredEnergy = 1666L;
                if (pc.requiredEnergy < 1L) pc.requiredEnergy = 1L;
                return;
            }
            bool working = (pc.networkId > 0 && pc.networkId < sys.networkServes.Length ? sys.networkServes[pc.networkId] : 0f) > 0.9f;
            int targetId, targetAstro;
            bool targetInSpace;
            Vector3 target = default(Vector3);
            VectorLF3 spacePos;
            long extra;
            float best = float.MaxValue;
            float spaceBest;
            EnemyData[] pool = f.enemyPool;
            SpaceSector sector = GameMain.data != null ? GameMain.data.spaceSector : null;
            EnemyCache cache = null;
            TurretSticky sticky = null;
            bool stickyHit = false;
            using (BuildingStats.TurretScan.Measure())
            {
                TryPickSpaceTarget(f, ref e, cfg, sector, out targetId, out targetAstro, out spacePos, out spaceBest, out extra, out cache, out targetInSpace);
                if (targetId == 0 && pool != null)
                {
                    sticky = GetTurretStickyState(key);
                    // The pool is rescanned when no candidates remain or the list has served
                    // TurretStickyShots intervals.
                    bool doLocal = sticky.Count <= 0 || sticky.Shots >= ProtoInjector.TurretStickyShots;
                    int lim = f.enemyCursor < pool.Length ? f.enemyCursor : pool.Length;
                    // Chooses the nearest live surface candidate; if all have gone, it falls back
                    // to a full scan.
                    if (!doLocal)
                    {
                        float pursueBestSqr = float.MaxValue;
                        for (int ci = 0; ci < sticky.Count; ci++)
                        {
                            int id = sticky.Cand[ci];
                            if (id <= 0 || id >= pool.Length) continue;
                            ref EnemyData en = ref pool[id];
                            if (en.id != id || en.isInvincible) continue;
                            if (en.astroId != 0 && en.astroId != f.planet.astroId) continue;
                            Vector3 p = (Vector3)en.pos;
                            float sqr = (p - e.pos).sqrMagnitude;
                            if (sqr >= pursueBestSqr) continue;
                            pursueBestSqr = sqr;
                            targetId = id;
                            target = p;
                            targetAstro = f.planet.astroId;
                        }
                        if (targetId == 0) doLocal = true;
                        else { stickyHit = true; sticky.Shots++; }
                    }
                    if (doLocal)
                    {
                        for (int i = 1; i < lim; i++)
                        {
                            ref EnemyData en = ref pool[i];
                            if (en.id != i || en.isInvincible) continue;
                            if (en.astroId != 0 && en.astroId != f.planet.astroId) continue;
                            Vector3 p = (Vector3)en.pos;
                            float s = (p - e.pos).sqrMagnitude;
                            if (s >= best) continue;
                            best = s;
                            targetId = i;
                            target = p;
                            targetAstro = f.planet.astroId;
                        }
                        // A full scan resets the list, then gathers enemies within
                        // TurretStickyRadius of the new target and keeps the cap nearest the
                        // turret.
                        sticky.Count = 0;
                        sticky.Shots = 0;
                        sticky.Target = targetId;
                        if (targetId > 0)
                        {
                            const float platSqr = ProtoInjector.TurretStickyRadius * ProtoInjector.TurretStickyRadius;
                            int cap = ProtoInjector.TurretStickyCandCap;
                            float worstSqr = float.MaxValue;
                            int worstIdx = 0;
                            for (int i = 1; i < lim; i++)
                            {
                                ref EnemyData en = ref pool[i];
                                if (en.id != i || en.isInvincible) continue;
                                if (en.astroId != 0 && en.astroId != f.planet.astroId) continue;
                                Vector3 p = (Vector3)en.pos;
                                if ((p - target).sqrMagnitude > platSqr) continue;
                                float sqr = (p - e.pos).sqrMagnitude;
                                if (sticky.Count < cap)
                                {
                                    sticky.Cand[sticky.Count] = i;
                                    sticky.CandSqr[sticky.Count] = sqr;
                                    sticky.Count++;
                                    // Once the list fills, the worst entry is tracked so nearer
                                    // enemies can replace it.
                                    if (sticky.Count == cap) worstIdx = FindWorstCandidate(sticky, ref worstSqr);
                                }
                                else if (sqr < worstSqr)
                                {
                                    sticky.Cand[worstIdx] = i;
                                    sticky.CandSqr[worstIdx] = sqr;
                                    worstIdx = FindWorstCandidate(sticky, ref worstSqr);
                                }
                            }
                            sticky.Shots = 1;
                        }
                    }
                }
            }
            bool hasTarget = targetId > 0;
            // Finding a target clears backoff; otherwise idle time is tracked and polling slows
            // after TurretIdleThresholdTicks.
            if (hasTarget) { TurretNextPoll.Remove(key); TurretIdleSince.Remove(key); }
            else
            {
                long since;
                if (!TurretIdleSince.TryGetValue(key, out since)) since = now;
                TurretIdleSince[key] = since;
                if (now - since >= ProtoInjector.TurretIdleThresholdTicks) TurretNextPoll[key] = now + ProtoInjector.TurretIdlePollTicks;
            }
            // With a target, work energy plus range surcharge divided by 60; otherwise 1666 per
            // tick.
            long power = hasTarget ? (ProtoInjector.TurretWorkEnergy + extra) / 60L : 1666L;
            if (power < 1L) power = 1L;
            pc.requiredEnergy = power;
            if (!hasTarget) return;
            // working was read from network supply before scanning; below 90% the turret asks for
            // power but deals no damage.
            if (!working) return;
            using (BuildingStats.TurretDamage.Measure())
            {
                GameHistoryData hd = GameMain.history;
                float blastScale = hd != null ? hd.blastDamageScale : 1f;
                float energyScale = hd != null ? hd.energyDamageScale : 1f;
                float damageScale = blastScale + energyScale - 1f;
                if (damageScale < 0.01f) damageScale = 0.01f;
                int dmg = (int)(ProtoInjector.TurretBaseDamage * damageScale + 0.5f);
                if (dmg < 1) dmg = 1;
                SkillTarget caster;
                caster.type = ETargetType.None;
                caster.id = e.id;
                caster.astroId = f.planet.astroId;
                if (!targetInSpace && pool != null)
                {
                    const float platSqr = ProtoInjector.TurretSplashRadius * ProtoInjector.TurretSplashRadius;
                    int hits = 0;
                    // After a sticky hit, splash checks only the candidate list; otherwise the
                    // whole surface pool is checked around the target.
                    if (stickyHit && sticky != null)
                    {
                        for (int i = 0; i < sticky.Count; i++)
                        {
                            int id = sticky.Cand[i];
                            if (id <= 0 || id >= pool.Length) continue;
                            ref EnemyData en = ref pool[id];
                            if (en.id != id || en.isInvincible) continue;
                            if (en.astroId != 0 && en.astroId != f.planet.astroId) continue;
                            Vector3 p = (Vector3)en.pos;
                            if ((p - target).sqrMagnitude > platSqr) continue;
                            SkillTarget t;
                            t.type = ETargetType.Enemy;
                            t.id = id;
                            t.astroId = f.planet.astroId;
                            TryDamage(ss, dmg, ref t, ref caster);
                            hits++;
                        }
                    }
                    else
                    {
                        int lim = f.enemyCursor < pool.Length ? f.enemyCursor : pool.Length;
                        for (int i = 1; i < lim; i++)
                        {
                            ref EnemyData en = ref pool[i];
                            if (en.id != i || en.isInvincible) continue;
                            if (en.astroId != 0 && en.astroId != f.planet.astroId) continue;
                            Vector3 p = (Vector3)en.pos;
                            if ((p - target).sqrMagnitude > platSqr) continue;
                            SkillTarget t;
                            t.type = ETargetType.Enemy;
                            t.id = i;
                            t.astroId = f.planet.astroId;
                            TryDamage(ss, dmg, ref t, ref caster);
                            hits++;
                        }
                    }
                    if (hits == 0) return;
                }
                else
                {
                    // Space splash hits relay enemies in the cache within TurretSplashRadius of
                    // the target, each through its own damage astro, skipping any the factory
                    // cannot damage.
                    const float splashSqr = ProtoInjector.TurretSplashRadius * ProtoInjector.TurretSplashRadius;
                    int n = 0;
                    if (cache != null && sector != null)
                    {
                        for (int i = 0; i < cache.Count; i++)
                        {
                            int id = cache.Ids[i];
                            ref EnemyData en = ref sector.enemyPool[id];
                            if (en.id != id || en.isInvincible || en.dfRelayId <= 0) continue;
                            if ((cache.Pos[i] - spacePos).sqrMagnitude > splashSqr || !CanDamageAstro(f, cache.DmgAstro[i])) continue;
                            SkillTarget t;
                            t.type = ETargetType.Enemy;
                            t.id = id;
                            t.astroId = cache.DmgAstro[i];
                            TryDamage(ss, dmg, ref t, ref caster);
                            n++;
                        }
                    }
                }
            }
        }
    }
}
