/*
 * Carries out trades between the player and the EMC shop and reports each one as a TradeResult.
 * Selling takes items from the hand, a package stack or the player's sand count, credits the
 * table's unit price per item taken, unlocks the item and records its consumption. Buy checks
 * price, trade permission, unlock and affordability, then delivers what fits and charges only for
 * what was delivered. Every trade runs inside a trade timing scope. PackageItems and BuyableItems
 * build the ascending ID lists used for selling and buying.
 */
using System.Collections.Generic;
using PelleRex.Exchange.Pricing;

namespace PelleRex.Exchange.Trade;

/// <summary>
/// Outcome of one trade. Fail sets only Ok to false and the message, leaving the other fields at
/// their defaults.
/// </summary>
public struct TradeResult
{
    public bool Ok;
    public int ItemId;
    public int Count;        // 实际成交数量
    public long Milli;        // 成交金额（EMC 毫单位）
    public string Message;
    public bool Unlocked;    // 本次成交是否额外解锁了一种新物品（回收记录一次，购买不记）

    public static TradeResult Fail(string message) => new() { Ok = false, Message = message };
}

/// <summary>
/// 与 EMC 商店之间的买卖：把手上、背包里的物品或沙土卖成 EMC，
/// 或用 EMC 买回已解锁的物品（进包，沙土直接加到沙土数量）。
/// <para>
/// 没有 EMC 价或禁止交易的物品不能买卖；卖出过的物品会被解锁，之后才能买。
/// </para>
/// </summary>
public static class TradeService
{
    private const int SandItemId = EmcPricing.SandItemId;

    private static Player Me => GameMain.mainPlayer;

    public static string ItemName(int itemId)
    {
        ItemProto item = LDB.items.Select(itemId);
        // Falls back to a label with the numeric ID when the item has no prototype.
        return item != null ? item.name : "物品 " + itemId;
    }

    /// <summary>沙盒工具已开 → 全物品视为解锁。</summary>
    public static bool AllUnlocked => GameMain.sandboxToolsEnabled;

    /// <summary>能否从商店<b>买到</b>（必须已解锁，或沙盒工具已开）。</summary>
    public static bool IsPurchasable(int itemId)
    {
        return AllUnlocked || EmcAccount.IsUnlocked(itemId);
    }

    /// <summary>能否与商店交易：有 EMC 价且没有被禁止交易。</summary>
    public static bool IsTradable(int itemId)
    {
        EmcTable t = EmcPricing.Table;
        // When there is no price table, every item is untradable.
        return t != null && t.IsPriced(itemId) && t.IsTradeable(itemId);
    }

    /// <summary>一个物品栈的上限；没有物品数据时退回 1。</summary>
    public static int StackSizeOf(int itemId)
    {
        ItemProto item = LDB.items.Select(itemId);
        return item != null && item.StackSize > 0 ? item.StackSize : 1;
    }

    /// <summary>卖掉手上当前的整堆；<c>null</c> = 手上空着。</summary>
    public static TradeResult? SellHeld()
    {
        using var scope = ExchangeStats.MeasureTrade();
        Player player = Me;
        if (player == null)
        {
            return TradeResult.Fail("没有玩家");
        }
        int itemId = player.inhandItemId;
        int count = player.inhandItemCount;
        if (itemId <= 0 || count <= 0)
        {
            // An empty hand returns null rather than a failure, so callers can tell "nothing to
            // sell" apart from an error.
            return null;
        }
        if (!IsTradable(itemId))
        {
            // The message tells a priced but forbidden item apart from an unpriced one.
            return TradeResult.Fail("「" + ItemName(itemId) + "」不能回收："
                                    + (EmcPricing.Table != null && EmcPricing.Table.IsPriced(itemId) ? "该物品禁止交易" : "没有 EMC 价"));
        }
        long unit = EmcPricing.Table.Get(itemId);
        // Payment is worked out from the hand count read before this call and the count left after
        // it.
        player.UseHandItems(count, out _);
        // 以手上实际减少的数量为准
        int taken = count - player.inhandItemCount;
        if (taken <= 0 && player.inhandItemCount == 0)
        {
            // 手上已经清空：按整堆成交
            taken = count;
        }
        // For example, holding 50 with 20 left after the call gives taken 30. A value of 0 or less
        // means nothing was removed, so nothing is credited.
        if (taken <= 0)
        {
            return TradeResult.Fail("手上物品没有取走，回收失败");
        }
        // Widened to long before multiplying; for example, 30 items at a unit of 1500 credit
        // 45000.
        long milli = (long)taken * unit;
        EmcAccount.Add(milli);
        // Selling is what unlocks an item for buying, and the returned flag is true only the first
        // time.
        bool unlocked = EmcAccount.Unlock(itemId);
        EmcStatistics.OnSell(itemId, taken);
        return new TradeResult
        {
            Ok = true, ItemId = itemId, Count = taken, Milli = milli, Unlocked = unlocked,
            Message = "回收 " + ItemName(itemId) + " ×" + taken + "，+" + EmcUnit.Format(milli) + " EMC"
        };
    }

