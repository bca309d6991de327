// Stand-in for the game's prototype tables (items, recipes, models, techs), filled from the data
// file gamedata.json in this folder. Written from the mod's callers; the game itself is not here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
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

public class TechProtoSet : ProtoSet<TechProto> { }

public class ModelProtoSet : ProtoSet<ModelProto>
{
    /// <summary>Models by ID.</summary>
    public ModelProto[] modelArray;
}

public static class LDB
{
    public static ItemProtoSet items;
    public static RecipeProtoSet recipes;
    public static ModelProtoSet models;
    public static TechProtoSet techs;

    /// <summary>Reads the tables from gamedata.json, as the game loads its prototype data at start.</summary>
    public static void Load()
    {
        using Stream s = typeof(LDB).Assembly.GetManifestResourceStream("gamedata.json");
        using JsonDocument doc = JsonDocument.Parse(s, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip });
        JsonElement root = doc.RootElement;

        var modelList = new List<ModelProto>();
        foreach (JsonElement e in root.GetProperty("models").EnumerateArray())
        {
            var m = new ModelProto { ID = e.GetProperty("id").GetInt32(), Name = e.GetProperty("name").GetString() };
            m.PrefabPath = "Entities/Prefabs/" + m.Name;
            foreach (JsonProperty p in e.GetProperty("prefab").EnumerateObject()) m.prefabData[p.Name] = p.Value.Clone();
            modelList.Add(m);
        }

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
                ModelIndex = Int(e, "model"),
                HpMax = Int(e, "hp", 100),
            };
            item.CanBuild = item.ModelIndex > 0;
            item.ModelCount = item.CanBuild ? 1 : 0;
            item.IconPath = "Icons/ItemRecipe/" + item.ID;
            item.Description = item.Name;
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
                Handcraft = true,
            };
            r.Description = r.Name;
            Pairs(e.GetProperty("in"), out r.Items, out r.ItemCounts);
            Pairs(e.GetProperty("out"), out r.Results, out r.ResultCounts);
            recipeList.Add(r);
        }

        var techList = new List<TechProto>();
        foreach (JsonElement e in root.GetProperty("techs").EnumerateArray())
        {
            var t = new TechProto
            {
                ID = e.GetProperty("id").GetInt32(),
                Name = e.GetProperty("name").GetString(),
                HashNeeded = e.GetProperty("hash").GetInt64(),
                Position = new Vector2(e.GetProperty("x").GetSingle(), e.GetProperty("y").GetSingle()),
                Published = true,
                Level = 1,
                MaxLevel = 1,
            };
            t.UnlockRecipes = new int[e.GetProperty("recipes").GetArrayLength()];
            for (int i = 0; i < t.UnlockRecipes.Length; i++) t.UnlockRecipes[i] = e.GetProperty("recipes")[i].GetInt32();
            t.PreTechs = Array.Empty<int>();
            t.Items = new int[e.GetProperty("items").GetArrayLength()];
            for (int i = 0; i < t.Items.Length; i++) t.Items[i] = e.GetProperty("items")[i].GetInt32();
            techList.Add(t);
        }

        models = new ModelProtoSet();
        models.Init(modelList.ToArray());
        models.modelArray = new ModelProto[modelList.Count == 0 ? 1 : modelList[^1].ID + 1];
        foreach (ModelProto m in models.dataArray)
        {
            models.modelArray[m.ID] = m;
            m.Preload();
        }
        items = new ItemProtoSet();
        items.Init(itemList.ToArray());
        recipes = new RecipeProtoSet();
        recipes.Init(recipeList.ToArray());
        techs = new TechProtoSet();
        techs.Init(techList.ToArray());
        GameMain.iconSet = new IconSet();
        for (int i = 0; i < recipes.dataArray.Length; i++) recipes.dataArray[i].Preload(i);
        for (int i = 0; i < items.dataArray.Length; i++) items.dataArray[i].Preload(i);
        foreach (TechProto t in techs.dataArray)
        {
            t.Preload();
            t.Preload2();
        }
        foreach (RecipeProto r in recipes.dataArray) r.FindPreTech();
        GameAbnormalityData.NoteOwnTables();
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
    public string Description;
    public string description;
    public int GridIndex;
    public int StackSize;
    public int BuildIndex;
    public int ModelIndex;
    public int ModelCount;
    public int SubID;
    public bool CanBuild;
    public int UnlockKey;
    public int PreTechOverride;
    public int HpMax;
    public string IconPath;
    public Sprite iconSprite;
    public PrefabDesc prefabDesc;
    public int index;
    public RecipeProto maincraft;
    public List<RecipeProto> recipes;
    public List<RecipeProto> handcrafts;
    public RecipeProto handcraft;
    public int handcraftProductCount;
    public int maincraftProductCount;
    public bool isRaw;
    public List<int> rawMats;
    public List<RecipeProto> makes;

    /// <summary>Derives what the tables do not hold: names, icon, prefab and the recipe links.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Preload(int _index)
    {
        index = _index;
        name = Localization.Translate(Name);
        description = Localization.Translate(Description);
        iconSprite = new Sprite { name = IconPath };
        prefabDesc = ModelIndex > 0 && ModelIndex < LDB.models.modelArray.Length ? LDB.models.modelArray[ModelIndex]?.prefabDesc : null;
        if (ID > 0 && ID < GameMain.iconSet.itemIconIndex.Length) GameMain.iconSet.itemIconIndex[ID] = (uint)(_index + 1);
        recipes = new List<RecipeProto>();
        makes = new List<RecipeProto>();
        foreach (RecipeProto r in LDB.recipes.dataArray)
        {
            if (r.Results != null && Array.IndexOf(r.Results, ID) >= 0) recipes.Add(r);
            if (r.Items != null && Array.IndexOf(r.Items, ID) >= 0) makes.Add(r);
        }
        handcrafts = recipes.FindAll(r => r.Handcraft);
        maincraft = recipes.Count > 0 ? recipes[0] : null;
        handcraft = handcrafts.Count > 0 ? handcrafts[0] : null;
        maincraftProductCount = maincraft != null ? maincraft.ResultCounts[Array.IndexOf(maincraft.Results, ID)] : 0;
        handcraftProductCount = handcraft != null ? handcraft.ResultCounts[Array.IndexOf(handcraft.Results, ID)] : 0;
        isRaw = recipes.Count == 0;
    }

    /// <summary>The game's start-up: the build menu's table of constructable items by BuildIndex
    /// (row * 100 + column).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void InitConstructableItems()
    {
        UIBuildMenu.protos = new ItemProto[16, 13];
        foreach (ItemProto item in LDB.items.dataArray)
        {
            if (item == null || !item.CanBuild || item.BuildIndex <= 0) continue;
            int row = item.BuildIndex / 100, col = item.BuildIndex % 100;
            if (row < 16 && col < 13) UIBuildMenu.protos[row, col] = item;
        }
    }
}

