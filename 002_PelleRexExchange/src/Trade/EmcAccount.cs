/*
 * Keeps the session's EMC balance, counted in thousandths, and the set of unlocked item IDs as
 * static state. Both are persisted through a save chunk that is registered with ModSave at most
 * once. EmcAccountChunk writes the balance, the count and the sorted IDs. On load it checks the
 * count, drops IDs the price table rejects and hands the rest to Restore, which clamps and filters
 * again. EmcStatistics expands each purchase through the cheapest fully priced recipe chain.
 * Against the player's nearest factory it records production of each item and consumption of its
 * inputs, capped in depth and in total records.
 */
using System;
using System.Collections.Generic;
using System.IO;
using PelleRex.Exchange.Pricing;
using PelleRex.Framework.Save;

namespace PelleRex.Exchange.Trade;

/// <summary>
/// 本局的 EMC 余额 + 已解锁物品集。
/// <para>
/// 金额以毫 EMC（<c>long</c>）计，避免浮点误差。
/// </para>
/// <para>
/// 卖出（面板显示「回收」）过的物品会被解锁，之后出现在购买列表里。
/// </para>
/// </summary>
public static class EmcAccount
{
    /// <summary>
    /// Only positive IDs ever enter this set, through Unlock and Restore.
    /// </summary>
    private static readonly HashSet<int> unlocked = new();

    /// <summary>注册存档块时使用的命名空间。</summary>
    public const string SaveNamespace = "PelleRex.Exchange";

    /// <summary>本局账户是否注册成功。</summary>
    public static bool Persisted { get; private set; }

    /// <summary>延迟注册账户存档块；幂等调用。</summary>
    public static void Init()
    {
        // The flag is set before the try, so a failed Register is not retried and Persisted stays
        // false for the rest of the session.
        if (registered)
        {
            return;
        }
        registered = true;
        try
        {
            ModSave.Register(SaveNamespace, new EmcAccountChunk());
            Persisted = true;
        }
        catch (Exception e)
        {
            // A failure only logs. The balance and unlocks keep working in memory, but they have
            // no registered chunk to be written through.
            ModSave.LogWarn($"[EMC] 注册旁车块 {EmcAccountChunk.ChunkId} 失败，本局账户不会落盘：{e.Message}");
        }
    }

    /// <summary>
    /// Add only raises it, TrySpend lowers it by no more than its current value, and Restore turns
    /// a negative load into zero.
    /// </summary>
    private static long balance;
    private static bool registered;

    /// <summary>当前余额（毫 EMC）。</summary>
    public static long Balance => balance;

    public static string BalanceText => EmcUnit.Format(balance);

    public static int UnlockedCount => unlocked.Count;

    /// <summary>
    /// 已解过锁的物品 ID 快照；返回时按升序排序以保证存档字节序稳定。
    /// </summary>
    public static List<int> SnapshotUnlocked()
    {
        // The copy is sorted, not the set. For example, an unlocked set {42, 7, 1001} comes back
        // as [7, 42, 1001].
        List<int> ids = new(unlocked);
        ids.Sort();
        return ids;
    }

    public static bool IsUnlocked(int itemId)
    {
        // Non-positive IDs count as locked without a set lookup.
        return itemId > 0 && unlocked.Contains(itemId);
    }

    /// <summary>记下一个物品 ID 到已解集中（幂等）；返回是否第一次解锁它。</summary>
    public static bool Unlock(int itemId)
    {
        if (itemId <= 0)
        {
            return false;
        }
        // HashSet.Add returns false for a duplicate, and trade results pass this on as the
        // first-unlock flag.
        return unlocked.Add(itemId);
    }

    public static void Add(long milli)
    {
        // Zero and negative amounts are ignored, so Add can never lower the balance; spending has
        // to go through TrySpend.
        if (milli <= 0)
        {
            return;
        }
        balance += milli;
    }

