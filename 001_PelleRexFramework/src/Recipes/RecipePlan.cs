using System.Collections.Generic;

namespace PelleRex.Framework.Recipes;

/// <summary>
/// 一批的配方树，数量都按一批计。
/// </summary>
public sealed class RecipePlan
{
    /// <summary>目标产物每批的净产出。</summary>
    public int OutPer;

    /// <summary>Inputs from outside the tree: items consumed more than the tree makes.</summary>
    public Dictionary<int, int> External = new Dictionary<int, int>();

    /// <summary>Items other than the target that the tree makes more of than it uses.</summary>
    public Dictionary<int, int> Byprod = new Dictionary<int, int>();

    /// <summary>Every item the tree consumes, raws included.</summary>
    public Dictionary<int, int> Consumed = new Dictionary<int, int>();

    /// <summary>
    /// What the tree makes and uses up itself, plus the target's output; with Byprod this is all
    /// it makes.
    /// </summary>
    public Dictionary<int, int> Produced = new Dictionary<int, int>();

    /// <summary>Recipe time of one batch at speed 1, rounded up to a whole multiple of the solver's SpeedScale.</summary>
    public int Ticks;

    /// <summary>Items left unexpanded because expanding them would pass the kind cap.</summary>
    public int[] Overflow;
}
