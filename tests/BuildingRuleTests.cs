/*
 * Checks the rules behind the mod buildings' work through a shared host. The recipe solver is
 * called directly. The blackbox, miner, turret and defense-station checks issue host commands,
 * advance frames, and read station storage or BuildingLogic state back. Every test starts from a
 * closed host, a new game and technology 1999, because the host fixture is shared across the
 * "host" collection and would otherwise carry buildings and settings from one test into the next.
 * F and Station look up the first factory on every call, so they follow the game the constructor
 * creates.
 */
using System.Collections.Generic;
using System.Linq;
using PelleRex.Buildings.Buildings;
using PelleRex.Framework.Recipes;
using Xunit;

namespace PelleRex.Tests
{
    /// <summary>The rules the buildings' jobs rest on: recipe plans, blackbox rounds, miner batches, targeting.</summary>
    [Collection("host")]
    public sealed class BuildingRuleTests
    {
        private readonly HostFixture h;

        public BuildingRuleTests(HostFixture fixture)
        {
            h = fixture;
            // Closing first discards the game the previous test in the collection left behind;
            // xUnit builds a fresh instance of this class for each test.
            h.Close();
            h.Run("newgame", "tech 1999");
        }

        private static PlanetFactory F => GameMain.data.factories[0];

        /// <summary>
        /// The station pool is indexed apart from entities, so the entity's stationId is needed to
        /// reach its station.
        /// </summary>
        private StationComponent Station(int id) => F.transport.stationPool[F.entityPool[id].stationId];

        /// <summary>
        /// A hand-set recipe policy: items in Raw count as bought in, and Pick maps an item to the
        /// producer index Choose returns, with 0 for items that have no entry.
        /// </summary>
        private sealed class Policy : IRecipePolicy
        {
            public HashSet<int> Raw = new HashSet<int>();
            public Dictionary<int, int> Pick = new Dictionary<int, int>();
            /// <summary>
            /// Folds both sets into one number, e.g. Raw {1101} gives 1101 × 31 = 34131 and Pick
            /// {1119: 1} gives 1119 × 7 + 1 = 7834.
            /// </summary>
            public int Signature => Raw.Sum() * 31 + Pick.Sum(kv => kv.Key * 7 + kv.Value);
            public bool IsRaw(int itemId) => Raw.Contains(itemId);
            public int Choose(int itemId, List<RecipeProto> producers) => Pick.GetValueOrDefault(itemId);
        }

        [Fact]
        public void SolverPlansWholeRunsWithByproductsChoicesRawMarksAndTheKindCap()
        {
            var solver = new RecipeSolver { MaxKinds = 12, SpeedScale = 5, MaxRounds = 24 };
            // A null policy means default choices and no extra raw marks: one run of 1201 buys a
            // single 1001, makes 1101 on the way and takes 120 ticks.
            RecipePlan gear = solver.Plan(1201, null);
            Assert.Equal(1, gear.OutPer);
            Assert.Equal(new Dictionary<int, int> { [1001] = 1 }, gear.External);
            Assert.Equal(new Dictionary<int, int> { [1201] = 1, [1101] = 1 }, gear.Produced);
            Assert.Equal(120, gear.Ticks);

            RecipePlan plastic = solver.Plan(1115, null);
            // Byproducts are reported apart from the items the plan produces.
            Assert.Equal(new Dictionary<int, int> { [1120] = 1 }, plastic.Byprod);
            Assert.Equal(new Dictionary<int, int> { [1007] = 2, [1006] = 2 }, plastic.External);

            // Choosing producer 1 for 1119 changes the purchase to two of 1011. Marking 1101 raw
            // makes the plan buy 1101 rather than make it from 1001.
            var fireIce = new Policy { Pick = { [1119] = 1 } };
            Assert.Equal(new Dictionary<int, int> { [1011] = 2 }, solver.Plan(1119, fireIce).External);
            Assert.Equal(new Dictionary<int, int> { [1101] = 1 }, solver.Plan(1201, new Policy { Raw = { 1101 } }).External);

            solver.MaxKinds = 3;
            // With three kinds allowed, 1106 no longer fits, so it goes to Overflow and is bought,
            // two of it beside four of 1003.
            RecipePlan capped = solver.Plan(1301, null);
            Assert.Equal(new[] { 1106 }, capped.Overflow);
            Assert.Equal(new Dictionary<int, int> { [1106] = 2, [1003] = 4 }, capped.External);
            solver.MaxKinds = 2;
            // With two kinds allowed the plan for 1301 returns null, and planning 1001 also yields
            // null.
            Assert.Null(solver.Plan(1301, null));
            Assert.Null(solver.Plan(1001, null));
        }

