/*
 * Keeps an ordered list of panel entries, each with a match predicate over factory and entity id.
 * On each inspect-target change it picks the first matching entry, creates or fetches its panel,
 * opens it and closes every other open panel. A non-entity target, a missing player factory or no
 * match closes all panels. Each callback runs in its own try/catch, so one faulty panel logs a
 * warning instead of stopping the routing for the rest.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PelleRex.Buildings.UI;

// 自定义检查窗口的统一路由：给每类特殊建筑分配一个 IInspectPanel，
// 游戏玩家检查目标变更时，由 Patch_InspectPanelRouter 统一调用 Route，
// 根据当前目标类型 + 实体 id 打开对应面板、并关掉其他非匹配面板。
internal static class InspectPanelRouter
{
    private sealed class Entry
    {
        public string Name;
        public Func<PlanetFactory, int, bool> Match;
        /// <summary>
        /// Ensure creates or fetches the panel through PanelScaffold, while Get goes through
        /// PanelHost.Get and is what the close paths use.
        /// </summary>
        public Func<MonoBehaviour> Ensure;
        public Func<MonoBehaviour> Get;
    }

    private static readonly List<Entry> Entries = new List<Entry>();

    public static void Register<T>(string name, string panelName, Func<PlanetFactory, int, bool> match)
        where T : MonoBehaviour, IInspectPanel
    {
        if (string.IsNullOrEmpty(name)) throw new ArgumentException("面板名不能为空", nameof(name));
        if (match == null) throw new ArgumentNullException(nameof(match));
        // Entries are appended in registration order and duplicates are not rejected. When several
        // matchers accept the same entity, the one registered earliest wins.
        Entries.Add(new Entry
        {
            Name = name,
            Match = match,
            Ensure = () => PanelScaffold.Ensure<T>(panelName),
            Get = () => PelleRex.Framework.UI.PanelHost.Get<T>(),
        });
    }

    // 给定当前检查目标，打开匹配窗口；不匹配就关闭全部。
    internal static void Route(EObjectType objType, int objId)
    {
        var factory = GameMain.mainPlayer != null ? GameMain.mainPlayer.factory : null;
        if (objType != EObjectType.Entity || factory == null)
        {
            CloseAll();
            return;
        }
        for (var i = 0; i < Entries.Count; i++)
        {
            var e = Entries[i];
            bool match;
            try { match = e.Match(factory, objId); }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[EasyBuildings] 检查窗口匹配失败（{e.Name}）：{ex}");
                // A matcher that throws counts as no match, and the scan moves on to the next
                // entry.
                continue;
            }
            if (!match) continue;
            MonoBehaviour panel;
            try { panel = e.Ensure(); }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[EasyBuildings] 创建{e.Name}面板失败：{ex}");
                // If the panel cannot be created, the method returns without closing the others,
                // so any panel that is already open stays as it is.
                return;
            }
            if (panel == null) return;
            try { ((IInspectPanel)panel).Open(factory, objId); }
            catch (Exception ex) { Plugin.Log.LogWarning($"[EasyBuildings] 打开{e.Name}面板失败：{ex}"); }
            // This runs even when Open threw, so the other panels still close once a match is
            // found.
            CloseAllExcept(panel);
            return;
        }
        CloseAll();
    }

    public static void CloseAll()
    {
        for (var i = 0; i < Entries.Count; i++) CloseEntry(Entries[i]);
    }

    private static void CloseAllExcept(MonoBehaviour keep)
    {
        for (var i = 0; i < Entries.Count; i++)
        {
            var e = Entries[i];
            MonoBehaviour panel;
            try { panel = e.Get(); }
            catch (Exception ex) { Plugin.Log.LogWarning($"[EasyBuildings] 查询{e.Name}面板失败：{ex}"); continue; }
            if (panel == null) continue;
            if (panel == keep) continue;
            ClosePanel(e, panel);
        }
    }

    private static void CloseEntry(Entry entry)
    {
        MonoBehaviour panel;
        try { panel = entry.Get(); }
        catch (Exception e) { Plugin.Log.LogWarning($"[EasyBuildings] 查询{entry.Name}面板失败：{e}"); return; }
        if (panel == null) return;
        ClosePanel(entry, panel);
    }

    private static void ClosePanel(Entry entry, MonoBehaviour panel)
    {
        var inspectPanel = panel as IInspectPanel;
        // Panels that report not Opened are skipped, so Close runs only on visible ones.
        if (inspectPanel == null || !inspectPanel.Opened) return;
        try { inspectPanel.Close(); }
        catch (Exception ex) { Plugin.Log.LogWarning($"[EasyBuildings] 关闭{entry.Name}面板失败：{ex}"); }
    }
}

// 唯一挂到 UIGame.OnPlayerInspecteeChange 后缀的监听器：避免多个面板重复 patch。
[HarmonyPatch(typeof(UIGame), nameof(UIGame.OnPlayerInspecteeChange))]
internal static class Patch_InspectPanelRouter
{
    private static void Postfix(UIGame __instance, EObjectType objType, int objId)
    {
        try
        {
            // This runs after the game's own handler, and the catch keeps a routing error from
            // propagating into UIGame.
            InspectPanelRouter.Route(objType, objId);
        }
        catch (Exception ex) { Plugin.Log.LogWarning($"[EasyBuildings] 检查窗口路由失败：{ex}"); }
    }
}
