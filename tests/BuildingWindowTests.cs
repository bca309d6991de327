/*
 * Drives the mod buildings' windows, the station window, the build menu and the pickers through
 * host commands. It reads the host's text screen dump and checks BuildingLogic state after clicks
 * and slides. Window cuts one window's block out of a dump, so each assertion sees only that
 * window. Every test starts from a closed host, a new game with technology 1999 and a powered
 * generator, because the fixture is shared by the collection.
 */
using System.Linq;
using PelleRex.Buildings.Buildings;
using UnityEngine;
using Xunit;

namespace PelleRex.Tests
{
    /// <summary>The buildings' windows, the station window and the menus, used through the host.</summary>
    [Collection("host")]
    public sealed class BuildingWindowTests
    {
        private readonly HostFixture h;

        public BuildingWindowTests(HostFixture fixture)
        {
            h = fixture;
            h.Close();
            h.Run("newgame", "tech 1999", "give 超级发电机 1", "build 超级发电机");
        }

        private static PlanetFactory F => GameMain.data.factories[0];

        /// <summary>
        /// Takes the last "[name]", so the newest dump wins when the output holds several. The
        /// block runs to the next line starting with "[" or to the end of the text, and null means
        /// the window is not shown.
        /// </summary>
        private static string Window(string screen, string name)
        {
            int at = screen.LastIndexOf("[" + name + "]");
            if (at < 0) return null;
            int end = screen.IndexOf("\n[", at + 1);
            return end < 0 ? screen.Substring(at) : screen.Substring(at, end - at);
        }

        [Fact]
        public void MinerWindowSetsTheRateAndClosesWhenSomethingElseIsInspected()
        {
            int miner = h.Build("超级采矿机");
            string w = Window(h.Run("inspect " + miner, "screen"), "PelleRexMinerPanelBody");
            // The rate slider starts at 100 within 50 to 300. Sliding to 250 raises the draw to 30
            // MW and the label to 250%.
            Assert.Contains("RateSlider 滑块：100（50~300）", w);
            h.Run("slide RateSlider 250");
            Assert.Contains("耗电：30 MW", h.Run("entity " + miner));
            Assert.Contains("采集速度 250%", h.Run("screen"));
            // Inspecting another entity closes the miner window.
            Assert.Null(Window(h.Run("inspect 1", "screen"), "PelleRexMinerPanelBody"));
        }

        [Fact]
        public void EjectorWindowSwitchesSailsAndRocketsWithItsNote()
        {
            int ejector = h.Build("超级电磁-火箭发射器");
            string w = Window(h.Run("inspect " + ejector, "screen"), "PelleRexEjectorPanelBody");
            Assert.Contains("[发射太阳帆：开]", w);
            Assert.Contains("[发射运载火箭：开]", w);
            Assert.Contains("两项都开", w);
            // Turning sails off leaves only EjectRocket set.
            w = Window(h.Run("click 发射太阳帆：开", "screen"), "PelleRexEjectorPanelBody");
            Assert.Contains("[发射太阳帆：关]", w);
            Assert.Equal(BuildingLogic.EjectRocket, BuildingLogic.GetEjectorSwitches(F, ejector));
        }

        [Fact]
        public void TurretWindowSetsRangeAndRelayAndServesTheDefenseStationInDefenseMode()
        {
            int turret = h.Build("超级炮台"), defense = h.Build("太空超级防卫站");
            string w = Window(h.Run("inspect " + turret, "screen"), "PelleRexTurretWindowBody");
            // The range slider starts at 3 AU within 0 to 15.
            Assert.Contains("RangeSlider 滑块：3（0~15）", w);
            h.Run("slide RangeSlider 7.5", "click 中继器：关");
            // At 7.5 AU the draw is 10 MW, 7 MW of it for the extra range.
            Assert.Contains("运行 10 MW（含超距附加 7 MW）", Window(h.Run("screen"), "PelleRexTurretWindowBody"));
            BuildingLogic.TurretConfig t = BuildingLogic.GetTurretConfig(F, turret);
            Assert.Equal(7.5f, t.RangeAU);
            Assert.True(t.AttackRelay);
            // The defense station uses the same window without a range slider, showing a
            // space-target switch and its damage line instead.
            w = Window(h.Run("inspect " + defense, "screen"), "PelleRexTurretWindowBody");
            Assert.Contains("太空超级防卫站", w);
            Assert.Contains("[太空目标：开]", w);
            Assert.Contains("造成 25000 点能量伤害", w);
            Assert.DoesNotContain("RangeSlider", w);
            h.Run("click 太空目标：开");
            Assert.False(BuildingLogic.GetDefenseConfig(F, defense).AttackSpace);
        }

