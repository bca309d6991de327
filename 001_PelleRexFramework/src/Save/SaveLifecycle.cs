using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace PelleRex.Framework.Save;

/// <summary>
/// Ties each mod's sidecar chunks to the game's new game, load and save. Before a load or a new
/// game every registration's reset runs; after a load its namespace is read from the sidecar, then
/// loaded or loadFailed, then afterLoad; after a save its namespace is written.
/// </summary>
public static class SaveLifecycle
{
    private const string HarmonyId = "PelleRex.Framework.SaveLifecycle";

    private sealed class Registration
    {
        public string Namespace;
        public Action Reset;
        public Action Loaded;
        public Action LoadFailed;
        public Action AfterLoad;
    }

    private static readonly List<Registration> Registrations = new List<Registration>();
    private static bool installed;

    // ns 与 ModSave.Register 用同一个插件名。回调可以为 null。
    public static void Register(string ns, Action reset, Action loaded, Action loadFailed, Action afterLoad)
    {
        if (string.IsNullOrEmpty(ns))
        {
            throw new ArgumentException("命名空间不能为空", nameof(ns));
        }

        lock (ModSave.Sync)
        {
            if (Registrations.Exists(r => r.Namespace == ns))
            {
                throw new ArgumentException("存档生命周期重复注册：" + ns, nameof(ns));
            }

            Registrations.Add(new Registration { Namespace = ns, Reset = reset, Loaded = loaded, LoadFailed = loadFailed, AfterLoad = afterLoad });
        }
    }

    /// <summary>幂等：同一进程里只挂一次补丁。</summary>
    public static void Install()
    {
        if (installed)
        {
            return;
        }

        // As in ModProfiler: a second loaded copy of this class finds the patches by owner and
        // does not add its own.
        MethodInfo target = AccessTools.Method(typeof(GameSave), nameof(GameSave.SaveCurrentGame));
        Patches patches = Harmony.GetPatchInfo(target);
        if (patches == null || !patches.Postfixes.Any(p => p.owner == HarmonyId))
        {
            new Harmony(HarmonyId).CreateClassProcessor(typeof(SaveLifecyclePatches)).Patch();
        }

        installed = true;
        ModSave.LogInfo("[ModSave] 存档生命周期补丁已安装（" + HarmonyId + "）");
    }

    internal static void ResetAll()
    {
        foreach (Registration r in Snapshot())
        {
            Run(r.Reset, r.Namespace, "reset");
        }
    }

    internal static void AfterLoad(string saveName)
    {
        foreach (Registration r in Snapshot())
        {
            bool ok = ModSave.ReadForSaveName(saveName, r.Namespace);
            Run(ok ? r.Loaded : r.LoadFailed, r.Namespace, ok ? "loaded" : "loadFailed");
            Run(r.AfterLoad, r.Namespace, "afterLoad");
        }
    }

    internal static void AfterSave(string saveName)
    {
        foreach (Registration r in Snapshot())
        {
            ModSave.WriteForSaveName(saveName, r.Namespace);
        }
    }

    private static List<Registration> Snapshot()
    {
        lock (ModSave.Sync)
        {
            return new List<Registration>(Registrations);
        }
    }

    // 一个模组的回调出错不影响其他模组。
    private static void Run(Action action, string ns, string step)
    {
        try
        {
            action?.Invoke();
        }
        catch (Exception e)
        {
            ModSave.LogWarn("[ModSave] " + ns + " 的 " + step + " 回调失败：" + e);
        }
    }
}

[HarmonyPatch]
internal static class SaveLifecyclePatches
{
    [HarmonyPatch(typeof(GameMain), nameof(GameMain.NewGame))]
    [HarmonyPrefix]
    private static void BeforeNewGame() => SaveLifecycle.ResetAll();

    [HarmonyPatch(typeof(GameSave), nameof(GameSave.LoadCurrentGame))]
    [HarmonyPrefix]
    private static void BeforeLoad() => SaveLifecycle.ResetAll();

    [HarmonyPatch(typeof(GameSave), nameof(GameSave.LoadCurrentGame))]
    [HarmonyPostfix]
    private static void AfterLoad(string saveName, bool __result)
    {
        if (__result)
        {
            SaveLifecycle.AfterLoad(saveName);
        }
    }

    [HarmonyPatch(typeof(GameSave), nameof(GameSave.SaveCurrentGame))]
    [HarmonyPostfix]
    private static void AfterSave(string saveName, bool __result)
    {
        if (__result)
        {
            SaveLifecycle.AfterSave(saveName);
        }
    }
}
