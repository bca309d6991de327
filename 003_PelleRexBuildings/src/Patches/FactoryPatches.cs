/*
 * Harmony patches and one helper change how the mod's buildings behave inside the game's factory,
 * power and UI code. Most of them first find the entity's protoId and compare it with a
 * ProtoInjector ID, and they leave everything else to the original game code. Several also return
 * early when ProtoInjector.Injected is false. Exceptions are caught and logged, and a prefix that
 * fails returns true so the original method still runs. BuildingLogic.ErrorLogged limits the tick
 * and cover-drawing errors to five log lines.
 */
using BepInEx.Logging;
using PelleRex.Buildings.Buildings;
using PelleRex.Buildings.Protos;
using HarmonyLib;
using UnityEngine;
using System;
using System.Reflection;

namespace PelleRex.Buildings.Patches
{
    [HarmonyPatch(typeof(UIAssemblerWindow), "OnSelectRecipeClick")]
    internal static class Patch_AssemblerRecipePicker
    {
        private const BindingFlags All = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static;
        /// <summary>
        /// Returning true runs the game's own handler, and returning false skips it. Only windows
        /// showing a SuperAssembler are taken over, so the button toggles a picker with no
        /// recipe-type filter.
        /// </summary>
        private static bool Prefix(UIAssemblerWindow __instance)
        {
            try
            {
                // The window's private state is read through Traverse because its fields are not
                // public.
                PlanetFactory factory = Traverse.Create(__instance).Field("factory").GetValue<PlanetFactory>();
                FactorySystem factorySystem = Traverse.Create(__instance).Field("factorySystem").GetValue<FactorySystem>();
                int assemblerId = Traverse.Create(__instance).Property("assemblerId").GetValue<int>();
                if (factory == null || factorySystem == null || assemblerId <= 0) return true;
                ref AssemblerComponent assembler = ref factorySystem.assemblerPool[assemblerId];
                // A pool slot whose id does not match, or that has no entity, is treated as stale,
                // and the original handler is used.
                if (assembler.id != assemblerId || assembler.entityId <= 0) return true;
                if (factory.entityPool[assembler.entityId].protoId != ProtoInjector.SuperAssembler) return true;

                if (UIRecipePicker.isOpened)
                {
                    UIRecipePicker.Close();
                    return false;
                }

                // The window's own private OnRecipePickerReturn is bound as the callback, so the
                // chosen recipe goes through the game's normal handling.
                MethodInfo mi = typeof(UIAssemblerWindow).GetMethod("OnRecipePickerReturn", All);
                if (mi == null) return true;
                Action<RecipeProto> action = (Action<RecipeProto>)Delegate.CreateDelegate(typeof(Action<RecipeProto>), __instance, mi);
                UIRecipePicker.Popup(
                    Traverse.Create(__instance).Field("windowTrans").GetValue<RectTransform>().anchoredPosition + new Vector2(-300f, -135f),
                    action,
                    ERecipeType.None);
                return false;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[EasyBuildings] 配方选择器 Patch: " + e.Message);
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(ItemProto), "InitConstructableItems")]
    internal static class Patch_InjectProtos
    {
        /// <summary>
        /// As a prefix, injection happens before InitConstructableItems runs, so the injected
        /// prototypes are already present when that method executes.
        /// </summary>
        private static void Prefix()
        {
            ProtoInjector.Inject();
            if (ProtoInjector.LastError != null) Plugin.Log.LogError("[EasyBuildings] 注入异常：" + ProtoInjector.LastError);
        }
    }
    [HarmonyPatch(typeof(PlanetFactory), "BeforeGameTick")]
    internal static class Patch_FactoryTick
    {
        private static void Postfix(PlanetFactory __instance)
        {
            // The using block disposes the timing scope even when Tick throws. The shared
            // ErrorLogged counter stops logging after five failures.
            try { using (global::PelleRex.Framework.Diagnostics.TimingScope _ = BuildingStats.MeasureModule()) BuildingLogic.Tick(__instance); }
            catch (Exception e) { if (BuildingLogic.ErrorLogged++ < 5) Plugin.Log.LogError("[EasyBuildings] Tick 异常：" + e); }
        }
    }
    [HarmonyPatch(typeof(PowerSystem), "NewGeneratorComponent")]
    internal static class Patch_NewGenerator
    {
        private static void Postfix(PowerSystem __instance, int entityId, PrefabDesc desc, int __result)
        {
            try
            {
                if (!ProtoInjector.Injected || desc == null) return;
                // Only geothermal generators producing at least 1,000,000 per tick are changed.
                // They are set to full strength and full warmup, and a warmupSpeed of 0 keeps the
                // warmup from changing.
                if (!desc.geothermal || desc.genEnergyPerTick < 1000000) return;
                ref PowerGeneratorComponent gen = ref __instance.genPool[__result];
                gen.gthStrength = 1f;
                gen.gthAffectStrength = 1f;
                gen.warmup = 1f;
                gen.warmupSpeed = 0f;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[EasyBuildings] NewGenerator postfix: " + e.Message);
            }
        }
    }
    [HarmonyPatch(typeof(PowerGeneratorComponent), "EnergyCap_Wind")]
    internal static class Patch_WindCap
    {
        /// <summary>
        /// This prefix is not gated on Injected. Any generator with genEnergyPerTick of at least
        /// 1,000,000 skips the wind calculation. For example, 2,000,000 with boost set gives a cap
        /// of 200,000,000 at full strength.
        /// </summary>
        static bool Prefix(ref PowerGeneratorComponent __instance, ref long __result)
        {
            if (__instance.genEnergyPerTick < 1000000) return true;
            __instance.currentStrength = 1f;
            long cap = __instance.genEnergyPerTick;
            if (__instance.boost) cap *= 100L;
            __instance.capacityCurrentTick = cap;
            __result = cap;
            return false;
        }
    }
    [HarmonyPatch(typeof(PowerSystem), "NewNodeComponent")]
    internal static class Patch_ChargerNodeRadius
    {
        /// <summary>
        /// Because cover is passed by ref and changed before the original runs, the new node is
        /// created with a radius of 15 only for RemoteCharger entities.
        /// </summary>
        private static void Prefix(PowerSystem __instance, int entityId, ref float cover)
        {
            try
            {
                if (!ProtoInjector.Injected || __instance == null) return;
                PlanetFactory factory = __instance.factory;
                if (factory == null || factory.entityPool == null) return;
                if (entityId <= 0 || entityId >= factory.entityPool.Length) return;
                if (factory.entityPool[entityId].protoId != ProtoInjector.RemoteCharger) return;
                cover = 15f;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[EasyBuildings] 充电桩节点半径 Patch: " + e.Message);
            }
        }
    }
    /// <summary>
    /// Sets the drawn cover radius of RemoteCharger charger nodes to 0 in the renderer's disk
    /// array, then uploads the array to the GPU buffer again.
    /// </summary>
    internal static class ChargerCoverDraw
    {
        public static void Apply(PowerSystemRenderer renderer)
        {
            try
            {
                if (!ProtoInjector.Injected || renderer == null) return;
                PowerSystem power = renderer.powerSystem;
                if (power == null || power.nodePool == null) return;
                PlanetFactory factory = power.factory;
                if (factory == null || factory.entityPool == null) return;
                PowerDiskRD[] cover = renderer.coverArr;
                PowerNodeComponent[] nodes = power.nodePool;
                EntityData[] entities = factory.entityPool;
                if (cover == null) return;
                // The bound is the smallest of the node cursor and both array lengths, so an array
                // shorter than the cursor cannot be overrun.
                int count = Math.Min(power.nodeCursor, Math.Min(nodes.Length, cover.Length));
                bool changed = false;
                // Slot 0 is skipped. Slots whose id differs from their index count as free, and
                // entity IDs are checked the same way before protoId is read.
                for (int i = 1; i < count; i++)
                {
                    if (nodes[i].id != i || !nodes[i].isCharger) continue;
                    int eid = nodes[i].entityId;
                    if (eid <= 0 || eid >= entities.Length) continue;
                    if (entities[eid].id != eid || entities[eid].protoId != ProtoInjector.RemoteCharger) continue;
                    cover[i].r = 0f;
                    changed = true;
                }
                // The buffer is re-uploaded only when at least one radius was changed.
                if (changed && renderer.coverBuffer != null) renderer.coverBuffer.SetData(cover);
            }
            catch (Exception e)
            {
                if (BuildingLogic.ErrorLogged++ < 5) Plugin.Log.LogWarning("[EasyBuildings] 覆盖圈半径 Patch: " + e.Message);
            }
        }
    }
    [HarmonyPatch(typeof(PowerSystemRenderer), "RefreshPowerCover")]
    internal static class Patch_ChargerCoverRadius
    {
        /// <summary>
        /// Runs after RefreshPowerCover and applies the same zeroing used after
        /// RefreshPowerConsumers, so either refresh ends with charger radii at 0.
        /// </summary>
        private static void Postfix(PowerSystemRenderer __instance)
        {
            ChargerCoverDraw.Apply(__instance);
        }
    }
    [HarmonyPatch(typeof(PowerSystemRenderer), "RefreshPowerConsumers")]
    internal static class Patch_ChargerCoverRadiusOnConsumerRefresh
    {
        private static void Postfix(PowerSystemRenderer __instance)
        {
            ChargerCoverDraw.Apply(__instance);
        }
    }
    [HarmonyPatch(typeof(PlanetFactory), "RemoveEntityWithComponents")]
    internal static class Patch_DemolishModBuildings
    {
        // 统一炸毁入口
        private static void Prefix(PlanetFactory __instance, int id)
        {
            try
            {
                if (!ProtoInjector.Injected) return;
                if (__instance == null || __instance.entityPool == null) return;
                if (id <= 0 || id >= __instance.entityCursor) return;
                if (__instance.entityPool[id].id != id) return;
                int pid = __instance.entityPool[id].protoId;
                // The blackbox gets its own pre-demolish step, while the other listed buildings
                // only have their per-entity state dropped.
                if (pid == ProtoInjector.SuperBlackbox)
                {
                    BuildingLogic.BeforeBlackboxDemolish(__instance, id);
                }
                else if (pid == ProtoInjector.SuperMiner || pid == ProtoInjector.SuperTurret
                    || pid == ProtoInjector.SuperDefenseStation || pid == ProtoInjector.SuperEjector
                    || pid == ProtoInjector.RemoteCharger || pid == ProtoInjector.SuperGenerator
                    || pid == ProtoInjector.SuperSorter || pid == ProtoInjector.SuperLab)
                {
                    BuildingLogic.ForgetEntity(__instance, id);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[EasyBuildings] 拆除清场失败：" + e.Message);
            }
        }
    }
}
