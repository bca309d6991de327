using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;

namespace PelleRex.Framework.Abnormal;

/// <summary>
/// 游戏自带的异常检测把不是游戏原有的物品、配方、科技（以及用到它们的建筑、统计、研究）判为异常。
/// 模组注入的原型是有意加进来的：安装时记下游戏表里原有的原型，之后加入表中的就是模组注入的，
/// 检测时放行；表里根本没有的原型照常判异常。
/// </summary>
public static class AbnormalityGuard
{
    private const string HarmonyId = "PelleRex.Framework.AbnormalityGuard";

    private static HashSet<int> gameItems, gameRecipes, gameTechs;
    private static bool installed;
    private static int passed;
    private static Action<string> logInfo = _ => { };
    private static Action<string> logWarn = _ => { };

    public static void Bind(Action<string> info, Action<string> warn)
    {
        logInfo = info ?? (_ => { });
        logWarn = warn ?? (_ => { });
    }

    /// <summary>
    /// Must run before any mod injects into the tables (plug-in Awake), so the snapshot holds the
    /// game's own protos only. Idempotent.
    /// </summary>
    public static void Install()
    {
        if (installed)
        {
            return;
        }

        try
        {
            gameItems = new HashSet<int>(LDB.items.dataArray.Select(p => p.ID));
            gameRecipes = new HashSet<int>(LDB.recipes.dataArray.Select(p => p.ID));
            gameTechs = new HashSet<int>(LDB.techs.dataArray.Select(p => p.ID));
            Patches patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(GameAbnormalityData), nameof(GameAbnormalityData.IsProtoAbnormal)));
            if (patches == null || !patches.Prefixes.Any(p => p.owner == HarmonyId))
            {
                new Harmony(HarmonyId).CreateClassProcessor(typeof(AbnormalityGuardPatches)).Patch();
            }

            installed = true;
            logInfo("[EasyFramework] 异常检测保护已安装：记下原有物品 " + gameItems.Count + "、配方 " + gameRecipes.Count + "、科技 " + gameTechs.Count);
        }
        catch (Exception e)
        {
            logWarn("[EasyFramework] 异常检测保护安装失败：" + e.Message);
        }
    }

    /// <summary>In the table now but not at install: injected by a mod.</summary>
    internal static bool IsInjected(int protoType, int protoId)
    {
        switch (protoType)
        {
            case 1: return !gameItems.Contains(protoId) && LDB.items.Select(protoId) != null;
            case 2: return !gameRecipes.Contains(protoId) && LDB.recipes.Select(protoId) != null;
            case 3: return !gameTechs.Contains(protoId) && LDB.techs.Select(protoId) != null;
            default: return false;
        }
    }

    internal static bool Pass(int protoType, int protoId, ref bool result)
    {
        if (!IsInjected(protoType, protoId))
        {
            return true;
        }

        passed++;
        result = false;
        return false;
    }

    internal static void Report(bool normal)
    {
        if (passed > 0)
        {
            logInfo("[EasyFramework] 异常检测：放行模组注入的内容 " + passed + " 处" + (normal ? "" : "；其余异常照常上报"));
        }

        passed = 0;
    }
}

[HarmonyPatch]
internal static class AbnormalityGuardPatches
{
    [HarmonyPatch(typeof(GameAbnormalityData), nameof(GameAbnormalityData.IsProtoAbnormal))]
    [HarmonyPrefix]
    private static bool Check(int protoType, int protoId, ref bool __result) => AbnormalityGuard.Pass(protoType, protoId, ref __result);

    [HarmonyPatch(typeof(GameAbnormalityData), nameof(GameAbnormalityData.CheckAbnormality))]
    [HarmonyPostfix]
    private static void Checked(bool __result) => AbnormalityGuard.Report(__result);
}