    /// <summary>
    /// 从背包里取出 <paramref name="count"/> 个回收。
    /// </summary>
    public static TradeResult SellFromPackage(int itemId, int count)
    {
        using var scope = ExchangeStats.MeasureTrade();
        Player player = Me;
        if (player == null)
        {
            return TradeResult.Fail("没有玩家");
        }
        if (count <= 0)
        {
            return TradeResult.Fail("数量必须大于 0");
        }
        if (!IsTradable(itemId))
        {
            return TradeResult.Fail("「" + ItemName(itemId) + "」不能回收");
        }
        int have = player.package.GetItemCount(itemId);
        // The full requested amount must be in the package before anything is taken. The credit
        // then uses the count TakeItem actually returns.
        if (have < count)
        {
            return TradeResult.Fail("背包里只有 " + have + " 个「" + ItemName(itemId) + "」");
        }
        int inc;
        int taken = player.package.TakeItem(itemId, count, out inc);
        if (taken <= 0)
        {
            return TradeResult.Fail("没有从背包里取出物品");
        }
        long milli = (long)taken * EmcPricing.Table.Get(itemId);
        EmcAccount.Add(milli);
        bool unlocked = EmcAccount.Unlock(itemId);
        EmcStatistics.OnSell(itemId, taken);
        return new TradeResult
        {
            Ok = true, ItemId = itemId, Count = taken, Milli = milli, Unlocked = unlocked,
            Message = "回收 " + ItemName(itemId) + " ×" + taken + "，+" + EmcUnit.Format(milli) + " EMC"
        };
    }

    /// <summary>回收玩家身上的全部沙土。</summary>
    public static TradeResult SellSand()
    {
        using var scope = ExchangeStats.MeasureTrade();
        Player player = Me;
        if (player == null)
        {
            return TradeResult.Fail("没有玩家");
        }
        // Sand is a plain count on the player rather than a package item, so it is sold all at
        // once and cleared with SetSandCount.
        long held = player.sandCount;
        if (held <= 0)
        {
            return TradeResult.Fail("没有沙土可回收");
        }
        if (EmcPricing.Table == null)
        {
            return TradeResult.Fail("定价表还没构建完成");
        }
        long unit = EmcPricing.Table.Get(SandItemId);
        if (!EmcPricing.Table.IsPriced(SandItemId))
        {
            return TradeResult.Fail("沙土没有 EMC 价");
        }
        // Since held is a long, the product stays in long. The count passed to statistics and to
        // the result is clamped to int.MaxValue.
        long milli = held * unit;
        player.SetSandCount(0, ESandSource.Player);
        EmcAccount.Add(milli);
        bool unlocked = EmcAccount.Unlock(SandItemId);
        EmcStatistics.OnSell(SandItemId, held > int.MaxValue ? int.MaxValue : (int)held);
        return new TradeResult
        {
            Ok = true, ItemId = SandItemId, Count = held > int.MaxValue ? int.MaxValue : (int)held,
            Milli = milli, Unlocked = unlocked,
            Message = "回收沙土 ×" + held + "，+" + EmcUnit.Format(milli) + " EMC"
        };
    }

