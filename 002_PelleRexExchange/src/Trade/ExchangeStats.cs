/*
 * Registers a profiler module for the exchange with two child timing nodes, one for panel
 * refreshes and one for trade settlement, and returns timing scopes for each. The static
 * constructor runs Initialize, and a flag limits it to one registration, so both nodes exist
 * before either Measure method uses them.
 */
using PelleRex.Framework.Diagnostics;

namespace PelleRex.Exchange.Trade;

/// <summary>
/// 交易模块的性能指标点。
/// <para>
/// 面板刷新（<see cref="PanelRefresh"/>）和交易结算（<see cref="Trade"/>）分开计时。
/// </para>
/// </summary>
internal static class ExchangeStats
{
    internal static ProfilerNode Module;
    internal static ProfilerNode PanelRefresh;
    internal static ProfilerNode Trade;

    private static bool initialized;

    internal static void Initialize()
    {
        if (initialized)
        {
            return;
        }
        initialized = true;
        Module = ModProfiler.RegisterModule("模组 PelleRex.Exchange");
        PanelRefresh = Module.GetOrAddChild("交易面板刷新");
        Trade = Module.GetOrAddChild("交易结算");
    }

    static ExchangeStats()
    {
        Initialize();
    }

    internal static TimingScope MeasurePanelRefresh()
    {
        return PanelRefresh.Measure();
    }

    internal static TimingScope MeasureTrade()
    {
        return Trade.Measure();
    }
}