    public static bool CanAfford(long milli)
    {
        // A negative amount is never affordable, so TrySpend cannot be used to raise the balance.
        // Zero is always affordable.
        return milli >= 0 && balance >= milli;
    }

    public static bool TrySpend(long milli)
    {
        // For example, with a balance of 5000, spending 5000 succeeds and leaves 0, while 5001
        // returns false and leaves 5000.
        if (!CanAfford(milli))
        {
            return false;
        }
        balance -= milli;
        return true;
    }

    /// <summary>
    /// 由存档读取器在载入值之后调用：负余额归零，解锁集整体替换，
    /// 非正的 ID 静默丢弃，不抛出。
    /// </summary>
    internal static void Restore(long milli, List<int> itemIds)
    {
        // A stored -300 becomes 0. The set is cleared before refilling, so unlocks from before the
        // load don't survive it.
        balance = milli > 0 ? milli : 0;
        unlocked.Clear();
        // A null list leaves the clamped balance and an empty unlock set.
        if (itemIds == null)
        {
            return;
        }
        for (int i = 0; i < itemIds.Count; i++)
        {
            int id = itemIds[i];
            if (id > 0)
            {
                unlocked.Add(id);
            }
        }
    }

    /// <summary>清零余额与解锁集。</summary>
    public static void Reset()
    {
        unlocked.Clear();
        balance = 0;
    }
}

/// <summary>
/// EMC 账户的磁盘形状。
/// 格式：<c>int64 毫 EMC 余额 + int32 条目数 + int32[条目数] 已解锁物品 ID</c>。
/// </summary>
internal sealed class EmcAccountChunk : IModSaveChunk
{
    /// <summary>
    /// Chunk identifier, also quoted in the warning in EmcAccount.Init when registration fails.
    /// </summary>
    public const string ChunkId = "EMC1";

    /// <summary>物品池上界（ID 只到 11999）——条目数超出该范围只能是坏档或手改。</summary>
    private const int MaxUnlocked = 12000;

    public string Id => ChunkId;
    public int Version => 1;
    /// <summary>
    /// One entry for the balance plus one per unlocked ID, e.g. 1 + 3 = 4 with three unlocks.
    /// </summary>
    public int Count => 1 + EmcAccount.UnlockedCount;

    public void Write(BinaryWriter writer)
    {
        // The order must match Read: int64 balance, int32 count, then the IDs ascending as
        // SnapshotUnlocked returns them.
        writer.Write(EmcAccount.Balance);
        List<int> ids = EmcAccount.SnapshotUnlocked();
        writer.Write(ids.Count);
        for (int i = 0; i < ids.Count; i++)
        {
            writer.Write(ids[i]);
        }
    }

    public void Read(BinaryReader reader, int version)
    {
        long balance = reader.ReadInt64();
        int n = reader.ReadInt32();
        // The count is checked before the list is allocated, so capacity stays at or below 12000.
        // Throwing here leaves the live account untouched, because Restore only runs at the end.
        if (n < 0 || n > MaxUnlocked)
        {
            throw new InvalidDataException("EMC1 解锁条目数非法：" + n);
        }
        List<int> ids = new(n);
        for (int i = 0; i < n; i++)
        {
            int id = reader.ReadInt32();
            // Every ID is read, even one that is dropped, so the stream stays aligned. IDs the
            // price table rejects are skipped instead of failing the load.
            if (EmcTable.IsValidId(id))
            {
                ids.Add(id);
            }
        }
        EmcAccount.Restore(balance, ids);
    }

    /// <summary>
    /// Clearing the chunk resets the balance and the unlocks together.
    /// </summary>
    public void Clear() => EmcAccount.Reset();
}

