/*
 * BepInEx plugin entry point that, on Awake, loads the config and routes the framework's logging
 * hooks to this plugin's logger. It then initializes game state, blueprints and building stats,
 * and finally applies the Harmony patches.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using PelleRex.Buildings.Blueprint;
using PelleRex.Buildings.Buildings;
using PelleRex.Buildings.Config;
using PelleRex.Buildings.Persistence;
using PelleRex.Framework.Abnormal;
using PelleRex.Framework.Diagnostics;
using PelleRex.Framework.Save;

namespace PelleRex.Buildings
{
    /// <summary>建筑类 mod 的插件入口。</summary>
    [BepInPlugin(PluginGuid, "PelleRex.Buildings", "0.2.38")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// The same id serves as the BepInEx plugin id and as the Harmony instance id.
        /// </summary>
        public const string PluginGuid = "PelleRex.Buildings";

        /// <summary>
        /// Set at the start of Awake, so it is null before the plugin wakes.
        /// </summary>
        internal static ManualLogSource Log;

        void Awake()
        {
            Log = Logger;

            // 配置必须在其余初始化之前读取
            BuildingsConfig.Load(Logger);

            // 启动日志里打出框架程序集的实际加载路径，方便排查"本 mod 用上了哪份框架"。
            Logger.LogInfo("[EasyBuildings] 框架程序集：" + typeof(ModSave).Assembly.Location);
            ModSave.LogInfo = m => Logger.LogInfo(m);
            ModSave.LogWarn = m => Logger.LogWarning(m);
            PelleRex.Framework.Blueprint.BlueprintChannel.LogWarn = m => Logger.LogWarning(m);
            // 框架的异常保护：日志输出接到本 mod 的 Logger。
            AbnormalityGuard.Bind(m => Logger.LogInfo(m), m => Logger.LogWarning(m));
            GameState.Initialize();
            ModBlueprints.Register();
            BuildingStats.Initialize();

            // 框架的性能分析器
            ModProfiler.Install(m => Logger.LogInfo(m), m => Logger.LogWarning(m));

            // Called with no arguments, PatchAll applies every Harmony patch class in this
            // assembly.
            new Harmony(PluginGuid).PatchAll();
            Logger.LogInfo("[EasyBuildings] 插件已加载（等待原型注入）");
        }
    }
}
