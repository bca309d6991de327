// Stand-in for the game's session: the game data (one star with a planet orbiting a gas giant,
// its factory, a hive, the player), history and research, statistics, ticks, new game, save and
// load (Save/NAME.dsv), and the game's own abnormality check. Written from the mod's callers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class GameMain
{
    public static long gameTick;
    public static GameData data;
    public static bool sandboxToolsEnabled;
    public static IconSet iconSet;

    public static Player mainPlayer => data?.mainPlayer;
    public static GameHistoryData history => data?.history;
    public static GameStatData statistics => data?.statistics;

    /// <summary>Starts a new game.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void NewGame()
    {
        gameTick = 0;
        data = GameData.Create();
    }

    /// <summary>The game's start-up once the loader is done: the constructable items, then the
    /// game's windows.</summary>
    public static void Begin()
    {
        ItemProto.InitConstructableItems();
        UIRoot.instance.uiGame.CreateWindows();
    }

    /// <summary>One logic tick of the game.</summary>
    public static void Tick()
    {
        gameTick++;
        data.GameTick(gameTick);
    }
}

public class GameData
{
    public PlanetFactory[] factories;
    public int factoryCount;
    public Player mainPlayer;
    public GameHistoryData history;
    public GameStatData statistics;
    public GalaxyData galaxy;
    public SpaceSector spaceSector;
    public GameAbnormalityData abnormality = new GameAbnormalityData();
    private readonly Dictionary<StarData, DysonSphere> spheres = new Dictionary<StarData, DysonSphere>();

    internal static GameData Create()
    {
        var d = new GameData
        {
            mainPlayer = new Player(), history = new GameHistoryData(), statistics = new GameStatData(),
            galaxy = new GalaxyData(), spaceSector = new SpaceSector(),
        };
        d.history.SetForNewGame();
        var star = new StarData { index = 0, astroId = 100, uPosition = new VectorLF3(0, 0, 0) };
        var gas = new PlanetData { id = 102, astroId = 102, name = "气态巨星", star = star, uPosition = new VectorLF3(80000, 0, 0), gasItems = new[] { 1120, 1121 } };
        var home = new PlanetData { id = 101, astroId = 101, name = "母星", star = star, uPosition = new VectorLF3(80000, 0, 4000), waterItemId = 1000, windStrength = 0.7f, orbitAroundPlanet = gas };
        star.planets = new[] { home, gas };
        star.planetCount = 2;
        d.galaxy.stars = new[] { star };
        foreach (var (astro, pos) in new[] { (100, star.uPosition), (101, home.uPosition), (102, gas.uPosition) })
            d.galaxy.astrosData[astro] = new AstroData { uPos = pos, uRot = Quaternion.identity };
        var factory = new PlanetFactory(0, home) { skillSystem = d.spaceSector.skillSystem };
        d.factories = new[] { factory };
        d.factoryCount = 1;
        d.galaxy.astrosFactory[home.astroId] = factory;
        int[] veins = { 1001, 1001, 1001, 1002, 1002, 1005, 1006, 1004, 1003 };
        for (int i = 0; i < veins.Length; i++) factory.AddVein(veins[i], 20000, 1 + Array.IndexOf(veins, veins[i]), new Vector3(-100f - 20f * i, 0f, 60f));
        d.AddHive(star, 1000001, new VectorLF3(80000 + 5 * 40000, 0, 0));
        d.mainPlayer.factory = factory;
        d.mainPlayer.nearestFactory = factory;
        return d;
    }

    /// <summary>A hive of the star with one formation of four dormant units.</summary>
    private void AddHive(StarData star, int astroId, VectorLF3 pos)
    {
        spaceSector.hiveAstros[astroId] = new AstroData { uPos = pos, uRot = Quaternion.identity };
        var hive = new EnemyDFHiveSystem
        {
            hiveAstroId = astroId, starData = star, sector = spaceSector,
            forms = new[] { new EnemyFormation { units = new byte[] { 0, 1, 1, 1, 1 }, portCount = 4, unitCount = 4 } },
        };
        spaceSector.dfHives = new[] { hive };
        spaceSector.dfHivesByAstro[astroId - 1000000] = hive;
    }

