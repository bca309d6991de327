using System;
using System.Collections.Generic;

namespace PelleRex.Framework.Recipes;

/// <summary>
/// 把目标产物按配方一层层拆成原料。每个还缺的中间产物按策略选一条配方，补上足够的整次运行；
/// 拆到没有可拆的、或达到 <see cref="MaxRounds"/> 轮为止。
/// 「种类」= 外部原料 + 副产物 + 目标，超过 <see cref="MaxKinds"/> 的拆分不做，该物品记入 Overflow 当原料用；
/// 连不拆都超限时没有方案。
/// </summary>
public sealed class RecipeSolver
{
    public int MaxKinds = 12;

    /// <summary>The speed the plan's consumer runs at; Ticks are a whole multiple of it, so Ticks / SpeedScale is exact.</summary>
    public int SpeedScale = 1;

    /// <summary>Expansion rounds at most; each round expands every item still short once.</summary>
    public int MaxRounds = 24;

    private static readonly List<RecipeProto> None = new List<RecipeProto>();
    private readonly Dictionary<int, List<RecipeProto>> producers = new Dictionary<int, List<RecipeProto>>();
    private readonly Dictionary<(int, int, int), RecipePlan> plans = new Dictionary<(int, int, int), RecipePlan>();
    private RecipeProto[] indexed;

    /// <summary>Recipes that make the item, in table order.</summary>
    public List<RecipeProto> Producers(int itemId)
    {
        RecipeProto[] table = LDB.recipes != null ? LDB.recipes.dataArray : null;
        if (table == null)
        {
            return None;
        }

        // The index follows the table: a grown or replaced table (a mod injecting recipes) is indexed again.
        if (!ReferenceEquals(table, indexed))
        {
            indexed = table;
            producers.Clear();
            plans.Clear();
            foreach (RecipeProto r in table)
            {
                if (r == null || r.Type == ERecipeType.None || r.Items == null || r.ItemCounts == null || r.Results == null || r.ResultCounts == null)
                {
                    continue;
                }

                for (int i = 0; i < r.Results.Length && i < r.ResultCounts.Length; i++)
                {
                    if (r.ResultCounts[i] <= 0)
                    {
                        continue;
                    }

                    if (!producers.TryGetValue(r.Results[i], out List<RecipeProto> list))
                    {
                        producers[r.Results[i]] = list = new List<RecipeProto>();
                    }

                    if (!list.Contains(r))
                    {
                        list.Add(r);
                    }
                }
            }
        }

        return producers.TryGetValue(itemId, out List<RecipeProto> found) ? found : None;
    }

    /// <summary>The producer the policy picks, with the item's result index and count per run; null when nothing makes it.</summary>
    public RecipeProto Choose(int itemId, IRecipePolicy policy, out int outIdx, out int per)
    {
        outIdx = -1;
        per = 0;
        List<RecipeProto> list = Producers(itemId);
        if (list.Count == 0)
        {
            return null;
        }

        int c = policy != null ? policy.Choose(itemId, list) : 0;
        if (c < 0 || c >= list.Count)
        {
            c = 0;
        }

        RecipeProto r = list[c];
        outIdx = Array.IndexOf(r.Results, itemId);
        per = r.ResultCounts[outIdx];
        return r;
    }

    /// <summary>One batch for the target: one run of its chosen recipe and what that takes; null when there is none within the kind cap.</summary>
    public RecipePlan Plan(int target, IRecipePolicy policy)
    {
        Producers(target);
        var key = (target, policy != null ? policy.Signature : 0, MaxKinds);
        if (plans.TryGetValue(key, out RecipePlan cached))
        {
            return cached;
        }

        RecipePlan plan = Solve(target, policy);
        if (plans.Count > 256)
        {
            plans.Clear();
        }

        plans[key] = plan;
        return plan;
    }

    private RecipePlan Solve(int target, IRecipePolicy policy)
    {
        RecipeProto top = Choose(target, policy, out _, out _);
        if (top == null)
        {
            return null;
        }

        // Runs per recipe, in the order recipes joined the tree, so flows and results come out in a fixed order.
        var runs = new List<KeyValuePair<RecipeProto, long>> { new KeyValuePair<RecipeProto, long>(top, 1) };
        var overflow = new List<int>();
        for (int round = 0; round < MaxRounds; round++)
        {
            Flows(runs, out Dictionary<int, long> produced, out Dictionary<int, long> consumed);
            bool grew = false;
            foreach (int item in new List<int>(consumed.Keys))
            {
                if (item == target || overflow.Contains(item) || (policy != null && policy.IsRaw(item)))
                {
                    continue;
                }

                Flows(runs, out produced, out consumed);
                long shortfall = consumed[item] - produced.GetValueOrDefault(item);
                if (shortfall <= 0)
                {
                    continue;
                }

                RecipeProto r = Choose(item, policy, out _, out int per);
                if (r == null)
                {
                    continue;
                }

                long add = (shortfall + per - 1) / per;
                AddRuns(runs, r, add);
                if (Kinds(runs, target) > MaxKinds)
                {
                    AddRuns(runs, r, -add);
                    overflow.Add(item);
                    continue;
                }

                grew = true;
            }

            if (!grew)
            {
                break;
            }
        }

        return Result(runs, target, overflow);
    }

