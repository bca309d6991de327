/*
 * Runs the mod's buildings inside the game through the shared host fixture, using its text
 * commands, then checks their effects in the game state and in the command output. The constructor
 * closes whatever the previous test left open and starts a fresh game with `tech 1999`, so every
 * test begins on a new first factory. The helpers read that factory straight from GameMain to find
 * stations, assemblers, veins and enemies that the commands created. Power() builds the generator
 * and returns its entity id, and most tests call it first so their buildings run powered. The
 * xUnit collection attribute stops these tests from running in parallel with other tests that
 * share the host.
 */
using System.Linq;
using PelleRex.Buildings.Buildings;
using PelleRex.Buildings.Persistence;
using Xunit;

namespace PelleRex.Tests
{
    /// <summary>The eleven buildings at work in the running game, built and fed through the host.</summary>
    [Collection("host")]
    public sealed class BuildingJobTests
    {
        /// <summary>
        /// The fixture is shared, so its game and open windows carry over between tests; the
        /// constructor resets them.
        /// </summary>
        private readonly HostFixture h;

        public BuildingJobTests(HostFixture fixture)
        {
            h = fixture;
            // Close comes before newgame so that no window or inspection from the previous test
            // affects the new game.
            h.Close();
            h.Run("newgame", "tech 1999");
        }

        /// <summary>
        /// This is re-read on every use, so once a test replaces the factories array, F names the
        /// new first entry.
        /// </summary>
        private static PlanetFactory F => GameMain.data.factories[0];

        private int Power() => h.Build("超级发电机");

        /// <summary>
        /// Station slots are reached through the entity's stationId, so this only works for ids
        /// that Build returned for station-type buildings.
        /// </summary>
        private StationComponent Station(int id) => F.transport.stationPool[F.entityPool[id].stationId];

        /// <summary>
        /// Opens the station window, clicks the item selector of the given storage slot, and picks
        /// the item id.
        /// </summary>
        private void SetSlot(int id, int slot, int item) => h.Run("station " + id, "click storage-" + slot + "/select-item", "pick " + item);

        /// <summary>
        /// Only the used part of the pool (up to veinCursor) is read, and entries with id 0 are
        /// skipped. It sums the remaining amounts of veins that give the item.
        /// </summary>
        private int VeinTotal(int item) => F.veinPool.Take(F.veinCursor).Where(v => v.id > 0 && v.productId == item).Sum(v => v.amount);

        [Fact]
        public void SuperMinerFillsItsSlotsFromVeinsWaterAndGasAtTwelveMegawattsTimesItsRate()
        {
            int miner = h.Build("超级采矿机");
            SetSlot(miner, 0, 1001);
            SetSlot(miner, 1, 1000);
            SetSlot(miner, 2, 1120);
            // Nothing is powered yet, so forty frames must leave the first three slots empty.
            h.Run("frame 40");
            Assert.All(Station(miner).storage.Take(3), s => Assert.Equal(0, s.count));
            Power();
            // The vein total is taken after power is added but before any mining frames run, so
            // the later difference is only what this miner took.
            int veins = VeinTotal(1001);
            h.Run("frame 40");
            Assert.All(Station(miner).storage.Take(3), s => Assert.True(s.count > 0));
            // Each two units stored cost one vein unit: for example, 40 ore in slot 0 must match a
            // drop of 20 in the vein total. Integer division rounds an odd count down.
            Assert.Equal(veins - Station(miner).storage[0].count / 2, VeinTotal(1001));
            Assert.Contains("耗电：12 MW", h.Run("entity " + miner));
            // A rate of 250 gives 12 MW × 2.5 = 30 MW, as the next check expects.
            BuildingLogic.SetMinerRate(F, miner, 250);
            // A frame runs before the entity is read, so the new draw is applied by then.
            Assert.Contains("耗电：30 MW", h.Run("frame", "entity " + miner));
            Assert.Contains("生产 铁矿", h.Run("stats"));
        }

        [Fact]
        public void SuperAssemblerIsFasterAndItsRecipeButtonOffersEveryRecipe()
        {
            Power();
            int box = h.Build("物流运输站");
            // "2303" builds the plain assembler by id, as the baseline for the speed comparison.
            int super = h.Build("超级制造机"), plain = h.Build("2303");
            h.Build("超级分拣器", box + " " + super);
            h.Build("分拣器", box + " " + plain);
            // Takes 200 of the item into the hand, then drops them into the box's slot 0 by
            // clicking its icon.
            h.Run("hand 铁块 200", "station " + box, "click storage-0/slot-icon");
            Assert.Contains("1 铁块", h.Run("assembler " + super, "click select-recipe", "screen"));
            h.Run("pick 5");
            // Only the super assembler's recipe list offers the recipe made from one item; the
            // same pick of 5 then sets both assemblers.
            Assert.DoesNotContain("1 铁块", h.Run("assembler " + plain, "click select-recipe", "screen"));
            h.Run("pick 5", "frame 60");
            AssemblerComponent s = F.factorySystem.assemblerPool[F.entityPool[super].assemblerId];
            AssemblerComponent p = F.factorySystem.assemblerPool[F.entityPool[plain].assemblerId];
            Assert.Equal(50000, s.speed);
            // The +1 keeps the check meaningful when the plain assembler made nothing: if plain
            // made 2, super must have made at least 12.
            Assert.True(s.produced[0] >= 4 * (p.produced[0] + 1));
        }