public enum ERecipeType { None, Smelt, Chemical, Refine, Assemble, Particle, Research = 15 }

public class RecipeProto : Proto
{
    public string Description;
    public string description;
    public ERecipeType Type;
    public int[] Items;
    public int[] ItemCounts;
    public int[] Results;
    public int[] ResultCounts;
    public int TimeSpend;
    public int GridIndex;
    public bool Handcraft;
    public bool Explicit;
    public int index;
    public TechProto preTech;

    public void Preload(int _index)
    {
        index = _index;
        name = Localization.Translate(Name);
        description = Localization.Translate(Description);
    }

    /// <summary>The tech that unlocks this recipe, if any.</summary>
    public void FindPreTech()
    {
        preTech = null;
        foreach (TechProto t in LDB.techs.dataArray)
            if (t.UnlockRecipes != null && Array.IndexOf(t.UnlockRecipes, ID) >= 0) preTech = t;
    }
}

public class TechProto : Proto
{
    public string Desc;
    public string Conclusion;
    public bool Published;
    public bool IsHiddenTech;
    public bool IsObsolete;
    public int[] PreTechs;
    public int[] PreTechsImplicit;
    public bool PreTechsMax;
    public int Level;
    public int MaxLevel;
    public int LevelCoef1;
    public int LevelCoef2;
    public long HashNeeded;
    public int[] UnlockRecipes;
    public int[] UnlockFunctions;
    public double[] UnlockValues;
    public int[] AddItems;
    public int[] AddItemCounts;
    public int[] PropertyOverrideItems;
    public int[] PropertyItemCounts;
    public string IconPath;
    public Vector2 Position;
    public RecipeProto[] unlockRecipeArray;

