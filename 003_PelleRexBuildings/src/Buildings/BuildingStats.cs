/*
 * Holds the profiler nodes the buildings module times its work with. Under one module node from
 * ModProfiler there is a child per building kind, and grandchildren for the costly steps inside
 * those buildings. Initialize builds the whole tree at once, and the static constructor calls it
 * too. So reaching any field finds the nodes already made, and a later call from startup returns
 * early. MeasureModule opens a timing scope on the module node.
 */
using PelleRex.Framework.Diagnostics;

namespace PelleRex.Buildings.Buildings
{
    /// <summary>
    /// 建筑模块的性能指标点：模块总计一行，每类建筑一行，建筑内部的关键步骤挂在所属建筑下面。
    /// </summary>
    internal static class BuildingStats
    {
        internal static ProfilerNode Module;
        internal static ProfilerNode Miner;
        internal static ProfilerNode MinerGlobal;
        internal static ProfilerNode Charger;
        internal static ProfilerNode Generator;
        internal static ProfilerNode Turret;
        internal static ProfilerNode TurretScan;
        internal static ProfilerNode TurretDamage;
        internal static ProfilerNode Defense;
        internal static ProfilerNode DefenseWindow;
        internal static ProfilerNode DefenseSplash;
        internal static ProfilerNode Sorter;
        internal static ProfilerNode Lab;
        internal static ProfilerNode LabMatrix;
        internal static ProfilerNode Blackbox;
        internal static ProfilerNode BlackboxMaint;
        internal static ProfilerNode BlackboxProgress;
        internal static ProfilerNode Ejector;
        internal static ProfilerNode EjectorLaunch;

        /// <summary>
        /// Called from Plugin.Awake and from the static constructor; the flag stops a second
        /// registration.
        /// </summary>
        private static bool initialized;

        /// <summary>
        /// The flag is set before any node is registered, so only the first call reaches
        /// ModProfiler.RegisterModule.
        /// </summary>
        internal static void Initialize()
        {
            if (initialized)
            {
                return;
            }
            initialized = true;
            Module = ModProfiler.RegisterModule("模组 PelleRex.Buildings");
            // Each parent node is created before its children because the children are added
            // through it; reordering these lines would use a null parent.
            Miner = Module.GetOrAddChild("超级采矿机");
            MinerGlobal = Miner.GetOrAddChild("采集");
            Charger = Module.GetOrAddChild("远程充电桩");
            Generator = Module.GetOrAddChild("超级发电机");
            Turret = Module.GetOrAddChild("超级炮台");
            TurretScan = Turret.GetOrAddChild("索敌");
            TurretDamage = Turret.GetOrAddChild("伤害结算");
            Defense = Module.GetOrAddChild("太空超级防卫站");
            DefenseWindow = Defense.GetOrAddChild("目标窗口");
            DefenseSplash = Defense.GetOrAddChild("溅射伤害");
            Sorter = Module.GetOrAddChild("超级分拣器");
            Lab = Module.GetOrAddChild("超级研究站");
            LabMatrix = Lab.GetOrAddChild("吸收矩阵");
            Blackbox = Module.GetOrAddChild("超级黑箱超市");
            BlackboxMaint = Blackbox.GetOrAddChild("仓储格维护");
            BlackboxProgress = Blackbox.GetOrAddChild("批次推进");
            Ejector = Module.GetOrAddChild("超级电磁-火箭发射器");
            EjectorLaunch = Ejector.GetOrAddChild("发射");
        }

        static BuildingStats()
        {
            Initialize();
        }

        /// <summary>每个工厂一次 Tick 的总耗时。</summary>
        internal static TimingScope MeasureModule()
        {
            return Module.Measure();
        }
    }
}
