/*
 * Exercises the exchange plug-in's panel, selling, buying, price table, scaling, statistics,
 * profiler rows and window handling by sending player-style commands to the shared host and
 * checking its text output. The constructor leaves every test with a new game, the panel open and
 * no picker showing. Prices in the table are in thousandths of an EMC, so 1000 shows as 1 EMC. The
 * scale test runs its own host process under a separate root, because a changed config only takes
 * effect after a restart.
 */
using System.IO;
using System.Linq;
using PelleRex.Exchange.Pricing;
using PelleRex.Exchange.Trade;
using Xunit;

namespace PelleRex.Tests
{
    /// <summary>The exchange plug-in's jobs, each driven through the host as a player would.</summary>
    [Collection("host")]
    public sealed class ExchangeTests
    {
        private readonly HostFixture h;

        public ExchangeTests(HostFixture fixture)
        {
            h = fixture;
            // Each test starts from a new game with the panel open and nothing selected.
            h.Run("newgame");
            // If a previous test left the panel open, K closes it first, so the next K always ends
            // with it open.
            if (h.Run("screen").Contains("[PelleRex.ExchangePanelBody]")) h.Run("key K");
            h.Run("key K");
            UIItemPicker.Close();
        }

        private string Screen() => h.Run("screen");

        [Fact]
        public void StartLoadsThePluginWritesItsConfigAndLogsTheFramework()
        {
            Assert.Contains("Loading [PelleRex.Exchange 0.5.7]", h.BootLog);
            Assert.Contains("框架程序集（PelleRex.Framework", h.BootLog);
            Assert.Contains("PelleRex.Framework.dll", h.BootLog);
            string cfg = File.ReadAllText(Path.Combine(h.Root, "BepInEx", "config", "PelleRex.Exchange.cfg"));
            Assert.Contains("面板热键 = K", cfg);
            Assert.Contains("基价倍率 = 1", cfg);
            Assert.Contains("交易日志 = false", cfg);
        }

        [Fact]
        public void HotkeyTogglesThePanelButNotWhileTyping()
        {
            h.Run("key K");
            Assert.DoesNotContain("[PelleRex.ExchangePanelBody]", Screen());
            h.Run("key K");
            Assert.Contains("[PelleRex.ExchangePanelBody]", Screen());
            // Typing into Count gives that field focus, so K is taken as text and the panel stays
            // open, while clicking Balance moves focus away and K closes it again.
            h.Run("type Count 5", "key K");
            Assert.Contains("[PelleRex.ExchangePanelBody]", Screen());
            h.Run("click Balance", "key K");
            Assert.DoesNotContain("[PelleRex.ExchangePanelBody]", Screen());
        }

        [Fact]
        public void ClickOnTheBodySellsTheHeldStackButTheTitleBarDoesNot()
        {
            h.Run("hand 铁块 50");
            // With no sand held, the sand button is shown as unavailable.
            Assert.Contains("[卖出沙土] (不可用)", Screen());
            h.Run("click TitleBar");
            Assert.Contains("手上：铁块 ×50", h.Run("player"));
            string sold = h.Run("click PelleRex.ExchangePanelBody");
            // At 1 EMC each, 50 iron blocks give +50, and selling also unlocks the item for
            // buying.
            Assert.Contains("回收 铁块 ×50，+50 EMC", sold);
            Assert.Contains("手上：空", h.Run("player"));
            Assert.True(EmcAccount.IsUnlocked(1101));
            Assert.Contains("余额：50 EMC", Screen());
            Assert.DoesNotContain("(不可用)\n  Balance", Screen());
        }

        [Fact]
        public void SandSellsAtAHundredToOneAndSaysWhenThereIsNone()
        {
            h.Run("sand 250");
            // Sand is worth 10 thousandths each, so 250 × 10 = 2500, which shows as 2.5 EMC.
            Assert.Contains("回收沙土 ×250，+2.5 EMC", h.Run("click 卖出沙土"));
            Assert.Contains("没有沙土可回收", h.Run("click 卖出沙土"));
        }

