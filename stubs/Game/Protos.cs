// Stand-in for the game's prototype tables (items, recipes), filled from the data file
// gamedata.json in this folder. Written from the mod's callers; the game itself is not here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using UnityEngine;

public class Proto
{
    public int ID;
    public string Name;
    public string name;
}

public class ProtoSet<T> where T : Proto
{
    public T[] dataArray;
    private Dictionary<int, int> dataIndices;

    public int Length => dataArray.Length;

    public T Select(int id) => dataIndices != null && dataIndices.TryGetValue(id, out int i) ? dataArray[i] : null;

    internal void Init(T[] data)
    {
        dataArray = data;
        dataIndices = new Dictionary<int, int>();
        for (int i = 0; i < data.Length; i++) dataIndices[data[i].ID] = i;
    }
}

public class ItemProtoSet : ProtoSet<ItemProto> { }

public class RecipeProtoSet : ProtoSet<RecipeProto> { }

public static class LDB
{
    public static ItemProtoSet items;
    public static RecipeProtoSet recipes;

    /// <summary>Reads the tables from gamedata.json, as the game loads its prototype data at start.</summary>
    public static void Load()
    {
        using Stream s = typeof(LDB).Assembly.GetManifestResourceStream("gamedata.json");
        using JsonDocument doc = JsonDocument.Parse(s, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip });
        JsonElement root = doc.RootElement;

        var itemList = new List<ItemProto>();
        foreach (JsonElement e in root.GetProperty("items").EnumerateArray())
        {
            var item = new ItemProto
            {
                ID = e.GetProperty("id").GetInt32(),
                Name = e.GetProperty("name").GetString(),
                GridIndex = Int(e, "grid"),
                StackSize = Int(e, "stack", 100),
                BuildIndex = Int(e, "build"),
            };
            itemList.Add(item);
        }

        var recipeList = new List<RecipeProto>();
        foreach (JsonElement e in root.GetProperty("recipes").EnumerateArray())
        {
            var r = new RecipeProto
            {
                ID = e.GetProperty("id").GetInt32(),
                Name = e.GetProperty("name").GetString(),
                Type = Enum.Parse<ERecipeType>(e.GetProperty("type").GetString()),
                TimeSpend = Int(e, "time", 60),
                GridIndex = Int(e, "grid"),
            };
            Pairs(e.GetProperty("in"), out r.Items, out r.ItemCounts);
            Pairs(e.GetProperty("out"), out r.Results, out r.ResultCounts);
            recipeList.Add(r);
        }

        items = new ItemProtoSet();
        items.Init(itemList.ToArray());
        recipes = new RecipeProtoSet();
        recipes.Init(recipeList.ToArray());
        GameMain.iconSet = new IconSet();
        for (int i = 0; i < items.dataArray.Length; i++) items.dataArray[i].Preload(i);
        for (int i = 0; i < recipes.dataArray.Length; i++) recipes.dataArray[i].Preload(i);
    }

    private static int Int(JsonElement e, string key, int fallback = 0) =>
        e.TryGetProperty(key, out JsonElement v) ? v.GetInt32() : fallback;

    private static void Pairs(JsonElement e, out int[] ids, out int[] counts)
    {
        int n = e.GetArrayLength() / 2;
        ids = new int[n];
        counts = new int[n];
        for (int i = 0; i < n; i++)
        {
            ids[i] = e[2 * i].GetInt32();
            counts[i] = e[2 * i + 1].GetInt32();
        }
    }
}

public class ItemProto : Proto
{
    public int GridIndex;
    public int StackSize;
    public int BuildIndex;
    public Sprite iconSprite;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Preload(int _index)
    {
        name = Localization.Translate(Name);
        iconSprite = new Sprite { name = "Icons/" + ID };
        GameMain.iconSet.itemIconIndex[ID] = (uint)(_index + 1);
    }
}

public enum ERecipeType { None, Smelt, Chemical, Refine, Assemble, Particle, Fractionate = 8, Research = 15 }

public class RecipeProto : Proto
{
    public ERecipeType Type;
    public int[] Items;
    public int[] ItemCounts;
    public int[] Results;
    public int[] ResultCounts;
    public int TimeSpend;
    public int GridIndex;
    public int index;

    public void Preload(int _index)
    {
        index = _index;
        name = Localization.Translate(Name);
    }
}

/// <summary>Icon indices for the item picker's icon buffer, one per item ID.</summary>
public class IconSet
{
    public uint[] itemIconIndex = new uint[12000];
}

public static class Localization
{
    public static string Translate(string s) => s;
}