        [Fact]
        public void BlackboxWindowPicksUnlockedProductsSwitchesMarksRawsCyclesRecipesAndHoldsMachines()
        {
            // The second new game drops technology 1999, so the picker's mod page shows no mod
            // items until the technology is given.
            h.Run("newgame");
            int box = h.Build("超级黑箱超市");
            string picker = Window(h.Run("inspect " + box, "click 选择产物", "screen"), "Item Picker");
            // 5002 never appears. The item page lists 1123 but not the ore 1001.
            Assert.DoesNotContain("5002 星际物流运输船", picker);
            Assert.DoesNotContain("超级", Window(h.Run("click PelleRex.ModPageTab", "screen"), "Item Picker"));
            Assert.Contains("11505 超级传送带", Window(h.Run("tech 1999", "click 物品", "click PelleRex.ModPageTab", "screen"), "Item Picker"));
            picker = Window(h.Run("click 物品", "screen"), "Item Picker");
            Assert.Contains("1123 碳纳米管", picker);
            Assert.DoesNotContain("1001 铁矿", picker);
            string w = Window(h.Run("pick 1123", "frame", "screen"), "PelleRexBlackboxPanelBody");
            Assert.Contains("目标：碳纳米管", w);
            Assert.Contains("需要输入", w);
            // The recipe button shows a position out of 2. Two clicks step it from (0/2) through
            // (1/2) to (2/2), whose recipe lists 可燃冰 among the inputs.
            Assert.Contains("[配方：石墨烯 (0/2)]", w);
            w = Window(h.Run("click 配方：石墨烯 (0/2)", "click 配方：石墨烯 (1/2)", "screen"), "PelleRexBlackboxPanelBody");
            Assert.Contains("[配方：石墨烯（可燃冰） (2/2)]", w);
            Assert.Contains("可燃冰 ×", w);
            h.Run("click 物流：关", "click 制造：开");
            BuildingLogic.BlackboxSettings s = BuildingLogic.GetSettings(F, box);
            Assert.True(s.LogisticsOn);
            Assert.False(s.WorkOn);
            h.Run("hand 2303 5", "click MachineSlot");
            Assert.Equal(5, BuildingLogic.GetMachineCount(F, box));
            Assert.Contains("塞入制造台 5 台", Window(h.Run("screen"), "PelleRexBlackboxPanelBody"));
            // Clicking the slot a second time returns the five machines to the player's package.
            h.Run("click MachineSlot");
            Assert.Equal(5, GameMain.mainPlayer.package.GetItemCount(2303));
            // Marking one item raw and then resetting to defaults leaves the raw set empty.
            h.Run("click 原矿：否");
            Assert.Single(BuildingLogic.GetSettings(F, box).Raw);
            h.Run("click 恢复默认");
            Assert.Empty(BuildingLogic.GetSettings(F, box).Raw);
            // Collapsing the recipe tree hides every recipe button.
            Assert.DoesNotContain("配方：", Window(h.Run("click 配方示意 ▲（点击折叠）", "screen"), "PelleRexBlackboxPanelBody"));
            int other = h.Build("超级黑箱超市");
            BuildingLogic.SetBlackboxTarget(F, other, 1123);
            BuildingLogic.SetRecipeChoice(F, other, 1119, 1);
            // A second blackbox with its own choice for 1119 shows that choice once its tree is
            // expanded, not the first box's state.
            w = Window(h.Run("inspect none", "inspect " + other, "click 配方示意 ▼（点开可切配方 / 勾原矿）", "screen"), "PelleRexBlackboxPanelBody");
            Assert.Contains("[配方：石墨烯（可燃冰） (2/2)]", w);
        }