        [Fact]
        public void RemoteChargerFillsTheMechaFromSpareGridPowerWithAFixedHiddenCover()
        {
            Power();
            int charger = h.Build("远程充电桩");
            double before = GameMain.mainPlayer.mecha.coreEnergy;
            h.Run("frame 10");
            // Any rise in core energy over ten frames shows the charger drew from the grid.
            Assert.True(GameMain.mainPlayer.mecha.coreEnergy > before);
            Assert.Contains("覆盖半径 15，画出的覆盖圈 0，充电桩", h.Run("entity " + charger));
        }

        [Fact]
        public void SuperGeneratorGivesFullOutputAtOnceUnlikeTheWind()
        {
            int gen = Power();
            int wind = h.Build("风力涡轮机");
            // One frame runs before both entities are read, so the generator's output is compared
            // with the wind turbine's after a single frame.
            string o = h.Run("frame", "entity " + gen, "entity " + wind);
            Assert.Contains("发电：360 MW（额定 360 MW），强度 1.00", o);
            // 0.70 × 300 kW gives the 210 kW expected.
            Assert.Contains("发电：210 kW（额定 300 kW），强度 0.70", o);
        }

        [Fact]
        public void SuperBeltIsFastAndSuperSorterStacksFourWithItsDelay()
        {
            Power();
            int belt = h.Build("超级传送带"), sorter = h.Build("超级分拣器");
            string o = h.Run("frame", "entity " + belt, "entity " + sorter);
            Assert.Contains("传送带：速度 5", o);
            Assert.Contains("堆叠 是 取 4 放 4，往返 20000，延迟 40000", o);
        }

        [Fact]
        public void SuperLabResearchesTenTimesFasterFromMatricesItPullsUpToTwenty()
        {
            Power();
            int lab = h.Build("超级研究站");
            // The 61 frames let the lab take its first load of cubes before the measured window
            // begins.
            h.Run("give 电磁矩阵 50", "frame 61");
            long start = GameMain.history.techStates[1001].hashUploaded;
            h.Run("frame 60");
            // 600 hashes over 60 frames is 10 per frame.
            Assert.Equal(600, GameMain.history.techStates[1001].hashUploaded - start);
            // 20 at the first top-up, then the one cube research used.
            Assert.Equal(29, GameMain.mainPlayer.package.GetItemCount(6001));
            // Another entity under the same id on an earlier planet does not decide.
            var earlier = (PlanetFactory)System.Activator.CreateInstance(typeof(PlanetFactory),
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, new object[] { 1, new PlanetData { id = 103 } }, null);
            earlier.entityPool[lab] = new EntityData { id = lab, protoId = 2001 };
            // F is read before this assignment, so the original factory moves to index 1.
            GameMain.data.factories = new[] { earlier, F };
            GameMain.data.factoryCount = 2;
            start = GameMain.history.techStates[1001].hashUploaded;
            h.Run("frame 60");
            Assert.Equal(600, GameMain.history.techStates[1001].hashUploaded - start);
        }

        [Fact]
        public void EjectorLaunchesSailsAndRocketsFromStockWhileEachSwitchIsOn()
        {
            Power();
            int ejector = h.Build("超级电磁-火箭发射器");
            // After 61 frames, drops 10 sails into slot 0 and 5 rockets into slot 1 by hand.
            h.Run("frame 61", "hand 太阳帆 10", "station " + ejector, "click storage-0/slot-icon", "hand 小型运载火箭 5", "click storage-1/slot-icon");
            BuildingLogic.SetEjectorSwitches(F, ejector, BuildingLogic.EjectSail);
            h.Run("frame 120");
            // Only sails launch: 4 leave slot 0 while all 5 rockets stay.
            Assert.Equal(6, Station(ejector).storage[0].count);
            Assert.Equal(5, Station(ejector).storage[1].count);
            // With the switches set to 3, rockets launch as well: the sphere's rocket count
            // reaches 2.
            BuildingLogic.SetEjectorSwitches(F, ejector, 3);
            Assert.Contains("太阳帆飞行中 8", h.Run("frame 120", "entity " + ejector));
            Assert.Equal(2, F.dysonSphere.rocketCount);
        }

