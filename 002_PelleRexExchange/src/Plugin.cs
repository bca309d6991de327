using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using PelleRex.Exchange.Pricing;
using PelleRex.Exchange.Trade;
using PelleRex.Exchange.UI;
using PelleRex.Framework.Diagnostics;
using PelleRex.Framework.UI;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PelleRex.Exchange
{
    /// <summary>
    /// EMC 交易所插件入口：注册配置、存档旁车与 Harmony 补丁，热键开关兑换面板。
    /// <para>
    /// EMC 账户随存档旁车读写，每局独立。
    /// </para>
    /// </summary>
    [BepInPlugin(PluginGuid, "PelleRex.Exchange", "0.5.7")]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "PelleRex.Exchange";
        internal static ManualLogSource Log;
        internal static ConfigEntry<KeyboardShortcut> PanelHotkey;

        /// <summary>所有内置基价的全局倍率（<see cref="EmcPricing.PriceScale"/> 的镜像）。</summary>
        internal static ConfigEntry<float> PriceScale;
        internal static ConfigEntry<bool> VerboseTradeLog;

        private void Awake()
        {
            Log = Logger;
            // 记下本插件程序集的实际路径。
            FrameworkLog.LogAssemblyPath(Logger, "EasyExchange");

            // 默认 K 而不是 O：O 已被原版蓝图库占用。
            PanelHotkey = Config.Bind("界面", "面板热键", new KeyboardShortcut(KeyCode.K),
                "开关 EMC 兑换面板。默认 K：O 已被原版蓝图库占用（VFInput._openBlueprintLibrary）。");
            PriceScale = Config.Bind("定价", "基价倍率", 1f,
                "所有内置基价乘以这个系数，用来整体抬高/压低物价（0.5 = 全部便宜一半）。"
                + "CSV 里手填的固定价、以及沙土/水的口径不受影响。改完重启游戏生效。");
            // A zero or negative multiplier falls back to 1, so 0 or -2 both price items at their
            // built-in base. The value is read only here, so a change takes effect on restart.
            EmcPricing.PriceScale = PriceScale.Value > 0f ? PriceScale.Value : 1f;
            VerboseTradeLog = Config.Bind("界面", "交易日志", false,
                "把每次买卖成功也写进 BepInEx 日志（Info 级）。默认只写调试日志，避免刷屏。");
            EmcPricing.LogInfo = m => Logger.LogInfo(m);
            EmcPricing.LogWarn = m => Logger.LogWarning(m);

            FrameworkLog.Bind(Logger);
            // EMC 账户存在存档旁车里，每次加载存档都重读一遍。
            EmcAccount.Init();
            PelleRex.Framework.Save.SaveLifecycle.Register(PluginGuid,
                // 加载前先归零：不延续上一局的余额。
                EmcAccount.Reset,
                OnSidecarLoaded,
                OnSidecarLoadFailed,
                null);
            PelleRex.Framework.Save.SaveLifecycle.Install();
            ExchangeStats.Initialize();
            ModProfiler.Install(m => Logger.LogInfo(m), m => Logger.LogWarning(m));
            ItemPickerFilter.Install(m => Logger.LogWarning(m));

            try
            {
                // A patch failure is logged, not rethrown, so the hotkey in Update keeps working.
                new Harmony(PluginGuid).PatchAll();
            }
            catch (Exception ex)
            {
                Logger.LogError("[EasyExchange] Harmony 补丁失败：" + ex);
            }
        }

        private void Update()
        {
            // This runs every frame, before the hotkey checks, so it runs even if the panel is
            // never opened.
            EmcPricing.EnsureBuilt();
            if (PanelHotkey == null) return;
            if (!PanelHotkey.Value.IsDown()) return;
            // Skips the toggle while an input field has focus, so typing the hotkey letter into a
            // text box does not open or close the panel.
            if (IsTyping()) return;

            var panel = ExchangePanel.Ensure();
            if (panel != null) panel.Toggle();
        }

        private static void OnSidecarLoaded()
        {
            Log.LogInfo($"已读取 EMC 旁车：余额 {EmcAccount.BalanceText} EMC，解锁 {EmcAccount.UnlockedCount} 项（{PelleRex.Framework.Save.ModSave.DescribeCounts(PluginGuid)}）");
        }

        private static void OnSidecarLoadFailed()
        {
            // Reset runs again here so a missing or failed sidecar still starts the game at 0 EMC.
            EmcAccount.Reset();
            Log.LogWarning("没有可用的 EMC 旁车（新档、未配对或校验失败），本局从 0 EMC 开始");
        }

        private static bool IsTyping()
        {
            var es = EventSystem.current;
            if (es == null || es.currentSelectedGameObject == null) return false;
            var input = es.currentSelectedGameObject.GetComponent<InputField>();
            return input != null && input.isFocused;
        }
    }
}
