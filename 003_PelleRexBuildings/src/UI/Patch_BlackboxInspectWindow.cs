/*
 * Shows or hides the blackbox supermarket panel after each UIGame.OnPlayerInspecteeChange, opening
 * it when the inspected entity is a blackbox in the player's current factory and closing it
 * otherwise.
 */
using BepInEx.Logging;
using PelleRex.Buildings.Buildings;
using PelleRex.Framework.UI;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace PelleRex.Buildings.UI;

[HarmonyPatch(typeof(UIGame), "OnPlayerInspecteeChange")]
internal static class Patch_BlackboxInspectWindow
{
    // 和 Patch_MinerInspectWindow 同理：挂后置补丁（而非只补 _OnOpen()）。
    private static void Postfix(UIGame __instance, EObjectType objType, int objId)
    {
        try
        {
            var panel = BlackboxPanel.Ensure();
            // With no panel there is nothing to toggle; the next inspect change calls Ensure
            // again.
            if (panel == null) return;

            var player = GameMain.mainPlayer;
            var factory = player?.factory;

            // 检查的是黑箱超市时打开面板，其余情况关闭。
            if (objType == EObjectType.Entity && factory != null &&
                BuildingLogic.IsBlackbox(factory, objId))
            {
                panel.Open(factory, objId);
            }
            else if (panel.Opened)
            {
                panel.Close();
            }
        }
        catch (System.Exception e)
        {
            // Errors are logged, not rethrown into the game's UI path.
            Plugin.Log.LogWarning("[EasyBuildings] 黑箱超市面板切换失败：" + e);
        }
    }
}
