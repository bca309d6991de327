/*
 * Builds the exchange's price table, in thousandths of an EMC, once the game's item and recipe
 * data are loaded. Build first fills the table with the scaled ore prices and the sand and water
 * prices, and records those IDs as fixed. It then applies the CSV rows from ReadPriceFile, and
 * hands the result to Derive. Derive keeps going over every recipe, using InputCost, and lowers
 * prices until a full pass changes nothing. EnsureBuilt is the only entry point, and the finished
 * table is published through Table.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace PelleRex.Exchange.Pricing;

/// <summary>
/// 定价表的生成：原矿有内置基价（乘以 <see cref="PriceScale"/>），沙土 100:1、水固定价，
/// CSV 里手填的固定价与禁止交易覆盖其上（都不乘倍率），其余物品按配方原料推算。
/// <para>
/// 游戏物品与配方加载完成之前 <see cref="Table"/> 为 null；之后 <see cref="EnsureBuilt"/> 只生成一次。
/// </para>
/// </summary>
public static class EmcPricing
{
    public const int SandItemId = 1099;
    public const int WaterItemId = 1000;

    /// <summary>100 沙土 = 1 EMC。</summary>
    public const long SandMilli = 10;

    /// <summary>10 水 = 1 EMC。</summary>
    public const long WaterMilli = 100;

    /// <summary>玩家可改的固定价/禁止交易表，放在 BepInEx/config 下；没有时从插件目录复制一份默认的。</summary>
    public const string PriceFileName = "PelleRex.Exchange.prices.csv";

    // 原矿基价（毫 EMC）。
    private static readonly Dictionary<int, long> BasePrices = new()
    {
        { 1001, 1000 },  // 铁矿
        { 1002, 1000 },  // 铜矿
        { 1003, 2000 },  // 硅石
        { 1004, 3000 },  // 钛石
        { 1005, 500 },   // 石矿
        { 1006, 1000 },  // 煤矿
        { 1007, 2000 },  // 原油
        { 1011, 4000 },  // 可燃冰
        { 1012, 6000 },  // 金伯利矿石
        { 1013, 6000 },  // 分形硅石
        { 1014, 6000 },  // 光栅石
        { 1015, 6000 },  // 刺笋结晶
        { 1016, 16000 }, // 单极磁石
        { 1030, 500 },   // 木材
        { 1031, 500 },   // 植物燃料
        { 1120, 1000 },  // 氢
        { 1121, 4000 },  // 重氢
    };

    /// <summary>
    /// Sums past this bound count as unpriced, the same headroom the purchase statistics use.
    /// </summary>
    internal const long MaxCost = 144115188075855871L;

    // 推算最多迭代的轮数：每轮至少多定出一层配方的价格。
    private const int MaxPasses = 64;

    /// <summary>
    /// Set only by EnsureBuilt and never cleared, so the table is built once per session; later
    /// changes to PriceScale or to the CSV are not picked up.
    /// </summary>
    public static EmcTable Table { get; private set; }

    /// <summary>内置基价的倍率，由插件在启动时按配置设定（非正数按 1）。</summary>
    public static float PriceScale = 1f;

    public static Action<string> LogInfo = _ => { };
    public static Action<string> LogWarn = _ => { };

    /// <summary>
    /// Returns at once when the table exists, and also while LDB items or recipes are not loaded
    /// (leaving Table null), so callers can repeat it until the game data is ready.
    /// </summary>
    public static void EnsureBuilt()
    {
        if (Table != null)
        {
            return;
        }
        if (LDB.items == null || LDB.items.dataArray == null || LDB.recipes == null || LDB.recipes.dataArray == null)
        {
            return;
        }
        Table = Build();
    }

    private static EmcTable Build()
    {
        EmcTable table = new EmcTable();
        // Items in this set keep their price; derivation never replaces it.
        HashSet<int> fixedIds = new HashSet<int>();
        foreach (KeyValuePair<int, long> kv in BasePrices)
        {
            // Scaled, rounded and floored at 1, so no ore price reaches 0: iron's 1000 at
            // PriceScale 1.5 becomes 1500, and at 0.0001 it becomes 1.
            table.Set(kv.Key, Math.Max(1L, (long)Math.Round(kv.Value * (double)PriceScale)));
            fixedIds.Add(kv.Key);
        }
        table.Set(SandItemId, SandMilli);
        table.Set(WaterItemId, WaterMilli);
        fixedIds.Add(SandItemId);
        fixedIds.Add(WaterItemId);

        int overrides = 0, bans = 0;
        // Rows are applied after the built-ins, so a positive price replaces a base, sand or water
        // price and marks the ID fixed. A ban is independent of the price cell, and a row with
        // neither a price nor a ban changes nothing.
        foreach (PriceRow row in ReadPriceFile())
        {
            if (row.Milli > 0)
            {
                table.Set(row.ItemId, row.Milli);
                fixedIds.Add(row.ItemId);
                overrides++;
            }
            if (row.Banned)
            {
                table.Ban(row.ItemId);
                bans++;
            }
        }

        int derived = Derive(table, fixedIds);
        LogInfo($"[EMC] 定价表已生成：基价 {BasePrices.Count} 种（倍率 {PriceScale}），CSV 固定价 {overrides} 种、禁止交易 {bans} 种，按配方推算 {derived} 种");
        return table;
    }

    /// <summary>
    /// Repeats over all recipes until no price drops: an output costs the recipe's input total
    /// divided by all the units the recipe yields, rounded up, and the cheapest recipe wins.
    /// </summary>
    private static int Derive(EmcTable table, HashSet<int> fixedIds)
    {
        HashSet<int> derived = new HashSet<int>();
        bool changed = true;
        // Prices only fall and fixed IDs never change, so the passes settle. The loop stops after
        // the first pass with no change, or after MaxPasses.
        for (int pass = 0; pass < MaxPasses && changed; pass++)
        {
            changed = false;
            foreach (RecipeProto recipe in LDB.recipes.dataArray)
            {
                if (recipe == null || recipe.Type == ERecipeType.None || recipe.Items == null || recipe.ItemCounts == null
                    || recipe.Results == null || recipe.ResultCounts == null)
                {
                    continue;
                }
                long cost = InputCost(table, recipe);
                long units = 0;
                for (int i = 0; i < recipe.Results.Length && i < recipe.ResultCounts.Length; i++)
                {
                    units += Math.Max(0, recipe.ResultCounts[i]);
                }
                // A cost of 0 means an input is still unpriced or the sum overflowed, so the
                // recipe waits for a later pass; negative result counts add nothing to units.
                if (cost <= 0 || units <= 0)
                {
                    continue;
                }
                // Ceiling division splits the cost per unit yielded: 2500 for 2 units gives 1250
                // each; for 3 units it gives (2500 + 2) / 3 = 834, so the outputs never total less
                // than the inputs.
                long each = (cost + units - 1) / units;
                for (int i = 0; i < recipe.Results.Length; i++)
                {
                    int id = recipe.Results[i];
                    if (!EmcTable.IsValidId(id) || fixedIds.Contains(id))
                    {
                        continue;
                    }
                    long old = table.Get(id);
                    // old <= 0 means no price yet; otherwise only a strictly cheaper recipe
                    // replaces it, which keeps recipe cycles from changing prices forever.
                    if (old <= 0 || each < old)
                    {
                        table.Set(id, each);
                        derived.Add(id);
                        changed = true;
                    }
                }
            }
        }
        return derived.Count;
    }

    // 0 表示有原料还没价（或溢出），这条配方本轮不用。
    private static long InputCost(EmcTable table, RecipeProto recipe)
    {
        long cost = 0;
        for (int i = 0; i < recipe.Items.Length && i < recipe.ItemCounts.Length; i++)
        {
            // Empty slots and non-positive counts are skipped, so a recipe with no real inputs
            // totals 0 and Derive ignores it.
            if (recipe.Items[i] <= 0 || recipe.ItemCounts[i] <= 0)
            {
                continue;
            }
            long unit = table.Get(recipe.Items[i]);
            if (!EmcUnit.IsPriced(unit))
            {
                return 0;
            }
            cost += unit * recipe.ItemCounts[i];
            // Checked after every add: a negative total catches wrap-around, and MaxCost caps
            // totals that still fit in a long.
            if (cost < 0 || cost > MaxCost)
            {
                return 0;
            }
        }
        return cost;
    }

    private struct PriceRow
    {
        public int ItemId;
        public long Milli;
        public bool Banned;
    }

    /// <summary>
    /// Columns: item ID, fixed price in EMC (empty for none), ban flag (1 / true / 是), note. The
    /// header, blank lines and lines starting with '#' are skipped; a bad line is logged and skipped.
    /// </summary>
    private static List<PriceRow> ReadPriceFile()
    {
        List<PriceRow> rows = new List<PriceRow>();
        string path = Path.Combine(BepInEx.Paths.ConfigPath, PriceFileName);
        try
        {
            // On first run, copies the default file shipped beside the plugin assembly into the
            // config folder; if that file is missing too, no rows are read.
            if (!File.Exists(path))
            {
                string shipped = Path.Combine(Path.GetDirectoryName(typeof(EmcPricing).Assembly.Location) ?? "", PriceFileName);
                if (!File.Exists(shipped))
                {
                    LogWarn("[EMC] 找不到默认价格表：" + shipped);
                    return rows;
                }
                Directory.CreateDirectory(BepInEx.Paths.ConfigPath);
                File.Copy(shipped, path);
            }
            string[] lines = File.ReadAllLines(path);
            // Index 0 is always skipped as the header line.
            for (int n = 1; n < lines.Length; n++)
            {
                string line = lines[n].Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }
                // A plain comma split with no quoting; cells after the third, such as the note,
                // are ignored.
                string[] cells = line.Split(',');
                PriceRow row = new PriceRow();
                decimal emc = 0;
                string price = cells.Length > 1 ? cells[1].Trim() : "";
                // Rejects the row if the ID fails to parse or is invalid, or if a non-empty price
                // is not an invariant-culture number above 0.
                if (!int.TryParse(cells[0].Trim(), out row.ItemId) || !EmcTable.IsValidId(row.ItemId)
                    || (price.Length > 0 && (!decimal.TryParse(price, NumberStyles.Number, CultureInfo.InvariantCulture, out emc) || emc <= 0)))
                {
                    LogWarn($"[EMC] 价格表第 {n + 1} 行无法识别，已跳过：{line}");
                    continue;
                }
                // An empty price leaves emc at 0, so Milli is 0 and Build treats the row as
                // ban-only; a positive price that rounds to 0 behaves the same way.
                row.Milli = (long)Math.Round(emc * EmcUnit.PerEmc);
                string ban = cells.Length > 2 ? cells[2].Trim() : "";
                row.Banned = ban == "1" || ban == "是" || ban.Equals("true", StringComparison.OrdinalIgnoreCase);
                rows.Add(row);
            }
        }
        catch (Exception e)
        {
            // A failed read or copy is logged, and the rows parsed before the failure are still
            // returned.
            LogWarn("[EMC] 读取价格表失败：" + e.Message);
        }
        return rows;
    }
}