        [Fact]
        public void BlackboxRoundTakesUpToOneBatchPerMachinePlusOneAndANewTargetStopsIt()
        {
            // A generator is placed first so the mod building has power.
            h.Run("give 超级发电机 1", "build 超级发电机");
            int box = h.Build("超级黑箱超市");
            // Picks 1201, runs frames, then hands three of item 2303 into the machine slot. The
            // boost text reports three machines giving four concurrent batches, one more than the
            // machine count.
            h.Run("inspect " + box, "click 选择产物", "pick 1201", "frame 31", "hand 2303 3", "click MachineSlot");
            Assert.Contains("塞入制造台 3 台：4 并发", BuildingLogic.DescribeBoost(F, box));
            int ore = System.Array.FindIndex(Station(box).storage, s => s.itemId == 1001);
            // Two ore cover only two one-ore batches, so two of 1201 appear.
            h.Run("hand 铁矿 2", "station " + box, "click storage-" + ore + "/slot-icon", "frame 30");
            Assert.Equal(2, Station(box).storage.Single(s => s.itemId == 1201).count);
            // Forty ore could cover many batches, but one round takes at most four, so the count
            // only goes from 2 to 6.
            h.Run("hand 铁矿 40", "click storage-" + ore + "/slot-icon", "frame 30");
            Assert.Equal(6, Station(box).storage.Single(s => s.itemId == 1201).count);
            // Picking a new target stops work: WorkOn turns off and progress reports
            // BlackboxWorkOff.
            h.Run("click 选择产物", "pick 1202", "frame");
            Assert.False(BuildingLogic.GetSettings(F, box).WorkOn);
            Assert.Equal(BuildingLogic.BlackboxWorkOff, BuildingLogic.GetBlackboxProgress(F, box, out _, out _, out _, out _));
            h.Run("inspect none");
            // Choices swapped between two items plan anew.
            BuildingLogic.SetBlackboxTarget(F, box, 1123);
            BuildingLogic.SetRecipeChoice(F, box, 1123, 0);
            BuildingLogic.SetRecipeChoice(F, box, 1119, 1);
            // With 1123 on recipe 0 and 1119 on recipe 1 the tree consumes 1011. Swapping both
            // choices must replan to a tree that consumes 1015 rather than keep the old plan.
            Assert.Contains(BuildingLogic.DescribeTree(F, box), l => l.ItemId == 1011 && l.Consume > 0);
            BuildingLogic.SetRecipeChoice(F, box, 1123, 1);
            BuildingLogic.SetRecipeChoice(F, box, 1119, 0);
            Assert.Contains(BuildingLogic.DescribeTree(F, box), l => l.ItemId == 1015 && l.Consume > 0);
        }

        [Fact]
        public void MinerBatchIsThreeTimesRateTimesAHundredBelowThirtyPercentElseTen()
        {
            h.Run("give 超级发电机 1", "build 超级发电机");
            int miner = h.Build("超级采矿机");
            h.Run("station " + miner, "click storage-0/select-item", "pick 1001");
            int before = Station(miner).storage[0].count;
            // The row is below thirty percent full, so at the default rate 100 a batch is 3 × 1.00
            // × 100 = 300 over ten frames.
            h.Run("frame 10");
            Assert.Equal(before + 300, Station(miner).storage[0].count);
            // 3000 ore put the row past thirty percent, so the batch drops to 3 × 1.00 × 10 = 30.
            h.Run("hand 铁矿 3000", "click storage-0/slot-icon");
            before = Station(miner).storage[0].count;
            h.Run("frame 10");
            Assert.Equal(before + 30, Station(miner).storage[0].count);
            // At rate 50 the next batch is 3 × 0.50 × 10 = 15. before is not re-read, so the
            // expected gain is 30 + 15 = 45.
            BuildingLogic.SetMinerRate(F, miner, 50);
            h.Run("frame 10");
            Assert.Equal(before + 45, Station(miner).storage[0].count);
        }

        [Fact]
        public void TurretTakesARelayOnlyWhenSetAndInRangeAndPaysForTheRange()
        {
            h.Run("give 超级发电机 1", "build 超级发电机");
            int turret = h.Build("超级炮台");
            // A relay at 2.5 AU with 20000 HP; with the turret's config untouched it is not
            // attacked.
            h.Run("enemy relay 20000 2.5", "frame 15");
            Assert.Contains("HP 20000", h.Run("enemy"));
            // Relay attacks on, but a 2 AU range leaves the relay out of reach. At 3 AU it loses
            // 500 HP in fifteen frames, and the longer range shows in the turret's power draw.
            BuildingLogic.SetTurretConfig(F, turret, new BuildingLogic.TurretConfig { RangeAU = 2f, AttackRelay = true });
            Assert.Contains("HP 20000", h.Run("frame 15", "enemy"));
            BuildingLogic.SetTurretConfig(F, turret, new BuildingLogic.TurretConfig { RangeAU = 3f, AttackRelay = true });
            Assert.Contains("HP 19500", h.Run("frame 15", "enemy"));
            Assert.Contains("耗电：5 MW", h.Run("entity " + turret));
        }

        [Fact]
        public void DefenseStationFollowsItsSwitchesAndItsFifteenAuReach()
        {
            h.Run("give 超级发电机 1", "build 超级发电机");
            int station = h.Build("太空超级防卫站");
            // Relay attacks off and space attacks on. The relay at 2 AU must keep its HP, and the
            // space enemy at 16 AU lies past the fifteen-AU reach.
            BuildingLogic.SetDefenseConfig(F, station, new BuildingLogic.DefenseConfig { AttackRelay = false, AttackSpace = true });
            h.Run("enemy relay 20000 2", "enemy space 60000 16");
            string o = h.Run("frame 300", "enemy");
            Assert.Contains("太空敌人 1（中继器）：HP 20000", o);
            Assert.Contains("太空敌人 2：HP 60000", o);
            Assert.Contains("太空敌人 3 被消灭", o);
            Assert.Contains("耗电：2 MW", h.Run("frame 300", "entity " + station));
            // Turning both switches off is not stored as given: reading back shows relay attacks
            // on.
            BuildingLogic.SetDefenseConfig(F, station, new BuildingLogic.DefenseConfig { AttackRelay = false, AttackSpace = false });
            Assert.True(BuildingLogic.GetDefenseConfig(F, station).AttackRelay);
        }
    }
}
