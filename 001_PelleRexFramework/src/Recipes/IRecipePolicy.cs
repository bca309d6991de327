using System.Collections.Generic;

namespace PelleRex.Framework.Recipes;

/// <summary>
/// 规划配方树时由调用方做的选择：哪些物品当原料不再拆，一个物品有多条配方时用哪条。
/// </summary>
public interface IRecipePolicy
{
    /// <summary>Equal policies give equal signatures; the solver keys its cached plans by it.</summary>
    int Signature { get; }

    bool IsRaw(int itemId);

    /// <summary>Index into producers; out of range counts as 0.</summary>
    int Choose(int itemId, List<RecipeProto> producers);
}
