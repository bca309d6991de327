/*
 * Postfix on UIGame.OnPlayerInspecteeChange that keeps the shared TurretWindow in step with what
 * the player inspects. An entity in the player's current factory that BuildingLogic reports as a
 * turret or defense station opens the panel for it. Any other inspectee closes the panel if it is
 * open.
 */
using System;
using PelleRex.Buildings.Buildings;
using PelleRex.Buildings.UI;
using HarmonyLib;

namespace PelleRex.Buildings.Patches {
    /// <summary>
    /// 监听游戏的检视切换：看的是炮台/防卫站时打开面板，否则关闭。
    /// </summary>
    [HarmonyPatch(typeof(UIGame), "OnPlayerInspecteeChange")]
    internal static class Patch_TurretInspectWindow {
        static void Postfix(UIGame __instance, EObjectType objType, int objId) {
            try {
                var window = TurretWindow.Ensure();
                // Ensure returns null until UIGame exists, and then nothing happens.
                if (window == null) return;

                var factory = GameMain.mainPlayer?.factory;
                if (objType == EObjectType.Entity && factory != null
                    && (BuildingLogic.IsTurret(factory, objId) || BuildingLogic.IsDefenseStation(factory, objId))) {
                    window.Open(factory, objId);
                } else if (window.Opened) {
                    window.Close();
                }
            } catch (Exception ex) {
                Plugin.Log.LogWarning("[EasyBuildings] 炮台面板切换失败：" + ex);
            }
        }
    }
}