        [Fact]
        public void RouterKeepsOneWindowOpenAndClosesItWhenItsBuildingIsGone()
        {
            int miner = h.Build("超级采矿机"), turret = h.Build("超级炮台");
            // Only the last inspected building keeps a window. Demolishing that building closes
            // its window after a frame.
            string both = h.Run("inspect " + miner, "inspect " + turret, "screen");
            Assert.Null(Window(both, "PelleRexMinerPanelBody"));
            Assert.NotNull(Window(both, "PelleRexTurretWindowBody"));
            Assert.Null(Window(h.Run("demolish " + turret, "frame", "screen"), "PelleRexTurretWindowBody"));
        }

        [Fact]
        public void StationWindowShowsTwelveRowsInTwoColumnsOnlyForTheBlackboxAndMovesDrones()
        {
            int box = h.Build("超级黑箱超市"), miner = h.Build("超级采矿机");
            UIStationWindow window = UIRoot.instance.uiGame.stationWindow;
            // The blackbox's station shows twelve rows in two columns: the window widens to 896
            // and row 6 sits to the right of row 0.
            h.Run("station " + box);
            UIStationStorage[] rows = window.GetComponentsInChildren<UIStationStorage>(false);
            Assert.Equal(12, rows.Length);
            Assert.Equal(896f, window.windowTrans.sizeDelta.x);
            Assert.True(((RectTransform)rows[6].transform).anchoredPosition.x > ((RectTransform)rows[0].transform).anchoredPosition.x);
            // Switching to the miner's station goes back to seven rows and width 480.
            h.Run("station " + miner);
            Assert.Equal(7, window.GetComponentsInChildren<UIStationStorage>(false).Length);
            Assert.Equal(480f, window.windowTrans.sizeDelta.x);
            // The item picker for row 6 offers 1000 and 1120 but not 1101, and has no empty
            // entries.
            string picker = Window(h.Run("click storage-6/select-item", "screen"), "Item Picker");
            Assert.Contains("1000 水", picker);
            Assert.Contains("1120 氢", picker);
            Assert.DoesNotContain("1101 铁块", picker);
            Assert.DoesNotContain("  []", picker);
            UIItemPicker.Close();
            // Handing in 150 drones fills idle drones only up to 120. A shift-click with an empty
            // hand returns 100 to the package.
            h.Run("hand 物流运输机 150", "click drone-icon");
            Assert.Equal(120, F.transport.stationPool[F.entityPool[miner].stationId].idleDroneCount);
            h.Run("hand 物流运输机 0", "click drone-icon shift");
            Assert.Equal(100, GameMain.mainPlayer.package.GetItemCount(5001));
            string brief = h.Run("inspect " + box, "frame");
            Assert.DoesNotContain("[Error", brief);
        }

        [Fact]
        public void BuildMenuModCategoryListsTheBuildingsWithCountsAndGoesBackOffThePlanet()
        {
            h.Run("give 超级采矿机 3");
            // Menu 12 lists the mod buildings: a held building shows its count, 3 for the miner,
            // and one with no stock shows its name alone.
            string menu = Window(h.Run("menu 12"), "Build Menu");
            Assert.Contains("[3 超级采矿机]", menu);
            Assert.Contains("[太空超级防卫站]", menu);
            Assert.Contains("[传送带]", Window(h.Run("menu 1"), "Build Menu"));
            // Leaving the planet must reset the menu to category 0. land returns the player so the
            // fixture ends on a planet.
            h.Run("menu 12", "leave", "frame");
            Assert.Equal(0, UIRoot.instance.uiGame.buildMenu.currentCategory);
            h.Run("land");
        }

        [Fact]
        public void PickersAndTheReplicatorGetAModTabAndTheReplicatorSelectsModRecipesOnIt()
        {
            // The item and recipe pickers each gain a mod tab listing the mod's content. Picking
            // the mod recipe from menu 12 selects it in the replicator on page 3.
            string items = Window(h.Run("picker item", "click PelleRex.ModPageTab", "screen"), "Item Picker");
            Assert.Contains("11508 超级黑箱超市", items);
            UIItemPicker.Close();
            string recipes = Window(h.Run("picker recipe", "click Recipe Picker/PelleRex.ModPageTab", "screen"), "Recipe Picker");
            Assert.Contains("超级黑箱超市", recipes);
            UIRecipePicker.Close();
            string selected = Window(h.Run("menu 12", "click 超级制造机", "screen"), "Replicator");
            Assert.Contains("已选配方：超级制造机（第 3 页", selected);
        }
    }
}
