// Stand-in for the game's session: the game data, history, statistics, ticks, new game, save and
// load (Save/NAME.dsv). Written from the mod's callers; the game itself is not here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;

public static class GameMain
{
    public static long gameTick;
    public static GameData data;
    public static bool sandboxToolsEnabled;
    public static IconSet iconSet;

    public static Player mainPlayer => data?.mainPlayer;
    public static GameHistoryData history => data?.history;
    public static GameStatData statistics => data?.statistics;

    /// <summary>Starts a new game: one star, a planet orbiting a gas giant, its factory, the player.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void NewGame()
    {
        gameTick = 0;
        data = GameData.Create();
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
    public PlanetData[] planets;

    internal static GameData Create()
    {
        var d = new GameData { mainPlayer = new Player(), history = new GameHistoryData(), statistics = new GameStatData() };
        d.history.SetForNewGame();
        var gas = new PlanetData { id = 102, name = "气态巨星" };
        var home = new PlanetData { id = 101, name = "母星", orbitAroundPlanet = gas };
        d.planets = new[] { home, gas };
        d.factories = new[] { new PlanetFactory { index = 0, planet = home, planetId = home.id } };
        d.factoryCount = 1;
        home.factory = d.factories[0];
        d.mainPlayer.nearestFactory = d.factories[0];
        return d;
    }

    internal void GameTick(long time)
    {
        for (int i = 0; i < factoryCount; i++) factories[i].BeforeGameTick(time);
    }

    internal void Export(BinaryWriter w)
    {
        mainPlayer.Export(w);
        history.Export(w);
    }

    internal void Import(BinaryReader r)
    {
        mainPlayer.Import(r);
        history.Import(r);
    }
}

public class GameHistoryData
{
    private readonly HashSet<int> recipesUnlocked = new HashSet<int>();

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

    internal void SetForNewGame()
    {
        foreach (RecipeProto r in LDB.recipes.dataArray) recipesUnlocked.Add(r.ID);
    }

    internal void Export(BinaryWriter w)
    {
        w.Write(recipesUnlocked.Count);
        foreach (int id in recipesUnlocked) w.Write(id);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Import(BinaryReader r)
    {
        recipesUnlocked.Clear();
        int n = r.ReadInt32();
        for (int i = 0; i < n; i++) recipesUnlocked.Add(r.ReadInt32());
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

public class PlanetData
{
    public int id;
    public string name;
    public PlanetData orbitAroundPlanet;
    public PlanetFactory factory;
}

public class PlanetFactory
{
    public int index;
    public int planetId;
    public PlanetData planet;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BeforeGameTick(long time) { }
}

public static class GameSave
{
    /// <summary>The game's Save folder; the host sets it under the game folder.</summary>
    public static string saveFolder = "Save";

    public static string SavePath(string saveName) => Path.Combine(saveFolder, saveName + ".dsv");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool SaveCurrentGame(string saveName)
    {
        Directory.CreateDirectory(saveFolder);
        using (var w = new BinaryWriter(File.Create(SavePath(saveName))))
        {
            w.Write(GameMain.gameTick);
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
            GameMain.data = d;
            d.Import(r);
        }
        Console.WriteLine("[游戏] 已读取 " + saveName);
        return true;
    }
}
