/*
 * Entry point of the BepInEx plugin, which depends on the EasyBuildings framework plugin and takes
 * its version from it. On Awake it sets up the shared logger, icons, config and mode display, then
 * applies every Harmony patch in this assembly.
 */
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using PelleRex.Buildings.Buildings;
using PelleRex.Buildings.Config;
using PelleRex.Buildings.Protos;
using PelleRex.Framework;
using HarmonyLib;
using UnityEngine;

namespace PelleRex.Buildings
{
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    [BepInDependency(EasyBuildings.Framework.PluginInfo.Guid)]
    public class Plugin : BaseUnityPlugin
    {
        public const string ModGuid = "PelleRex.Buildings";
        public const string ModName = "建筑定位点模块";
        public const string ModVersion = EasyBuildings.Framework.PluginInfo.Version;
        internal static ManualLogSource Log;
        void Awake()
        {
            // Log is assigned first because BuildingsConfig.Load and the patches write through
            // Plugin.Log. The config is loaded before patching, so configured IDs are applied
            // before any patch can call ProtoInjector.
            Log = Logger;
            ProtoInjector.RegisterPendingItemIcons();
            BuildingsConfig.Load(Log);
            ModeSlotDisplay.Register();
            Harmony harmony = new Harmony(ModGuid);
            harmony.PatchAll(typeof(Plugin).Assembly);

            Logger.LogInfo("建筑定位点模块已启动（补丁已应用）。");
        }
    }
}