        [Fact]
        public void SuperTurretShootsTheNearestGroundEnemyAndThoseAroundItThenIdles()
        {
            Power();
            int turret = h.Build("超级炮台");
            h.Run("enemy ground 1200 30", "enemy ground 600 60", "enemy ground 600 400", "frame 15");
            string hit = h.Run("enemy");
            // Within 15 frames enemies 1 and 2 each lose 500 of their starting 1200 and 600. Enemy
            // 3, created with 400 as its last argument, keeps its 600.
            Assert.Contains("地面敌人 1：HP 700", hit);
            Assert.Contains("地面敌人 2：HP 100", hit);
            Assert.Contains("地面敌人 3：HP 600", hit);
            Assert.Contains("没有敌人", h.Run("frame 120", "enemy"));
            // After the enemies are gone and 400 more frames run, the turret draws only its idle
            // power.
            Assert.Contains("耗电：99.96 kW", h.Run("frame 400", "entity " + turret));
        }

        [Fact]
        public void DefenseStationHitsTheNearestSpaceTargetWakesDormantUnitsAndKillsAtZero()
        {
            Power();
            int station = h.Build("太空超级防卫站");
            h.Run("enemy relay 20000 2", "enemy space 60000 2.5", "enemy space 60000 9");
            string after = h.Run("frame 300", "enemy");
            Assert.Contains("太空敌人 1 被消灭", after);
            // The second space enemy loses 25000 of its 60000. The third, created with 9 as its
            // last argument, is untouched.
            Assert.Contains("太空敌人 2：HP 35000", after);
            Assert.Contains("太空敌人 3：HP 60000", after);
            Assert.Contains("proto 8112", after);
            Assert.Contains("耗电：30 MW", h.Run("entity " + station));
        }

        [Fact]
        public void BigStationsTradeFromAnySlotAndNewMinersAndBlackboxesHaveTwentyDrones()
        {
            Power();
            int miner = h.Build("超级采矿机");
            int box = h.Build("超级黑箱超市");
            Assert.Equal(20, Station(miner).idleDroneCount);
            Assert.Equal(20, Station(box).idleDroneCount);
            // Fills the miner's slots 0 to 5, then a seventh slot, so that trade from a slot
            // beyond the sixth can be checked.
            for (int slot = 0; slot < 6; slot++) SetSlot(miner, slot, new[] { 1002, 1003, 1004, 1005, 1006, 1000 }[slot]);
            SetSlot(miner, 6, 1001);
            // Picks product 1201 for the blackbox, then clicks the button labelled with that text,
            // and runs 200 frames of trading.
            h.Run("inspect " + box, "click 选择产物", "pick 1201", "click 物流：关", "frame 200");
            Assert.Equal(7, Station(miner).needs.Length);
            Assert.Equal(12, Station(box).needs.Length);
            // The box's 1001 slot can only fill from the miner's seventh slot, which shows that
            // trade reaches any slot.
            Assert.True(Station(box).storage.Single(s => s.itemId == 1001).count > 0);
            // Closes the inspection so that it does not stay open.
            h.Run("inspect none");
        }

        [Fact]
        public void DemolishedBlackboxReturnsRawsToVeinsMachinesToThePackageAndForgetsItsSettings()
        {
            Power();
            int box = h.Build("超级黑箱超市");
            // Sets a product, puts 3 machines into the machine slot, then takes 40 ore into the
            // hand and opens the station window.
            h.Run("inspect " + box, "click 选择产物", "pick 1201", "frame 31", "hand 2303 3", "click MachineSlot", "hand 铁矿 40", "station " + box);
            // The slot is found by item id because its index depends on the product that was
            // chosen.
            int slot = System.Array.FindIndex(Station(box).storage, s => s.itemId == 1001);
            int veins = VeinTotal(1001);
            h.Run("click storage-" + slot + "/slot-icon", "demolish " + box);
            // The 40 ore dropped into the slot go back to the veins when the box is demolished.
            Assert.Equal(veins + 40, VeinTotal(1001));
            Assert.Equal(3, GameMain.mainPlayer.package.GetItemCount(2303));
            Assert.Equal(1, GameMain.mainPlayer.package.GetItemCount(11508));
            // Both stores are keyed by factory and entity id, so demolishing must remove this
            // box's entries.
            Assert.False(GameState.BlackboxTargets.ContainsKey(GameState.Key(F, box)));
            Assert.False(GameState.Machines.ContainsKey(GameState.Key(F, box)));
        }
    }
}