        [Fact]
        public void BuyThroughThePickerCountAndChipsWithItsRefusals()
        {
            Assert.Contains("先点「选择物品」挑一个要买的东西", h.Run("click 买×1"));
            // Selling 10 iron leaves a 10 EMC balance and unlocks 1101, and the banned item is
            // then refused.
            h.Run("hand 铁块 10", "click PelleRex.ExchangePanelBody", "hand 反物质 1");
            Assert.Contains("「反物质」不能回收：该物品禁止交易", h.Run("click PelleRex.ExchangePanelBody"));
            // The picker lists only unlocked items, so copper, which was never sold, is missing.
            h.Run("hand 铁块 0", "click 选择物品 ▾");
            string picker = Screen();
            Assert.Contains("1101 铁块", picker);
            Assert.DoesNotContain("1104 铜块", picker);
            h.Run("pick 1101", "type Count 3");
            // Balance trace: 10 − 3 = 7, then 7 − 1 = 6, a stack costs more than 6, MAX buys all 6
            // for a balance of 0, and then 5 more is refused.
            Assert.Contains("购买 铁块 ×3，-3 EMC", h.Run("click 购买"));
            Assert.Contains("购买 铁块 ×1，-1 EMC", h.Run("click 买×1"));
            Assert.Contains("EMC 不足", h.Run("click 买×一组"));
            Assert.Contains("购买 铁块 ×6，-6 EMC", h.Run("click 买×MAX"));
            Assert.Contains("EMC 不足", h.Run("type Count 5", "click 购买"));
            // 100000 sand adds 1000 EMC, and the gifts fill the inventory so that the purchase
            // fails for lack of space instead.
            h.Run("sand 100000", "click 卖出沙土", "give 铜块 3000", "give 铁块 100");
            Assert.Contains("背包已满", h.Run("click 购买"));
            h.Run("newgame");
            // The iron selection survives the new game but its unlock does not.
            Assert.Contains("「铁块」还没解锁", h.Run("click 购买"));
        }

        [Fact]
        public void ListsBuyOneOrAStackAndSellAStackOrAllInTwoColumns()
        {
            // One building and one plain item are sold, so each column lists one entry.
            h.Run("hand 传送带 3", "click PelleRex.ExchangePanelBody", "hand 铁块 150", "click PelleRex.ExchangePanelBody", "hand 铁块 0");
            string lists = Screen();
            Assert.Contains("物品（1）", lists);
            Assert.Contains("建筑（1）", lists);
            // A plain click buys one and a shift-click buys a stack of 100.
            Assert.Contains("购买 铁块 ×1", h.Run("click Content0/Row0"));
            Assert.Contains("购买 铁块 ×100", h.Run("click Content0/Row0 shift"));
            // After 1 + 100 bought and 140 given, the inventory holds 241 iron, so a stack sale of
            // 100 leaves 141 and shift sells all of them.
            h.Run("give 铁块 140", "click 列表：可购买");
            Assert.Contains("回收 铁块 ×100", h.Run("click Content0/Row0"));
            Assert.Contains("回收 铁块 ×141", h.Run("click Content0/Row0 shift"));
            // Closing and reopening the panel between gifts checks that sell-all follows the
            // current inventory, 50 + 20 = 70.
            h.Run("give 铁块 50", "key K", "key K", "give 铁块 20", "key K", "key K");
            Assert.Contains("回收 铁块 ×70", h.Run("click Content0/Row0 shift"));
            // This returns the list to its default view for later tests.
            h.Run("click 列表：我的物品");
        }

        [Fact]
        public void SandAndWaterKeepTheirRatesTheCsvOverridesAndBansAndTheRestIsDerived()
        {
            EmcTable t = EmcPricing.Table;
            // Sand at 10 thousandths means 100 sand per EMC.
            Assert.Equal(10, t.Get(1099));
            Assert.Equal(100, t.Get(1000));
            Assert.Equal(1000, t.Get(1001));
            Assert.Equal(12500, t.Get(5001));          // CSV fixed price, not derived
            Assert.False(t.IsTradeable(1122));         // CSV ban
            Assert.Equal(1500, t.Get(1106));           // 电路板: (2 x 1000 + 1000) / 2
            Assert.Equal(2667, t.Get(1119));           // 石墨烯: the cheaper recipe, its 3 units sharing the cost
            Assert.Equal(1000, t.Get(1120));           // 氢 keeps its base price though a recipe yields it
        }

