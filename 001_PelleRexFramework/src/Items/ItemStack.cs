using System;

namespace PelleRex.Framework.Items;

/// <summary>
/// 物品堆的拆分：增产点数（inc）随数量按比例走。
/// </summary>
public static class ItemStack
{
    /// <summary>
    /// Takes <paramref name="take"/> items off a stack of count with inc points and returns the
    /// points that go with them; count and inc keep the rest. Example: 10 items with 25 points,
    /// taking 4, gives 10 points and leaves 6 items with 15.
    /// </summary>
    public static int SplitInc(ref int count, ref int inc, int take)
    {
        if (count <= 0 || take <= 0)
        {
            return 0;
        }
        take = Math.Min(take, count);
        int taken = (int)((long)inc * take / count);
        count -= take;
        inc -= taken;
        return taken;
    }

    /// <summary>从玩家手上拿走 n 个（连同对应的增产点数），拿空后手上清空。</summary>
    public static int TakeFromHand(Player player, int n)
    {
        int count = player.inhandItemCount;
        int inc = player.inhandItemInc;
        int taken = SplitInc(ref count, ref inc, n);
        player.SetHandItems(count > 0 ? player.inhandItemId : 0, count, inc);
        return taken;
    }
}