/// <summary>
/// 把交易面板的购买与回收记入生产统计：购买按配方展开，记下物品及其原料的生产与原料消耗；
/// 回收记为消耗。记到玩家最近的星球工厂，没有就跳过。
/// </summary>
internal static class EmcStatistics
{
    /// <summary>
    /// MaxDepth limits how many recipe levels a purchase is expanded through. MaxRecords caps the
    /// records counted for one OnBuy across the whole expansion.
    /// </summary>
    private const int MaxDepth = 16;
    private const int MaxRecords = 2048;

    /// <summary>
    /// Cheapest recipe per item ID, with null cached for items that have none usable. The count
    /// starts at -1, so the first lookup always clears the cache.
    /// </summary>
    private static readonly Dictionary<int, RecipeProto> RecipeCache = new Dictionary<int, RecipeProto>();
    private static int recipeCacheRecipeCount = -1;

    public static void OnBuy(int itemId, int count)
    {
        if (itemId <= 0 || count <= 0)
        {
            return;
        }
        PlanetFactory factory = CurrentFactory();
        if (factory == null)
        {
            return;
        }
        int records = 0;
        // The path list holds the items on the current expansion chain so recipe cycles can be
        // spotted. The records counter is passed by reference, so the cap covers the whole
        // purchase.
        Produce(itemId, count, 0, new List<int>(MaxDepth), factory, ref records);
    }

    public static void OnSell(int itemId, int count)
    {
        if (itemId <= 0 || count <= 0)
        {
            return;
        }
        PlanetFactory factory = CurrentFactory();
        if (factory == null)
        {
            return;
        }
        // A sale is recorded only as consumption of the sold item, with no recipe expansion.
        AddConsumption(itemId, count, factory);
    }

    /// <summary>记入统计的厂房——玩家最近的星球工厂，没有就不记。</summary>
    private static PlanetFactory CurrentFactory()
    {
        Player player = GameMain.mainPlayer;
        return player != null ? player.nearestFactory : null;
    }

    private static void Produce(int itemId, long count, int depth, List<int> path, PlanetFactory factory,
                                ref int records)
    {
        if (count <= 0 || itemId <= 0)
        {
            return;
        }
        // Each call past this check counts one record, for the item's own production.
        if (records >= MaxRecords)
        {
            return;
        }
        records++;
        AddProduction(itemId, count, factory);

        RecipeProto recipe = PickRecipe(itemId);
        // The item's own production is already recorded. An item with no picked recipe, or one at
        // the depth limit, is treated as raw and not expanded.
        if (recipe == null || depth >= MaxDepth)
        {
            return;
        }
        int yield = OutputCountOf(recipe, itemId);
        if (yield <= 0)
        {
            return;
        }
        // Ceiling division gives whole recipe runs. Buying 5 of an item whose recipe yields 2
        // needs (5 + 2 - 1) / 2 = 3 runs, so an input needing 4 per run is recorded as 12.
        long runs = (count + yield - 1) / yield;

        // The item is pushed before its inputs are visited and popped afterwards, so path holds
        // exactly the chain from the bought item down to here.
        path.Add(itemId);
        for (int i = 0; i < recipe.Items.Length; i++)
        {
            int inputId = recipe.Items[i];
            int need = recipe.ItemCounts[i];
            if (inputId <= 0 || need <= 0)
            {
                continue;
            }
            long inputCount = runs * need;
            if (inputCount <= 0)
            {
                continue;
            }
            // An input already on the chain would lead back through its own recipe. It is recorded
            // as produced but not expanded again.
            if (!path.Contains(inputId))
            {
                Produce(inputId, inputCount, depth + 1, path, factory, ref records);
            }
            else
            {
                AddProduction(inputId, inputCount, factory);
            }
            // Input consumption is recorded only while the shared record cap has not been reached.
            if (records < MaxRecords)
            {
                AddConsumption(inputId, inputCount, factory);
            }
        }
        path.RemoveAt(path.Count - 1);
    }