    /// <summary>The matrices its research uses.</summary>
    public int[] Items;

    /// <summary>Hashes one level needs: the base, plus the level coefficients past the first level.</summary>
    public long GetHashNeeded(int level) => HashNeeded + (long)LevelCoef1 * Math.Max(0, level - Level) + (long)LevelCoef2 * Math.Max(0, level - Level) * Math.Max(0, level - Level);

    public void Preload() => name = Localization.Translate(Name);

    public void Preload2()
    {
        var list = new List<RecipeProto>();
        foreach (int id in UnlockRecipes ?? Array.Empty<int>())
        {
            RecipeProto r = LDB.recipes.Select(id);
            if (r != null) list.Add(r);
        }
        unlockRecipeArray = list.ToArray();
    }
}

public class ModelProto : Proto
{
    public string OverrideName;
    public string PrefabPath;
    public PrefabDesc prefabDesc;
    internal Dictionary<string, JsonElement> prefabData = new Dictionary<string, JsonElement>();

    /// <summary>Builds the prefab's description from the model's data.</summary>
    public void Preload()
    {
        var d = new PrefabDesc();
        foreach (KeyValuePair<string, JsonElement> kv in prefabData)
        {
            FieldInfo f = typeof(PrefabDesc).GetField(kv.Key) ?? throw new InvalidDataException("PrefabDesc 没有 " + kv.Key);
            f.SetValue(d, f.FieldType.IsEnum ? Enum.Parse(f.FieldType, kv.Value.GetString())
                                              : kv.Value.Deserialize(f.FieldType));
        }
        prefabDesc = d;
    }
}

public enum EMinerType { None, Vein }

public enum ETurretType { None, Gatling }

/// <summary>What a building is and does: which components the game gives it and their figures.</summary>
public class PrefabDesc
{
    public int subId;
    public bool isVeinCollector, veinMiner, oilMiner;
    public EMinerType minerType;
    public int minerPeriod;
    public int[] waterTypes;
    public bool isTurret;
    public ETurretType turretType;
    public float turretDamageScale;
    public bool isPowerConsumer, isPowerNode, isPowerCharger, isPowerGen, isPowerExchanger;
    public bool geothermal, photovoltaic, gammaRayReceiver, windForcedPower;
    public long workEnergyPerTick, idleEnergyPerTick, genEnergyPerTick;
    public float powerCoverRadius, powerConnectDistance;
    public int fuelMask;
    public bool isAssembler;
    public int assemblerSpeed;
    public ERecipeType assemblerRecipeType;
    public bool isStation, isStellarStation, isCollectStation;
    public int stationMaxItemCount, stationMaxItemKinds, stationMaxDroneCount, stationMaxShipCount, stationCollectSpeed;
    public bool isBattleBase, isStorage, isCombatModule, isConstructionModule;
    public bool isBelt;
    public int beltSpeed;
    public bool isInserter, inserterCanStack;
    public int inserterGrade, inserterSTT, inserterStackSize;
    public bool isLab;
    public float labResearchSpeed;
    public int labAssembleSpeed;
    public bool isEjector, isSilo;
    public int storageSize;
    public float anim_working_length, anim_prepare_length;
}

/// <summary>Icon indices for the item picker's icon buffer, one per item ID.</summary>
public class IconSet
{
    public uint[] itemIconIndex = new uint[12000];
}

public static class Localization
{
    /// <summary>
    /// Returns the key unchanged in this stub, so every name and description equals its table
    /// string, whereas the game's Localization looks the key up in the current language's strings.
    /// </summary>
    public static string Translate(string s) => s;
}