        [Fact]
        public void PriceScaleChangesBuiltInPricesAfterARestartAndZeroCountsAsOne()
        {
            string root = Path.Combine(h.Root, "scale");
            HostFixture.RunProcess(root, "frame");
            string cfg = Path.Combine(root, "BepInEx", "config", "PelleRex.Exchange.cfg");
            // Doubling the base scale is expected to double the built-in price of iron ore from 1
            // to 2 EMC.
            File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("基价倍率 = 1", "基价倍率 = 2"));
            string doubled = HostFixture.RunProcess(root, "key K", "hand 铁矿 1", "click PelleRex.ExchangePanelBody",
                                                    "hand 物流运输机 1", "click PelleRex.ExchangePanelBody", "sand 100", "click 卖出沙土");
            Assert.Contains("回收 铁矿 ×1，+2 EMC", doubled);
            Assert.Contains("回收 物流运输机 ×1，+12.5 EMC", doubled);
            // Sand still gives 100 × 10 = 1000 thousandths, the same as at scale 1, so its rate is
            // not scaled.
            Assert.Contains("回收沙土 ×100，+1 EMC", doubled);
            // A scale of 0 prices ore as at scale 1.
            File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("基价倍率 = 2", "基价倍率 = 0"));
            Assert.Contains("回收 铁矿 ×1，+1 EMC", HostFixture.RunProcess(root, "key K", "hand 铁矿 1", "click PelleRex.ExchangePanelBody"));
        }

        [Fact]
        public void PurchaseRecordsItsRecipeTreeAndASaleRecordsConsumption()
        {
            // Four boards are sold and two are then bought, so stats should show the sale as
            // consumption and the purchase as production of the board and of its recipe inputs
            // down to ores.
            h.Run("hand 电路板 4", "click PelleRex.ExchangePanelBody", "click 选择物品 ▾", "pick 1106", "type Count 2", "click 购买");
            string stats = h.Run("stats");
            Assert.Contains("消耗 电路板 ×4", stats);
            Assert.Contains("生产 电路板 ×2", stats);
            Assert.Contains("生产 铁块 ×2", stats);
            Assert.Contains("消耗 铁块 ×2", stats);
            Assert.Contains("生产 铁矿 ×2", stats);
            Assert.Contains("消耗 铜矿 ×1", stats);
        }

        [Fact]
        public void ProfilerShowsTheModuleRowsOnlyWhileCpuStatsAreOn()
        {
            // The first profiler command switches rows on, and the sand sale makes the settlement
            // row appear.
            h.Run("profiler", "sand 100", "click 卖出沙土");
            string on = h.Run("profiler");
            Assert.Contains("模组 PelleRex.Exchange", on);
            Assert.Contains("交易面板刷新", on);
            Assert.Contains("交易结算", on);
            // Module rows are printed after the game's own logic row.
            Assert.True(on.IndexOf("游戏逻辑") < on.IndexOf("模组 PelleRex.Exchange"));
            Assert.DoesNotContain("模组 PelleRex.Exchange", h.Run("profiler off"));
        }

        [Fact]
        public void TitleBarDragsThePanelInsideTheScreenAndAClickBringsItToTheFront()
        {
            // A drag far to the left is clamped at x = 266.0.
            string start = h.Run("drag TitleBar -5000 0");
            Assert.Contains("位置 (266.0, ", start);
            // Skipping 11 characters passes the prefix "位置 (266.0, " and leaves the y value.
            string y = start.Substring(start.IndexOf("位置 (266.0, ") + 11).Split(')')[0];
            // A further drag of (100, −50) moves the panel by exactly that amount, to 366.0 and y
            // − 50.
            Assert.Contains("位置 (366.0, " + (float.Parse(y) - 50).ToString("0.0") + ")", h.Run("drag TitleBar 100 -50"));
            string before = h.Run("picker item");
            // Windows are printed back to front, so the picker opened last is on top until a click
            // on the panel raises it.
            Assert.True(before.IndexOf("[Item Picker]") > before.IndexOf("[PelleRex.ExchangePanelBody]"));
            h.Run("click Balance");
            string after = Screen();
            Assert.True(after.IndexOf("[Item Picker]") < after.IndexOf("[PelleRex.ExchangePanelBody]"));
        }
    }
}
