/*
 * BepInEx entry point for the exchange plugin. Awake binds the config entries, passes the price
 * multiplier and logging callbacks to the pricing and save code, initializes the account, stats
 * and profiler, then applies Harmony patches. Update runs every frame to ensure prices are built
 * and to toggle the exchange panel on its hotkey.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using PelleRex.Exchange.Pricing;
using PelleRex.Exchange.Trade;
using PelleRex.Exchange.UI;
using PelleRex.Framework.Diagnostics;
using PelleRex.Framework.Save;
using HarmonyLib;
using UnityEngine;

namespace PelleRex.Exchange
{
    [BepInPlugin(PluginGuid, "PelleRex.Exchange", "0.5.6")]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "PelleRex.Exchange";

        internal static ManualLogSource Log;
        internal static ConfigEntry<KeyboardShortcut> PanelHotkey;
        internal static ConfigEntry<float> PriceScale;
        internal static ConfigEntry<bool> VerboseTradeLog;

        void Awake()
        {
            Log = Logger;
            Logger.LogInfo("[EasyExchange] 框架程序集：" + typeof(ModSave).Assembly.Location);
            PanelHotkey = Config.Bind("界面", "面板热键", new KeyboardShortcut(KeyCode.K),
                "开关 EMC 兑换面板。默认 K：O 已被原版蓝图库占用（VFInput._openBlueprintLibrary）。");
            PriceScale = Config.Bind("定价", "基价倍率", 1f,
                "所有内置基价乘以这个系数，用来整体抬高/压低物价（0.5 = 全部便宜一半）。"
                + "CSV 里手填的固定价、以及沙土/水的口径不受影响。改完重启游戏生效。");
            // A zero or negative multiplier falls back to 1, so 0 or -2 both become 1. The value
            // is read only here, in Awake.
            EmcPricing.PriceScale = PriceScale.Value > 0f ? PriceScale.Value : 1f;
            VerboseTradeLog = Config.Bind("界面", "交易日志", false,
                "把每次买卖成功也写进 BepInEx 日志（Info 级）。默认只写调试日志，避免刷屏。");
            EmcPricing.LogInfo = m => Logger.LogInfo(m);
            EmcPricing.LogWarn = m => Logger.LogWarning(m);
            ModSave.LogInfo = m => Logger.LogInfo(m);
            ModSave.LogWarn = m => Logger.LogWarning(m);
            EmcAccount.Init();
            ExchangeStats.Initialize();
            ModProfiler.Install(m => Logger.LogInfo(m), m => Logger.LogWarning(m));
            // A patch failure is logged instead of rethrown, so the setup steps above it still
            // hold and the plugin stays loaded.
            try { new Harmony(PluginGuid).PatchAll(); }
            catch (Exception e) { Logger.LogError("[EasyExchange] Harmony 补丁失败：" + e); }
        }

        void Update()
        {
            // Runs before the hotkey check, so it happens every frame even when the hotkey entry
            // is null.
            EmcPricing.EnsureBuilt();
            if (PanelHotkey == null) return;
            // IsTyping keeps the hotkey from toggling the panel while the player types its key
            // into a text field.
            if (PanelHotkey.Value.IsDown() && !IsTyping())
            {
                var p = ExchangePanel.Ensure(); if (p != null) p.Toggle();
            }
        }

        static bool IsTyping()
        {
            var es = UnityEngine.EventSystems.EventSystem.current;
            // With no event system or nothing selected, the player counts as not typing.
            if (es == null || es.currentSelectedGameObject == null) return false;
            var f = es.currentSelectedGameObject.GetComponent<UnityEngine.UI.InputField>();
            return f != null && f.isFocused;
        }
    }
}