    private RecipePlan Result(List<KeyValuePair<RecipeProto, long>> runs, int target, List<int> overflow)
    {
        Flows(runs, out Dictionary<int, long> produced, out Dictionary<int, long> consumed);
        var plan = new RecipePlan { Overflow = overflow.ToArray() };
        long outPer = produced.GetValueOrDefault(target) - consumed.GetValueOrDefault(target);
        if (outPer <= 0)
        {
            // A tree that uses up all of its own target makes nothing.
            return null;
        }

        plan.OutPer = Clamp(outPer);
        foreach (KeyValuePair<int, long> kv in consumed)
        {
            plan.Consumed[kv.Key] = Clamp(kv.Value);
            long need = kv.Value - produced.GetValueOrDefault(kv.Key);
            if (kv.Key != target && need > 0)
            {
                plan.External[kv.Key] = Clamp(need);
            }
        }

        foreach (KeyValuePair<int, long> kv in produced)
        {
            if (kv.Key == target)
            {
                plan.Produced[kv.Key] = plan.OutPer;
                continue;
            }

            long used = Math.Min(kv.Value, consumed.GetValueOrDefault(kv.Key));
            if (used > 0)
            {
                plan.Produced[kv.Key] = Clamp(used);
            }

            if (kv.Value > used)
            {
                plan.Byprod[kv.Key] = Clamp(kv.Value - used);
            }
        }

        if (plan.External.Count + plan.Byprod.Count + 1 > MaxKinds)
        {
            return null;
        }

        long ticks = 0;
        foreach (KeyValuePair<RecipeProto, long> kv in runs)
        {
            ticks += Math.Max(1, kv.Key.TimeSpend) * kv.Value;
        }

        int scale = Math.Max(1, SpeedScale);
        plan.Ticks = Clamp((ticks + scale - 1) / scale * scale);
        return plan;
    }

    // 外部原料 + 副产物 + 目标。
    private static int Kinds(List<KeyValuePair<RecipeProto, long>> runs, int target)
    {
        Flows(runs, out Dictionary<int, long> produced, out Dictionary<int, long> consumed);
        int kinds = 1;
        foreach (KeyValuePair<int, long> kv in consumed)
        {
            if (kv.Key != target && kv.Value > produced.GetValueOrDefault(kv.Key))
            {
                kinds++;
            }
        }

        foreach (KeyValuePair<int, long> kv in produced)
        {
            if (kv.Key != target && kv.Value > consumed.GetValueOrDefault(kv.Key))
            {
                kinds++;
            }
        }

        return kinds;
    }

    private static void Flows(List<KeyValuePair<RecipeProto, long>> runs, out Dictionary<int, long> produced, out Dictionary<int, long> consumed)
    {
        produced = new Dictionary<int, long>();
        consumed = new Dictionary<int, long>();
        foreach (KeyValuePair<RecipeProto, long> kv in runs)
        {
            RecipeProto r = kv.Key;
            for (int i = 0; i < r.Items.Length && i < r.ItemCounts.Length; i++)
            {
                if (r.Items[i] > 0 && r.ItemCounts[i] > 0)
                {
                    consumed[r.Items[i]] = consumed.GetValueOrDefault(r.Items[i]) + r.ItemCounts[i] * kv.Value;
                }
            }

            for (int i = 0; i < r.Results.Length && i < r.ResultCounts.Length; i++)
            {
                if (r.Results[i] > 0 && r.ResultCounts[i] > 0)
                {
                    produced[r.Results[i]] = produced.GetValueOrDefault(r.Results[i]) + r.ResultCounts[i] * kv.Value;
                }
            }
        }
    }

    private static void AddRuns(List<KeyValuePair<RecipeProto, long>> runs, RecipeProto r, long add)
    {
        int i = runs.FindIndex(kv => ReferenceEquals(kv.Key, r));
        if (i < 0)
        {
            runs.Add(new KeyValuePair<RecipeProto, long>(r, add));
        }
        else if (runs[i].Value + add == 0)
        {
            runs.RemoveAt(i);
        }
        else
        {
            runs[i] = new KeyValuePair<RecipeProto, long>(r, runs[i].Value + add);
        }
    }

    private static int Clamp(long v) => v > int.MaxValue ? int.MaxValue : (int)v;
}
