/*
 * Adds eleven custom buildings to the prototype database (LDB) at runtime: existing donor models,
 * items, recipes and one tech are cloned, retuned and appended. Inject is the entry point. It
 * returns early when the database is not loaded or already holds these items, and it checks the
 * configured IDs and play-mode materials first. DoInject then picks a free item page and build
 * category, builds slots 0 to 4 inline and slots 5 to 10 through SimpleInjection, links recipes,
 * assigns grid cells, adds the unlocking tech and applies play-mode recipes. The static slot
 * arrays itemProtos and recipes are shared by all of these steps.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using PelleRex.Buildings.Config;
using UnityEngine;

namespace PelleRex.Buildings.Protos
{
    // ---------------------------------------------------------------
    // ProtoInjector —— 在游戏数据库（LDB）里新增一组「超级建筑」
    //
    // 克隆一个原版建筑作为 donor，改写各项属性后追加进 LDB，
    // 再调用 Preload() 生成派生数据。
    //
    // 共用的槽位不固定：物品页与建造菜单类别按空闲选取，
    // 配方/物品 GridIndex 按空闲补齐，跳过其它模组已占用的。
    //
    // 超级建筑（顺序固定）：
    //   0 采矿机 / 1 制造台 / 2 远程充电桩
    //   3 超级发电机
    //   4 超级炮台（高斯炮塔外观）
    //   5 超级传送带（传送带模型）
    //   6 超级分拣器（分拣器模型）
    //   7 超级研究站（矩阵研究站模型）
    //   8 超级黑箱超市 / 9 超级电磁-火箭发射器 / 10 太空超级防卫站
    // 共用署名科技「改版建筑」
    // ---------------------------------------------------------------
    public static class ProtoInjector
    {
        /// <summary>
        /// Validation runs once per process. idsValidated records that it ran and idsUsable holds
        /// the verdict, so a failed check keeps every later Inject from doing anything.
        /// </summary>
        private static bool idsValidated;
        private static bool idsUsable;

        /// <summary>
        /// Base texts for the belt and sorter descriptions. In play modes above 0,
        /// UpdateTransportDescription appends the active ingredient line to them, replacing the
        /// built-in text that names a fixed iron-ingot recipe.
        /// </summary>
        private const string BeltBaseDesc = "运送速率与极速传送带一致（1800/分钟，堆叠后 7200/分钟）。";
        private const string SorterBaseDesc = "运送效率 7200/分钟（1~3 格），输出自动堆叠为 4、输入自动解包，与升级后的集装分拣器一致。";

        /// <summary>
        /// Item pages 3 to 15 and build categories 12 to 15 are searched first for a free slot.
        /// DefaultItemPage and DefaultBuildCategory are used when the search itself throws.
        /// </summary>
        private const int MinFreePage = 3;
        private const int MaxFreePage = 15;
        internal const int MinFreeCategory = 12;
        private const int MaxFreeCategory = 15;
        private const int DefaultItemPage = 3;
        private const int DefaultBuildCategory = 12;
        /// <summary>
        /// Both the number of buildings and the highest slot inside a build category. It sizes
        /// itemProtos and recipes, and it limits build codes to category*100+1 through
        /// category*100+11.
        /// </summary>
        internal const int MaxBuildSlot = 11;

        /// <summary>
        /// These flags reach private instance members, such as MemberwiseClone and the dataIndices
        /// field of a ProtoSet.
        /// </summary>
        private const BindingFlags All = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static;

        // ---- 物品 / 配方 / 科技 ID ----------------------------------

        // 物品 ID 默认值（可由配置覆盖，须在 1-11999 之间）
        public const int DefaultSuperMiner = 11500, DefaultSuperAssembler = 11501, DefaultRemoteCharger = 11502,
                         DefaultSuperGenerator = 11503, DefaultSuperTurret = 11504,
                         DefaultSuperBelt = 11505, DefaultSuperSorter = 11506, DefaultSuperLab = 11507,
                         DefaultSuperBlackbox = 11508, DefaultSuperEjector = 11509, DefaultSuperDefenseStation = 11510;
        // 科技 ID：须在 1000-1999 之间（>=2000 会变成升级页科技）
        public const int DefaultTechId = 1999;

        // 物品 当前生效的 ID（由 ApplyConfiguredIds 设定）
        public static int SuperMiner { get; private set; } = DefaultSuperMiner;
        /// <summary>
        /// Each ID property starts at its default and changes only through ApplyConfiguredIds. The
        /// catalog, Ids, DescribeIdProblems and the injectors read them at call time, so
        /// configuration must be applied before the first Inject.
        /// </summary>
        public static int SuperAssembler { get; private set; } = DefaultSuperAssembler;
        public static int RemoteCharger { get; private set; } = DefaultRemoteCharger;
        public static int SuperGenerator { get; private set; } = DefaultSuperGenerator;
        public static int SuperTurret { get; private set; } = DefaultSuperTurret;
        public static int SuperBelt { get; private set; } = DefaultSuperBelt;
        public static int SuperSorter { get; private set; } = DefaultSuperSorter;
        public static int SuperLab { get; private set; } = DefaultSuperLab;
        public static int SuperBlackbox { get; private set; } = DefaultSuperBlackbox;
        public static int SuperEjector { get; private set; } = DefaultSuperEjector;
        public static int SuperDefenseStation { get; private set; } = DefaultSuperDefenseStation;
        public static int TechId { get; private set; } = DefaultTechId;

        // 六种矩阵（6001 电磁 / 6002 能量 / 6003 结构 / 6004 信息 / 6005 引力 / 6006 宇宙）
        public static readonly int[] MatrixIds = { 6001, 6002, 6003, 6004, 6005, 6006 };

        /// <summary>
        /// These start from fixed fallbacks and are resolved again by name in InjectEjector. They
        /// match the loaded database only after an injection reached that step.
        /// </summary>
        public static int SailItemId = 1501;
        public static int RocketItemId = 1502;

        /// <summary>
        /// InjectTech sets this after the tech is appended and preloaded. It stays null until an
        /// injection gets that far.
        /// </summary>
        public static TechProto tech;

        /// <summary>
        /// Shared state indexed by building slot 0 to 10 in catalog order. Slot 0 is the marker
        /// that IsInjectedIntoCurrentLdb looks for. IsOurItemId and the grid allocators treat every
        /// non-null entry as one of this mod's prototypes, and a null entry means that slot has not
        /// been built yet.
        /// </summary>
        public static ItemProto[] itemProtos = new ItemProto[MaxBuildSlot];
        public static RecipeProto[] recipes = new RecipeProto[MaxBuildSlot];

        /// <summary>
        /// ItemId is a delegate, so lookups see the IDs in force after ApplyConfiguredIds rather
        /// than values captured at type initialisation. Ours is false only for the belt and sorter,
        /// which carry Transport instead. Only the assembler and belt lack Tickable. HasFlag scans
        /// this table by item ID.
        /// </summary>
        private static readonly CatalogEntry[] Catalog = new CatalogEntry[]
        {
            new CatalogEntry { Slot = 0, ItemId = () => SuperMiner, Name = NameMiner, Ours = true, Tickable = true },
            new CatalogEntry { Slot = 1, ItemId = () => SuperAssembler, Name = NameAssembler, Ours = true },
            new CatalogEntry { Slot = 2, ItemId = () => RemoteCharger, Name = NameCharger, Ours = true, Tickable = true },
            new CatalogEntry { Slot = 3, ItemId = () => SuperGenerator, Name = NameGenerator, Ours = true, Tickable = true },
            new CatalogEntry { Slot = 4, ItemId = () => SuperTurret, Name = NameTurret, Ours = true, Tickable = true },
            new CatalogEntry { Slot = 5, ItemId = () => SuperBelt, Name = NameBelt, Transport = true },
            new CatalogEntry { Slot = 6, ItemId = () => SuperSorter, Name = NameSorter, Tickable = true, Transport = true },
            new CatalogEntry { Slot = 7, ItemId = () => SuperLab, Name = NameLab, Ours = true, Tickable = true },
            new CatalogEntry { Slot = 8, ItemId = () => SuperBlackbox, Name = NameBlackbox, Ours = true, Tickable = true },
            new CatalogEntry { Slot = 9, ItemId = () => SuperEjector, Name = NameEjector, Ours = true, Tickable = true },
            new CatalogEntry { Slot = 10, ItemId = () => SuperDefenseStation, Name = NameDefenseStation, Ours = true, Tickable = true },
        };

        /// <summary>
        /// Installs the configured IDs in slot order, index 0 for the miner through index 10 for
        /// the defense station. An array that is not exactly MaxBuildSlot long throws before any
        /// property changes. Values are not range-checked here; DescribeIdProblems does that during
        /// the first Inject.
        /// </summary>
        public static void ApplyConfiguredIds(int[] itemIds, int techId)
        {
            if (itemIds == null || itemIds.Length != MaxBuildSlot)
                throw new System.ArgumentException("需要 11 个物品 ID", nameof(itemIds));
            SuperMiner = itemIds[0];
            SuperAssembler = itemIds[1];
            RemoteCharger = itemIds[2];
            SuperGenerator = itemIds[3];
            SuperTurret = itemIds[4];
            SuperBelt = itemIds[5];
            SuperSorter = itemIds[6];
            SuperLab = itemIds[7];
            SuperBlackbox = itemIds[8];
            SuperEjector = itemIds[9];
            SuperDefenseStation = itemIds[10];
            TechId = techId;
        }
        public const string NameMiner = "超级采矿机";
        public const string NameAssembler = "超级制造机";
        public const string NameCharger = "远程充电桩";
        public const string NameGenerator = "超级发电机";
        public const string NameTurret = "超级炮台";
        public const string NameBelt = "超级传送带";
        public const string NameSorter = "超级分拣器";
        public const string NameLab = "超级研究站";
        public const string NameBlackbox = "超级黑箱超市";
        public const string NameEjector = "超级电磁-火箭发射器";
        public const string NameDefenseStation = "太空超级防卫站";
        public const string TechName = "改版建筑";
        public const string TechDesc = "解锁本模组全部超级建筑、超级物流设备与超级发射器。";

        // ---- 采矿机 -----------------------------------------------
        public const int MinerMaxKinds = 7;
        public const int MinerMaxDrones = 120;
        public const int MinerMaxItemCount = 10000;
        /// <summary>
        /// Energy constants are in watts. The tune methods write per-tick values equal to watts /
        /// 60; for example, 12000000 / 60 = 200000 for the miner.
        /// </summary>
        public const long MinerWorkEnergy = 12000000;   // 12 MW
        public const long MinerIdleEnergy = 120000;     // 待机 120 kW

        // ---- 发电机 -----------------------------------------------
        public const long GeneratorEnergy = 360000000;  // 360 MW

        // ---- 制造机 -----------------------------------------------
        public const long AssemblerWorkEnergy = 15000000;
        public const long AssemblerIdleEnergy = 1000000;  // 待机 1 MW

        public const int AssemblerSpeed = 50000;    // 5.0x

        // ---- 炮台 ---------------------------------------------------
        public const long TurretWorkEnergy = 3000000;   // 基础 3 MW
        public const long TurretIdleEnergy = 100000;    // 0.1 MW
        public const int TurretBaseDamage = 500;
        public const float TurretSplashRadius = 75f;     // 75 m
        public const int TurretIntervalTicks = 15;       // 0.25 秒
        /// <summary>
        /// Tick counts here assume 60 ticks per second, as the neighbouring comments show. So 15
        /// ticks is 0.25 s, 180 is 3 s and 3600 is 60 s.
        /// </summary>
        public const int TurretIdleThresholdTicks = 180;
        public const int TurretIdlePollTicks = 3600;
        public const float TurretMaxRangeAU = 15f;
        public const float TurretDefaultRangeAU = 3f;
        public const float TurretFreeRangeAU = 1f;       // 超出此范围才额外耗电
        public const long TurretExtraEnergyPerAU = 1000000; // 每超出 1 AU 额外 1 MW

        public const int TurretStickyShots = 5;
        public const float TurretStickyRadius = 300f;
        public const int TurretStickyCandCap = 64;

        public const bool TurretVerboseLog = false;

        // ---- 太空超级防卫站 ---------------------------------------
        public const long DefenseWorkEnergy = 30000000;   // 30 MW
        public const long DefenseIdleEnergy = 2000000;    // 2 MW
        public const int DefenseBaseDamage = 25000;
        public const float DefenseRangeAU = 15f;
        public const float DefenseSplashAU = 1f;
        public const int DefenseIntervalTicks = 300;      // 5 秒
        public const int DefenseIdleThresholdTicks = 900; // 连续 15 秒
        public const int DefenseIdlePollTicks = 27000;
        public const int DefenseLogIntervalTicks = 6000;  // 每 100 秒一次
        public const bool DefenseVerboseLog = false;

        // ---- 采矿倍率 -----------------------------------------------
        public const int MinerMinRate = 50;
        public const int MinerMaxRate = 300;
        public const int MinerDefaultRate = 100;
        public const float MinerSpeedMultiplier = 10f;
        public const float MinerLowStockBonusMultiplier = 90f;
        public const float MinerLowStockRatio = 0.30f;

        // ---- 远程充电桩 -------------------------------------------
        public const float ChargerChargeRadius = 150f;
        public const float ChargerNodeCoverRadius = 15f;

        // ---- 传送带 / 分拣器 ----------------------------------------
        public const int BeltSpeed = 5;
        public const int SorterOneWayTicks = 20000;
        public const int SorterStack = 4;

        // ---- 研究站 -----------------------------------------------
        public const long LabWorkEnergy = 12000000;   // 12 MW
        public const long LabIdleEnergy = 1000000;    // 待机 1 MW
        public const float LabResearchMultiplier = 10f;   // 研究速度 = 矩阵研究站 × 10
        public const int LabMatrixTarget = 20;        // 每种吸收到 20 个后暂停
        public const int LabMatrixMax = 100;          // 最多缓存 100 个

        // ---- 超级黑箱超市 ------------------------------------------
        public const int BlackboxKinds = 12;
        public const int BlackboxDrones = 120;
        public const int BlackboxItemCount = 10000;
        public const long BlackboxWorkEnergy = 90000000;   // 90 MW
        public const long BlackboxIdleEnergy = 2000000;    // 待机 2 MW
        public const int BlackboxSpeedScale = 5;
        public const int BlackboxMaxMachines = 100;

        // ---- 太空容器 ---------------------------------------------
        public const int MaxStationKinds = 12;

        // ---- 超级电磁-火箭发射器 ----------------------------------
        public const int EjectorKinds = 4;
        public const int EjectorItemCount = 10000;
        public const long EjectorWorkEnergy = 30000000;    // 30 MW
        public const long EjectorIdleEnergy = 2000000;     // 待机 2 MW
        /// <summary>
        /// At 60 ticks per second, 120 sails per minute is one every 30 ticks, and 60 rockets per
        /// minute is one every 60 ticks.
        /// </summary>
        public const int SailPerMinute = 120;         // 太阳帆 → 戴森云：120/分钟
        public const int RocketPerMinute = 60;        // 小型运载火箭 → 戴森球自动节点：60/分钟

        // ---- 状态 -------------------------------------------------
        public static bool Injected { get; private set; }
        public static Exception LastError { get; private set; }

        /// <summary>
        /// Both values start at 0 and are set by ChooseSlots. The pickers reuse the current value
        /// while it is still free, so a later injection into a reloaded database tends to keep the
        /// same page and category.
        /// </summary>
        internal static int ItemPage { get; private set; }
        internal static int BuildCategory { get; private set; }

        /// <summary>
        /// Only the IDs for slots 0 to 4, which DoInject builds itself; the other six injectors
        /// read their properties directly. A new array is built on every read, so a loop using
        /// Ids.Length and Ids[k] allocates on each access.
        /// </summary>
        public static int[] Ids
        {
            get { return new int[] { SuperMiner, SuperAssembler, RemoteCharger, SuperGenerator, SuperTurret }; }
        }

        // ---- ID 校验 ----------------------------------------------
        private static bool EnsureConfiguredIdsUsable()
        {
            // A non-empty BuildingsConfig.Error takes precedence over the ID checks. Otherwise
            // DescribeIdProblems runs against the current database. The verdict is cached, so
            // later calls, including calls made after ApplyConfiguredIds, return the first result
            // without checking again.
            if (idsValidated)
                return idsUsable;
            idsValidated = true;
            string problems = BuildingsConfig.Error;
            if (string.IsNullOrEmpty(problems))
                problems = DescribeIdProblems();
            if (string.IsNullOrEmpty(problems))
            {
                idsUsable = true;
                return true;
            }
            Debug.LogError("[EasyBuildings] 配置的 ID 不可用，已放弃注入（不做自动避让）：\n" + problems);
            return false;
        }

        /// <summary>
        /// Collects every problem instead of stopping at the first. Each ID must lie in 1 to 11999,
        /// must not repeat among the eleven buildings, and must not belong to an item already in
        /// the database. A repeated ID is reported once against the first name that used it and is
        /// not looked up again. Returns null when nothing is wrong.
        /// </summary>
        private static string DescribeIdProblems()
        {
            var problems = new List<string>();
            int[] ids = { SuperMiner, SuperAssembler, RemoteCharger, SuperGenerator, SuperTurret, SuperBelt, SuperSorter, SuperLab, SuperBlackbox, SuperEjector, SuperDefenseStation };
            string[] names = { NameMiner, NameAssembler, NameCharger, NameGenerator, NameTurret, NameBelt, NameSorter, NameLab, NameBlackbox, NameEjector, NameDefenseStation };
            var seen = new Dictionary<int, string>();
            for (int k = 0; k < ids.Length; k++)
            {
                int id = ids[k];
                // For example, 12000 fails this range test. 11500 configured for both the miner
                // and the assembler gives one duplicate message that names the assembler first and
                // the miner second.
                if (id <= 0 || id >= 12000)
                {
                    problems.Add(string.Format("{0} 的物品 ID {1} 越界：必须在 1-{2} 之间", names[k], id, 11999));
                }
                else if (seen.TryGetValue(id, out string other))
                {
                    problems.Add(string.Format("{0} 与 {1} 都配置成物品 ID {2}", names[k], other, id));
                }
                else
                {
                    seen.Add(id, names[k]);
                    // Inject checks IsInjectedIntoCurrentLdb before validation, so nothing from
                    // this mod is in the database yet and any match here is another prototype.
                    ItemProto existing = FindItemById(id);
                    if (existing != null)
                        problems.Add(string.Format("{0} 的物品 ID {1} 已被「{2}」占用", names[k], id, existing.Name));
                }
            }
            // Tech IDs of 2000 and above are rejected. AllocTechPosition likewise places the tech
            // only among IDs below 2000.
            if (TechId < 1000 || TechId >= 2000)
            {
                problems.Add(string.Format("科技 ID {0} 越界：必须在 1000-1999 之间（>=2000 会变成升级页科技）", TechId));
            }
            else
            {
                TechProto existingTech = FindTechById(TechId);
                if (existingTech != null)
                    problems.Add(string.Format("科技 ID {0} 已被「{1}」占用", TechId, existingTech.Name));
            }
            if (problems.Count != 0)
                return string.Join("\n", problems.ToArray());
            return null;
        }

        // ---- 配方链接与网格 -----------------------------------------
        private static void LinkRecipes()
        {
            // Makes each built item point back at its main recipe. The recipe goes into
            // item.recipes, and into item.handcrafts when hand-craftable, with no duplicates. The
            // first hand-craftable recipe becomes item.handcraft. Product counts take the first
            // result count, or 1 when ResultCounts is empty; for the default belt recipe that is
            // 10. Items also stop counting as raw.
            for (int k = 0; k < itemProtos.Length; k++)
            {
                ItemProto item = itemProtos[k];
                if (item == null || item.maincraft == null)
                    continue;
                RecipeProto recipe = item.maincraft;
                if (item.recipes == null)
                    item.recipes = new List<RecipeProto>(4);
                if (!item.recipes.Contains(recipe))
                    item.recipes.Add(recipe);
                if (item.handcrafts == null)
                    item.handcrafts = new List<RecipeProto>(4);
                if (recipe.Handcraft && !item.handcrafts.Contains(recipe))
                    item.handcrafts.Add(recipe);
                if (item.handcraft == null && recipe.Handcraft)
                {
                    item.handcraft = recipe;
                    item.handcraftProductCount = recipe.ResultCounts.Length != 0 ? recipe.ResultCounts[0] : 1;
                }
                item.isRaw = false;
                item.maincraftProductCount = recipe.ResultCounts.Length != 0 ? recipe.ResultCounts[0] : 1;
            }
        }

        /// <summary>
        /// Gives each built recipe a free cell on ItemPage. A grid index packs page*1000 + row*100
        /// + column, with rows 1 to 8 and 12 columns, so page 3, row 2, column 5 is 3205. Cells
        /// used by foreign recipes on that page are collected first. This mod's own recipes are
        /// excluded, so their provisional cells never count as taken.
        /// </summary>
        private static void AllocRecipeGridIndexes()
        {
            int page = ItemPage;
            var used = new HashSet<int>();
            foreach (RecipeProto recipe in LDB.recipes.dataArray)
            {
                if (recipe != null && recipe.GridIndex > 0 && recipe.GridIndex / 1000 == page && !IsOurRecipe(recipe))
                    used.Add(recipe.GridIndex);
            }
            int row = 1;
            int column = 1;
            for (int k = 0; k < recipes.Length; k++)
            {
                RecipeProto recipe = recipes[k];
                if (recipe == null)
                    continue;
                int grid = 0;
                // The cursor only moves forward, so recipes fill cells in slot order. For example,
                // on page 3 with 3101 and 3102 taken, the first recipe gets 3103, the cursor moves
                // to column 4, and the next recipe gets 3104. Once all 96 cells are passed, the
                // cell page*1000+812 is assigned without a check.
                while (row <= 8 && grid == 0)
                {
                    int candidate = page * 1000 + row * 100 + column;
                    if (!used.Contains(candidate))
                        grid = candidate;
                    if (++column > 12)
                    {
                        column = 1;
                        row++;
                    }
                }
                if (grid == 0)
                    grid = page * 1000 + 812;
                used.Add(grid);
                recipe.GridIndex = grid;
            }
        }

        /// <summary>
        /// Uses the same packing as the recipe allocator but with 14 columns per row, giving up to
        /// 112 item cells. When no cell is free, the item keeps the GridIndex it already had, which
        /// for the built items is the donor's index.
        /// </summary>
        private static void AllocItemGridIndexes()
        {
            int page = ItemPage;
            var used = new HashSet<int>();
            foreach (ItemProto item in LDB.items.dataArray)
            {
                if (item != null && item.GridIndex > 0 && item.GridIndex / 1000 == page && !IsOurItemId(item.ID))
                    used.Add(item.GridIndex);
            }
            int row = 1;
            int column = 1;
            for (int k = 0; k < itemProtos.Length; k++)
            {
                ItemProto item = itemProtos[k];
                if (item == null)
                    continue;
                int grid = 0;
                while (row <= 8 && grid == 0)
                {
                    int candidate = page * 1000 + row * 100 + column;
                    if (!used.Contains(candidate))
                        grid = candidate;
                    if (++column > 14)
                    {
                        column = 1;
                        row++;
                    }
                }
                if (grid != 0)
                {
                    used.Add(grid);
                    item.GridIndex = grid;
                }
            }
        }

        // ---- 游玩模式 ---------------------------------------------
        private static bool TryResolvePlayModeMaterials(out string error)
        {
            // Pre-flight for play mode, run by Inject before anything is appended. Any of these
            // returns false with a message and leaves the database untouched: an invalid mode, a
            // table rejected by PlayModeTable.Validate, or an ingredient whose names match no
            // item. Mode 0 keeps the built-in recipes and needs no lookup. The fallback of 0 makes
            // an unmatched name return 0, which the <= 0 test catches.
            error = null;
            int mode = PlayModeConfig.Selected;
            if (!PlayModeConfig.IsValid(mode))
            {
                error = "游玩模式配置非法：" + mode + "（有效范围 0-6）";
                return false;
            }
            if (mode == 0)
                return true;
            RecipeSpec[] specs;
            try
            {
                specs = PlayModeTable.Get(mode);
                PlayModeTable.Validate(mode, specs);
            }
            catch (Exception e)
            {
                error = "游玩模式 " + mode + " 数据校验失败：" + e.Message;
                return false;
            }
            for (int k = 0; k < specs.Length; k++)
            {
                RecipeSpec spec = specs[k];
                for (int j = 0; j < spec.Ingredients.Length; j++)
                {
                    MaterialDef material = PlayModeTable.Material(spec.Ingredients[j].Kind);
                    if (FindItemId(material.Chinese, material.English, 0) <= 0)
                    {
                        error = "游玩模式 " + mode + " 缺少材料「" + material.Chinese + " / " + material.English + "」（用于第 " + k + " 条配方），已放弃原型注入。";
                        return false;
                    }
                }
            }
            return true;
        }

        private static void ApplyPlayMode()
        {
            // Replaces the ingredients and output of all eleven recipes with the selected
            // play-mode table. A first pass resolves every ID and count into local arrays and
            // throws on any mismatch. Recipes are written only in the second pass, so a failure
            // leaves every recipe as it was. The name check enforces that spec k describes the
            // item in slot k.
            int mode = PlayModeConfig.Selected;
            if (mode == 0)
            {
                Debug.Log("[EasyBuildings] 游玩模式：0（" + PlayModeConfig.Name(0) + "）——保留旧配方，不覆盖。");
                return;
            }
            RecipeSpec[] specs = PlayModeTable.Get(mode);
            PlayModeTable.Validate(mode, specs);
            // Specs are matched to slots by index, so both slot arrays must keep their full size.
            if (itemProtos.Length != MaxBuildSlot || recipes.Length != MaxBuildSlot)
                throw new Exception("游玩模式配方数量与物品数组不一致");
            int[][] materials = new int[specs.Length][];
            int[][] counts = new int[specs.Length][];
            int[] outputs = new int[specs.Length];
            for (int k = 0; k < specs.Length; k++)
            {
                ItemProto item = itemProtos[k];
                RecipeProto recipe = recipes[k];
                if (item == null || recipe == null)
                    throw new Exception("游玩模式覆盖失败：第 " + k + " 个物品/配方为空");
                if (item.Name != PlayModeTable.ItemName(k))
                    throw new Exception("游玩模式物品顺序不一致：期望 " + PlayModeTable.ItemName(k) + "，实际 " + item.Name);
                RecipeSpec spec = specs[k];
                int[] ids = new int[spec.Ingredients.Length];
                int[] amounts = new int[spec.Ingredients.Length];
                for (int j = 0; j < spec.Ingredients.Length; j++)
                {
                    Ingredient ingredient = spec.Ingredients[j];
                    MaterialDef material = PlayModeTable.Material(ingredient.Kind);
                    int id = FindItemId(material.Chinese, material.English, 0);
                    if (id <= 0)
                        throw new Exception("游玩模式 " + mode + " 缺少材料「" + material.Chinese + " / " + material.English + "」");
                    ids[j] = id;
                    amounts[j] = ingredient.Count;
                }
                materials[k] = ids;
                counts[k] = amounts;
                outputs[k] = spec.OutputCount;
            }
            // Each recipe receives new arrays rather than having the cloned ones edited, so the
            // donor recipe's arrays stay as they were. Preload then runs again at the recipe's own
            // index so its derived data follows the new ingredients. Item links are rebuilt later
            // by RelinkItems.
            for (int k = 0; k < specs.Length; k++)
            {
                RecipeProto recipe = recipes[k];
                recipe.Items = materials[k];
                recipe.ItemCounts = counts[k];
                recipe.Results = new int[] { itemProtos[k].ID };
                recipe.ResultCounts = new int[] { outputs[k] };
                recipe.Preload(recipe.index);
                Debug.Log("[EasyBuildings] 模式 " + mode + "：" + itemProtos[k].Name + " ← " + IngredientText(specs[k].Ingredients) + " → " + outputs[k]);
            }
        }

        /// <summary>
        /// Rewrites the belt description when the index is 5; any other index gets the sorter text.
        /// Both description fields on the item and on the recipe are set. For example, one
        /// ingredient ×2 producing 10 gives the base text, a newline, then '&lt;material&gt;×2 可制造
        /// 10 个超级传送带'.
        /// </summary>
        private static void UpdateTransportDescription(int itemIndex, RecipeSpec spec)
        {
            string baseDesc = itemIndex == 5 ? BeltBaseDesc : SorterBaseDesc;
            string text = baseDesc + "\n" + IngredientText(spec.Ingredients) + " 可制造 " + spec.OutputCount + " 个" + itemProtos[itemIndex].Name;
            itemProtos[itemIndex].Description = text;
            itemProtos[itemIndex].description = text;
            recipes[itemIndex].Description = text;
            recipes[itemIndex].description = text;
        }

        /// <summary>
        /// Joins ingredients as '&lt;Chinese name&gt;×&lt;count&gt;' separated by ' + '. For
        /// example, counts 3 and 2 give 'A×3 + B×2'. Used by the play-mode log line and the
        /// transport descriptions.
        /// </summary>
        private static string IngredientText(Ingredient[] ingredients)
        {
            string[] parts = new string[ingredients.Length];
            for (int k = 0; k < ingredients.Length; k++)
            {
                MaterialDef material = PlayModeTable.Material(ingredients[k].Kind);
                parts[k] = material.Chinese + "×" + ingredients[k].Count;
            }
            return string.Join(" + ", parts);
        }

        /// <summary>
        /// Clears every cached link on the built items, then calls Preload at each item's position
        /// in the database. This derives recipes, handcrafts, maincraft, raw materials and makes
        /// again from the final recipes. DoInject calls it right after ApplyPlayMode. An item
        /// missing from the database aborts with an exception. In play modes above 0 the transport
        /// descriptions are rewritten afterwards.
        /// </summary>
        private static void RelinkItems()
        {
            for (int k = 0; k < itemProtos.Length; k++)
            {
                ItemProto item = itemProtos[k];
                if (item == null)
                    continue;
                item.recipes = null;
                item.handcrafts = null;
                item.handcraft = null;
                item.maincraft = null;
                item.rawMats = null;
                item.makes = null;
                // Array.IndexOf compares references, so this finds the exact object appended
                // earlier. Appends only add at the end, so this is the same position used when the
                // item was first preloaded.
                int index = Array.IndexOf(LDB.items.dataArray, item);
                if (index < 0)
                    throw new Exception("重链失败：物品不在 LDB 中 " + item.Name);
                item.Preload(index);
            }
            if (PlayModeConfig.Selected > 0)
            {
                RecipeSpec[] specs = PlayModeTable.Get(PlayModeConfig.Selected);
                UpdateTransportDescription(5, specs[5]);
                UpdateTransportDescription(6, specs[6]);
            }
            Debug.Log("[EasyBuildings] 物品—配方链接已按最终配方重链。");
        }

        // ---- 归属判断 ---------------------------------------------
        internal static bool IsOurItemId(int itemId)
        {
            // Decides ownership from the slot arrays: true only when a non-null built item has
            // this ID. Before the first build every slot is null, so every ID counts as foreign.
            // Zero and negative IDs are never ours.
            if (itemId <= 0)
                return false;
            for (int k = 0; k < itemProtos.Length; k++)
            {
                ItemProto item = itemProtos[k];
                if (item != null && item.ID == itemId)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// A recipe counts as this mod's when its first result is a built item. Recipes with no
        /// results are foreign.
        /// </summary>
        private static bool IsOurRecipe(RecipeProto recipe)
        {
            if (recipe == null || recipe.Results == null || recipe.Results.Length == 0)
                return false;
            return IsOurItemId(recipe.Results[0]);
        }

        /// <summary>
        /// Unlike IsOurItemId, the catalog checks compare against the configured IDs, so they work
        /// before anything is built. IsOurs excludes the belt and sorter, IsOurTransport matches
        /// only those two, and IsTickableProto matches every slot except the assembler and belt.
        /// </summary>
        public static bool IsOurs(int itemId)
        {
            return HasFlag(itemId, entry => entry.Ours);
        }

        public static bool IsOurTransport(int itemId)
        {
            return HasFlag(itemId, entry => entry.Transport);
        }

        internal static bool IsTickableProto(int protoId)
        {
            return HasFlag(protoId, entry => entry.Tickable);
        }

        /// <summary>
        /// Linear scan of the eleven catalog entries. The delegate is evaluated for each entry, so
        /// a changed configured ID is seen immediately. An ID that matches no entry, or only
        /// entries whose flag is false, gives false.
        /// </summary>
        private static bool HasFlag(int itemId, Func<CatalogEntry, bool> flag)
        {
            for (int k = 0; k < Catalog.Length; k++)
            {
                CatalogEntry entry = Catalog[k];
                if (entry.ItemId() == itemId && flag(entry))
                    return true;
            }
            return false;
        }

        // ---- 专属页与建造类别 ---------------------------------------
        internal static void ChooseSlots()
        {
            // The page is picked before the category, and both scans read the whole item database.
            // Any exception falls back to page 3 and category 12 with a warning, so DoInject
            // always continues with some slot.
            try
            {
                ItemPage = PickItemPage();
                BuildCategory = PickBuildCategory();
                Debug.Log("[EasyBuildings] 专属页：物品/配方 GridIndex 页 " + ItemPage + "，建造菜单类别 " + BuildCategory + "。");
            }
            catch (Exception e)
            {
                ItemPage = DefaultItemPage;
                BuildCategory = DefaultBuildCategory;
                Debug.LogWarning("[EasyBuildings] 专属页号分配失败，退回默认值：页 " + ItemPage + "、类别 " + BuildCategory + "。\n" + e.Message);
            }
        }

        /// <summary>
        /// A page counts as used when a foreign item or recipe has a grid index on it (index /
        /// 1000, so 2805 means page 2) or a CommonAPI tab has that number; indexes below 1000 are
        /// ignored. Preference order: the current page if it is at least 3 and free, then the first
        /// free page in 3 to 15, then in 16 to 99, and finally page 3 even though it is taken. On
        /// the first call the current page is 0, so it is never kept.
        /// </summary>
        private static int PickItemPage()
        {
            var used = new HashSet<int>();
            foreach (ItemProto item in LDB.items.dataArray)
            {
                if (item != null && item.GridIndex >= 1000 && !IsOurItemId(item.ID))
                    used.Add(item.GridIndex / 1000);
            }
            foreach (RecipeProto recipe in LDB.recipes.dataArray)
            {
                if (recipe != null && recipe.GridIndex >= 1000 && !IsOurRecipe(recipe))
                    used.Add(recipe.GridIndex / 1000);
            }
            AddCommonAPITabs(used);
            if (ItemPage >= MinFreePage && !used.Contains(ItemPage))
                return ItemPage;
            for (int page = MinFreePage; page <= MaxFreePage; page++)
            {
                if (!used.Contains(page))
                    return page;
            }
            for (int page = 16; page <= 99; page++)
            {
                if (!used.Contains(page))
                {
                    Debug.LogWarning("[EasyBuildings] 物品选择器 3..15 页都被占用，专属页退到第 " + page + " 页。");
                    return page;
                }
            }
            Debug.LogWarning("[EasyBuildings] 找不到空页，专属页退回第 " + DefaultItemPage + " 页（可能与其它模组重叠）。");
            return DefaultItemPage;
        }

        /// <summary>
        /// Categories are BuildIndex / 100 of foreign items with a BuildIndex, counting only 12 and
        /// above; for example, 1304 gives category 13. The current category is kept if it lies in
        /// 12 to 15 and is free. Otherwise the first free one in that range wins, and when all four
        /// are taken category 15 is reused with a warning.
        /// </summary>
        private static int PickBuildCategory()
        {
            var used = new HashSet<int>();
            foreach (ItemProto item in LDB.items.dataArray)
            {
                if (item != null && item.BuildIndex > 0 && !IsOurItemId(item.ID))
                {
                    int category = item.BuildIndex / 100;
                    if (category >= MinFreeCategory)
                        used.Add(category);
                }
            }
            if (BuildCategory >= MinFreeCategory && BuildCategory <= MaxFreeCategory && !used.Contains(BuildCategory))
                return BuildCategory;
            for (int category = MinFreeCategory; category <= MaxFreeCategory; category++)
            {
                if (!used.Contains(category))
                    return category;
            }
            Debug.LogWarning("[EasyBuildings] 建造菜单类别 12..15 都被占用，沿用第 " + MaxFreeCategory + " 类（可能与其它模组重叠）。");
            return MaxFreeCategory;
        }

        /// <summary>
        /// Finds a loaded assembly whose name contains CommonAPI, ignoring case, and calls its
        /// TabSystem.GetAllTabs through reflection. Every positive tabIndex is marked as a used
        /// page. Each step that finds nothing returns quietly, and any exception is logged and
        /// treated as no tabs, so injection never depends on that library being present.
        /// </summary>
        private static void AddCommonAPITabs(HashSet<int> used)
        {
            try
            {
                Type tabSystem = null;
                Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
                for (int k = 0; k < assemblies.Length && tabSystem == null; k++)
                {
                    Assembly assembly = assemblies[k];
                    if (assembly == null)
                        continue;
                    string name = assembly.GetName().Name;
                    if (name != null && name.IndexOf("CommonAPI", StringComparison.OrdinalIgnoreCase) >= 0)
                        tabSystem = assembly.GetType("CommonAPI.Systems.TabSystem", false);
                }
                if (tabSystem == null)
                    return;
                MethodInfo getAllTabs = tabSystem.GetMethod("GetAllTabs", BindingFlags.Public | BindingFlags.Static);
                if (getAllTabs == null)
                    return;
                Array tabs = getAllTabs.Invoke(null, null) as Array;
                if (tabs == null)
                    return;
                FieldInfo tabIndexField = null;
                for (int k = 0; k < tabs.Length; k++)
                {
                    object tab = tabs.GetValue(k);
                    if (tab == null)
                        continue;
                    // The field is looked up once, from the first non-null tab, and reused for the
                    // rest. If that tab type has no public tabIndex field, the whole scan stops.
                    if (tabIndexField == null)
                        tabIndexField = tab.GetType().GetField("tabIndex", BindingFlags.Instance | BindingFlags.Public);
                    if (tabIndexField == null)
                        return;
                    object value = tabIndexField.GetValue(tab);
                    if (value is int tabIndex && tabIndex > 0)
                        used.Add(tabIndex);
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[EasyBuildings] 读取 CommonAPI 页签失败（按无占用处理）：" + e.Message);
            }
        }

        // ---- 注入入口 ---------------------------------------------
        public static void Inject()
        {
            // Can be called repeatedly. The database must be loaded. A database that already holds
            // this session's items only sets Injected. ID validation and the material pre-flight
            // run before DoInject, so their failures leave the database untouched. Exceptions from
            // DoInject go to LastError and Injected is not set, but appends made before the throw
            // stay in the database.
            if (LDB.items == null || LDB.items.dataArray == null)
                return;
            if (IsInjectedIntoCurrentLdb())
            {
                Injected = true;
                return;
            }
            if (!EnsureConfiguredIdsUsable())
                return;
            if (!TryResolvePlayModeMaterials(out string error))
            {
                LastError = new Exception(error);
                Debug.LogError("[EasyBuildings] " + error);
                return;
            }
            try
            {
                DoInject();
                Injected = true;
            }
            catch (Exception e)
            {
                LastError = e;
                Debug.LogError("[EasyBuildings] 注入原型失败：\n" + e);
            }
        }

        /// <summary>
        /// Detects an injected database by reference, looking for the exact ItemProto object stored
        /// in slot 0. An item array without that object, such as a newly loaded one, gets a fresh
        /// injection, which creates new prototypes and overwrites the slot arrays.
        /// </summary>
        private static bool IsInjectedIntoCurrentLdb()
        {
            ItemProto first = itemProtos[0];
            if (first == null)
                return false;
            foreach (ItemProto item in LDB.items.dataArray)
            {
                if (item == first)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Steps run in an order that later steps depend on. Slots are chosen before any build
        /// index or grid cell. The first five buildings come before the six SimpleInjection ones,
        /// because the defense station clones the slot 4 item. Linking and grid allocation wait
        /// until every slot is filled. Play-mode recipes are applied after the tech, then items are
        /// relinked. A missing donor throws and stops everything after it.
        /// </summary>
        private static void DoInject()
        {
            ChooseSlots();
            ItemProto[] items = LDB.items.dataArray;
            // The miner model and generator donors are first looked up by name. In the loop, the
            // vein collector, Gatling turret, charger node and geothermal generator each take the
            // first match. The assembler takes the fastest one with assemblerSpeed of at least
            // 30000. The miner model falls back to a powered non-collector miner only when the
            // name lookup failed.
            ItemProto minerModelDonor = FindItemByName("大型采矿机", "Advanced Mining Machine");
            ItemProto assemblerDonor = null;
            ItemProto chargerDonor = null;
            ItemProto generatorDonor = FindItemByName("人造恒星", "Artificial Star");
            ItemProto veinCollector = null;
            ItemProto turretDonor = null;
            foreach (ItemProto item in items)
            {
                if (item == null || item.ID <= 0)
                    continue;
                PrefabDesc desc = item.prefabDesc;
                if (desc == null)
                    continue;
                if (desc.isVeinCollector && veinCollector == null)
                    veinCollector = item;
                if (desc.isTurret && desc.turretType == ETurretType.Gatling && turretDonor == null)
                    turretDonor = item;
                if (minerModelDonor == null && desc.minerType != EMinerType.None && !desc.isVeinCollector && desc.isPowerConsumer)
                {
                    if (minerModelDonor == null || item.HpMax > minerModelDonor.HpMax)
                        minerModelDonor = item;
                }
                if (desc.isAssembler && desc.assemblerSpeed >= 30000)
                {
                    if (assemblerDonor == null || desc.assemblerSpeed > assemblerDonor.prefabDesc.assemblerSpeed)
                        assemblerDonor = item;
                }
                if (desc.isPowerNode && desc.isPowerCharger && chargerDonor == null)
                    chargerDonor = item;
                if (desc.isPowerGen && desc.geothermal && generatorDonor == null)
                    generatorDonor = item;
            }
            // The miner model and the vein collector stand in for each other. The model clone
            // comes from minerModelDonor and the item clone from veinCollector, so if only one
            // exists it serves both roles.
            if (minerModelDonor == null)
                minerModelDonor = veinCollector;
            if (veinCollector == null)
                veinCollector = minerModelDonor;
            if (assemblerDonor == null)
                throw new Exception("找不到制造台原型");
            if (chargerDonor == null)
                throw new Exception("找不到无线输电塔原型");
            if (generatorDonor == null)
                throw new Exception("找不到地热发电站原型");
            if (turretDonor == null)
                throw new Exception("找不到高斯炮塔原型");
            Debug.Log(string.Format("[EasyBuildings] 原型来源：采矿={0}(模型{1}) 制造={2} 充电={3} 发电={4} 炮台={5}",
                veinCollector.Name, minerModelDonor.Name, assemblerDonor.Name, chargerDonor.Name, generatorDonor.Name, turretDonor.Name));

            // Model donors in slot order. Each one is cloned under a new model ID, renamed,
            // appended and preloaded, then its prefab is retuned. models[k].model = ... writes
            // into the array element itself, because indexing a struct array yields the element,
            // not a copy.
            ModelDef[] models = new ModelDef[]
            {
                new ModelDef { src = minerModelDonor, name = NameMiner },
                new ModelDef { src = assemblerDonor, name = NameAssembler },
                new ModelDef { src = chargerDonor, name = NameCharger },
                new ModelDef { src = generatorDonor, name = NameGenerator },
                new ModelDef { src = turretDonor, name = NameTurret },
            };
            // Reserves five free model IDs counting up from the current model count; see
            // AllocModelIds.
            int[] modelIds = AllocModelIds(models.Length);
            for (int k = 0; k < models.Length; k++)
            {
                ModelProto donorModel = LDB.models.modelArray[models[k].src.ModelIndex];
                if (donorModel == null)
                    throw new Exception("模型为空: " + models[k].src.Name);
                ModelProto model = Clone(donorModel);
                model.ID = modelIds[k];
                model.OverrideName = models[k].name;
                // MemberwiseClone would keep the donor's prefabDesc reference. After clearing it,
                // Preload must supply one, and a null result aborts with the prefab path.
                model.prefabDesc = null;
                AppendModel(model);
                model.Preload();
                if (model.prefabDesc == null)
                    throw new Exception("模型预加载失败: " + model.PrefabPath);
                // Sub IDs are 200 + slot: 200 to 204 here and 205 to 210 for the SimpleInjection
                // buildings. The same value is set on the model's prefab and on the item, keeping
                // the two paired per building.
                model.prefabDesc.subId = 200 + k;
                models[k].model = model;
                models[k].modelId = modelIds[k];
            }
            // Tuning writes to the clone's preloaded prefab. For example, the miner's 200000 per
            // tick × 60 = 12 MW, which matches MinerWorkEnergy.
            TuneMiner(models[0].model.prefabDesc);
            TuneAssembler(models[1].model.prefabDesc);
            TuneCharger(models[2].model.prefabDesc);
            TuneGenerator(models[3].model.prefabDesc);
            TuneTurret(models[4].model.prefabDesc);

            ItemProto[] itemDonors = new ItemProto[] { veinCollector, assemblerDonor, chargerDonor, generatorDonor, turretDonor };
            string[] names = new string[] { NameMiner, NameAssembler, NameCharger, NameGenerator, NameTurret };
            string[] descriptions = new string[]
            {
                "全星球范围开采所有矿脉（300% 开采、50% 矿脉消耗），最多仓储 7 种物品，每种至多累计采出 10000；\n位于气态/液态巨星卫星时同时采集巨星资源，有海洋的星球还能采海洋液体。\n自带 20 架内置物流运输机（不可取出），还可手动放入 100 架（行星内供需），也可用传送带导出。",
                "支持制造/冶炼/化工/分馏/粒子对撞配方，5.0x 制造速率。\n和其他制造台一样，原料用分拣器/传送带送进来，产物堆在自身产出格等分拣器取走。",
                "使用电网空闲电力为机甲充电。",
                "吸收地热向电网提供 360MW 电力。",
                "每 0.25 秒对范围内最近的敌人打出 500 点爆炸伤害（享受爆炸/能量伤害科技加成），\n并以落点为中心对 75m 内所有敌人造成全额伤害。\n默认 3AU 内仅打地面敌人，可在面板调整范围与是否打中继站/宇宙单位；\n运行 3MW，待机 100kW，超过 1AU 每 AU 额外 1MW。",
            };
            int[] buildIndices = AllocBuildIndices(itemDonors);
            // Item clones keep the donor's fields, then override identity, model, sub ID, build
            // slot and unlock state. HpMax is raised to at least 800. GridIndex starts as the
            // donor's until AllocItemGridIndexes replaces it. Each item is preloaded at its
            // just-appended position, the last index of the item array.
            for (int k = 0; k < Ids.Length; k++)
            {
                ItemProto donor = itemDonors[k];
                ItemProto item = Clone(donor);
                item.ID = Ids[k];
                item.Name = names[k];
                item.Description = descriptions[k];
                item.ModelIndex = models[k].modelId;
                item.ModelCount = 1;
                item.SubID = 200 + k;
                item.CanBuild = true;
                item.UnlockKey = 0;
                item.PreTechOverride = 0;
                item.BuildIndex = buildIndices[k];
                item.GridIndex = donor.GridIndex;
                item.HpMax = Math.Max(donor.HpMax, 800);
                item.IconPath = models[k].src.IconPath;
                AppendItem(item);
                item.Preload(LDB.items.dataArray.Length - 1);
                itemProtos[k] = item;
            }

            // Ingredients are looked up by Chinese or English name. The third argument is returned
            // when no item matches.
            int ironIngot = FindItemId("铁块", "Iron Ingot", 1101);
            int copperIngot = FindItemId("铜块", "Copper Ingot", 1104);
            int circuitBoard = FindItemId("电路板", "Circuit Board", 1106);
            int[][] materials = new int[][]
            {
                new int[] { ironIngot, copperIngot, circuitBoard },
                new int[] { ironIngot, copperIngot, circuitBoard },
                new int[] { ironIngot, copperIngot, circuitBoard },
                new int[] { ironIngot, copperIngot, circuitBoard },
                new int[] { ironIngot, copperIngot, circuitBoard },
            };
            // Default recipes cost 3 iron, 3 copper and a per-slot circuit count, and yield one
            // item with TimeSpend 2. For example, the assembler in slot 1 costs 3 + 3 + 4. All of
            // them are hand-craftable. GridIndex 2801 + k is provisional and is overwritten by
            // AllocRecipeGridIndexes.
            int[] circuitCounts = new int[] { 3, 4, 2, 1, 4 };
            int[] recipeIds = AllocRecipeIds(Ids.Length);
            for (int k = 0; k < Ids.Length; k++)
            {
                RecipeProto donorRecipe = itemDonors[k].maincraft;
                // When the donor has a main recipe it is cloned, keeping fields such as Type.
                // Otherwise a new recipe is used, and a None type becomes Assemble.
                RecipeProto recipe = donorRecipe != null ? Clone(donorRecipe) : new RecipeProto();
                recipe.ID = recipeIds[k];
                recipe.Name = itemProtos[k].Name;
                recipe.Description = itemProtos[k].Description;
                recipe.Items = materials[k];
                recipe.ItemCounts = new int[] { 3, 3, circuitCounts[k] };
                recipe.Results = new int[] { Ids[k] };
                recipe.ResultCounts = new int[] { 1 };
                recipe.TimeSpend = 2;
                recipe.Handcraft = true;
                recipe.Explicit = true;
                recipe.GridIndex = 2801 + k;
                if (recipe.Type == ERecipeType.None)
                    recipe.Type = ERecipeType.Assemble;
                AppendRecipe(recipe);
                recipe.Preload(LDB.recipes.dataArray.Length - 1);
                itemProtos[k].maincraft = recipe;
                recipes[k] = recipe;
            }

            // These injectors fill slots 5 to 10, and each returns the recipe IDs it created. They
            // are concatenated below in slot order so the tech unlocks all eleven.
            int[] transportRecipes = InjectTransport();
            int[] labRecipes = InjectLab();
            int[] blackboxRecipes = InjectBlackbox();
            int[] ejectorRecipes = InjectEjector();
            int[] defenseRecipes = InjectDefenseStation();
            // The total length is 5 + 2 + 1 + 1 + 1 + 1 = 11 recipe IDs.
            int[] allRecipes = new int[recipeIds.Length + transportRecipes.Length + labRecipes.Length + blackboxRecipes.Length + ejectorRecipes.Length + defenseRecipes.Length];
            int offset = 0;
            Array.Copy(recipeIds, 0, allRecipes, offset, recipeIds.Length);
            offset += recipeIds.Length;
            Array.Copy(transportRecipes, 0, allRecipes, offset, transportRecipes.Length);
            offset += transportRecipes.Length;
            Array.Copy(labRecipes, 0, allRecipes, offset, labRecipes.Length);
            offset += labRecipes.Length;
            Array.Copy(blackboxRecipes, 0, allRecipes, offset, blackboxRecipes.Length);
            offset += blackboxRecipes.Length;
            Array.Copy(ejectorRecipes, 0, allRecipes, offset, ejectorRecipes.Length);
            offset += ejectorRecipes.Length;
            Array.Copy(defenseRecipes, 0, allRecipes, offset, defenseRecipes.Length);

            // Linking needs every slot filled. Grid allocation relies on IsOurItemId and
            // IsOurRecipe recognising all built prototypes, so their provisional cells are not
            // treated as taken.
            LinkRecipes();
            AllocRecipeGridIndexes();
            AllocItemGridIndexes();
            Debug.Log("[EasyBuildings] 注入完成：" + string.Join(", ", names) + ", 超级传送带, 超级分拣器, 超级研究站, 超级黑箱超市, 超级电磁-火箭发射器, 太空超级防卫站");
            // The tech is added before play-mode recipes replace the ingredients. ApplyPlayMode
            // preloads each recipe again, RelinkItems rebuilds item links from the final recipes,
            // and VerifyMaincrafts reports any item left without a main recipe.
            InjectTech(allRecipes);
            ApplyPlayMode();
            RelinkItems();
            VerifyMaincrafts();
        }

        /// <summary>
        /// Logs an error for each built item whose maincraft is still null after relinking. It does
        /// not throw, so the injection still counts as successful.
        /// </summary>
        private static void VerifyMaincrafts()
        {
            for (int k = 0; k < itemProtos.Length; k++)
            {
                ItemProto item = itemProtos[k];
                if (item != null && item.maincraft == null)
                    Debug.LogError("[EasyBuildings] 物品「" + item.Name + "」没有 maincraft，双击打开合成器会没有反应。");
            }
        }

        // ---- 模型调参 ---------------------------------------------
        private static void TuneMiner(PrefabDesc d)
        {
            // Turns the miner model into a station-like building. Mining flags and water types are
            // cleared, and capacity comes from the Miner constants: 7 kinds, 10000 each, 120
            // drones and no ships. 2000 per tick is the 120 kW idle figure.
            d.minerType = EMinerType.None;
            d.minerPeriod = 0;
            d.isVeinCollector = false;
            d.veinMiner = false;
            d.oilMiner = false;
            d.waterTypes = new int[0];
            d.isPowerConsumer = true;
            d.workEnergyPerTick = 200000L;
            d.idleEnergyPerTick = 2000L;
            d.isStation = true;
            d.stationMaxItemCount = MinerMaxItemCount;
            d.stationMaxItemKinds = MinerMaxKinds;
            d.stationMaxDroneCount = MinerMaxDrones;
            d.stationMaxShipCount = 0;
            d.stationCollectSpeed = 30;
        }

        private static void TuneAssembler(PrefabDesc d)
        {
            // Assembler speed 50000 is the value labelled 5.0x. 250000 per tick is 15 MW running
            // and 16666 is about 1 MW idle, matching the Assembler constants.
            d.isAssembler = true;
            d.assemblerSpeed = AssemblerSpeed;
            d.assemblerRecipeType = ERecipeType.Assemble;
            d.isPowerConsumer = true;
            d.workEnergyPerTick = 250000L;
            d.idleEnergyPerTick = 16666L;
        }

        private static void TuneCharger(PrefabDesc d)
        {
            // Cover radius comes from ChargerChargeRadius (150) and connect distance is 120. 16666
            // per tick is about 1 MW running and 1666 about 0.1 MW idle.
            d.isPowerNode = true;
            d.isPowerCharger = true;
            d.powerCoverRadius = ChargerChargeRadius;
            d.powerConnectDistance = 120f;
            d.isPowerConsumer = true;
            d.workEnergyPerTick = 16666L;
            d.idleEnergyPerTick = 1666L;
        }

        private static void TuneGenerator(PrefabDesc d)
        {
            // All terrain-driven generation sources are switched off and windForcedPower is set.
            // 6000000 per tick × 60 = 360 MW, equal to GeneratorEnergy. The generator does not
            // consume power.
            d.isPowerGen = true;
            d.geothermal = false;
            d.photovoltaic = false;
            d.gammaRayReceiver = false;
            d.windForcedPower = true;
            d.genEnergyPerTick = 6000000L;
            d.isPowerConsumer = false;
            d.fuelMask = 4;
        }

        private static void TuneTurret(PrefabDesc d)
        {
            // The model keeps the Gatling type, but isTurret and the station, node, assembler and
            // battle-base flags are cleared. 50000 per tick is 3 MW and 1666 about 100 kW, the
            // TurretWorkEnergy and TurretIdleEnergy values.
            d.isTurret = false;
            d.turretType = ETurretType.Gatling;
            d.turretDamageScale = 1f;
            d.isPowerConsumer = true;
            d.workEnergyPerTick = 50000L;
            d.idleEnergyPerTick = 1666L;
            d.isPowerNode = false;
            d.isStation = false;
            d.isAssembler = false;
            d.isBattleBase = false;
        }

        // ---- 物流 -------------------------------------------------
        private static int[] InjectTransport()
        {
            // The belt donor is the fastest belt and the sorter donor is the highest-grade
            // inserter. The log reports belt speed × 6 as items per minute. Each donor serves as
            // both model and item donor, and the results fill slots 5 and 6.
            ItemProto beltDonor = null;
            ItemProto sorterDonor = null;
            foreach (ItemProto item in LDB.items.dataArray)
            {
                if (item == null || item.ID <= 0 || item.prefabDesc == null)
                    continue;
                PrefabDesc desc = item.prefabDesc;
                if (desc.isBelt)
                {
                    if (beltDonor == null || desc.beltSpeed > beltDonor.prefabDesc.beltSpeed)
                        beltDonor = item;
                }
                if (desc.isInserter)
                {
                    if (sorterDonor == null || desc.inserterGrade > sorterDonor.prefabDesc.inserterGrade)
                        sorterDonor = item;
                }
            }
            if (beltDonor == null)
                throw new Exception("找不到传送带原型");
            if (sorterDonor == null)
                throw new Exception("找不到分拣器原型");
            Debug.Log(string.Format("[EasyBuildings] 物流原型来源：传送带={0}(速度{1}, {2}/min) 分拣器={3}(等级{4})",
                beltDonor.Name, beltDonor.prefabDesc.beltSpeed, beltDonor.prefabDesc.beltSpeed * 6, sorterDonor.Name, sorterDonor.prefabDesc.inserterGrade));
            ItemProto[] donors = new ItemProto[] { beltDonor, sorterDonor };
            string[] names = new string[] { NameBelt, NameSorter };
            string[] descriptions = new string[]
            {
                "运送速率与极速传送带一致（1800/分钟，堆叠后 7200/分钟）。\n1 铁块可制造 10 个。",
                "运送效率 7200/分钟（1~3 格），输出自动堆叠为 4、输入自动解包，与升级后的集装分拣器一致。\n1 铁块可制造 4 个。",
            };
            int[] itemIds = new int[] { SuperBelt, SuperSorter };
            // One iron ingot makes 10 belts or 4 sorters, as the descriptions state.
            int[] resultCounts = new int[] { 10, 4 };
            int ironIngot = FindItemId("铁块", "Iron Ingot", 1101);
            int[] recipeIds = new int[2];
            for (int k = 0; k < 2; k++)
            {
                // isBelt is declared inside the loop body, so each lambda captures its own
                // variable. TuneModel also runs inside injection.Inject before the next iteration
                // starts.
                bool isBelt = k == 0;
                int slot = 5 + k;
                var injection = new SimpleInjection
                {
                    Name = names[k],
                    Description = descriptions[k],
                    ModelDonor = donors[k],
                    ItemDonor = donors[k],
                    ModelSubId = 205 + k,
                    ItemId = itemIds[k],
                    ItemSlot = slot,
                    RecipeSlot = slot,
                    Materials = new int[] { ironIngot },
                    Counts = new int[] { 1 },
                    ResultCount = resultCounts[k],
                    RecipeGridIndex = 2821 + k,
                    TuneModel = d =>
                    {
                        // Belts get speed 5. Sorters get grade 4, one-way time 20000, stacking
                        // enabled and a stack size of 4.
                        if (isBelt)
                        {
                            d.isBelt = true;
                            d.beltSpeed = BeltSpeed;
                            return;
                        }
                        d.isInserter = true;
                        d.inserterGrade = 4;
                        d.inserterSTT = SorterOneWayTicks;
                        d.inserterCanStack = true;
                        d.inserterStackSize = SorterStack;
                    },
                };
                recipeIds[k] = injection.Inject();
            }
            return recipeIds;
        }

        // ---- 研究站 -----------------------------------------------
        private static int[] InjectLab()
        {
            // The donor is the lab with the highest research speed among labs whose speed is not
            // at or below zero. The closure below captures this donor for TuneLab.
            ItemProto donor = null;
            foreach (ItemProto item in LDB.items.dataArray)
            {
                if (item == null || item.ID <= 0 || item.prefabDesc == null)
                    continue;
                PrefabDesc desc = item.prefabDesc;
                if (desc.isLab && !(desc.labResearchSpeed <= 0f))
                {
                    if (donor == null || desc.labResearchSpeed > donor.prefabDesc.labResearchSpeed)
                        donor = item;
                }
            }
            if (donor == null)
                throw new Exception("找不到矩阵研究站原型");
            Debug.Log(string.Format("[EasyBuildings] 研究站原型来源：{0}(研究速度{1})", donor.Name, donor.prefabDesc.labResearchSpeed));
            int ironIngot = FindItemId("铁块", "Iron Ingot", 1101);
            int copperIngot = FindItemId("铜块", "Copper Ingot", 1104);
            var injection = new SimpleInjection
            {
                Name = NameLab,
                Description = "只有研究模式，研究速度是矩阵研究站的 10 倍（享受科技研究速度加成），耗电 12MW。\n每秒自动从全星球的物流站、制造台与研究站产出缓存、箱子、玩家背包吸收各种矩阵，\n每种吸收到 20 个后暂停，最多缓存 100 个；堆叠时只有最底层吸收。",
                ModelDonor = donor,
                ItemDonor = donor,
                ModelSubId = 207,
                ItemSubId = 207,
                ItemId = SuperLab,
                ItemSlot = 7,
                RecipeSlot = 7,
                Materials = new int[] { ironIngot, copperIngot },
                Counts = new int[] { 8, 6 },
                RecipeGridIndex = 2831,
                TuneModel = d => TuneLab(d, donor.prefabDesc),
            };
            return new int[] { injection.Inject() };
        }

        /// <summary>
        /// Research speed is the donor's speed × 10, and assembling is disabled with
        /// labAssembleSpeed 0. 200000 per tick is 12 MW and 16666 about 1 MW, matching the Lab
        /// constants.
        /// </summary>
        private static void TuneLab(PrefabDesc d, PrefabDesc src)
        {
            d.isLab = true;
            d.labAssembleSpeed = 0;
            d.labResearchSpeed = src.labResearchSpeed * LabResearchMultiplier;
            d.isPowerConsumer = true;
            d.workEnergyPerTick = 200000L;
            d.idleEnergyPerTick = 16666L;
            d.isAssembler = false;
            d.isStation = false;
            d.isTurret = false;
        }

        // ---- 黑箱超市 ---------------------------------------------
        private static int[] InjectBlackbox()
        {
            // The donor is the planetary (non-stellar) station with the most item kinds. IsOurs
            // keeps catalog items out of the choice.
            ItemProto donor = null;
            foreach (ItemProto item in LDB.items.dataArray)
            {
                if (item == null || item.ID <= 0 || item.prefabDesc == null)
                    continue;
                PrefabDesc desc = item.prefabDesc;
                if (!IsOurs(item.ID) && desc.isStation && !desc.isStellarStation)
                {
                    if (donor == null || desc.stationMaxItemKinds > donor.prefabDesc.stationMaxItemKinds)
                        donor = item;
                }
            }
            if (donor == null)
                throw new Exception("找不到行星内物流站原型");
            Debug.Log(string.Format("[EasyBuildings] 黑箱超市原型来源：{0}(仓储格{1})", donor.Name, donor.prefabDesc.stationMaxItemKinds));
            int ironIngot = FindItemId("铁块", "Iron Ingot", 1101);
            int copperIngot = FindItemId("铜块", "Copper Ingot", 1104);
            var injection = new SimpleInjection
            {
                Name = NameBlackbox,
                Description = "在面板里选一个目标产物，自动把它的整条配方链拆成基础原料：\n只要往 12 个仓储格里供应配方缺的原料，就会按 5.0x 直接产出目标产物。\n行星内供需，自带 20 架内置物流运输机（不可取出）；运行 90MW，待机 2MW。",
                ModelDonor = donor,
                ItemDonor = donor,
                ModelSubId = 208,
                ItemSubId = 208,
                ItemId = SuperBlackbox,
                ItemSlot = 8,
                RecipeSlot = 8,
                Materials = new int[] { ironIngot, copperIngot },
                Counts = new int[] { 10, 8 },
                RecipeGridIndex = 2841,
                TuneModel = d => TuneBlackbox(d, donor.prefabDesc),
            };
            return new int[] { injection.Inject() };
        }

        /// <summary>
        /// A station with 12 kinds, 10000 per kind, 120 drones and no ships. 1500000 per tick is 90
        /// MW and 33333 about 2 MW idle.
        /// </summary>
        private static void TuneBlackbox(PrefabDesc d, PrefabDesc src)
        {
            d.isStation = true;
            d.isStellarStation = false;
            d.stationMaxItemKinds = BlackboxKinds;
            d.stationMaxItemCount = BlackboxItemCount;
            d.stationMaxDroneCount = BlackboxDrones;
            d.stationMaxShipCount = 0;
            d.isPowerConsumer = true;
            d.workEnergyPerTick = 1500000L;
            d.idleEnergyPerTick = 33333L;
            d.isAssembler = false;
            d.isLab = false;
            d.isTurret = false;
        }

        // ---- 发射器 -----------------------------------------------
        private static int[] InjectEjector()
        {
            // The first ejector in database order is the donor. Sail and rocket IDs are resolved
            // here before the log and description are built; they fall back to 1501 and 1502 when
            // the names match nothing.
            ItemProto donor = null;
            foreach (ItemProto item in LDB.items.dataArray)
            {
                if (item != null && item.ID > 0 && item.prefabDesc != null && item.prefabDesc.isEjector)
                {
                    donor = item;
                    break;
                }
            }
            if (donor == null)
                throw new Exception("找不到电磁轨道弹射器原型");
            SailItemId = FindItemId("太阳帆", "Solar Sail", 1501);
            RocketItemId = FindItemId("小型运载火箭", "Small Carrier Rocket", 1502);
            Debug.Log(string.Format("[EasyBuildings] 发射器原型来源：{0}(太阳帆={1} 火箭={2})", donor.Name, SailItemId, RocketItemId));
            int ironIngot = FindItemId("铁块", "Iron Ingot", 1101);
            int copperIngot = FindItemId("铜块", "Copper Ingot", 1104);
            var injection = new SimpleInjection
            {
                Name = NameEjector,
                Description = "用分拣器或传送带给它供应太阳帆与小型运载火箭，它就会自动发射：\n太阳帆 120 个/分钟（射向戴森云轨道），小型运载火箭 60 个/分钟（射向戴森球自动节点）。\n需要在戴森云里至少设一条启用中的轨道、并在戴森球里至少有一个自动节点。\n运行 30MW，待机 2MW。",
                ModelDonor = donor,
                ItemDonor = donor,
                ModelSubId = 209,
                ItemSubId = 209,
                ItemId = SuperEjector,
                ItemSlot = 9,
                RecipeSlot = 9,
                Materials = new int[] { ironIngot, copperIngot },
                Counts = new int[] { 12, 10 },
                RecipeGridIndex = 2851,
                TuneModel = TuneEjector,
            };
            return new int[] { injection.Inject() };
        }

        /// <summary>
        /// Ejector and silo flags are removed, and the model becomes a planetary station with 4
        /// kinds of 10000 items and no drones or ships. 500000 per tick is 30 MW running.
        /// </summary>
        private static void TuneEjector(PrefabDesc d)
        {
            d.isEjector = false;
            d.isSilo = false;
            d.isStation = true;
            d.isStellarStation = false;
            d.stationMaxItemKinds = EjectorKinds;
            d.stationMaxItemCount = EjectorItemCount;
            d.stationMaxDroneCount = 0;
            d.stationMaxShipCount = 0;
            d.stationCollectSpeed = 30;
            d.isPowerConsumer = true;
            d.workEnergyPerTick = 500000L;
            d.idleEnergyPerTick = 33333L;
            d.isAssembler = false;
            d.isLab = false;
            d.isTurret = false;
        }

        // ---- 防卫站 -----------------------------------------------
        private static int[] InjectDefenseStation()
        {
            // Model donor search order: the first foreign battle base, then two name lookups, then
            // the item donor itself. The item donor is the built turret in slot 4, so DoInject
            // must build slot 4 first. HpMin and HpSource make HpMax at least 4000.
            ItemProto modelDonor = null;
            foreach (ItemProto item in LDB.items.dataArray)
            {
                if (item != null && item.ID > 0 && item.prefabDesc != null && !IsOurs(item.ID) && item.prefabDesc.isBattleBase)
                {
                    modelDonor = item;
                    break;
                }
            }
            if (modelDonor == null)
                modelDonor = FindItemByName("战场分析基站", "Battlefield Analysis Base");
            if (modelDonor == null)
                modelDonor = FindItemByName("行星护盾发生器", "Planetary Shield Generator");
            ItemProto itemDonor = itemProtos[4];
            if (modelDonor == null)
                modelDonor = itemDonor;
            Debug.Log("[EasyBuildings] 防卫站原型来源：模型=" + modelDonor.Name + " 物品=" + itemDonor.Name);
            int ironIngot = FindItemId("铁块", "Iron Ingot", 1101);
            int copperIngot = FindItemId("铜块", "Copper Ingot", 1104);
            int circuitBoard = FindItemId("电路板", "Circuit Board", 1106);
            var injection = new SimpleInjection
            {
                Name = NameDefenseStation,
                Description = "只打太空目标：每 1 秒锁定 10 AU 内最近的太空敌人，\n对目标和它周围 1.0 AU 内的所有太空敌人与敌方建筑物造成 5000 点能量伤害\n（伤害系数取「能量武器伤害」与「太空战舰伤害」，两者最低按 1.0 计）。\n面板里可以分别开关「中继器」和「太空目标」：两项都关时完全停止工作；\n关掉「太空目标」后不再轮询本星系是否还有黑雾。\n连续 3 秒检测不到目标后降到 5 分钟检查一次。运行 30MW，待机 2MW。",
                ModelDonor = modelDonor,
                ItemDonor = itemDonor,
                ModelSubId = 210,
                ItemSubId = 210,
                ItemId = SuperDefenseStation,
                ItemSlot = 10,
                RecipeSlot = 10,
                HpMin = 4000,
                HpSource = modelDonor,
                IconSource = modelDonor,
                Materials = new int[] { ironIngot, copperIngot, circuitBoard },
                Counts = new int[] { 16, 12, 8 },
                RecipeGridIndex = 2861,
                TimeSpend = 4,
                TuneModel = TuneDefenseStation,
                AfterItemClone = it =>
                {
                    // Runs on the clone before it is appended. A shallow clone would otherwise
                    // share the turret item's recipe lists and main recipe. Inject then assigns a
                    // fresh maincraft.
                    it.recipes = null;
                    it.handcrafts = null;
                    it.maincraft = null;
                    it.handcraft = null;
                },
            };
            return new int[] { injection.Inject() };
        }

        private static void TuneDefenseStation(PrefabDesc d)
        {
            // Every role flag the model donor might carry is turned off, leaving only a power
            // consumer. 500000 per tick is 30 MW (DefenseWorkEnergy) and 33333 about 2 MW idle.
            d.isBattleBase = false;
            d.isStorage = false;
            d.isCombatModule = false;
            d.isConstructionModule = false;
            d.isCollectStation = false;
            d.isStation = false;
            d.isStellarStation = false;
            d.isAssembler = false;
            d.isLab = false;
            d.isTurret = false;
            d.isEjector = false;
            d.isSilo = false;
            d.isPowerGen = false;
            d.isPowerExchanger = false;
            d.isPowerNode = false;
            d.isPowerConsumer = true;
            d.workEnergyPerTick = 500000L;
            d.idleEnergyPerTick = 33333L;
        }

        // ---- 科技 -------------------------------------------------
        private static void InjectTech(int[] recipeIds)
        {
            // Clones the tech found by the Chinese or English name of Electromagnetism. The clone
            // becomes single-level, its only prerequisite is that donor, and its cost is the
            // donor's level-1 hash. Every unlock and reward array is replaced, so nothing is
            // inherited through the shallow clone. UnlockRecipes gets all eleven IDs. After
            // appending and preloading, each built recipe looks up its prerequisite tech again.
            TechProto donor = FindTechByName("电磁学", "Electromagnetism");
            if (donor == null)
                throw new Exception("找不到科技「电磁学」，无法挂载自建科技");
            TechProto newTech = Clone(donor);
            newTech.ID = TechId;
            newTech.Name = TechName;
            newTech.Desc = TechDesc;
            newTech.Conclusion = "改版建筑已解锁。";
            newTech.Published = true;
            newTech.IsHiddenTech = false;
            newTech.IsObsolete = false;
            newTech.PreTechs = new int[] { donor.ID };
            newTech.PreTechsImplicit = new int[0];
            newTech.PreTechsMax = false;
            newTech.Level = 1;
            newTech.MaxLevel = 1;
            newTech.LevelCoef1 = 0;
            newTech.LevelCoef2 = 0;
            newTech.HashNeeded = donor.GetHashNeeded(1);
            newTech.UnlockRecipes = recipeIds;
            newTech.UnlockFunctions = new int[0];
            newTech.UnlockValues = new double[0];
            newTech.AddItems = new int[0];
            newTech.AddItemCounts = new int[0];
            newTech.PropertyOverrideItems = new int[0];
            newTech.PropertyItemCounts = new int[0];
            newTech.IconPath = itemProtos[0].IconPath;
            // The position is chosen before the tech is appended, so the search sees only existing
            // techs.
            newTech.Position = AllocTechPosition(donor);
            AppendTech(newTech);
            newTech.Preload();
            newTech.Preload2();
            tech = newTech;
            for (int k = 0; k < recipes.Length; k++)
            {
                if (recipes[k] != null)
                    recipes[k].FindPreTech();
            }
            Debug.Log(string.Format("[EasyBuildings] 科技注入完成：{0}(id={1}) 前置={2}(id={3}) 网格位置=({4},{5}) 研究点={6}",
                newTech.Name, newTech.ID, donor.Name, donor.ID, newTech.Position.x, newTech.Position.y, newTech.HashNeeded));
        }

        /// <summary>
        /// Uses the same pattern as the other append helpers: a copy one element longer with the
        /// new entry last, swapped in, then the ID index rebuilt. The previous array object is not
        /// modified.
        /// </summary>
        private static void AppendTech(TechProto t)
        {
            TechProto[] oldArray = LDB.techs.dataArray;
            TechProto[] newArray = new TechProto[oldArray.Length + 1];
            Array.Copy(oldArray, newArray, oldArray.Length);
            newArray[oldArray.Length] = t;
            LDB.techs.dataArray = newArray;
            RebuildIndices(LDB.techs);
        }

        /// <summary>
        /// Finds a cell in the main tech tree (IDs 1 to 1999) near the donor. For each cell with y
        /// 2 to 48 and x 0 to 90, gap is the Chebyshev distance, max(dx, dy), to the nearest
        /// existing tech. Occupied cells (gap 0) are skipped. Cost is |x - donorX| + 2·|y - (donorY
        /// + 2)|, aiming two rows below the donor and doubling the cost of vertical moves.
        /// </summary>
        private static Vector2 AllocTechPosition(TechProto donor)
        {
            int count = 0;
            foreach (TechProto t in LDB.techs.dataArray)
            {
                if (t != null && t.ID > 0 && t.ID < 2000)
                    count++;
            }
            int[] xs = new int[count];
            int[] ys = new int[count];
            int filled = 0;
            foreach (TechProto t in LDB.techs.dataArray)
            {
                if (t != null && t.ID > 0 && t.ID < 2000)
                {
                    xs[filled] = (int)t.Position.x;
                    ys[filled] = (int)t.Position.y;
                    filled++;
                }
            }
            int donorX = (int)donor.Position.x;
            int donorY = (int)donor.Position.y;
            int bestCost = int.MaxValue;
            int bestX = donorX;
            int bestY = donorY + 2;
            int fallbackGap = -1;
            int fallbackCost = int.MaxValue;
            int fallbackX = donorX;
            int fallbackY = donorY + 2;
            for (int y = 2; y <= 48; y++)
            {
                for (int x = 0; x <= 90; x++)
                {
                    int gap = int.MaxValue;
                    for (int k = 0; k < xs.Length; k++)
                    {
                        int dx = Math.Abs(xs[k] - x);
                        int dy = Math.Abs(ys[k] - y);
                        int distance = dx > dy ? dx : dy;
                        if (distance < gap)
                            gap = distance;
                        if (gap == 0)
                            break;
                    }
                    if (gap == 0)
                        continue;
                    int cost = Math.Abs(x - donorX) + 2 * Math.Abs(y - (donorY + 2));
                    // The preferred result is the cheapest cell with gap 2 or more; ties keep the
                    // first found in row-then-column order. For example, a donor at (10, 5) aims
                    // at (10, 7). If a tech sits at (10, 7), cells (8, 7) and (12, 7) both have
                    // gap 2 and cost 2, and (8, 7) wins because it is reached first.
                    if (gap >= 2 && cost < bestCost)
                    {
                        bestCost = cost;
                        bestX = x;
                        bestY = y;
                    }
                    // Used only when no cell reaches gap 2: the cell farthest from any tech, with
                    // ties broken by lower cost.
                    if (gap > fallbackGap || gap == fallbackGap && cost < fallbackCost)
                    {
                        fallbackGap = gap;
                        fallbackCost = cost;
                        fallbackX = x;
                        fallbackY = y;
                    }
                }
            }
            if (bestCost != int.MaxValue)
                return new Vector2(bestX, bestY);
            return new Vector2(fallbackX, fallbackY);
        }

        // ---- LDB 工具 ---------------------------------------------
        private static void AppendModel(ModelProto model)
        {
            // Models are also held in modelArray, indexed directly by model ID, which the donor
            // lookups read through ModelIndex. That array grows to ID + 1 when needed, and the new
            // model is stored at its ID.
            ModelProto[] oldArray = LDB.models.dataArray;
            ModelProto[] newArray = new ModelProto[oldArray.Length + 1];
            Array.Copy(oldArray, newArray, oldArray.Length);
            newArray[oldArray.Length] = model;
            LDB.models.dataArray = newArray;
            RebuildIndices(LDB.models);
            if (model.ID >= LDB.models.modelArray.Length)
            {
                ModelProto[] grown = new ModelProto[model.ID + 1];
                Array.Copy(LDB.models.modelArray, grown, LDB.models.modelArray.Length);
                LDB.models.modelArray = grown;
            }
            LDB.models.modelArray[model.ID] = model;
        }

        private static void AppendItem(ItemProto item)
        {
            ItemProto[] oldArray = LDB.items.dataArray;
            ItemProto[] newArray = new ItemProto[oldArray.Length + 1];
            Array.Copy(oldArray, newArray, oldArray.Length);
            newArray[oldArray.Length] = item;
            LDB.items.dataArray = newArray;
            RebuildIndices(LDB.items);
        }

        private static void AppendRecipe(RecipeProto recipe)
        {
            RecipeProto[] oldArray = LDB.recipes.dataArray;
            RecipeProto[] newArray = new RecipeProto[oldArray.Length + 1];
            Array.Copy(oldArray, newArray, oldArray.Length);
            newArray[oldArray.Length] = recipe;
            LDB.recipes.dataArray = newArray;
            RebuildIndices(LDB.recipes);
        }

        /// <summary>
        /// Rebuilds the set's private ID-to-position map through reflection, so it includes the
        /// appended entries. If the field is absent, the map is left unchanged. When an ID repeats,
        /// the later position wins.
        /// </summary>
        private static void RebuildIndices<T>(ProtoSet<T> protoSet) where T : Proto
        {
            var indices = new Dictionary<int, int>();
            for (int k = 0; k < protoSet.dataArray.Length; k++)
                indices[protoSet.dataArray[k].ID] = k;
            FieldInfo field = typeof(ProtoSet<T>).GetField("dataIndices", All);
            if (field != null)
                field.SetValue(protoSet, indices);
        }

        /// <summary>
        /// Tries up to 60 IDs starting at the current model count, stopping before 2048, and takes
        /// those for which Select finds no model. For example, with 500 models and n = 5, IDs from
        /// 500 upward are tried and the first five unused ones returned. Finding fewer than n
        /// throws.
        /// </summary>
        private static int[] AllocModelIds(int n)
        {
            int[] ids = new int[n];
            int found = 0;
            int start = LDB.models.dataArray.Length;
            for (int id = start; id < start + 60 && found < n; id++)
            {
                if (id >= 2048)
                    break;
                if (LDB.models.Select(id) == null)
                    ids[found++] = id;
            }
            if (found < n)
                throw new Exception("模型 ID 空间不足");
            return ids;
        }

        /// <summary>
        /// Every BuildIndex in the database counts as used, including ones added earlier in this
        /// run. Each donor gets the lowest free code from category*100 + 1 to category*100 + 11,
        /// which is marked used before the next donor. For example, category 12 with 1201 taken
        /// gives 1202, then 1203. A full category logs an error and reuses category*100 + 11.
        /// </summary>
        private static int[] AllocBuildIndices(ItemProto[] donors)
        {
            var used = new HashSet<int>();
            foreach (ItemProto item in LDB.items.dataArray)
            {
                if (item != null && item.BuildIndex > 0)
                    used.Add(item.BuildIndex);
            }
            int category = BuildCategory;
            int[] indices = new int[donors.Length];
            for (int k = 0; k < donors.Length; k++)
            {
                int index = 0;
                for (int slot = 1; slot <= MaxBuildSlot; slot++)
                {
                    int candidate = category * 100 + slot;
                    if (!used.Contains(candidate))
                    {
                        index = candidate;
                        break;
                    }
                }
                if (index == 0)
                {
                    index = category * 100 + MaxBuildSlot;
                    Debug.LogError("[EasyBuildings] 建造菜单专属类别已满（" + MaxBuildSlot + " 格），物品 " + donors[k].Name + " 与前者共用槽位。");
                }
                used.Add(index);
                indices[k] = index;
            }
            return indices;
        }

        /// <summary>
        /// Recipe IDs are taken downward from 499, skipping IDs already present. For example, with
        /// 499 and 498 in use, n = 2 gives 497 and 496. Running out before 1 throws.
        /// </summary>
        private static int[] AllocRecipeIds(int n)
        {
            var used = new HashSet<int>();
            foreach (RecipeProto recipe in LDB.recipes.dataArray)
            {
                if (recipe != null)
                    used.Add(recipe.ID);
            }
            int[] ids = new int[n];
            int found = 0;
            for (int id = 499; id > 0 && found < n; id--)
            {
                if (!used.Contains(id))
                    ids[found++] = id;
            }
            if (found < n)
                throw new Exception("配方 ID 空间不足");
            return ids;
        }

        private static ItemProto FindItemById(int id)
        {
            foreach (ItemProto item in LDB.items.dataArray)
            {
                if (item != null && item.ID == id)
                    return item;
            }
            return null;
        }

        /// <summary>
        /// Both name lookups compare zh against Name and name, and en against name only.
        /// FindItemByName skips IDs of zero or less and returns null when nothing matches;
        /// FindItemId checks every non-null item and returns the given fallback instead.
        /// </summary>
        private static ItemProto FindItemByName(string zh, string en)
        {
            foreach (ItemProto item in LDB.items.dataArray)
            {
                if (item != null && item.ID > 0)
                {
                    if (item.Name == zh || item.name == zh || item.name == en)
                        return item;
                }
            }
            return null;
        }

        private static int FindItemId(string zh, string en, int fallback)
        {
            foreach (ItemProto item in LDB.items.dataArray)
            {
                if (item != null)
                {
                    if (item.Name == zh || item.name == zh || item.name == en)
                        return item.ID;
                }
            }
            return fallback;
        }

        private static TechProto FindTechById(int id)
        {
            foreach (TechProto t in LDB.techs.dataArray)
            {
                if (t != null && t.ID == id)
                    return t;
            }
            return null;
        }

        private static TechProto FindTechByName(string zh, string en)
        {
            foreach (TechProto t in LDB.techs.dataArray)
            {
                if (t != null && t.ID > 0)
                {
                    if (t.Name == zh || t.name == zh || t.name == en)
                        return t;
                }
            }
            return null;
        }

        /// <summary>
        /// Makes a shallow copy by calling the protected MemberwiseClone through reflection. Array
        /// and list fields still point at the donor's objects, so callers assign new arrays or
        /// clear links rather than editing shared ones in place.
        /// </summary>
        private static T Clone<T>(T src) where T : class
        {
            MethodInfo memberwiseClone = typeof(T).GetMethod("MemberwiseClone", All);
            if (memberwiseClone == null)
                throw new Exception("无法克隆 " + typeof(T));
            return (T)memberwiseClone.Invoke(src, null);
        }

        // ---- 单个建筑的通用注入 ---------------------------------------
        private sealed class SimpleInjection
        {
            /// <summary>
            /// Sentinel values keep the donor's data. ItemSubId -1 keeps its SubID, ItemGridIndex
            /// -1 its GridIndex, and HpMin 0 its HpMax. A null HpSource or IconSource falls back to
            /// ItemDonor. ResultCount defaults to 1 and TimeSpend to 2. ItemSlot and RecipeSlot
            /// pick where the results land in itemProtos and recipes.
            /// </summary>
            public string Name;
            public string Description;
            public int ModelSubId;
            public int ItemSubId = -1;
            public int ItemId;
            public int ItemSlot;
            public int RecipeSlot;
            public ItemProto ModelDonor;
            public ItemProto ItemDonor;
            public int HpMin;
            public ItemProto HpSource;
            public ItemProto IconSource;
            public int ItemGridIndex = -1;
            public int[] Materials;
            public int[] Counts;
            public int ResultCount = 1;
            public int TimeSpend = 2;
            public int RecipeGridIndex;
            /// <summary>
            /// TuneModel runs on the new model's prefab right after Preload. AfterItemClone runs on
            /// the cloned item before it is appended and preloaded.
            /// </summary>
            public Action<PrefabDesc> TuneModel;
            public Action<ItemProto> AfterItemClone;

            /// <summary>
            /// Builds one building in the same sequence as DoInject's inline loops: check donors,
            /// clone and preload a model, allocate a build slot and recipe ID, clone and append the
            /// item, then clone or create its recipe and append that. Returns the new recipe ID. A
            /// missing donor throws before any append; later failures leave earlier appends in
            /// place.
            /// </summary>
            public int Inject()
            {
                if (ModelDonor == null)
                    throw new Exception("缺少模型 donor: " + Name);
                if (ItemDonor == null)
                    throw new Exception("缺少物品 donor: " + Name);
                int[] modelIds = AllocModelIds(1);
                ModelProto donorModel = LDB.models.modelArray[ModelDonor.ModelIndex];
                if (donorModel == null)
                    throw new Exception("模型为空: " + ModelDonor.Name);
                ModelProto model = Clone(donorModel);
                model.ID = modelIds[0];
                model.OverrideName = Name;
                model.prefabDesc = null;
                AppendModel(model);
                model.Preload();
                if (model.prefabDesc == null)
                    throw new Exception("模型预加载失败: " + model.PrefabPath);
                model.prefabDesc.subId = ModelSubId;
                TuneModel?.Invoke(model.prefabDesc);

                // The build index and recipe ID are allocated from the database as it stands, so
                // entries appended by earlier injections are already counted.
                int[] buildIndices = AllocBuildIndices(new ItemProto[] { ItemDonor });
                int[] recipeIds = AllocRecipeIds(1);
                ItemProto item = Clone(ItemDonor);
                item.ID = ItemId;
                item.Name = Name;
                item.Description = Description;
                item.ModelIndex = model.ID;
                item.ModelCount = 1;
                if (ItemSubId >= 0)
                    item.SubID = ItemSubId;
                item.CanBuild = true;
                item.UnlockKey = 0;
                item.PreTechOverride = 0;
                item.BuildIndex = buildIndices[0];
                if (HpMin > 0)
                {
                    ItemProto hpSource = HpSource != null ? HpSource : ItemDonor;
                    item.HpMax = Math.Max(hpSource.HpMax, HpMin);
                }
                if (ItemGridIndex >= 0)
                    item.GridIndex = ItemGridIndex;
                item.IconPath = (IconSource != null ? IconSource : ItemDonor).IconPath;
                AfterItemClone?.Invoke(item);
                AppendItem(item);
                item.Preload(LDB.items.dataArray.Length - 1);
                itemProtos[ItemSlot] = item;

                RecipeProto donorRecipe = ItemDonor.maincraft;
                RecipeProto recipe = donorRecipe != null ? Clone(donorRecipe) : new RecipeProto();
                recipe.ID = recipeIds[0];
                recipe.Name = item.Name;
                recipe.Description = item.Description;
                recipe.Items = Materials;
                recipe.ItemCounts = Counts;
                recipe.Results = new int[] { ItemId };
                recipe.ResultCounts = new int[] { ResultCount };
                recipe.TimeSpend = TimeSpend;
                recipe.Handcraft = true;
                recipe.Explicit = true;
                recipe.GridIndex = RecipeGridIndex;
                if (recipe.Type == ERecipeType.None)
                    recipe.Type = ERecipeType.Assemble;
                AppendRecipe(recipe);
                recipe.Preload(LDB.recipes.dataArray.Length - 1);
                item.maincraft = recipe;
                recipes[RecipeSlot] = recipe;
                return recipe.ID;
            }
        }

        private sealed class CatalogEntry
        {
            /// <summary>
            /// HasFlag reads only ItemId and the three flags; Slot and Name label the entry.
            /// </summary>
            public int Slot;
            public Func<int> ItemId;
            public string Name;
            public bool Ours;
            public bool Tickable;
            public bool Transport;
        }

        /// <summary>
        /// One record per building for DoInject's first five slots. src is the item whose model and
        /// icon are cloned, name is the override name, and model and modelId are filled once the
        /// clone is appended.
        /// </summary>
        private struct ModelDef
        {
            public ItemProto src;
            public string name;
            public ModelProto model;
            public int modelId;
        }
    }
}