    /// <summary>用 EMC 从商店买一件物品（进包或进沙土库存）。</summary>
    public static TradeResult Buy(int itemId, int count)
    {
        using var scope = ExchangeStats.MeasureTrade();
        Player player = Me;
        if (player == null)
        {
            return TradeResult.Fail("没有玩家");
        }
        if (count <= 0)
        {
            return TradeResult.Fail("数量必须大于 0");
        }
        EmcTable t = EmcPricing.Table;
        if (t == null)
        {
            return TradeResult.Fail("定价表还没构建完成");
        }
        if (!t.IsPriced(itemId))
        {
            return TradeResult.Fail("「" + ItemName(itemId) + "」没有 EMC 价");
        }
        if (!t.IsTradeable(itemId))
        {
            return TradeResult.Fail("「" + ItemName(itemId) + "」禁止交易");
        }
        // This is checked after price and trade permission, so the message names the first rule
        // that fails. With sandbox tools on, the unlock requirement is skipped.
        if (!IsPurchasable(itemId))
        {
            return TradeResult.Fail("「" + ItemName(itemId) + "」还没解锁：先把手上的同种物品卖进面板");
        }
        long unit = t.Get(itemId);
        // Affordability is checked for the full requested count before delivery. For example, 10
        // at 2500 needs 25000 even if fewer fit.
        long cost = unit * count;
        if (!EmcAccount.CanAfford(cost))
        {
            return TradeResult.Fail("EMC 不足：需要 " + EmcUnit.Format(cost) + "，现有 " + EmcAccount.BalanceText);
        }
        // 沙土不进包，直接加到沙土数量
        int took;
        // Sand always takes the whole count. Other items may be added only in part, and the return
        // value is the number actually placed.
        if (itemId == SandItemId)
        {
            player.SetSandCount(player.sandCount + count, ESandSource.Player);
            took = count;
        }
        else
        {
            took = player.TryAddItemToPackage(itemId, count, 0, false, 0, false);
        }
        if (took <= 0)
        {
            return TradeResult.Fail("背包已满，放不下「" + ItemName(itemId) + "」");
        }
        // Only the delivered amount is charged; asking for 10 at 2500 with room for 6 charges
        // 15000.
        long bought = unit * took;
        if (!EmcAccount.TrySpend(bought))
        {
            // CanAfford 与 TrySpend 之间不可能有人改余额（单线程、纯整数运算）
            Plugin.Log.LogWarning("[EMC] 扣费失败：" + EmcUnit.Format(bought) + " EMC（物品已入包）");
        }
        // Statistics get the delivered count, which OnBuy expands through recipes.
        EmcStatistics.OnBuy(itemId, took);
        return new TradeResult
        {
            Ok = true, ItemId = itemId, Count = took, Milli = bought,
            Message = "购买 " + ItemName(itemId) + " ×" + took + "，-" + EmcUnit.Format(bought) + " EMC"
                      + (took < count ? "（背包放不下，只放进 " + took + " 个）" : "")
        };
    }

    /// <summary>
    /// One row of the sell list: an item ID and its total count across the package grids.
    /// </summary>
    public struct PackageEntry
    {
        public int ItemId;
        public int Count;
    }

    /// <summary>玩家背包里<b>有 EMC 价且可交易</b>的物品（按 ID 合计并排序）。</summary>
    public static List<PackageEntry> PackageItems()
    {
        // Counts are summed per ID, so an item spread over several grids appears once; grids
        // holding 100 and 37 of one ID give a single entry of 137.
        Dictionary<int, int> totals = new Dictionary<int, int>();
        Player player = Me;
        if (player != null && player.package != null && player.package.grids != null)
        {
            StorageComponent.GRID[] grids = player.package.grids;
            for (int i = 0; i < grids.Length; i++)
            {
                int id = grids[i].itemId;
                int c = grids[i].count;
                if (id <= 0 || c <= 0)
                {
                    continue;
                }
                int cur;
                totals.TryGetValue(id, out cur);
                totals[id] = cur + c;
            }
        }
        List<PackageEntry> list = new List<PackageEntry>(totals.Count);
        foreach (KeyValuePair<int, int> kv in totals)
        {
            // Tradability is checked after summing, so each ID is checked once.
            if (IsTradable(kv.Key))
            {
                list.Add(new PackageEntry { ItemId = kv.Key, Count = kv.Value });
            }
        }
        // Sorted by ID because dictionary enumeration order is not something to rely on.
        list.Sort((a, b) => a.ItemId.CompareTo(b.ItemId));
        return list;
    }
  
    /// <summary>
    /// 购买面板可选的物品 ID：沙盒工具开着时为全部有价可交易的物品，
    /// 否则为已解锁且有价可交易的物品。
    /// </summary>
    public static List<int> BuyableItems()
    {
        List<int> list = new List<int>();
        EmcTable t = EmcPricing.Table;
        if (t == null)
        {
            return list;
        }
        if (AllUnlocked)
        {
            // With sandbox tools on, every ID from 1 to EmcTable.MaxId is scanned, so the list
            // comes out ascending.
            for (int id = 1; id <= EmcTable.MaxId; id++)
            {
                if (t.IsPriced(id) && t.IsTradeable(id))
                {
                    list.Add(id);
                }
            }
            return list;
        }
        // Otherwise the sorted unlock snapshot is filtered, which keeps ascending order. An
        // unlocked item that lost its price or trade permission is left out.
        List<int> ids = EmcAccount.SnapshotUnlocked();
        for (int i = 0; i < ids.Count; i++)
        {
            int id = ids[i];
            if (t.IsPriced(id) && t.IsTradeable(id))
            {
                list.Add(id);
            }
        }
        return list;
    }
}
