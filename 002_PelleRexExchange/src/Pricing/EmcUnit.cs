using System.Globalization;

namespace PelleRex.Exchange.Pricing;

/// <summary>
/// 毫 EMC 的显示与判定：1 EMC = 1000 毫。
/// </summary>
public static class EmcUnit
{
    public const long PerEmc = 1000;

    /// <summary>例如 1500 → "1.5"，10 → "0.01"，1234567 → "1,234.567"。</summary>
    public static string Format(long milli)
    {
        return (milli / (decimal)PerEmc).ToString("#,0.###", CultureInfo.InvariantCulture);
    }

    /// <summary>Zero and negative unit prices mean "no EMC price".</summary>
    public static bool IsPriced(long unit) => unit > 0;
}
