/*
 * BepInEx entry point whose Awake sets up the mod in a fixed order: it binds loggers and loads
 * config, initializes GameState and hands its reset, init and LegacyStateImport callbacks to
 * SaveLifecycle, installs the framework services and inspect-panel routes, and applies Harmony
 * patches last.
 */
using BepInEx;
using PelleRex.Buildings.Blueprint;
using PelleRex.Buildings.Buildings;
using PelleRex.Buildings.Config;
using PelleRex.Buildings.Persistence;
using PelleRex.Buildings.UI;
using PelleRex.Framework.Abnormal;
using PelleRex.Framework.Blueprint;
using PelleRex.Framework.Diagnostics;
using PelleRex.Framework.Save;
using PelleRex.Framework.UI;
using HarmonyLib;

namespace PelleRex.Buildings
{
    [BepInPlugin(PluginGuid, "PelleRex.Buildings", "0.2.39")]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "PelleRex.Buildings";

        /// <summary>
        /// Set in Awake so other classes in the assembly can log; it stays null until Awake runs.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;

        private void Awake()
        {
            Log = Logger;
            BuildingsConfig.Load(Logger);
            FrameworkLog.Bind(Logger);
            FrameworkLog.LogAssemblyPath(Logger, "EasyBuildings");

            // Initialize runs once here and is also passed to SaveLifecycle as a callback.
            GameState.Initialize(); // 初始化游戏状态
            SaveLifecycle.Register(PluginGuid, GameState.ResetAll, GameState.Initialize,
                null, LegacyStateImport.Run);
            SaveLifecycle.Install();

            ModBlueprints.Register(); // 注册蓝图数据类型与校验
            BuildingStats.Initialize();
            ModProfiler.Install(m => Logger.LogInfo(m), m => Logger.LogWarning(m));
            ItemPickerFilter.Install(m => Logger.LogWarning(m));
            BlueprintChannel.Install();
            AbnormalityGuard.Install();
            InspectPanelRouter.Register<MinerPanel>("采矿机", "PelleRexMinerPanel", BuildingLogic.IsMiner);
            InspectPanelRouter.Register<EjectorPanel>("发射器", "PelleRexEjectorPanel", BuildingLogic.IsEjector);
            // Turrets and defense stations share one window; the route matches when either check
            // is true.
            InspectPanelRouter.Register<TurretWindow>("炮台", "PelleRexTurretWindow", (f, id) => BuildingLogic.IsTurret(f, id) || BuildingLogic.IsDefenseStation(f, id));
            InspectPanelRouter.Register<BlackboxPanel>("黑箱超市", "PelleRexBlackboxPanel", BuildingLogic.IsBlackbox);

            // Patching runs only after every registration above has been made.
            new Harmony(PluginGuid).PatchAll();

            Logger.LogInfo("[EasyBuildings] 插件已加载（等待原型注入）");
        }
    }
}
