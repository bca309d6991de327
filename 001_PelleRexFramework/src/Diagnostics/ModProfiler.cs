/*
 * Measures how long each mod's code takes and appends those timings as extra rows to the game's
 * CPU performance panel. Mods register root nodes with RegisterModule and add up to two nested
 * levels with GetOrAddChild. Work is wrapped in Measure() scopes, whose Dispose adds elapsed
 * counter ticks to the node's pending total. A Harmony postfix on the panel's RefreshCpuStatTexts
 * calls OnRefresh, which spreads the pending ticks over the frames elapsed, smooths them into the
 * displayed value, and appends the rows after the game has rebuilt its own text. Install must
 * succeed before any refresh does work, and turning the CPU profiler off resets every node.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace PelleRex.Framework.Diagnostics
{
    /// <summary>
    /// 模组统计条目：把每个模组的耗时作为一个假条目挂到面板左列（复用游戏行=Name、右两列=ms/%）。
    /// 注入点是游戏重建统计文本后，把累积的耗时平摊后追加在末尾；
    /// 追加发生在游戏重建之后，因此追加的是本周期当前值，不会像只增不减的累加文本那样越来越长。
    /// </summary>
    public static class ModProfiler
    {
        /// <summary>
        /// Install recognizes an earlier patch by comparing existing postfix owners against this
        /// id.
        /// </summary>
        private const string HarmonyId = "PelleRex.Framework.ModProfiler";

        /// <summary>
        /// Registration order is the order in which module rows are appended to the panel.
        /// </summary>
        private static readonly List<ProfilerNode> Modules = new List<ProfilerNode>();
        private static readonly Dictionary<string, ProfilerNode> ModuleIndex =
            new Dictionary<string, ProfilerNode>(StringComparer.Ordinal);

        private static bool installed;
        /// <summary>
        /// Frame count at the last applied refresh or reset; the pending ticks cover the frames
        /// since then.
        /// </summary>
        private static int lastFrame;

        /// <summary>
        /// Chooses one clock source for both ticks and frequency, because ApplyFrame divides the
        /// ticks of one by the frequency of the other. The game's counter is used when it reports a
        /// positive frequency; otherwise Stopwatch is used.
        /// </summary>
        static ModProfiler()
        {
            try
            {
                long gameFrequency = PerformanceCounter.Frequency;
                if (gameFrequency > 0L)
                {
                    frequency = gameFrequency;
                    useGameCounter = true;
                }
            }
            catch (Exception) { }

            // Reached when the game counter threw or reported a non-positive frequency, so
            // frequency is still zero.
            if (frequency <= 0L)
            {
                frequency = System.Diagnostics.Stopwatch.Frequency;
                useGameCounter = false;
            }
        }

        public static bool Installed
        {
            get { return installed; }
        }

        public static bool Active
        {
            // Timing is tied to the game's CPU profiler switch, so Measure reads no clock unless
            // that profiler is on.
            get { return PerformanceMonitor.CpuProfilerOn; }
        }

        private static readonly bool useGameCounter;
        private static readonly long frequency;

        internal static long NowTicks()
        {
            if (!useGameCounter)
            {
                return System.Diagnostics.Stopwatch.GetTimestamp();
            }
            return PerformanceCounter.Counter;
        }

        /// <summary>
        /// Idempotent by name with ordinal comparison, so names that differ only in case become
        /// separate modules. New roots are level 0 with no parent, and a null or empty name throws.
        /// </summary>
        public static ProfilerNode RegisterModule(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("模组统计名不能为空", "name");
            }
            ProfilerNode existing;
            if (ModuleIndex.TryGetValue(name, out existing))
            {
                return existing;
            }
            ProfilerNode node = new ProfilerNode(name, 0, null);
            Modules.Add(node);
            ModuleIndex[name] = node;
            return node;
        }

        /// <summary>安装性能面板补丁。幂等；找不到补丁目标时返回 false（调用方据此决定是否降级）。</summary>
        public static bool Install(Action<string> info = null, Action<string> warn = null)
        {
            // A repeated call after success returns true without touching Harmony.
            if (installed)
            {
                return true;
            }
            try
            {
                MethodInfo target = AccessTools.Method(typeof(UIPerformancePanel), "RefreshCpuStatTexts");
                if (target == null)
                {
                    if (warn != null) warn("[EasyFramework] 性能面板统计：找不到 UIPerformancePanel.RefreshCpuStatTexts，已跳过");
                    return false;
                }
                Harmony harmony = new Harmony(HarmonyId);
                // Checks whether a postfix with this owner id is already attached to the target
                // before patching again.
                Patches patches = Harmony.GetPatchInfo(target);
                if (patches != null && patches.Postfixes != null)
                {
                    for (int i = 0; i < patches.Postfixes.Count; i++)
                    {
                        if (patches.Postfixes[i].owner == HarmonyId)
                        {
                            installed = true; // 叠载/热重载不再重复插入后缀
                            if (info != null) info("[EasyFramework] 性能面板统计补丁已存在（" + HarmonyId + "）");
                            return true;
                        }
                    }
                }
                // Applies the HarmonyPatch attribute on ModProfilerPatches, which attaches its
                // Postfix to RefreshCpuStatTexts.
                harmony.CreateClassProcessor(typeof(ModProfilerPatches)).Patch();
                installed = true;
                if (info != null) info("[EasyFramework] 性能面板统计补丁已安装（" + HarmonyId + "）");
                return true;
            }
            catch (Exception ex)
            {
                // Any exception from lookup or patching leaves installed false, so a later Install
                // call tries again.
                if (warn != null) warn("[EasyFramework] 性能面板统计补丁安装失败：" + ex);
                return false;
            }
        }

        internal static void OnRefresh(UIPerformancePanel panel)
        {
            if (!installed)
            {
                return;
            }
            // Resetting while profiling is off means re-enabling starts from empty pending ticks
            // rather than from stale values.
            if (!Active || PerformanceMonitor.aveFrame <= -7L)
            {
                ResetAll();
                return;
            }
            int frame = Time.frameCount;
            // Number of frames the accumulated ticks span, used to turn totals into per-frame
            // time.
            int frames = frame - lastFrame;
            if (frames <= 0)
            {
                return; // 同一帧内重复刷新：什么都不改
            }
            lastFrame = frame;
            if (frequency <= 0L)
            {
                return;
            }
            // Smoothing weight grows with elapsed frames: a refresh 10 frames after the last gives
            // alpha 1/3, so the display moves a third of the way to the new sample, while 30 or
            // more frames replace it outright.
            double alpha = frames / 30d;
            if (alpha > 1d)
            {
                alpha = 1d; // 跨场景切换/暂停导致的漏采：单次平滑不超过一个完整周期
            }
            for (int i = 0; i < Modules.Count; i++)
            {
                // ApplyFrame recurses into each node's children, so this walks every registered
                // node.
                Modules[i].ApplyFrame(alpha, frames, frequency);
            }
            AppendToPanel(panel);
        }

        internal static void ResetAll()
        {
            for (int i = 0; i < Modules.Count; i++)
            {
                Modules[i].Reset();
            }
            // The first refresh after re-enabling counts frames from this point.
            lastFrame = Time.frameCount;
        }

        private static void AppendToPanel(UIPerformancePanel panel)
        {
            if (panel == null)
            {
                return;
            }
            Text leftText = panel.cpuLabelText;
            Text midText = panel.cpuValueText1;
            Text rightText = panel.cpuValueText2;
            RectTransform content = panel.cpuContentTrans;
            if (leftText == null || midText == null || rightText == null || content == null)
            {
                return;
            }

            // Percentages use the game's own displayed total, either the complete-engine figure or
            // the normal one depending on the monitor's setting.
            double total = PerformanceMonitor.showCompleteEngineCost
                ? PerformanceMonitor.totalTimeCostsShowingComplete
                : PerformanceMonitor.totalTimeCostsShowing;

            StringBuilder left = new StringBuilder(512);
            StringBuilder mid = new StringBuilder(256);
            StringBuilder right = new StringBuilder(256);
            bool any = false;
            for (int i = 0; i < Modules.Count; i++)
            {
                ProfilerNode node = Modules[i];
                if (!node.IsVisible)
                {
                    continue;
                }
                any = true;
                // All three builders get the same newline, and each row adds one line to each
                // column, which keeps the three Text components row-aligned.
                left.AppendLine();
                mid.AppendLine();
                right.AppendLine();
                AppendRow(node, left, mid, right, total);
            }
            if (!any)
            {
                return;
            }

            // Appended to text the game rebuilt just before this postfix ran, so the rows do not
            // pile up across refreshes.
            leftText.text += left;
            midText.text += mid;
            rightText.text += right;
            // Resizes the scroll content to the left column's new preferred height minus 10, so
            // the added rows can be scrolled into view.
            content.sizeDelta = new Vector2(content.sizeDelta.x, leftText.preferredHeight - 10f);
        }

        private static void AppendRow(ProfilerNode node, StringBuilder left, StringBuilder mid, StringBuilder right, double total)
        {
            // Names are passed through Localization.Translate before display.
            string label = Localization.Translate(node.Name);
            // Indentation follows level: level 1 gets a dot prefix, level 2 gets a dash, and level
            // 0 is unprefixed.
            if (node.Level == 1)
            {
                left.Append("  · ").Append(label).AppendLine();
            }
            else if (node.Level >= 2)
            {
                left.Append("    - ").Append(label).AppendLine();
            }
            else
            {
                left.AppendLine(label);
            }
            double seconds = node.DisplaySeconds();
            // Values under 5e-7 s (0.0005 ms) would print as 0.000, so a dash is shown instead.
            if (seconds >= 5e-7)
            {
                mid.AppendFormat("{0:0.000} ms\r\n", seconds * 1000d);
            }
            else
            {
                mid.AppendLine("-");
            }
            // A near-zero total leaves the percentage cell empty instead of dividing by it.
            if (total < 1e-8)
            {
                right.AppendLine();
            }
            else
            {
                // For example, 0.002 seconds against a total of 0.016 prints 12.50 %.
                right.AppendFormat("{0:0.00} %\r\n", seconds / total * 100d);
            }
            IReadOnlyList<ProfilerNode> children = node.Children;
            // Visible children are written depth-first, in the order they were added, directly
            // under their parent.
            for (int c = 0; c < children.Count; c++)
            {
                if (children[c].IsVisible)
                {
                    AppendRow(children[c], left, mid, right, total);
                }
            }
        }
    }

    /// <summary>
    /// Postfix, so it runs after the game's RefreshCpuStatTexts has rebuilt the panel text.
    /// </summary>
    [HarmonyPatch(typeof(UIPerformancePanel), "RefreshCpuStatTexts")]
    internal static class ModProfilerPatches
    {
        private static void Postfix(UIPerformancePanel __instance)
        {
            ModProfiler.OnRefresh(__instance);
        }
    }

    /// <summary>
    /// 按统计名建立的帧计时节点。
    /// - 开关关闭：<see cref="Measure"/> 返回默认作用域，<see cref="TimingScope.Dispose"/> 立即返回（不读时间）；
    /// - 开关开启：开始与结束各读一次计数器，零分配。
    /// 每次面板刷新时把累积的耗时按经过的帧数平摊，再平滑进显示值。
    /// </summary>
    public sealed class ProfilerNode
    {
        /// <summary>
        /// Raw counter ticks accumulated since the last ApplyFrame, which clears them.
        /// </summary>
        internal long PendingTicks;
        /// <summary>
        /// Ensures the first sample after a reset is shown as-is instead of being smoothed up from
        /// zero.
        /// </summary>
        private bool hasSample;

        internal ProfilerNode(string name, int level, ProfilerNode parent)
        {
            Name = name;
            Level = level;
            Parent = parent;
        }

        public string Name { get; }

        public int Level { get; }

        public ProfilerNode Parent { get; }

        public IReadOnlyList<ProfilerNode> Children
        {
            get { return childList; }
        }

        /// <summary>
        /// Set by any AddTicks call, even one for a zero or negative duration, and that is what
        /// makes a node visible.
        /// </summary>
        public bool HasSelfTiming { get; private set; }

        public double ShowingSeconds { get; private set; }

        private readonly Dictionary<string, ProfilerNode> childIndex = new Dictionary<string, ProfilerNode>(StringComparer.Ordinal);
        private readonly List<ProfilerNode> childList = new List<ProfilerNode>();

        public ProfilerNode GetOrAddChild(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("统计节点名不能为空", "name");
            }
            ProfilerNode existing;
            if (childIndex.TryGetValue(name, out existing))
            {
                return existing;
            }
            // Depth is capped at 2, so deeper descendants share the level-2 indent.
            int childLevel = Level + 1;
            if (childLevel > 2)
            {
                childLevel = 2;
            }
            ProfilerNode node = new ProfilerNode(name, childLevel, this);
            childList.Add(node);
            childIndex[name] = node;
            return node;
        }

        /// <summary>
        /// Intended for a using block; when profiling is off the default scope makes Dispose return
        /// without reading the clock.
        /// </summary>
        public TimingScope Measure()
        {
            if (!ModProfiler.Active)
            {
                return default(TimingScope);
            }
            return new TimingScope(this, ModProfiler.NowTicks());
        }

        internal void AddTicks(long ticks)
        {
            HasSelfTiming = true;
            // Non-positive durations add nothing but still mark the node as timed.
            if (ticks > 0L)
            {
                PendingTicks += ticks;
            }
        }

        internal void ApplyFrame(double alpha, int frames, long frequency)
        {
            if (HasSelfTiming)
            {
                // Converts to seconds per frame: 300,000 ticks over 10 frames at 10,000,000 Hz
                // gives 0.003 s.
                double sample = (double)PendingTicks / frames / frequency;
                if (!hasSample)
                {
                    ShowingSeconds = sample;
                    hasSample = true;
                }
                else
                {
                    // Exponential smoothing toward the new sample by alpha.
                    ShowingSeconds += (sample - ShowingSeconds) * alpha;
                }
                PendingTicks = 0L;
            }
            // Children are processed whether or not this node has its own timing.
            for (int i = 0; i < childList.Count; i++)
            {
                childList[i].ApplyFrame(alpha, frames, frequency);
            }
        }

        internal void Reset()
        {
            PendingTicks = 0L;
            ShowingSeconds = 0d;
            HasSelfTiming = false;
            hasSample = false;
            for (int i = 0; i < childList.Count; i++)
            {
                childList[i].Reset();
            }
        }

        /// <summary>若节点本层从未计时，显示可见子节点之和。</summary>
        internal double DisplaySeconds()
        {
            // A timed node shows only its own value; its children's times are not added to it.
            if (HasSelfTiming)
            {
                return ShowingSeconds;
            }
            double sum = 0d;
            for (int i = 0; i < childList.Count; i++)
            {
                ProfilerNode c = childList[i];
                if (c.IsVisible)
                {
                    sum += c.DisplaySeconds();
                }
            }
            return sum;
        }

        /// <summary>
        /// True if this node or any descendant has been timed; invisible nodes are skipped both as
        /// rows and in parent sums.
        /// </summary>
        internal bool IsVisible
        {
            get
            {
                if (HasSelfTiming)
                {
                    return true;
                }
                for (int i = 0; i < childList.Count; i++)
                {
                    if (childList[i].IsVisible)
                    {
                        return true;
                    }
                }
                return false;
            }
        }
    }

    /// <summary>一次计时作用域，释放时结算；默认值释放时不做任何事。</summary>
    public readonly struct TimingScope : IDisposable
    {
        private readonly ProfilerNode node;
        private readonly long startTicks;

        internal TimingScope(ProfilerNode node, long startTicks)
        {
            this.node = node;
            this.startTicks = startTicks;
        }

        public void Dispose()
        {
            // A default scope, as returned when profiling was off, has no node.
            if (node == null)
            {
                return;
            }
            // The end reading comes from the same clock that produced startTicks.
            node.AddTicks(ModProfiler.NowTicks() - startTicks);
        }
    }
}
