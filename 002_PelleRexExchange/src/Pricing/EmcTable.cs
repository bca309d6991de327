namespace PelleRex.Exchange.Pricing;

/// <summary>
/// 每种物品的 EMC 单价（毫 EMC）与禁止交易标记，按物品 ID 下标。
/// </summary>
public sealed class EmcTable
{
    /// <summary>Item IDs run from 1 to 11999, the same range the account chunk accepts.</summary>
    public const int MaxId = 11999;

    private readonly long[] prices = new long[MaxId + 1];
    private readonly bool[] banned = new bool[MaxId + 1];

    public static bool IsValidId(int itemId) => itemId >= 1 && itemId <= MaxId;

    /// <summary>单价（毫 EMC）；没有价或 ID 越界时为 0。</summary>
    public long Get(int itemId) => IsValidId(itemId) ? prices[itemId] : 0;

    public bool IsPriced(int itemId) => EmcUnit.IsPriced(Get(itemId));

    public bool IsTradeable(int itemId) => IsValidId(itemId) && !banned[itemId];

    internal void Set(int itemId, long milli) => prices[itemId] = milli;

    internal void Ban(int itemId) => banned[itemId] = true;
}
