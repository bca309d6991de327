/*
 * Reads the mod's BepInEx config file, binds the tech ID, the play-mode slot and eleven item IDs,
 * and passes the effective IDs to ProtoInjector.ApplyConfiguredIds. PlayModeConfig then validates
 * the chosen mode and keeps it in Selected for other code to read. The default file is written
 * only on the first run. Any exception during loading is stored in Error and logged instead of
 * being rethrown.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using PelleRex.Buildings.Protos;

namespace PelleRex.Buildings.Config
{
    internal static class BuildingsConfig
    {
        public const string FileName = "PelleRex.Buildings.cfg";
        const string SectionTech = "科技";
        const string SectionItem = "物品";

        /// <summary>
        /// Stays null on success; it is set only in the catch block with the path and the exception
        /// message.
        /// </summary>
        internal static string Error { get; private set; }
        internal static ConfigEntry<int> PlayMode { get; private set; }

        internal static void Load(ManualLogSource log)
        {
            string path = Path.Combine(Paths.ConfigPath, FileName);
            // Checked before the ConfigFile is built so that a missing file can still be told
            // apart from an existing one after binding.
            bool firstRun = !File.Exists(path);
            try
            {
                // The false argument turns off saving on construction, so the explicit Save below
                // is the only write and it happens on a first run only.
                ConfigFile cfg = new ConfigFile(path, false);
                ConfigEntry<int> techId = cfg.Bind(SectionTech, "ID", ProtoInjector.DefaultTechId,
                    "「改版建筑」科技的 ID，必须 1000-1999；>=2000 会被原版归到升级页科技，不会出现在主科技树。"
                    + "和别的模组撞号时改这里，重启游戏生效。");
                PlayMode = cfg.Bind(PlayModeConfig.Section, PlayModeConfig.Key,
                    PlayModeConfig.Default, PlayModeConfig.ConfigDescriptionText);

                // The position of each entry is its position in the array passed to
                // ApplyConfiguredIds, so reordering these lines changes which building gets which
                // ID.
                ConfigEntry<int>[] itemIds =
                {
                    cfg.Bind(SectionItem, "超级采矿机", ProtoInjector.DefaultSuperMiner, ItemDesc("超级采矿机", "改 ID 后旧存档里已建好的本模组建筑会变成 Unknown Item，请先定好再开档。")),
                    cfg.Bind(SectionItem, "超级制造机", ProtoInjector.DefaultSuperAssembler, "超级制造机"),
                    cfg.Bind(SectionItem, "远程充电桩", ProtoInjector.DefaultRemoteCharger, "远程充电桩"),
                    cfg.Bind(SectionItem, "超级发电机", ProtoInjector.DefaultSuperGenerator, "超级发电机"),
                    cfg.Bind(SectionItem, "超级炮台", ProtoInjector.DefaultSuperTurret, "超级炮台"),
                    cfg.Bind(SectionItem, "超级传送带", ProtoInjector.DefaultSuperBelt, "超级传送带"),
                    cfg.Bind(SectionItem, "超级分拣器", ProtoInjector.DefaultSuperSorter, "超级分拣器"),
                    cfg.Bind(SectionItem, "超级研究站", ProtoInjector.DefaultSuperLab, "超级研究站"),
                    cfg.Bind(SectionItem, "超级黑箱超市", ProtoInjector.DefaultSuperBlackbox, "超级黑箱超市"),
                    cfg.Bind(SectionItem, "超级电磁-火箭发射器", ProtoInjector.DefaultSuperEjector, "超级电磁-火箭发射器"),
                    cfg.Bind(SectionItem, "太空超级防卫站", ProtoInjector.DefaultSuperDefenseStation, "太空超级防卫站")
                };
                int[] effective = new int[itemIds.Length];
                for (int i = 0; i < itemIds.Length; i++) effective[i] = itemIds[i].Value;
                // If any Bind above throws, this call is never reached and the catch block records
                // the failure instead.
                ProtoInjector.ApplyConfiguredIds(effective, techId.Value);
                PlayModeConfig.Load(PlayMode, log);
                // Existing files are never rewritten here, so values a user has edited are left on
                // disk as they are.
                if (firstRun) cfg.Save();
                log.LogInfo("[EasyBuildings] 配置文件：" + path + (firstRun ? "（首次运行，已生成默认值）" : string.Empty));
                log.LogInfo("[EasyBuildings] 生效 ID：科技=" + techId.Value + "；物品=" + string.Join("/", Array.ConvertAll(effective, i => i.ToString())));
            }
            catch (Exception e)
            {
                Error = "读取 " + path + " 失败：" + e.Message;
                log.LogError("[EasyBuildings] " + Error + "；已放弃原型注入，避免悄悄改用默认 ID。");
                log.LogError(e);
            }
        }

        /// <summary>
        /// Only the first item entry uses this longer description, with its warning about old
        /// saves; the others use just the building name.
        /// </summary>
        static string ItemDesc(string name, string extra)
            => "「" + name + "」的物品 ID（1-11999），不能与原版或其它模组重复，重启游戏生效。" + extra;
    }

    // 游玩模式只存 0..6 整数档位；0 保留早于 0.2.35 的旧版配方。
    internal static class PlayModeConfig
    {
        public const int Default = 5;
        public const int Min = 0;
        public const int Max = 6;
        public const string Section = "游玩模式";
        public const string Key = "方案";

        /// <summary>
        /// Names, Summaries and ConfigLabels are all indexed by mode and hold seven entries each,
        /// one for every value from Min to Max; keep them aligned when adding a mode.
        /// </summary>
        static readonly string[] Names =
        {
            "方案 0·保留早于 0.2.35 的旧版配方",
            "方案 1·开局 30 分钟",
            "方案 2·效率匹配",
            "方案 3·珍奇矿物",
            "方案 4·终局重型",
            "方案 5·功能造价匹配",
            "方案 6·极简创意"
        };
        static readonly string[] Summaries =
        {
            "与 0.2.34 完全一致，造价极低；适合旧存档或不想改平衡的玩家。",
            "只用前期材料，开局约 30 分钟可用；适合新档、休闲、想尽快体验模组建筑。",
            "造价随功能倍率提升，引入钢材/钛块/处理器；适合正常推进、多数服务器。",
            "需要多种珍奇矿物，需探索多个星系；适合探索型玩家和长期存档。",
            "使用钛合金/框架材料/量子芯片/奇异物质；适合 100 小时以上硬核档。",
            "按功能强度分档，前期物品用前期材料、终局物品用终局材料；通用平衡。",
            "几乎零成本，以铁/铜为主；适合创意模式、测试服、沙盒。",
        };
        static readonly string[] ConfigLabels =
        {
            "0=保留早于 0.2.35 的旧版配方",
            "1=开局30分钟",
            "2=效率匹配",
            "3=珍奇矿物",
            "4=终局重型",
            "5=功能造价匹配（默认）",
            "6=极简创意",
        };

        /// <summary>
        /// Holds Default (5) until Load runs, and afterwards only ever holds a value that passed
        /// IsValid.
        /// </summary>
        internal static int Selected { get; set; } = Default;

        public static void Load(ConfigEntry<int> entry, ManualLogSource log)
        {
            // A null entry is treated as Default rather than as an error.
            int mode = entry == null ? Default : entry.Value;
            // For example, a configured 9 fails the check, logs a warning naming mode 5 and its
            // name, and Selected becomes 5.
            if (!IsValid(mode))
            {
                log.LogWarning($"[EasyBuildings] 游玩模式配置为 {mode}，超出 {Min}-{Max}，已回退 {Default}（{Name(Default)}）。");
                mode = Default;
            }
            Selected = mode;
            log.LogInfo($"[EasyBuildings] 游玩模式：{mode}（{Name(mode)}）——{Summary(mode)}");
        }

        public static bool IsValid(int mode) => mode >= Min && mode <= Max;

        /// <summary>
        /// The range check keeps out-of-range modes from indexing past the arrays; they get a fixed
        /// placeholder name instead.
        /// </summary>
        public static string Name(int mode) => IsValid(mode) ? Names[mode] : "未知模式";

        public static string Summary(int mode) => IsValid(mode) ? Summaries[mode] : "";

        static string[] BuildConfigLines()
        {
            string[] lines = new string[ConfigLabels.Length];
            // Pairs label i with summary i, so entry 5 reads "5=…（默认）：" followed by its summary.
            for (int i = 0; i < lines.Length; i++) lines[i] = ConfigLabels[i] + "：" + Summaries[i];
            return lines;
        }

        /// <summary>
        /// Static initializers run in textual order, so ConfigLabels and Summaries are already
        /// filled when this line calls BuildConfigLines; moving this field above them would leave
        /// them null.
        /// </summary>
        public static readonly string ConfigDescriptionText =
            "游玩模式；修改后需重启游戏生效，非法值回退 " + Default + "。\n"
            + string.Join("\n", BuildConfigLines());
    }
}
