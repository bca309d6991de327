/*
 * Registers eleven new building items, their models, recipes and one unlocking tech into the
 * game's static prototype tables (LDB), each cloned from the closest existing donor and then
 * retuned. Inject is the entry point: it skips work when the current tables already hold these
 * items, validates the configured IDs and play-mode materials, and only then runs DoInject.
 * DoInject picks a private item page and build category, appends models, items and recipes slot by
 * slot into itemProtos and recipes (0-4 base buildings, 5-6 belt and sorter, 7 lab, 8 blackbox, 9
 * ejector, 10 defense station), then allocates grid cells, adds the tech, applies the play-mode
 * recipes and relinks items to their final recipes. Those two static arrays are the shared state
 * every later step reads by index, so the order of injection steps matters.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using PelleRex.Buildings.Config;
using UnityEngine;

namespace PelleRex.Buildings.Protos {
  public static class ProtoInjector {
    /// <summary>
    /// Set on the first validation call and never cleared, so the ID check runs once per process;
    /// IDs changed afterwards through ApplyConfiguredIds are not checked again.
    /// </summary>
    private static bool idsValidated;
    /// <summary>
    /// Cached result of that single validation; stays false when problems were found, so every
    /// later Inject returns early.
    /// </summary>
    private static bool idsUsable;
    /// <summary>
    /// Base text for the belt; UpdateTransportDescription rebuilds the final description from it
    /// plus the play-mode ingredient line.
    /// </summary>
    private const string BeltBaseDesc = "运送速率与极速传送带一致（1800/分钟，堆叠后 7200/分钟）。";
    private const string SorterBaseDesc = "运送效率 7200/分钟（1~3 格），输出自动堆叠为 4、输入自动解包，与升级后的集装分拣器一致。";
    /// <summary>
    /// Inclusive range of item-selector pages PickItemPage tries first; pages 16-99 are only its
    /// overflow fallback.
    /// </summary>
    private const int MinFreePage = 3;
    private const int MaxFreePage = 15;
    /// <summary>
    /// Build-menu categories PickBuildCategory may take; only categories at or above 12 are even
    /// recorded as used.
    /// </summary>
    private const int MinFreeCategory = 12;
    private const int MaxFreeCategory = 15;
    /// <summary>
    /// Fallbacks that ChooseSlots uses when page or category selection throws.
    /// </summary>
    private const int DefaultItemPage = 3;
    private const int DefaultBuildCategory = 12;
    /// <summary>
    /// Number of injected items: the length of itemProtos and recipes, and also the number of build
    /// slots searched per category (category*100+1 through category*100+11).
    /// </summary>
    internal const int MaxBuildSlot = 11;
    /// <summary>
    /// Default item IDs, one per slot in the itemProtos order; all lie inside the 1-11999 range
    /// DescribeIdProblems accepts.
    /// </summary>
    public const int DefaultSuperMiner = 11500;
    public const int DefaultSuperAssembler = 11501;
    public const int DefaultRemoteCharger = 11502;
    public const int DefaultSuperGenerator = 11503;
    public const int DefaultSuperTurret = 11504;
    public const int DefaultSuperBelt = 11505;
    public const int DefaultSuperSorter = 11506;
    public const int DefaultSuperLab = 11507;
    public const int DefaultSuperBlackbox = 11508;
    public const int DefaultSuperEjector = 11509;
    public const int DefaultSuperDefenseStation = 11510;
    /// <summary>
    /// Default tech ID, the top of the 1000-1999 range that DescribeIdProblems allows.
    /// </summary>
    public const int DefaultTechId = 1999;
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
    public const int MinerMaxKinds = 7;
    public const int MinerMaxDrones = 120;
    public const int MinerMaxItemCount = 10000;
    /// <summary>
    /// 12000000 equals 60 times the 200000 work energy per tick that TuneMiner writes.
    /// </summary>
    public const long MinerWorkEnergy = 12000000L;
    public const long MinerIdleEnergy = 120000L;
    /// <summary>
    /// 360000000 equals 60 times the 6000000 genEnergyPerTick that TuneGenerator writes.
    /// </summary>
    public const long GeneratorEnergy = 360000000L;
    /// <summary>
    /// 60 times TuneAssembler's 250000 per tick; AssemblerSpeed is written directly into
    /// assemblerSpeed.
    /// </summary>
    public const long AssemblerWorkEnergy = 15000000L;
    public const long AssemblerIdleEnergy = 1000000L;
    public const int AssemblerSpeed = 50000;
    /// <summary>
    /// 60 times TuneTurret's 50000 per tick; the idle figure roughly matches 60 times 1666.
    /// </summary>
    public const long TurretWorkEnergy = 3000000L;
    public const long TurretIdleEnergy = 100000L;
    public const int TurretBaseDamage = 500;
    public const float TurretSplashRadius = 75f;
    public const int TurretIntervalTicks = 15;
    public const int TurretIdleThresholdTicks = 180;
    public const int TurretIdlePollTicks = 3600;
    public const float TurretMaxRangeAU = 15f;
    public const float TurretDefaultRangeAU = 3f;
    public const float TurretFreeRangeAU = 1f;
    public const long TurretExtraEnergyPerAU = 1000000L;
    public const int TurretStickyShots = 5;
    public const float TurretStickyRadius = 300f;
    public const int TurretStickyCandCap = 64;
    public const bool TurretVerboseLog = false;
    /// <summary>
    /// 60 times TuneDefenseStation's 500000 per tick; its idle 33333 per tick is about 2000000 per
    /// 60 ticks.
    /// </summary>
    public const long DefenseWorkEnergy = 30000000L;
    public const long DefenseIdleEnergy = 2000000L;
    public const int DefenseBaseDamage = 25000;
    public const float DefenseRangeAU = 15f;
    public const float DefenseSplashAU = 1f;
    public const int DefenseIntervalTicks = 300;
    public const int DefenseIdleThresholdTicks = 900;
    public const int DefenseIdlePollTicks = 27000;
    public const int DefenseLogIntervalTicks = 6000;
    public const bool DefenseVerboseLog = false;
    public const int MinerMinRate = 50;
    public const int MinerMaxRate = 300;
    public const int MinerDefaultRate = 100;
    public const float MinerSpeedMultiplier = 10f;
    public const float MinerLowStockBonusMultiplier = 90f;
    public const float MinerLowStockRatio = 0.3f;
    public const float ChargerChargeRadius = 150f;
    public const float ChargerNodeCoverRadius = 15f;
    /// <summary>
    /// Written as beltSpeed on the cloned belt prefab in InjectTransport.
    /// </summary>
    public const int BeltSpeed = 5;
    /// <summary>
    /// Sorter tuning written to inserterSTT and inserterStackSize on the cloned sorter prefab.
    /// </summary>
    public const int SorterOneWayTicks = 20000;
    public const int SorterStack = 4;
    /// <summary>
    /// 60 times TuneLab's 200000 per tick.
    /// </summary>
    public const long LabWorkEnergy = 12000000L;
    public const long LabIdleEnergy = 1000000L;
    /// <summary>
    /// Matches the factor TuneLab applies to the donor lab's research speed.
    /// </summary>
    public const float LabResearchMultiplier = 10f;
    public const int LabMatrixTarget = 20;
    public const int LabMatrixMax = 100;
    public const int BlackboxKinds = 12;
    public const int BlackboxDrones = 120;
    public const int BlackboxItemCount = 10000;
    /// <summary>
    /// 60 times TuneBlackbox's 1500000 per tick.
    /// </summary>
    public const long BlackboxWorkEnergy = 90000000L;
    public const long BlackboxIdleEnergy = 2000000L;
    public const int BlackboxSpeedScale = 5;
    public const int BlackboxMaxMachines = 100;
    public const int MaxStationKinds = 12;
    /// <summary>
    /// Matches the four storage kinds TuneEjector gives the ejector station.
    /// </summary>
    public const int EjectorKinds = 4;
    public const int EjectorItemCount = 10000;
    public const long EjectorWorkEnergy = 30000000L;
    public const long EjectorIdleEnergy = 2000000L;
    public const int SailPerMinute = 120;
    public const int RocketPerMinute = 60;
    /// <summary>
    /// Binding flags that let Clone and RebuildIndices reach non-public members such as
    /// MemberwiseClone and the dataIndices field.
    /// </summary>
    private const BindingFlags All = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static;

    /// <summary>
    /// The injected tech, assigned by InjectTech once it has been appended and preloaded.
    /// </summary>
    public static TechProto tech;

    /// <summary>
    /// Returns whether the configured IDs may be used, computing the answer once. Problems reported
    /// by BuildingsConfig take priority; only when it reports none are the IDs checked against the
    /// live tables. Any problem is logged as a single error and injection is abandoned without
    /// trying other IDs.
    /// </summary>
    private static bool EnsureConfiguredIdsUsable() {
      if (idsValidated) {
        return idsUsable;
      }
      idsValidated = true;
      string problems = BuildingsConfig.Error;
      if (string.IsNullOrEmpty(problems)) {
        problems = DescribeIdProblems();
      }
      if (string.IsNullOrEmpty(problems)) {
        idsUsable = true;
        return true;
      }
      Debug.LogError("[EasyBuildings] 配置的 ID 不可用，已放弃注入（不做自动避让）：\n" + problems);
      return false;
    }

    /// <summary>
    /// Builds one line per problem, or returns null when there are none. Each item ID must be
    /// within 1-11999, unique among the eleven, and unused by an existing item; the tech ID must be
    /// within 1000-1999 and unused. An out-of-range or duplicate ID is reported and skipped, so it
    /// is never looked up in the tables.
    /// </summary>
    private static string DescribeIdProblems() {
      var problems = new List<string>();
      // Arrays are parallel: names[i] labels ids[i] in the messages.
      int[] ids = { SuperMiner, SuperAssembler, RemoteCharger, SuperGenerator, SuperTurret, SuperBelt, SuperSorter, SuperLab, SuperBlackbox, SuperEjector, SuperDefenseStation };
      string[] names = { NameMiner, NameAssembler, NameCharger, NameGenerator, NameTurret, NameBelt, NameSorter, NameLab, NameBlackbox, NameEjector, NameDefenseStation };
      // Maps each accepted ID to the name that claimed it first, so a duplicate message can name
      // both items.
      var seen = new Dictionary<int, string>();
      for (int i = 0; i < ids.Length; i++) {
        int id = ids[i];
        if (id <= 0 || id >= 12000) {
          problems.Add(string.Format("{0} 的物品 ID {1} 越界：必须在 1-{2} 之间", names[i], id, 11999));
          continue;
        }
        string owner;
        if (seen.TryGetValue(id, out owner)) {
          problems.Add(string.Format("{0} 与 {1} 都配置成物品 ID {2}", names[i], owner, id));
          continue;
        }
        seen.Add(id, names[i]);
        ItemProto existing = FindItemById(id);
        if (existing != null) {
          problems.Add(string.Format("{0} 的物品 ID {1} 已被「{2}」占用", names[i], id, existing.Name));
        }
      }
      // The message explains that IDs of 2000 and above would place the tech on the upgrade page.
      if (TechId < 1000 || TechId >= 2000) {
        problems.Add(string.Format("科技 ID {0} 越界：必须在 1000-1999 之间（>=2000 会变成升级页科技）", TechId));
      } else {
        TechProto existingTech = FindTechById(TechId);
        if (existingTech != null) {
          problems.Add(string.Format("科技 ID {0} 已被「{1}」占用", TechId, existingTech.Name));
        }
      }
      return problems.Count != 0 ? string.Join("\n", problems.ToArray()) : null;
    }

    /// <summary>
    /// Fills the derived recipe links on every injected item from its maincraft. The recipe is
    /// added to the recipes list, and to handcrafts when handcraftable, without duplicates;
    /// handcraft is only set when still empty. Product counts take the first result count, or 1
    /// when ResultCounts is empty; for the belt's 1-iron recipe that yields 10 is 10.
    /// </summary>
    private static void LinkRecipes() {
      for (int i = 0; i < itemProtos.Length; i++) {
        ItemProto item = itemProtos[i];
        if (item == null || item.maincraft == null) continue;
        RecipeProto recipe = item.maincraft;
        if (item.recipes == null) {
          item.recipes = new List<RecipeProto>(4);
        }
        if (!item.recipes.Contains(recipe)) {
          item.recipes.Add(recipe);
        }
        if (item.handcrafts == null) {
          item.handcrafts = new List<RecipeProto>(4);
        }
        if (recipe.Handcraft && !item.handcrafts.Contains(recipe)) {
          item.handcrafts.Add(recipe);
        }
        if (item.handcraft == null && recipe.Handcraft) {
          item.handcraft = recipe;
          item.handcraftProductCount = recipe.ResultCounts.Length != 0 ? recipe.ResultCounts[0] : 1;
        }
        item.isRaw = false;
        item.maincraftProductCount = recipe.ResultCounts.Length != 0 ? recipe.ResultCounts[0] : 1;
      }
    }

    /// <summary>
    /// Places the injected recipes on ItemPage, keeping clear of cells other recipes already occupy
    /// there. A cell is page*1000 + row*100 + column, with rows 1-8 and columns 1-12; on page 3 the
    /// first cell is 3101 and the last is 3812. The row and column cursor only advances, so recipes
    /// fill cells in order; this overwrites the fixed GridIndex values the injectors set.
    /// </summary>
    private static void AllocRecipeGridIndexes() {
      int page = ItemPage;
      var used = new HashSet<int>();
      foreach (RecipeProto other in LDB.recipes.dataArray) {
        // Our own recipes are excluded, so cells from an earlier injection are not treated as
        // taken.
        if (other != null && other.GridIndex > 0 && other.GridIndex / 1000 == page && !IsOurRecipe(other)) {
          used.Add(other.GridIndex);
        }
      }
      int row = 1;
      int column = 1;
      for (int i = 0; i < recipes.Length; i++) {
        RecipeProto recipe = recipes[i];
        if (recipe == null) continue;
        int slot = 0;
        while (row <= 8 && slot == 0) {
          int candidate = page * 1000 + row * 100 + column;
          if (!used.Contains(candidate)) {
            slot = candidate;
          }
          if (++column > 12) {
            column = 1;
            row++;
          }
        }
        // With all 96 cells taken, the recipe falls back to the last cell (row 8, column 12).
        if (slot == 0) {
          slot = page * 1000 + 812;
        }
        used.Add(slot);
        recipe.GridIndex = slot;
      }
    }

    /// <summary>
    /// Same cell search as AllocRecipeGridIndexes but over items, with 14 columns per row, so page
    /// 3 runs from 3101 to 3814. When no cell is free the item keeps the GridIndex it already had,
    /// which for the base buildings is the donor's.
    /// </summary>
    private static void AllocItemGridIndexes() {
      int page = ItemPage;
      var used = new HashSet<int>();
      foreach (ItemProto other in LDB.items.dataArray) {
        if (other != null && other.GridIndex > 0 && other.GridIndex / 1000 == page && !IsOurItemId(other.ID)) {
          used.Add(other.GridIndex);
        }
      }
      int row = 1;
      int column = 1;
      for (int i = 0; i < itemProtos.Length; i++) {
        ItemProto item = itemProtos[i];
        if (item == null) continue;
        int slot = 0;
        while (row <= 8 && slot == 0) {
          int candidate = page * 1000 + row * 100 + column;
          if (!used.Contains(candidate)) {
            slot = candidate;
          }
          if (++column > 14) {
            column = 1;
            row++;
          }
        }
        if (slot != 0) {
          used.Add(slot);
          item.GridIndex = slot;
        }
      }
    }

    /// <summary>
    /// Checks, before anything is appended, that the selected play mode is valid and that every
    /// ingredient it names exists as an item. Mode 0 keeps the built-in recipes and needs no check.
    /// Table lookup or validation failures are caught and turned into the error text, so the caller
    /// can abort cleanly.
    /// </summary>
    private static bool TryResolvePlayModeMaterials(out string error) {
      error = null;
      int mode = PlayModeConfig.Selected;
      if (!PlayModeConfig.IsValid(mode)) {
        error = "游玩模式配置非法：" + mode + "（有效范围 0-6）";
        return false;
      }
      if (mode == 0) {
        return true;
      }
      RecipeSpec[] specs;
      try {
        specs = PlayModeTable.Get(mode);
        PlayModeTable.Validate(mode, specs);
      } catch (Exception e) {
        error = "游玩模式 " + mode + " 数据校验失败：" + e.Message;
        return false;
      }
      for (int i = 0; i < specs.Length; i++) {
        RecipeSpec spec = specs[i];
        for (int j = 0; j < spec.Ingredients.Length; j++) {
          MaterialDef material = PlayModeTable.Material(spec.Ingredients[j].Kind);
          // A fallback of 0 means an unmatched material comes back as 0, which is the missing
          // case.
          if (FindItemId(material.Chinese, material.English, 0) <= 0) {
            error = "游玩模式 " + mode + " 缺少材料「" + material.Chinese + " / " + material.English + "」（用于第 " + i + " 条配方），已放弃原型注入。";
            return false;
          }
        }
      }
      return true;
    }

    /// <summary>
    /// Replaces the eleven injected recipes' ingredients and outputs with the play-mode table. The
    /// first pass resolves every ID and throws before any recipe is touched, so a missing material
    /// leaves all recipes unchanged; the second pass writes and re-preloads. specs[i] must describe
    /// itemProtos[i], which the name check enforces.
    /// </summary>
    private static void ApplyPlayMode() {
      int mode = PlayModeConfig.Selected;
      if (mode == 0) {
        Debug.Log("[EasyBuildings] 游玩模式：0（" + PlayModeConfig.Name(0) + "）——保留旧配方，不覆盖。");
        return;
      }
      RecipeSpec[] specs = PlayModeTable.Get(mode);
      PlayModeTable.Validate(mode, specs);
      // The table is indexed by slot, so both arrays must hold exactly MaxBuildSlot entries.
      if (itemProtos.Length != MaxBuildSlot || recipes.Length != MaxBuildSlot) {
        throw new Exception("游玩模式配方数量与物品数组不一致");
      }
      var itemIds = new int[specs.Length][];
      var itemCounts = new int[specs.Length][];
      var outputCounts = new int[specs.Length];
      for (int i = 0; i < specs.Length; i++) {
        ItemProto item = itemProtos[i];
        RecipeProto recipe = recipes[i];
        if (item == null || recipe == null) {
          throw new Exception("游玩模式覆盖失败：第 " + i + " 个物品/配方为空");
        }
        if (item.Name != PlayModeTable.ItemName(i)) {
          throw new Exception("游玩模式物品顺序不一致：期望 " + PlayModeTable.ItemName(i) + "，实际 " + item.Name);
        }
        RecipeSpec spec = specs[i];
        var ids = new int[spec.Ingredients.Length];
        var counts = new int[spec.Ingredients.Length];
        for (int j = 0; j < spec.Ingredients.Length; j++) {
          Ingredient ingredient = spec.Ingredients[j];
          MaterialDef material = PlayModeTable.Material(ingredient.Kind);
          int id = FindItemId(material.Chinese, material.English, 0);
          if (id <= 0) {
            throw new Exception("游玩模式 " + mode + " 缺少材料「" + material.Chinese + " / " + material.English + "」");
          }
          ids[j] = id;
          counts[j] = ingredient.Count;
        }
        itemIds[i] = ids;
        itemCounts[i] = counts;
        outputCounts[i] = spec.OutputCount;
      }
      for (int i = 0; i < specs.Length; i++) {
        RecipeProto recipe = recipes[i];
        recipe.Items = itemIds[i];
        recipe.ItemCounts = itemCounts[i];
        // The result is always the slot's own item, whatever the donor recipe produced.
        recipe.Results = new[] { itemProtos[i].ID };
        recipe.ResultCounts = new[] { outputCounts[i] };
        // Re-preloads at the recipe's existing index so derived data reflects the new arrays.
        recipe.Preload(recipe.index);
        Debug.Log("[EasyBuildings] 模式 " + mode + "：" + itemProtos[i].Name + " ← " + IngredientText(specs[i].Ingredients) + " → " + outputCounts[i]);
      }
    }

    /// <summary>
    /// Rebuilds the description of slot 5 (belt) or any other slot (used for 6, the sorter) from
    /// its base text plus an ingredient line and the output count, then writes it to both
    /// description fields of the item and of its recipe.
    /// </summary>
    private static void UpdateTransportDescription(int itemIndex, RecipeSpec spec) {
      string baseDesc = itemIndex == 5 ? BeltBaseDesc : SorterBaseDesc;
      string text = baseDesc + "\n" + IngredientText(spec.Ingredients) + " 可制造 " + spec.OutputCount + " 个" + itemProtos[itemIndex].Name;
      itemProtos[itemIndex].Description = text;
      itemProtos[itemIndex].description = text;
      recipes[itemIndex].Description = text;
      recipes[itemIndex].description = text;
    }

    /// <summary>
    /// Formats ingredients as material name, "×", count, joined with " + "; counts 3 and 2 give
    /// "A×3 + B×2".
    /// </summary>
    private static string IngredientText(Ingredient[] ingredients) {
      var parts = new string[ingredients.Length];
      for (int i = 0; i < ingredients.Length; i++) {
        MaterialDef material = PlayModeTable.Material(ingredients[i].Kind);
        parts[i] = material.Chinese + "×" + ingredients[i].Count;
      }
      return string.Join(" + ", parts);
    }

    /// <summary>
    /// Clears every cached link on the injected items and preloads each one again at its actual
    /// position in the items table, so the links are rebuilt from the final recipes after
    /// ApplyPlayMode. An item not found in the table throws, since Preload needs its index.
    /// </summary>
    private static void RelinkItems() {
      for (int i = 0; i < itemProtos.Length; i++) {
        ItemProto item = itemProtos[i];
        if (item == null) continue;
        item.recipes = null;
        item.handcrafts = null;
        item.handcraft = null;
        item.maincraft = null;
        item.rawMats = null;
        item.makes = null;
        int index = Array.IndexOf(LDB.items.dataArray, item);
        if (index < 0) {
          throw new Exception("重链失败：物品不在 LDB 中 " + item.Name);
        }
        item.Preload(index);
      }
      // Descriptions of slots 5 and 6 list the recipe, so they are rewritten only when a play mode
      // replaced it.
      if (PlayModeConfig.Selected > 0) {
        RecipeSpec[] specs = PlayModeTable.Get(PlayModeConfig.Selected);
        UpdateTransportDescription(5, specs[5]);
        UpdateTransportDescription(6, specs[6]);
      }
      Debug.Log("[EasyBuildings] 物品—配方链接已按最终配方重链。");
    }

    /// <summary>
    /// Item-selector page for our items and recipes; starts at 0, so the first PickItemPage call
    /// never keeps it.
    /// </summary>
    internal static int ItemPage { get; private set; }

    /// <summary>
    /// Build-menu category for our items; starts at 0, outside 12-15, so the first
    /// PickBuildCategory call searches.
    /// </summary>
    internal static int BuildCategory { get; private set; }

    /// <summary>
    /// True when the ID belongs to any item now in itemProtos; IDs of 0 or below never match, and
    /// empty slots are skipped.
    /// </summary>
    internal static bool IsOurItemId(int itemId) {
      if (itemId <= 0) {
        return false;
      }
      for (int i = 0; i < itemProtos.Length; i++) {
        ItemProto item = itemProtos[i];
        if (item != null && item.ID == itemId) {
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// A recipe counts as ours when its first result is one of our items; a missing or empty result
    /// list is not ours.
    /// </summary>
    private static bool IsOurRecipe(RecipeProto recipe) {
      if (recipe == null || recipe.Results == null || recipe.Results.Length == 0) {
        return false;
      }
      return IsOurItemId(recipe.Results[0]);
    }

    /// <summary>
    /// Chooses the page and category before any item is created, since AllocBuildIndices and the
    /// grid allocators read them. Any exception falls back to page 3 and category 12 with a
    /// warning.
    /// </summary>
    internal static void ChooseSlots() {
      try {
        ItemPage = PickItemPage();
        BuildCategory = PickBuildCategory();
        Debug.Log("[EasyBuildings] 专属页：物品/配方 GridIndex 页 " + ItemPage + "，建造菜单类别 " + BuildCategory + "。");
      } catch (Exception e) {
        ItemPage = DefaultItemPage;
        BuildCategory = DefaultBuildCategory;
        Debug.LogWarning("[EasyBuildings] 专属页号分配失败，退回默认值：页 " + ItemPage + "、类别 " + BuildCategory + "。\n" + e.Message);
      }
    }

    /// <summary>
    /// Collects every page used by other items and recipes (GridIndex / 1000, only for values 1000
    /// and above) plus CommonAPI tab indices. The current page is kept when it is still free;
    /// otherwise the first free page in 3-15, then 16-99, is used; if all are taken it returns 3,
    /// which may overlap another mod.
    /// </summary>
    private static int PickItemPage() {
      var used = new HashSet<int>();
      foreach (ItemProto item in LDB.items.dataArray) {
        if (item != null && item.GridIndex >= 1000 && !IsOurItemId(item.ID)) {
          used.Add(item.GridIndex / 1000);
        }
      }
      foreach (RecipeProto recipe in LDB.recipes.dataArray) {
        if (recipe != null && recipe.GridIndex >= 1000 && !IsOurRecipe(recipe)) {
          used.Add(recipe.GridIndex / 1000);
        }
      }
      AddCommonAPITabs(used);
      if (ItemPage >= MinFreePage && !used.Contains(ItemPage)) {
        return ItemPage;
      }
      for (int page = MinFreePage; page <= MaxFreePage; page++) {
        if (!used.Contains(page)) {
          return page;
        }
      }
      for (int page = 16; page <= 99; page++) {
        if (!used.Contains(page)) {
          Debug.LogWarning("[EasyBuildings] 物品选择器 3..15 页都被占用，专属页退到第 " + page + " 页。");
          return page;
        }
      }
      Debug.LogWarning("[EasyBuildings] 找不到空页，专属页退回第 " + MinFreePage + " 页（可能与其它模组重叠）。");
      return MinFreePage;
    }

    /// <summary>
    /// Records categories (BuildIndex / 100) of 12 and above used by other items. The current
    /// category is kept when it is in 12-15 and free; otherwise the first free one is taken, and
    /// when all four are used it shares 15.
    /// </summary>
    private static int PickBuildCategory() {
      var used = new HashSet<int>();
      foreach (ItemProto item in LDB.items.dataArray) {
        if (item != null && item.BuildIndex > 0 && !IsOurItemId(item.ID)) {
          int category = item.BuildIndex / 100;
          if (category >= MinFreeCategory) {
            used.Add(category);
          }
        }
      }
      if (BuildCategory >= MinFreeCategory && BuildCategory <= MaxFreeCategory && !used.Contains(BuildCategory)) {
        return BuildCategory;
      }
      for (int category = MinFreeCategory; category <= MaxFreeCategory; category++) {
        if (!used.Contains(category)) {
          return category;
        }
      }
      Debug.LogWarning("[EasyBuildings] 建造菜单类别 12..15 都被占用，沿用第 " + MaxFreeCategory + " 类（可能与其它模组重叠）。");
      return MaxFreeCategory;
    }

    /// <summary>
    /// Adds CommonAPI's tab indices to the used pages, through reflection only, so no compile-time
    /// dependency exists. It looks for a loaded assembly whose name contains "CommonAPI", its
    /// TabSystem type and static GetAllTabs, then reads the public int tabIndex of each tab,
    /// keeping values above 0. Any missing piece returns without change; an exception is logged and
    /// treated as no tabs.
    /// </summary>
    private static void AddCommonAPITabs(HashSet<int> used) {
      try {
        Type tabSystem = null;
        Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
        for (int i = 0; i < assemblies.Length && tabSystem == null; i++) {
          Assembly assembly = assemblies[i];
          if (assembly == null) continue;
          string name = assembly.GetName().Name;
          if (name != null && name.IndexOf("CommonAPI", StringComparison.OrdinalIgnoreCase) >= 0) {
            tabSystem = assembly.GetType("CommonAPI.Systems.TabSystem", false);
          }
        }
        if (tabSystem == null) {
          return;
        }
        MethodInfo getAllTabs = tabSystem.GetMethod("GetAllTabs", BindingFlags.Public | BindingFlags.Static);
        if (getAllTabs == null) {
          return;
        }
        var tabs = getAllTabs.Invoke(null, null) as Array;
        if (tabs == null) {
          return;
        }
        FieldInfo tabIndexField = null;
        for (int i = 0; i < tabs.Length; i++) {
          object tab = tabs.GetValue(i);
          if (tab == null) continue;
          // The field is looked up once from the first non-null tab and reused for the rest.
          if (tabIndexField == null) {
            tabIndexField = tab.GetType().GetField("tabIndex", BindingFlags.Instance | BindingFlags.Public);
          }
          if (tabIndexField == null) {
            return;
          }
          object value = tabIndexField.GetValue(tab);
          if (value is int && (int)value > 0) {
            used.Add((int)value);
          }
        }
      } catch (Exception e) {
        Debug.LogWarning("[EasyBuildings] 读取 CommonAPI 页签失败（按无占用处理）：" + e.Message);
      }
    }

    /// <summary>
    /// Builds the blackbox from the planetary station with the most item kinds, then fills slot 8
    /// with its item and recipe. Steps follow the shared injector pattern: clone the model, append
    /// and preload it, tune its prefab, clone the item, append and preload it, clone or create the
    /// recipe, append and preload it. Returns the one new recipe ID for the tech.
    /// </summary>
    private static int[] InjectBlackbox() {
      ItemProto donor = null;
      foreach (ItemProto item in LDB.items.dataArray) {
        if (item == null || item.ID <= 0 || item.prefabDesc == null) continue;
        PrefabDesc desc = item.prefabDesc;
        // IsOurs excludes our own items, such as the miner, whose prefab TuneMiner marks as a
        // station.
        if (!IsOurs(item.ID) && desc.isStation && !desc.isStellarStation) {
          if (donor == null || desc.stationMaxItemKinds > donor.prefabDesc.stationMaxItemKinds) {
            donor = item;
          }
        }
      }
      if (donor == null) {
        throw new Exception("找不到行星内物流站原型");
      }
      Debug.Log(string.Format("[EasyBuildings] 黑箱超市原型来源：{0}(仓储格{1})", donor.Name, donor.prefabDesc.stationMaxItemKinds));
      int[] modelIds = AllocModelIds(1);
      ModelProto sourceModel = LDB.models.modelArray[donor.ModelIndex];
      if (sourceModel == null) {
        throw new Exception("模型为空: " + donor.Name);
      }
      // Clone is shallow, so prefabDesc is cleared to drop the reference shared with the donor
      // model; Preload is expected to fill it, and a null afterwards is treated as failure.
      ModelProto model = Clone(sourceModel);
      model.ID = modelIds[0];
      model.OverrideName = NameBlackbox;
      model.prefabDesc = null;
      AppendModel(model);
      model.Preload();
      if (model.prefabDesc == null) {
        throw new Exception("模型预加载失败: " + model.PrefabPath);
      }
      model.prefabDesc.subId = 208;
      TuneBlackbox(model.prefabDesc, donor.prefabDesc);
      // 1101 and 1104 are the IDs used when no item matches either name.
      int iron = FindItemId("铁块", "Iron Ingot", 1101);
      int copper = FindItemId("铜块", "Copper Ingot", 1104);
      int[] buildIndices = AllocBuildIndices(new[] { donor });
      int[] recipeIds = AllocRecipeIds(1);
      ItemProto item2 = Clone(donor);
      item2.ID = SuperBlackbox;
      item2.Name = NameBlackbox;
      item2.Description = "在面板里选一个目标产物，自动把它的整条配方链拆成基础原料：\n只要往 12 个仓储格里供应配方缺的原料，就会按 5.0x 直接产出目标产物。\n行星内供需，自带 20 架内置物流运输机（不可取出）；运行 90MW，待机 2MW。";
      item2.ModelIndex = model.ID;
      item2.ModelCount = 1;
      item2.SubID = 208;
      item2.CanBuild = true;
      item2.UnlockKey = 0;
      item2.PreTechOverride = 0;
      item2.BuildIndex = buildIndices[0];
      item2.IconPath = donor.IconPath;
      AppendItem(item2);
      // The item was appended last, so its index is the new table length minus one.
      item2.Preload(LDB.items.dataArray.Length - 1);
      itemProtos[8] = item2;
      RecipeProto donorRecipe = donor.maincraft;
      // Without a donor recipe a blank one is created; its Type is then forced to Assemble if
      // unset.
      RecipeProto recipe = donorRecipe != null ? Clone(donorRecipe) : new RecipeProto();
      recipe.ID = recipeIds[0];
      recipe.Name = item2.Name;
      recipe.Description = item2.Description;
      recipe.Items = new[] { iron, copper };
      recipe.ItemCounts = new[] { 10, 8 };
      recipe.Results = new[] { SuperBlackbox };
      recipe.ResultCounts = new[] { 1 };
      recipe.TimeSpend = 2;
      recipe.Handcraft = true;
      recipe.Explicit = true;
      // Placeholder cell only; AllocRecipeGridIndexes later moves the recipe onto ItemPage.
      recipe.GridIndex = 2841;
      if (recipe.Type == ERecipeType.None) {
        recipe.Type = ERecipeType.Assemble;
      }
      AppendRecipe(recipe);
      recipe.Preload(LDB.recipes.dataArray.Length - 1);
      item2.maincraft = recipe;
      recipes[8] = recipe;
      return recipeIds;
    }

    /// <summary>
    /// Turns the cloned prefab into a planetary station with 12 kinds, 10000 per kind and 120
    /// drones but no ships, and clears the assembler, lab and turret flags. The src parameter is
    /// not read.
    /// </summary>
    private static void TuneBlackbox(PrefabDesc d, PrefabDesc src) {
      d.isStation = true;
      d.isStellarStation = false;
      d.stationMaxItemKinds = 12;
      d.stationMaxItemCount = 10000;
      d.stationMaxDroneCount = 120;
      d.stationMaxShipCount = 0;
      d.isPowerConsumer = true;
      d.workEnergyPerTick = 1500000L;
      d.idleEnergyPerTick = 33333L;
      d.isAssembler = false;
      d.isLab = false;
      d.isTurret = false;
    }

    /// <summary>
    /// The five base-building IDs in slot order 0-4; a new array is built on each read.
    /// </summary>
    public static int[] Ids {
      get { return new[] { SuperMiner, SuperAssembler, RemoteCharger, SuperGenerator, SuperTurret }; }
    }

    /// <summary>
    /// Sets all eleven item IDs and the tech ID in slot order; must run before the first Inject,
    /// because validation runs once and its result is cached. Any other array length throws.
    /// </summary>
    public static void ApplyConfiguredIds(int[] itemIds, int techId) {
      if (itemIds == null || itemIds.Length != MaxBuildSlot) {
        throw new ArgumentException("需要 11 个物品 ID", "itemIds");
      }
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

    /// <summary>
    /// Set when injection succeeds or the current tables already hold our items.
    /// </summary>
    public static bool Injected { get; private set; }

    /// <summary>
    /// Holds the failure from play-mode resolution or DoInject; an ID validation failure does not
    /// set it.
    /// </summary>
    public static Exception LastError { get; private set; }

    /// <summary>
    /// Covers nine of the eleven IDs; the belt and sorter are matched by IsOurTransport instead.
    /// </summary>
    public static bool IsOurs(int itemId) {
      return itemId == SuperMiner || itemId == SuperAssembler || itemId == RemoteCharger || itemId == SuperGenerator || itemId == SuperTurret || itemId == SuperLab || itemId == SuperBlackbox || itemId == SuperEjector || itemId == SuperDefenseStation;
    }

    public static bool IsOurTransport(int itemId) {
      return itemId == SuperBelt || itemId == SuperSorter;
    }

    /// <summary>
    /// Builds the defense station with a model taken from the first battle-base prefab, then from
    /// two items by name, and finally from the super turret. The item and recipe are always cloned
    /// from itemProtos[4], so this must run after the base buildings are created. Result goes to
    /// slot 10.
    /// </summary>
    private static int[] InjectDefenseStation() {
      ItemProto modelDonor = null;
      foreach (ItemProto item in LDB.items.dataArray) {
        if (item != null && item.ID > 0 && item.prefabDesc != null && !IsOurs(item.ID) && item.prefabDesc.isBattleBase) {
          modelDonor = item;
          break;
        }
      }
      if (modelDonor == null) {
        modelDonor = FindItemByName("战场分析基站", "Battlefield Analysis Base");
      }
      if (modelDonor == null) {
        modelDonor = FindItemByName("行星护盾发生器", "Planetary Shield Generator");
      }
      ItemProto itemDonor = itemProtos[4];
      if (modelDonor == null) {
        modelDonor = itemDonor;
      }
      Debug.Log("[EasyBuildings] 防卫站原型来源：模型=" + modelDonor.Name + " 物品=" + itemDonor.Name);
      int[] modelIds = AllocModelIds(1);
      ModelProto sourceModel = LDB.models.modelArray[modelDonor.ModelIndex];
      if (sourceModel == null) {
        throw new Exception("模型为空: " + modelDonor.Name);
      }
      ModelProto model = Clone(sourceModel);
      model.ID = modelIds[0];
      model.OverrideName = NameDefenseStation;
      model.prefabDesc = null;
      AppendModel(model);
      model.Preload();
      if (model.prefabDesc == null) {
        throw new Exception("模型预加载失败: " + model.PrefabPath);
      }
      model.prefabDesc.subId = 210;
      TuneDefenseStation(model.prefabDesc);
      int iron = FindItemId("铁块", "Iron Ingot", 1101);
      int copper = FindItemId("铜块", "Copper Ingot", 1104);
      int circuit = FindItemId("电路板", "Circuit Board", 1106);
      int[] buildIndices = AllocBuildIndices(new[] { itemDonor });
      int[] recipeIds = AllocRecipeIds(1);
      ItemProto station = Clone(itemDonor);
      station.ID = SuperDefenseStation;
      station.Name = NameDefenseStation;
      station.Description = "只打太空目标：每 1 秒锁定 10 AU 内最近的太空敌人，\n对目标和它周围 1.0 AU 内的所有太空敌人与敌方建筑物造成 5000 点能量伤害\n（伤害系数取「能量武器伤害」与「太空战舰伤害」，两者最低按 1.0 计）。\n面板里可以分别开关「中继器」和「太空目标」：两项都关时完全停止工作；\n关掉「太空目标」后不再轮询本星系是否还有黑雾。\n连续 3 秒检测不到目标后降到 5 分钟检查一次。运行 30MW，待机 2MW。";
      station.ModelIndex = model.ID;
      station.ModelCount = 1;
      station.SubID = 210;
      station.CanBuild = true;
      station.UnlockKey = 0;
      station.PreTechOverride = 0;
      station.BuildIndex = buildIndices[0];
      // Health is raised to at least 4000 but never lowered below the model donor's.
      station.HpMax = Math.Max(modelDonor.HpMax, 4000);
      station.IconPath = modelDonor.IconPath;
      // The clone shares the turret's link lists, so they are cleared; RelinkItems rebuilds them
      // later.
      station.recipes = null;
      station.handcrafts = null;
      station.maincraft = null;
      station.handcraft = null;
      AppendItem(station);
      station.Preload(LDB.items.dataArray.Length - 1);
      itemProtos[10] = station;
      RecipeProto donorRecipe = itemDonor.maincraft;
      RecipeProto recipe = donorRecipe != null ? Clone(donorRecipe) : new RecipeProto();
      recipe.ID = recipeIds[0];
      recipe.Name = station.Name;
      recipe.Description = station.Description;
      recipe.Items = new[] { iron, copper, circuit };
      recipe.ItemCounts = new[] { 16, 12, 8 };
      recipe.Results = new[] { SuperDefenseStation };
      recipe.ResultCounts = new[] { 1 };
      recipe.TimeSpend = 4;
      recipe.Handcraft = true;
      recipe.Explicit = true;
      recipe.GridIndex = 2861;
      if (recipe.Type == ERecipeType.None) {
        recipe.Type = ERecipeType.Assemble;
      }
      AppendRecipe(recipe);
      recipe.Preload(LDB.recipes.dataArray.Length - 1);
      station.maincraft = recipe;
      recipes[10] = recipe;
      return recipeIds;
    }

    /// <summary>
    /// Clears every role flag a battle-base or other donor could carry, so the prefab is only a
    /// power consumer with the energy values below.
    /// </summary>
    private static void TuneDefenseStation(PrefabDesc d) {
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

    /// <summary>
    /// Builds the ejector from the first item whose prefab is an ejector and records the solar-sail
    /// and rocket item IDs, falling back to 1501 and 1502. The model is turned into a four-slot
    /// station by TuneEjector; the result goes to slot 9.
    /// </summary>
    private static int[] InjectEjector() {
      ItemProto donor = null;
      foreach (ItemProto item in LDB.items.dataArray) {
        if (item != null && item.ID > 0 && item.prefabDesc != null && item.prefabDesc.isEjector) {
          donor = item;
          break;
        }
      }
      if (donor == null) {
        throw new Exception("找不到电磁轨道弹射器原型");
      }
      SailItemId = FindItemId("太阳帆", "Solar Sail", 1501);
      RocketItemId = FindItemId("小型运载火箭", "Small Carrier Rocket", 1502);
      Debug.Log(string.Format("[EasyBuildings] 发射器原型来源：{0}(太阳帆={1} 火箭={2})", donor.Name, SailItemId, RocketItemId));
      int[] modelIds = AllocModelIds(1);
      ModelProto sourceModel = LDB.models.modelArray[donor.ModelIndex];
      if (sourceModel == null) {
        throw new Exception("模型为空: " + donor.Name);
      }
      ModelProto model = Clone(sourceModel);
      model.ID = modelIds[0];
      model.OverrideName = NameEjector;
      model.prefabDesc = null;
      AppendModel(model);
      model.Preload();
      if (model.prefabDesc == null) {
        throw new Exception("模型预加载失败: " + model.PrefabPath);
      }
      model.prefabDesc.subId = 209;
      TuneEjector(model.prefabDesc);
      int iron = FindItemId("铁块", "Iron Ingot", 1101);
      int copper = FindItemId("铜块", "Copper Ingot", 1104);
      int[] buildIndices = AllocBuildIndices(new[] { donor });
      int[] recipeIds = AllocRecipeIds(1);
      ItemProto ejector = Clone(donor);
      ejector.ID = SuperEjector;
      ejector.Name = NameEjector;
      ejector.Description = "用分拣器或传送带给它供应太阳帆与小型运载火箭，它就会自动发射：\n太阳帆 120 个/分钟（射向戴森云轨道），小型运载火箭 60 个/分钟（射向戴森球自动节点）。\n需要在戴森云里至少设一条启用中的轨道、并在戴森球里至少有一个自动节点。\n运行 30MW，待机 2MW。";
      ejector.ModelIndex = model.ID;
      ejector.ModelCount = 1;
      ejector.SubID = 209;
      ejector.CanBuild = true;
      ejector.UnlockKey = 0;
      ejector.PreTechOverride = 0;
      ejector.BuildIndex = buildIndices[0];
      ejector.IconPath = donor.IconPath;
      AppendItem(ejector);
      ejector.Preload(LDB.items.dataArray.Length - 1);
      itemProtos[9] = ejector;
      RecipeProto donorRecipe = donor.maincraft;
      RecipeProto recipe = donorRecipe != null ? Clone(donorRecipe) : new RecipeProto();
      recipe.ID = recipeIds[0];
      recipe.Name = ejector.Name;
      recipe.Description = ejector.Description;
      recipe.Items = new[] { iron, copper };
      recipe.ItemCounts = new[] { 12, 10 };
      recipe.Results = new[] { SuperEjector };
      recipe.ResultCounts = new[] { 1 };
      recipe.TimeSpend = 2;
      recipe.Handcraft = true;
      recipe.Explicit = true;
      recipe.GridIndex = 2851;
      if (recipe.Type == ERecipeType.None) {
        recipe.Type = ERecipeType.Assemble;
      }
      AppendRecipe(recipe);
      recipe.Preload(LDB.recipes.dataArray.Length - 1);
      ejector.maincraft = recipe;
      recipes[9] = recipe;
      return recipeIds;
    }

    /// <summary>
    /// Replaces the ejector and silo roles with a station role: 4 kinds of up to 10000 each, no
    /// drones or ships.
    /// </summary>
    private static void TuneEjector(PrefabDesc d) {
      d.isEjector = false;
      d.isSilo = false;
      d.isStation = true;
      d.isStellarStation = false;
      d.stationMaxItemKinds = 4;
      d.stationMaxItemCount = 10000;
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

    /// <summary>
    /// Public entry point; it can be called repeatedly. Nothing is done before the items table
    /// exists, or when the current table already holds our first item. ID problems and missing
    /// play-mode materials abort before any prototype is appended; an exception in DoInject is
    /// stored in LastError and logged, and Injected stays unchanged.
    /// </summary>
    public static void Inject() {
      if (LDB.items == null || LDB.items.dataArray == null) {
        return;
      }
      if (IsInjectedIntoCurrentLdb()) {
        Injected = true;
        return;
      }
      if (!EnsureConfiguredIdsUsable()) {
        return;
      }
      string error;
      if (!TryResolvePlayModeMaterials(out error)) {
        LastError = new Exception(error);
        Debug.LogError("[EasyBuildings] " + error);
        return;
      }
      try {
        DoInject();
        Injected = true;
      } catch (Exception e) {
        LastError = e;
        Debug.LogError("[EasyBuildings] 注入原型失败：\n" + e?.ToString());
      }
    }

    /// <summary>
    /// Detects whether the live items table still contains the exact object stored in slot 0. The
    /// object cast forces a reference comparison, so a reloaded table holding an equal but
    /// different object counts as not injected.
    /// </summary>
    private static bool IsInjectedIntoCurrentLdb() {
      ItemProto first = itemProtos[0];
      if (first == null) {
        return false;
      }
      foreach (ItemProto item in LDB.items.dataArray) {
        if ((object)item == first) {
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Performs the full injection in a fixed order. Slots are chosen first, then the five base
    /// donors are found and cloned, followed by transport, lab, blackbox, ejector and defense
    /// injectors. Links and grid cells are assigned next, the tech unlocks every new recipe, and
    /// play mode and relinking come last so they see final recipes.
    /// </summary>
    private static void DoInject() {
      ChooseSlots();
      ItemProto[] items = LDB.items.dataArray;
      // Named lookups go first; the scan below only fills sources still missing.
      ItemProto minerModelSrc = FindItemByName("大型采矿机", "Advanced Mining Machine");
      ItemProto assemblerSrc = null;
      ItemProto chargerSrc = null;
      ItemProto generatorSrc = FindItemByName("人造恒星", "Artificial Star");
      ItemProto minerSrc = null;
      ItemProto turretSrc = null;
      foreach (ItemProto item in items) {
        if (item == null || item.ID <= 0) continue;
        PrefabDesc desc = item.prefabDesc;
        if (desc == null) continue;
        // Each first-found match wins except the assembler, which keeps the highest assemblerSpeed
        // of at least 30000.
        if (desc.isVeinCollector && minerSrc == null) {
          minerSrc = item;
        }
        if (desc.isTurret && desc.turretType == ETurretType.Gauss && turretSrc == null) {
          turretSrc = item;
        }
        if (minerModelSrc == null && desc.minerType != EMinerType.None && !desc.isVeinCollector && desc.isPowerConsumer) {
          minerModelSrc = item;
        }
        if (desc.isAssembler && desc.assemblerSpeed >= 30000) {
          if (assemblerSrc == null || desc.assemblerSpeed > assemblerSrc.prefabDesc.assemblerSpeed) {
            assemblerSrc = item;
          }
        }
        if (desc.isPowerNode && desc.isPowerCharger && chargerSrc == null) {
          chargerSrc = item;
        }
        if (desc.isPowerGen && desc.geothermal && generatorSrc == null) {
          generatorSrc = item;
        }
      }
      // The vein-collector source and the powered-miner model source stand in for each other when
      // one is missing.
      if (minerModelSrc == null) {
        minerModelSrc = minerSrc;
      }
      if (minerSrc == null) {
        minerSrc = minerModelSrc;
      }
      if (assemblerSrc == null) {
        throw new Exception("找不到制造台原型");
      }
      if (chargerSrc == null) {
        throw new Exception("找不到无线输电塔原型");
      }
      if (generatorSrc == null) {
        throw new Exception("找不到地热发电站原型");
      }
      if (turretSrc == null) {
        throw new Exception("找不到高斯炮塔原型");
      }
      Debug.Log(string.Format("[EasyBuildings] 原型来源：采矿={0}(模型{1}) 制造={2} 充电={3} 发电={4} 炮台={5}",
        minerSrc.Name, minerModelSrc.Name, assemblerSrc.Name, chargerSrc.Name, generatorSrc.Name, turretSrc.Name));

      // Pairs each base donor with the display name its cloned model gets; index i also selects
      // slot i and subId 200+i.
      ModelDef[] defs = {
        new ModelDef { src = minerModelSrc, name = NameMiner },
        new ModelDef { src = assemblerSrc, name = NameAssembler },
        new ModelDef { src = chargerSrc, name = NameCharger },
        new ModelDef { src = generatorSrc, name = NameGenerator },
        new ModelDef { src = turretSrc, name = NameTurret },
      };
      int[] modelIds = AllocModelIds(defs.Length);
      for (int i = 0; i < defs.Length; i++) {
        ModelProto sourceModel = LDB.models.modelArray[defs[i].src.ModelIndex];
        if (sourceModel == null) {
          throw new Exception("模型为空: " + defs[i].src.Name);
        }
        ModelProto model = Clone(sourceModel);
        model.ID = modelIds[i];
        model.OverrideName = defs[i].name;
        model.prefabDesc = null;
        AppendModel(model);
        model.Preload();
        if (model.prefabDesc == null) {
          throw new Exception("模型预加载失败: " + model.PrefabPath);
        }
        // Base models get subIds 200-204; other injectors use 205-210.
        model.prefabDesc.subId = 200 + i;
        defs[i].model = model;
        defs[i].modelId = modelIds[i];
      }
      TuneMiner(defs[0].model.prefabDesc);
      TuneAssembler(defs[1].model.prefabDesc);
      TuneCharger(defs[2].model.prefabDesc);
      TuneGenerator(defs[3].model.prefabDesc);
      TuneTurret(defs[4].model.prefabDesc);

      // Donors for the item clones; the miner's item comes from minerSrc while its model came from
      // minerModelSrc.
      ItemProto[] donors = { minerSrc, assemblerSrc, chargerSrc, generatorSrc, turretSrc };
      string[] names = { NameMiner, NameAssembler, NameCharger, NameGenerator, NameTurret };
      string[] descs = {
        "全星球范围开采所有矿脉（300% 开采、50% 矿脉消耗），最多仓储 7 种物品，每种至多累计采出 10000；\n位于气态/液态巨星卫星时同时采集巨星资源，有海洋的星球还能采海洋液体。\n自带 20 架内置物流运输机（不可取出），还可手动放入 100 架（行星内供需），也可用传送带导出。",
        "支持制造/冶炼/化工/分馏/粒子对撞配方，5.0x 制造速率。\n和其他制造台一样，原料用分拣器/传送带送进来，产物堆在自身产出格等分拣器取走。",
        "使用电网空闲电力为机甲充电。",
        "吸收地热向电网提供 360MW 电力。",
        "每 0.25 秒对范围内最近的敌人打出 500 点爆炸伤害（享受爆炸/能量伤害科技加成），\n并以落点为中心对 75m 内所有敌人造成全额伤害。\n默认 3AU 内仅打地面敌人，可在面板调整范围与是否打中继站/宇宙单位；\n运行 3MW，待机 100kW，超过 1AU 每 AU 额外 1MW。",
      };
      // Every slot comes from the single category in BuildCategory, so the five base items take
      // its first free slots.
      int[] buildIndices = AllocBuildIndices(donors);
      for (int i = 0; i < Ids.Length; i++) {
        ItemProto donor = donors[i];
        ItemProto item = Clone(donor);
        item.ID = Ids[i];
        item.Name = names[i];
        item.Description = descs[i];
        item.ModelIndex = defs[i].modelId;
        item.ModelCount = 1;
        item.SubID = 200 + i;
        item.CanBuild = true;
        item.UnlockKey = 0;
        item.PreTechOverride = 0;
        item.BuildIndex = buildIndices[i];
        item.GridIndex = donor.GridIndex;
        // Health is raised to at least 800 and never lowered.
        item.HpMax = Math.Max(donor.HpMax, 800);
        item.IconPath = defs[i].src.IconPath;
        AppendItem(item);
        item.Preload(LDB.items.dataArray.Length - 1);
        itemProtos[i] = item;
      }

      int iron = FindItemId("铁块", "Iron Ingot", 1101);
      int copper = FindItemId("铜块", "Copper Ingot", 1104);
      int circuit = FindItemId("电路板", "Circuit Board", 1106);
      int[][] ingredients = {
        new[] { iron, copper, circuit },
        new[] { iron, copper, circuit },
        new[] { iron, copper, circuit },
        new[] { iron, copper, circuit },
        new[] { iron, copper, circuit },
      };
      // Only the circuit count varies: the assembler (index 1) needs 3 iron, 3 copper and 4
      // circuits.
      int[] circuitCounts = { 3, 4, 2, 1, 4 };
      // IDs are taken downward from 499, so the base recipes get the highest free ones.
      int[] baseRecipeIds = AllocRecipeIds(Ids.Length);
      for (int i = 0; i < Ids.Length; i++) {
        RecipeProto donorRecipe = donors[i].maincraft;
        RecipeProto recipe = donorRecipe != null ? Clone(donorRecipe) : new RecipeProto();
        recipe.ID = baseRecipeIds[i];
        recipe.Name = itemProtos[i].Name;
        recipe.Description = itemProtos[i].Description;
        recipe.Items = ingredients[i];
        recipe.ItemCounts = new[] { 3, 3, circuitCounts[i] };
        recipe.Results = new[] { Ids[i] };
        recipe.ResultCounts = new[] { 1 };
        recipe.TimeSpend = 2;
        recipe.Handcraft = true;
        recipe.Explicit = true;
        recipe.GridIndex = 2801 + i;
        if (recipe.Type == ERecipeType.None) {
          recipe.Type = ERecipeType.Assemble;
        }
        AppendRecipe(recipe);
        recipe.Preload(LDB.recipes.dataArray.Length - 1);
        itemProtos[i].maincraft = recipe;
        recipes[i] = recipe;
      }

      // Order matters: InjectDefenseStation clones the turret in slot 4, and each injector's
      // AllocBuildIndices sees the build slots taken by earlier ones.
      int[] transportRecipeIds = InjectTransport();
      int[] labRecipeIds = InjectLab();
      int[] blackboxRecipeIds = InjectBlackbox();
      int[] ejectorRecipeIds = InjectEjector();
      int[] defenseRecipeIds = InjectDefenseStation();
      // Concatenates every injector's recipe IDs into one array for the tech's unlock list.
      var allRecipeIds = new int[baseRecipeIds.Length + transportRecipeIds.Length + labRecipeIds.Length + blackboxRecipeIds.Length + ejectorRecipeIds.Length + defenseRecipeIds.Length];
      int offset = 0;
      Array.Copy(baseRecipeIds, 0, allRecipeIds, offset, baseRecipeIds.Length);
      offset += baseRecipeIds.Length;
      Array.Copy(transportRecipeIds, 0, allRecipeIds, offset, transportRecipeIds.Length);
      offset += transportRecipeIds.Length;
      Array.Copy(labRecipeIds, 0, allRecipeIds, offset, labRecipeIds.Length);
      offset += labRecipeIds.Length;
      Array.Copy(blackboxRecipeIds, 0, allRecipeIds, offset, blackboxRecipeIds.Length);
      offset += blackboxRecipeIds.Length;
      Array.Copy(ejectorRecipeIds, 0, allRecipeIds, offset, ejectorRecipeIds.Length);
      offset += ejectorRecipeIds.Length;
      Array.Copy(defenseRecipeIds, 0, allRecipeIds, offset, defenseRecipeIds.Length);

      LinkRecipes();
      AllocRecipeGridIndexes();
      AllocItemGridIndexes();
      Debug.Log("[EasyBuildings] 注入完成：" + string.Join(", ", names) + ", 超级传送带, 超级分拣器, 超级研究站, 超级黑箱超市, 超级电磁-火箭发射器, 太空超级防卫站");
      InjectTech(allRecipeIds);
      ApplyPlayMode();
      RelinkItems();
      VerifyMaincrafts();
    }

    /// <summary>
    /// Reports items left without a maincraft after relinking; the message says double-clicking
    /// them would not open the crafting window.
    /// </summary>
    private static void VerifyMaincrafts() {
      for (int i = 0; i < itemProtos.Length; i++) {
        ItemProto item = itemProtos[i];
        if (item != null && item.maincraft == null) {
          Debug.LogError("[EasyBuildings] 物品「" + item.Name + "」没有 maincraft，双击打开合成器会没有反应。");
        }
      }
    }

    /// <summary>
    /// Removes the donor's mining role and its water types, and turns the prefab into a station
    /// with 7 kinds, 10000 per kind and 120 drones, no ships.
    /// </summary>
    private static void TuneMiner(PrefabDesc d) {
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
      d.stationMaxItemCount = 10000;
      d.stationMaxItemKinds = 7;
      d.stationMaxDroneCount = 120;
      d.stationMaxShipCount = 0;
      d.stationCollectSpeed = 30;
    }

    private static void TuneAssembler(PrefabDesc d) {
      d.isAssembler = true;
      d.assemblerSpeed = AssemblerSpeed;
      d.assemblerRecipeType = ERecipeType.Assemble;
      d.isPowerConsumer = true;
      d.workEnergyPerTick = 250000L;
      d.idleEnergyPerTick = 16666L;
    }

    private static void TuneCharger(PrefabDesc d) {
      d.isPowerNode = true;
      d.isPowerCharger = true;
      d.powerCoverRadius = ChargerChargeRadius;
      d.powerConnectDistance = 120f;
      d.isPowerConsumer = true;
      d.workEnergyPerTick = 16666L;
      d.idleEnergyPerTick = 1666L;
    }

    /// <summary>
    /// Generator is a plain power producer; geothermal, photovoltaic and gamma-ray modes are
    /// cleared and windForcedPower is set.
    /// </summary>
    private static void TuneGenerator(PrefabDesc d) {
      d.isPowerGen = true;
      d.geothermal = false;
      d.photovoltaic = false;
      d.gammaRayReceiver = false;
      d.windForcedPower = true;
      d.genEnergyPerTick = 6000000L;
      d.isPowerConsumer = false;
      d.fuelMask = 4;
    }

    /// <summary>
    /// Keeps the Gauss turret type and damage scale but clears isTurret, together with the node,
    /// station, assembler and battle-base roles.
    /// </summary>
    private static void TuneTurret(PrefabDesc d) {
      d.isTurret = false;
      d.turretType = ETurretType.Gauss;
      d.turretDamageScale = 1f;
      d.isPowerConsumer = true;
      d.workEnergyPerTick = 50000L;
      d.idleEnergyPerTick = 1666L;
      d.isPowerNode = false;
      d.isStation = false;
      d.isAssembler = false;
      d.isBattleBase = false;
    }

    /// <summary>
    /// Appends to the model list, rebuilds the ID-to-index map, and also stores the model in
    /// modelArray at its ID, growing that array to ID+1 when needed, since items locate models by
    /// ID through modelArray.
    /// </summary>
    private static void AppendModel(ModelProto model) {
      ModelProto[] old = LDB.models.dataArray;
      var grown = new ModelProto[old.Length + 1];
      Array.Copy(old, grown, old.Length);
      grown[old.Length] = model;
      LDB.models.dataArray = grown;
      RebuildIndices(LDB.models);
      if (model.ID >= LDB.models.modelArray.Length) {
        var modelArray = new ModelProto[model.ID + 1];
        Array.Copy(LDB.models.modelArray, modelArray, LDB.models.modelArray.Length);
        LDB.models.modelArray = modelArray;
      }
      LDB.models.modelArray[model.ID] = model;
    }

    /// <summary>
    /// Each append copies the whole array once, then rebuilds the ID map so lookups by ID find the
    /// new entry.
    /// </summary>
    private static void AppendItem(ItemProto item) {
      ItemProto[] old = LDB.items.dataArray;
      var grown = new ItemProto[old.Length + 1];
      Array.Copy(old, grown, old.Length);
      grown[old.Length] = item;
      LDB.items.dataArray = grown;
      RebuildIndices(LDB.items);
    }

    private static void AppendRecipe(RecipeProto recipe) {
      RecipeProto[] old = LDB.recipes.dataArray;
      var grown = new RecipeProto[old.Length + 1];
      Array.Copy(old, grown, old.Length);
      grown[old.Length] = recipe;
      LDB.recipes.dataArray = grown;
      RebuildIndices(LDB.recipes);
    }

    /// <summary>
    /// Maps each prototype ID to its array index and writes the map into the set's private
    /// dataIndices field through reflection. On duplicate IDs the later index wins; when the field
    /// does not exist, nothing is written.
    /// </summary>
    private static void RebuildIndices<T>(ProtoSet<T> protoSet) where T : Proto {
      var indices = new Dictionary<int, int>();
      for (int i = 0; i < protoSet.dataArray.Length; i++) {
        indices[protoSet.dataArray[i].ID] = i;
      }
      FieldInfo field = typeof(ProtoSet<T>).GetField("dataIndices", All);
      if (field != null) {
        field.SetValue(protoSet, indices);
      }
    }

    /// <summary>
    /// Takes up to n IDs starting at the current model count, accepting any ID that Select finds
    /// empty. The search stops after 60 candidates or at 2048, and throws if fewer than n were
    /// found.
    /// </summary>
    private static int[] AllocModelIds(int n) {
      var result = new int[n];
      int found = 0;
      int start = LDB.models.dataArray.Length;
      for (int id = start; id < start + 60 && found < n; id++) {
        if (id >= 2048) {
          break;
        }
        if (LDB.models.Select(id) == null) {
          result[found++] = id;
        }
      }
      if (found < n) {
        throw new Exception("模型 ID 空间不足");
      }
      return result;
    }

    /// <summary>
    /// Gives each donor the first free slot category*100+1 through category*100+11, marking it used
    /// so the next donor gets the following one; in category 12 that is 1201, 1202 and so on. When
    /// all eleven are used the item shares 1211 and an error is logged.
    /// </summary>
    private static int[] AllocBuildIndices(ItemProto[] donors) {
      var used = new HashSet<int>();
      foreach (ItemProto item in LDB.items.dataArray) {
        if (item != null && item.BuildIndex > 0) {
          used.Add(item.BuildIndex);
        }
      }
      int category = BuildCategory;
      var result = new int[donors.Length];
      for (int i = 0; i < donors.Length; i++) {
        int slot = 0;
        for (int j = 1; j <= MaxBuildSlot; j++) {
          int candidate = category * 100 + j;
          if (!used.Contains(candidate)) {
            slot = candidate;
            break;
          }
        }
        if (slot == 0) {
          slot = category * 100 + MaxBuildSlot;
          Debug.LogError("[EasyBuildings] 建造菜单专属类别已满（" + MaxBuildSlot + " 格），物品 " + donors[i].Name + " 与前者共用槽位。");
        }
        used.Add(slot);
        result[i] = slot;
      }
      return result;
    }

    private static ItemProto FindItemById(int id) {
      foreach (ItemProto item in LDB.items.dataArray) {
        if (item != null && item.ID == id) {
          return item;
        }
      }
      return null;
    }

    /// <summary>
    /// Matches either name field against the first name, or the second field against the second
    /// name; the first hit with a positive ID wins.
    /// </summary>
    private static ItemProto FindItemByName(string zh, string en) {
      foreach (ItemProto item in LDB.items.dataArray) {
        if (item != null && item.ID > 0) {
          if (item.Name == zh || item.name == zh || item.name == en) {
            return item;
          }
        }
      }
      return null;
    }

    /// <summary>
    /// Hands out unused recipe IDs counting down from 499, so two calls in a row never overlap;
    /// throws when 1-499 has fewer than n free.
    /// </summary>
    private static int[] AllocRecipeIds(int n) {
      var used = new HashSet<int>();
      foreach (RecipeProto recipe in LDB.recipes.dataArray) {
        if (recipe != null) {
          used.Add(recipe.ID);
        }
      }
      var result = new int[n];
      int found = 0;
      for (int id = 499; id > 0 && found < n; id--) {
        if (!used.Contains(id)) {
          result[found++] = id;
        }
      }
      if (found < n) {
        throw new Exception("配方 ID 空间不足");
      }
      return result;
    }

    /// <summary>
    /// Same name match as FindItemByName but without the positive-ID test, returning the fallback
    /// when nothing matches.
    /// </summary>
    private static int FindItemId(string zh, string en, int fallback) {
      foreach (ItemProto item in LDB.items.dataArray) {
        if (item != null) {
          if (item.Name == zh || item.name == zh || item.name == en) {
            return item.ID;
          }
        }
      }
      return fallback;
    }

    /// <summary>
    /// Calls the protected MemberwiseClone through reflection, giving a shallow copy: arrays and
    /// lists still point at the source until replaced, which is why callers assign fresh arrays.
    /// </summary>
    private static T Clone<T>(T src) where T : class {
      MethodInfo memberwiseClone = typeof(T).GetMethod("MemberwiseClone", All);
      if (memberwiseClone == null) {
        throw new Exception("无法克隆 " + typeof(T));
      }
      return (T)memberwiseClone.Invoke(src, null);
    }

    /// <summary>
    /// Builds the lab from the lab prefab with the highest research speed and stores it in slot 7;
    /// same pipeline as the other injectors.
    /// </summary>
    private static int[] InjectLab() {
      ItemProto donor = null;
      foreach (ItemProto item in LDB.items.dataArray) {
        if (item == null || item.ID <= 0 || item.prefabDesc == null) continue;
        PrefabDesc desc = item.prefabDesc;
        if (desc.isLab && desc.labResearchSpeed > 0f) {
          if (donor == null || desc.labResearchSpeed > donor.prefabDesc.labResearchSpeed) {
            donor = item;
          }
        }
      }
      if (donor == null) {
        throw new Exception("找不到矩阵研究站原型");
      }
      Debug.Log(string.Format("[EasyBuildings] 研究站原型来源：{0}(研究速度{1})", donor.Name, donor.prefabDesc.labResearchSpeed));
      int[] modelIds = AllocModelIds(1);
      ModelProto sourceModel = LDB.models.modelArray[donor.ModelIndex];
      if (sourceModel == null) {
        throw new Exception("模型为空: " + donor.Name);
      }
      ModelProto model = Clone(sourceModel);
      model.ID = modelIds[0];
      model.OverrideName = NameLab;
      model.prefabDesc = null;
      AppendModel(model);
      model.Preload();
      if (model.prefabDesc == null) {
        throw new Exception("模型预加载失败: " + model.PrefabPath);
      }
      model.prefabDesc.subId = 207;
      TuneLab(model.prefabDesc, donor.prefabDesc);
      int iron = FindItemId("铁块", "Iron Ingot", 1101);
      int copper = FindItemId("铜块", "Copper Ingot", 1104);
      int[] buildIndices = AllocBuildIndices(new[] { donor });
      int[] recipeIds = AllocRecipeIds(1);
      ItemProto lab = Clone(donor);
      lab.ID = SuperLab;
      lab.Name = NameLab;
      lab.Description = "只有研究模式，研究速度是矩阵研究站的 10 倍（享受科技研究速度加成），耗电 12MW。\n每秒自动从全星球的物流站、制造台与研究站产出缓存、箱子、玩家背包吸收各种矩阵，\n每种吸收到 20 个后暂停，最多缓存 100 个；堆叠时只有最底层吸收。";
      lab.ModelIndex = model.ID;
      lab.ModelCount = 1;
      lab.SubID = 207;
      lab.CanBuild = true;
      lab.UnlockKey = 0;
      lab.PreTechOverride = 0;
      lab.BuildIndex = buildIndices[0];
      lab.IconPath = donor.IconPath;
      AppendItem(lab);
      lab.Preload(LDB.items.dataArray.Length - 1);
      itemProtos[7] = lab;
      RecipeProto donorRecipe = donor.maincraft;
      RecipeProto recipe = donorRecipe != null ? Clone(donorRecipe) : new RecipeProto();
      recipe.ID = recipeIds[0];
      recipe.Name = lab.Name;
      recipe.Description = lab.Description;
      recipe.Items = new[] { iron, copper };
      recipe.ItemCounts = new[] { 8, 6 };
      recipe.Results = new[] { SuperLab };
      recipe.ResultCounts = new[] { 1 };
      recipe.TimeSpend = 2;
      recipe.Handcraft = true;
      recipe.Explicit = true;
      recipe.GridIndex = 2831;
      if (recipe.Type == ERecipeType.None) {
        recipe.Type = ERecipeType.Assemble;
      }
      AppendRecipe(recipe);
      recipe.Preload(LDB.recipes.dataArray.Length - 1);
      lab.maincraft = recipe;
      recipes[7] = recipe;
      return recipeIds;
    }

    /// <summary>
    /// Sets research speed to ten times the donor's and labAssembleSpeed to 0, so the lab only
    /// researches.
    /// </summary>
    private static void TuneLab(PrefabDesc d, PrefabDesc src) {
      d.isLab = true;
      d.labAssembleSpeed = 0;
      d.labResearchSpeed = src.labResearchSpeed * 10f;
      d.isPowerConsumer = true;
      d.workEnergyPerTick = 200000L;
      d.idleEnergyPerTick = 16666L;
      d.isAssembler = false;
      d.isStation = false;
      d.isTurret = false;
    }

    /// <summary>
    /// Clones the named prerequisite tech into a one-level tech that requires only it, unlocks
    /// every injected recipe, and adds no items or functions. Research cost is the prerequisite's
    /// cost at level 1. After preloading, each injected recipe re-runs FindPreTech so it picks up
    /// the new tech that now unlocks it.
    /// </summary>
    private static void InjectTech(int[] recipeIds) {
      TechProto preTech = FindTechByName("电磁学", "Electromagnetism");
      if (preTech == null) {
        throw new Exception("找不到科技「电磁学」，无法挂载自建科技");
      }
      TechProto newTech = Clone(preTech);
      newTech.ID = TechId;
      newTech.Name = TechName;
      newTech.Desc = TechDesc;
      newTech.Conclusion = "改版建筑已解锁。";
      newTech.Published = true;
      newTech.IsHiddenTech = false;
      newTech.IsObsolete = false;
      newTech.PreTechs = new[] { preTech.ID };
      // Every list inherited from the clone is replaced, so the new tech shares no arrays with the
      // prerequisite.
      newTech.PreTechsImplicit = new int[0];
      newTech.PreTechsMax = false;
      newTech.Level = 1;
      newTech.MaxLevel = 1;
      newTech.LevelCoef1 = 0;
      newTech.LevelCoef2 = 0;
      newTech.HashNeeded = preTech.GetHashNeeded(1);
      newTech.UnlockRecipes = recipeIds;
      newTech.UnlockFunctions = new int[0];
      newTech.UnlockValues = new double[0];
      newTech.AddItems = new int[0];
      newTech.AddItemCounts = new int[0];
      newTech.PropertyOverrideItems = new int[0];
      newTech.PropertyItemCounts = new int[0];
      newTech.IconPath = itemProtos[0].IconPath;
      newTech.Position = AllocTechPosition(preTech);
      AppendTech(newTech);
      newTech.Preload();
      newTech.Preload2();
      tech = newTech;
      for (int i = 0; i < recipes.Length; i++) {
        if (recipes[i] != null) {
          recipes[i].FindPreTech();
        }
      }
      Debug.Log(string.Format("[EasyBuildings] 科技注入完成：{0}(id={1}) 前置={2}(id={3}) 网格位置=({4},{5}) 研究点={6}",
        newTech.Name, newTech.ID, preTech.Name, preTech.ID, newTech.Position.x, newTech.Position.y, newTech.HashNeeded));
    }

    private static void AppendTech(TechProto newTech) {
      TechProto[] old = LDB.techs.dataArray;
      var grown = new TechProto[old.Length + 1];
      Array.Copy(old, grown, old.Length);
      grown[old.Length] = newTech;
      LDB.techs.dataArray = grown;
      RebuildIndices(LDB.techs);
    }

    /// <summary>
    /// Finds a free tree cell near the prerequisite, aiming two rows below it. Existing main-tree
    /// techs (ID 1-1999) are collected, and each cell with y 2-48 and x 0-90 gets its Chebyshev
    /// distance to the nearest one; occupied cells are skipped. The score weights rows double: with
    /// the prerequisite at (10,5), cell (11,7) scores 1 and (10,8) scores 2. The lowest score with
    /// distance at least 2 wins; otherwise the most isolated cell is used.
    /// </summary>
    private static Vector2 AllocTechPosition(TechProto donor) {
      int count = 0;
      foreach (TechProto other in LDB.techs.dataArray) {
        if (other != null && other.ID > 0 && other.ID < 2000) {
          count++;
        }
      }
      var xs = new int[count];
      var ys = new int[count];
      int k = 0;
      foreach (TechProto other in LDB.techs.dataArray) {
        if (other != null && other.ID > 0 && other.ID < 2000) {
          xs[k] = (int)other.Position.x;
          ys[k] = (int)other.Position.y;
          k++;
        }
      }
      int donorX = (int)donor.Position.x;
      int donorY = (int)donor.Position.y;
      int bestScore = int.MaxValue;
      int bestX = donorX;
      int bestY = donorY + 2;
      int spaciousDist = -1;
      int spaciousScore = int.MaxValue;
      int spaciousX = donorX;
      int spaciousY = donorY + 2;
      for (int y = 2; y <= 48; y++) {
        for (int x = 0; x <= 90; x++) {
          int nearest = int.MaxValue;
          for (int i = 0; i < xs.Length; i++) {
            int dx = Math.Abs(xs[i] - x);
            int dy = Math.Abs(ys[i] - y);
            int dist = dx > dy ? dx : dy;
            if (dist < nearest) {
              nearest = dist;
            }
            // An exact hit can't improve, so the scan of this cell stops early.
            if (nearest == 0) {
              break;
            }
          }
          if (nearest == 0) continue;
          int score = Math.Abs(x - donorX) + 2 * Math.Abs(y - (donorY + 2));
          if (nearest >= 2 && score < bestScore) {
            bestScore = score;
            bestX = x;
            bestY = y;
          }
          // Fallback candidate: largest distance, ties broken by lower score.
          if (nearest > spaciousDist || nearest == spaciousDist && score < spaciousScore) {
            spaciousDist = nearest;
            spaciousScore = score;
            spaciousX = x;
            spaciousY = y;
          }
        }
      }
      if (bestScore != int.MaxValue) {
        return new Vector2(bestX, bestY);
      }
      return new Vector2(spaciousX, spaciousY);
    }

    private static TechProto FindTechById(int id) {
      foreach (TechProto other in LDB.techs.dataArray) {
        if (other != null && other.ID == id) {
          return other;
        }
      }
      return null;
    }

    private static TechProto FindTechByName(string zh, string en) {
      foreach (TechProto other in LDB.techs.dataArray) {
        if (other != null && other.ID > 0) {
          if (other.Name == zh || other.name == zh || other.name == en) {
            return other;
          }
        }
      }
      return null;
    }

    /// <summary>
    /// Clones the fastest belt (by beltSpeed) and the highest-grade sorter into slots 5 and 6, with
    /// subIds 205 and 206. Both get a 1-iron recipe, yielding 10 belts or 4 sorters, and
    /// descriptions that RelinkItems may rewrite for play modes.
    /// </summary>
    private static int[] InjectTransport() {
      ItemProto beltSrc = null;
      ItemProto sorterSrc = null;
      foreach (ItemProto item in LDB.items.dataArray) {
        if (item == null || item.ID <= 0 || item.prefabDesc == null) continue;
        PrefabDesc desc = item.prefabDesc;
        if (desc.isBelt) {
          if (beltSrc == null || desc.beltSpeed > beltSrc.prefabDesc.beltSpeed) {
            beltSrc = item;
          }
        }
        if (desc.isInserter) {
          if (sorterSrc == null || desc.inserterGrade > sorterSrc.prefabDesc.inserterGrade) {
            sorterSrc = item;
          }
        }
      }
      if (beltSrc == null) {
        throw new Exception("找不到传送带原型");
      }
      if (sorterSrc == null) {
        throw new Exception("找不到分拣器原型");
      }
      Debug.Log(string.Format("[EasyBuildings] 物流原型来源：传送带={0}(速度{1}, {2}/min) 分拣器={3}(等级{4})",
        beltSrc.Name, beltSrc.prefabDesc.beltSpeed, beltSrc.prefabDesc.beltSpeed * 6, sorterSrc.Name, sorterSrc.prefabDesc.inserterGrade));
      ItemProto[] donors = { beltSrc, sorterSrc };
      string[] names = { NameBelt, NameSorter };
      string[] descs = {
        BeltBaseDesc + "\n1 铁块可制造 10 个。",
        SorterBaseDesc + "\n1 铁块可制造 4 个。",
      };
      int[] itemIds = { SuperBelt, SuperSorter };
      int[] outputCounts = { 10, 4 };
      int[] buildIndices = AllocBuildIndices(donors);
      int[] recipeIds = AllocRecipeIds(2);
      int iron = FindItemId("铁块", "Iron Ingot", 1101);
      int[] modelIds = AllocModelIds(2);
      for (int i = 0; i < 2; i++) {
        ModelProto sourceModel = LDB.models.modelArray[donors[i].ModelIndex];
        if (sourceModel == null) {
          throw new Exception("模型为空: " + donors[i].Name);
        }
        ModelProto model = Clone(sourceModel);
        model.ID = modelIds[i];
        model.OverrideName = names[i];
        model.prefabDesc = null;
        AppendModel(model);
        model.Preload();
        if (model.prefabDesc == null) {
          throw new Exception("模型预加载失败: " + model.PrefabPath);
        }
        model.prefabDesc.subId = 205 + i;
        PrefabDesc desc = model.prefabDesc;
        if (i == 0) {
          desc.isBelt = true;
          desc.beltSpeed = BeltSpeed;
        } else {
          desc.isInserter = true;
          desc.inserterGrade = 4;
          desc.inserterSTT = SorterOneWayTicks;
          desc.inserterCanStack = true;
          desc.inserterStackSize = SorterStack;
        }
        ItemProto item = Clone(donors[i]);
        item.ID = itemIds[i];
        item.Name = names[i];
        item.Description = descs[i];
        item.ModelIndex = model.ID;
        item.ModelCount = 1;
        item.CanBuild = true;
        item.UnlockKey = 0;
        item.PreTechOverride = 0;
        item.BuildIndex = buildIndices[i];
        item.IconPath = donors[i].IconPath;
        AppendItem(item);
        item.Preload(LDB.items.dataArray.Length - 1);
        itemProtos[5 + i] = item;
        RecipeProto donorRecipe = donors[i].maincraft;
        RecipeProto recipe = donorRecipe != null ? Clone(donorRecipe) : new RecipeProto();
        recipe.ID = recipeIds[i];
        recipe.Name = item.Name;
        recipe.Description = item.Description;
        recipe.Items = new[] { iron };
        recipe.ItemCounts = new[] { 1 };
        recipe.Results = new[] { itemIds[i] };
        recipe.ResultCounts = new[] { outputCounts[i] };
        recipe.TimeSpend = 2;
        recipe.Handcraft = true;
        recipe.Explicit = true;
        recipe.GridIndex = 2821 + i;
        if (recipe.Type == ERecipeType.None) {
          recipe.Type = ERecipeType.Assemble;
        }
        AppendRecipe(recipe);
        recipe.Preload(LDB.recipes.dataArray.Length - 1);
        item.maincraft = recipe;
        recipes[5 + i] = recipe;
      }
      return recipeIds;
    }

    /// <summary>
    /// Configured item IDs start at their defaults and change only through ApplyConfiguredIds.
    /// </summary>
    public static int SuperMiner { get; private set; } = DefaultSuperMiner;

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

    public static readonly int[] MatrixIds = { 6001, 6002, 6003, 6004, 6005, 6006 };
    /// <summary>
    /// Start at the same fallbacks InjectEjector uses; that method replaces them with the IDs
    /// actually found.
    /// </summary>
    public static int SailItemId = 1501;
    public static int RocketItemId = 1502;
    /// <summary>
    /// Slot-indexed injected items and recipes; the index layout is shared with PlayModeTable, Ids
    /// and the injectors.
    /// </summary>
    public static ItemProto[] itemProtos = new ItemProto[11];
    public static RecipeProto[] recipes = new RecipeProto[11];

    /// <summary>
    /// Working record for one base building, pairing its donor and display name with the cloned
    /// model and model ID; stored in an array and updated in place by index.
    /// </summary>
    private struct ModelDef {
      public ItemProto src;
      public string name;
      public ModelProto model;
      public int modelId;
    }
  }
}
