using System;
using System.Collections.Generic;
using BepInEx.Logging;
using PelleRex.Framework.Abnormal;
using PelleRex.Framework.Blueprint;
using PelleRex.Framework.Save;

namespace PelleRex.Framework.Diagnostics
{
    /// <summary>
    /// 把框架自己的日志钩子接到插件的 Logger 上。两个插件共用一份框架，每个调用过 Bind 的插件日志都会收到。
    /// </summary>
    public static class FrameworkLog
    {
        private static readonly List<ManualLogSource> Sources = new List<ManualLogSource>();

        public static void Bind(ManualLogSource log)
        {
            if (log == null || Sources.Contains(log))
            {
                return;
            }
            Sources.Add(log);
            Action<string> info = m => { foreach (ManualLogSource s in Sources.ToArray()) s.LogInfo(m); };
            Action<string> warn = m => { foreach (ManualLogSource s in Sources.ToArray()) s.LogWarning(m); };
            ModSave.LogInfo = info;
            ModSave.LogWarn = warn;
            BlueprintChannel.LogWarn = warn;
            AbnormalityGuard.Bind(info, warn);
        }

        /// <summary>启动日志里打出框架程序集的实际加载路径，方便排查用上了哪份框架。</summary>
        public static void LogAssemblyPath(ManualLogSource log, string tag)
        {
            log.LogInfo("[" + tag + "] 框架程序集（" + PluginInfo.Guid + " " + PluginInfo.Version + "）：" + typeof(ModSave).Assembly.Location);
        }
    }
}