    internal DysonSphere SphereOf(StarData star)
    {
        if (!spheres.TryGetValue(star, out DysonSphere s)) spheres[star] = s = new DysonSphere(star);
        return s;
    }

    internal void GameTick(long time)
    {
        for (int i = 0; i < factoryCount; i++) factories[i].GameTick(time);
        spaceSector.GameTick();
        foreach (DysonSphere s in spheres.Values) s.swarm.GameTick();
    }

    internal void Export(BinaryWriter w)
    {
        mainPlayer.Export(w);
        history.Export(w);
        foreach (PlanetFactory f in factories) f.Export(w);
    }

    internal void Import(BinaryReader r)
    {
        mainPlayer.Import(r);
        history.Import(r);
        foreach (PlanetFactory f in factories) f.Import(r);
    }
}

public class GameHistoryData
{
    private readonly HashSet<int> recipesUnlocked = new HashSet<int>();
    public Dictionary<int, TechState> techStates = new Dictionary<int, TechState>();
    public int currentTech;
    public float techSpeed = 1f;
    public float energyDamageScale = 1f;
    public float blastDamageScale = 1f;
    public float combatShipDamageRatio = 1f;

    public bool RecipeUnlocked(int recipeId) => recipesUnlocked.Contains(recipeId);

    public void UnlockRecipe(int recipeId) => recipesUnlocked.Add(recipeId);

    /// <summary>An item is known once an unlocked recipe makes it; items no recipe makes are known from the start.</summary>
    public bool ItemUnlocked(int itemId)
    {
        bool made = false;
        foreach (RecipeProto r in LDB.recipes.dataArray)
        {
            if (Array.IndexOf(r.Results, itemId) < 0) continue;
            if (recipesUnlocked.Contains(r.ID)) return true;
            made = true;
        }
        return !made;
    }

    /// <summary>The tech is done: its recipes unlock and research moves to the next tech.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnlockTech(int techId)
    {
        TechProto tech = LDB.techs.Select(techId);
        if (tech == null) return;
        TechState ts = techStates.GetValueOrDefault(techId);
        ts.unlocked = true;
        ts.hashUploaded = ts.hashNeeded;
        techStates[techId] = ts;
        foreach (int r in tech.UnlockRecipes) UnlockRecipe(r);
        Console.WriteLine("[游戏] 科技「" + tech.name + "」研究完成");
        NextTech();
    }

    private void NextTech()
    {
        currentTech = 0;
        foreach (TechProto t in LDB.techs.dataArray)
        {
            if (!techStates.ContainsKey(t.ID)) techStates[t.ID] = new TechState { hashNeeded = t.GetHashNeeded(t.Level) };
            if (currentTech == 0 && !techStates[t.ID].unlocked && t.Items != null) currentTech = t.ID;
        }
    }

    /// <summary>Recipes that no tech unlocks are known from the start; research begins with the first tech.</summary>
    internal void SetForNewGame()
    {
        foreach (RecipeProto r in LDB.recipes.dataArray)
            if (r.preTech == null) recipesUnlocked.Add(r.ID);
        NextTech();
    }

    internal void Export(BinaryWriter w)
    {
        SaveIO.Write(w, new List<int>(recipesUnlocked).ToArray());
        w.Write(techStates.Count);
        foreach (KeyValuePair<int, TechState> kv in techStates)
        {
            w.Write(kv.Key);
            SaveIO.Write(w, kv.Value);
        }
        w.Write(currentTech);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Import(BinaryReader r)
    {
        recipesUnlocked.Clear();
        recipesUnlocked.UnionWith(SaveIO.Read<int[]>(r));
        techStates.Clear();
        for (int i = r.ReadInt32(); i > 0; i--) techStates[r.ReadInt32()] = SaveIO.Read<TechState>(r);
        currentTech = r.ReadInt32();
    }
}

public class GameStatData
{
    public ProductionStatistics production = new ProductionStatistics();
}

public class ProductionStatistics
{
    public FactoryProductionStat[] factoryStatPool = { new FactoryProductionStat() };
}

/// <summary>Counts per item ID of what a factory produced and consumed.</summary>
public class FactoryProductionStat
{
    public int[] productRegister = new int[12000];
    public int[] consumeRegister = new int[12000];
}

/// <summary>
/// The game's own check that a game is as the game's data makes it: every item, recipe and tech in
/// the tables, every recipe and tech the history unlocked, every building and every item the
/// statistics counted must be one of the game's own. A game that fails is flagged abnormal.
/// </summary>
public class GameAbnormalityData
{
    private static HashSet<int> ownItems, ownRecipes, ownTechs;
    public bool isGameNormal = true;