    /// <summary>
    /// 从可制出该物品的配方里挑原料估价最低的那条；结果按物品缓存，配方表长度变化时清空。
    /// </summary>
    private static RecipeProto PickRecipe(int itemId)
    {
        RecipeProto[] recipes = LDB.recipes.dataArray;
        if (recipes == null)
        {
            return null;
        }
        // The cache is tied to the recipe array length, and any change in length clears it.
        if (recipeCacheRecipeCount != recipes.Length)
        {
            RecipeCache.Clear();
            recipeCacheRecipeCount = recipes.Length;
        }
        RecipeProto cached;
        if (RecipeCache.TryGetValue(itemId, out cached))
        {
            return cached;
        }

        EmcTable table = EmcPricing.Table;
        RecipeProto best = null;
        // A candidate's cost is the sum over its inputs of unit price times count. For example,
        // inputs priced 1000 ×2 and 500 ×3 give 3500. Only a strictly lower total replaces the
        // best, so ties keep the earlier recipe.
        long bestCost = long.MaxValue;
        for (int r = 0; r < recipes.Length; r++)
        {
            RecipeProto cand = recipes[r];
            if (cand == null || cand.Type == ERecipeType.None)
            {
                continue;
            }
            if (cand.Results == null || cand.ResultCounts == null || cand.Items == null || cand.ItemCounts == null)
            {
                continue;
            }
            if (OutputCountOf(cand, itemId) <= 0)
            {
                continue;
            }
            long cost = 0;
            bool priced = true;
            for (int i = 0; i < cand.Items.Length; i++)
            {
                int inputId = cand.Items[i];
                int need = cand.ItemCounts[i];
                if (inputId <= 0 || need <= 0)
                {
                    continue;
                }
                long unit = table == null ? 0 : table.Get(inputId);
                // A recipe is skipped entirely if any input is unpriced, or if the running total
                // goes negative or above EmcPricing.MaxCost.
                if (!EmcUnit.IsPriced(unit))
                {
                    priced = false;
                    break;
                }
                cost += unit * need;
                if (cost < 0 || cost > EmcPricing.MaxCost)
                {
                    priced = false;
                    break;
                }
            }
            if (!priced)
            {
                continue;
            }
            if (cost < bestCost)
            {
                bestCost = cost;
                best = cand;
            }
        }
        // The result is cached even when null, so items with no usable recipe are not scanned
        // again.
        RecipeCache[itemId] = best;
        return best;
    }

    private static int OutputCountOf(RecipeProto r, int itemId)
    {
        if (r.Results == null || r.ResultCounts == null)
        {
            return 0;
        }
        // Returns the first positive result count for the item. A recipe that lists the item with
        // a zero or negative count is treated as not producing it.
        for (int i = 0; i < r.Results.Length; i++)
        {
            if (r.Results[i] == itemId && r.ResultCounts[i] > 0)
            {
                return r.ResultCounts[i];
            }
        }
        return 0;
    }

    /// <summary>
    /// 记一次生产，走 <c>Mecha.AddProductionStat</c>。
    /// </summary>
    private static void AddProduction(int itemId, long count, PlanetFactory factory)
    {
        // The count is clamped into int for the mecha stat call; for example, 3,000,000,000
        // becomes int.MaxValue. Zero or less skips the call.
        int c = ClampToInt(count);
        if (c <= 0)
        {
            return;
        }
        // Reached only after CurrentFactory found a non-null player and factory.
        GameMain.mainPlayer.mecha.AddProductionStat(itemId, c, factory);
    }

    private static void AddConsumption(int itemId, long count, PlanetFactory factory)
    {
        int c = ClampToInt(count);
        if (c <= 0)
        {
            return;
        }
        GameMain.mainPlayer.mecha.AddConsumptionStat(itemId, c, factory);
    }

    private static int ClampToInt(long v)
    {
        if (v <= 0)
        {
            return 0;
        }
        return v > int.MaxValue ? int.MaxValue : (int)v;
    }
}