    /// <summary>Remembers the game's own tables as loaded from its data.</summary>
    internal static void NoteOwnTables()
    {
        ownItems = new HashSet<int>(Array.ConvertAll(LDB.items.dataArray, p => p.ID));
        ownRecipes = new HashSet<int>(Array.ConvertAll(LDB.recipes.dataArray, p => p.ID));
        ownTechs = new HashSet<int>(Array.ConvertAll(LDB.techs.dataArray, p => p.ID));
    }

    /// <summary>True when the proto (1 item, 2 recipe, 3 tech) is not one of the game's own.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsProtoAbnormal(int protoType, int protoId)
    {
        HashSet<int> own = protoType == 1 ? ownItems : protoType == 2 ? ownRecipes : ownTechs;
        return !own.Contains(protoId);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CheckAbnormality()
    {
        var found = new SortedSet<string>();
        foreach (ItemProto p in LDB.items.dataArray) if (IsProtoAbnormal(1, p.ID)) found.Add("物品 " + p.ID);
        foreach (RecipeProto p in LDB.recipes.dataArray) if (IsProtoAbnormal(2, p.ID)) found.Add("配方 " + p.ID);
        foreach (TechProto p in LDB.techs.dataArray) if (IsProtoAbnormal(3, p.ID)) found.Add("科技 " + p.ID);
        GameData d = GameMain.data;
        foreach (PlanetFactory f in d.factories)
            for (int i = 1; i < f.entityCursor; i++)
                if (f.entityPool[i].id == i && IsProtoAbnormal(1, f.entityPool[i].protoId)) found.Add("建筑 " + f.entityPool[i].protoId);
        foreach (FactoryProductionStat s in d.statistics.production.factoryStatPool)
            for (int id = 1; id < s.productRegister.Length; id++)
                if ((s.productRegister[id] != 0 || s.consumeRegister[id] != 0) && IsProtoAbnormal(1, id)) found.Add("统计 " + id);
        foreach (KeyValuePair<int, TechState> kv in d.history.techStates)
            if (kv.Value.unlocked && IsProtoAbnormal(3, kv.Key)) found.Add("已研究科技 " + kv.Key);
        foreach (RecipeProto p in LDB.recipes.dataArray)
            if (d.history.RecipeUnlocked(p.ID) && IsProtoAbnormal(2, p.ID)) found.Add("已解锁配方 " + p.ID);
        if (found.Count > 0)
        {
            isGameNormal = false;
            Console.WriteLine("[游戏] 检测到异常：" + string.Join("，", found));
        }
        return isGameNormal;
    }
}

public static class GameSave
{
    /// <summary>The game's Save folder; the host sets it under the game folder.</summary>
    public static string saveFolder = "Save";

    public static string SavePath(string saveName) => Path.Combine(saveFolder, saveName + ".dsv");

    /// <summary>Checks the game, then writes it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool SaveCurrentGame(string saveName)
    {
        GameMain.data.abnormality.CheckAbnormality();
        Directory.CreateDirectory(saveFolder);
        using (var w = new BinaryWriter(File.Create(SavePath(saveName))))
        {
            w.Write(GameMain.gameTick);
            w.Write(GameMain.data.abnormality.isGameNormal);
            GameMain.data.Export(w);
        }
        Console.WriteLine("[游戏] 已保存 " + saveName);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool LoadCurrentGame(string saveName)
    {
        string path = SavePath(saveName);
        if (!File.Exists(path))
        {
            Console.WriteLine("[游戏] 没有存档 " + saveName);
            return false;
        }
        GameData d = GameData.Create();
        using (var r = new BinaryReader(File.OpenRead(path)))
        {
            GameMain.gameTick = r.ReadInt64();
            d.abnormality.isGameNormal = r.ReadBoolean();
            GameMain.data = d;
            d.Import(r);
        }
        Console.WriteLine("[游戏] 已读取 " + saveName + (d.abnormality.isGameNormal ? "" : "（异常存档）"));
        return true;
    }
}
