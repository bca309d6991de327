// Stand-in for the game's production: assemblers that run recipes, labs that research with
// matrices, and sorters that carry items between buildings. Written from the mod's callers.
using System;
using System.Runtime.CompilerServices;

/// <summary>What one run of a recipe takes and gives.</summary>
public class RecipeExecuteData
{
    public int[] requires;
    public int[] requireCounts;
    public int[] products;
    public int[] productCounts;
    public int timeSpend;
}

public struct AssemblerComponent
{
    public int id;
    public int entityId;
    public int recipeId;
    public int speed;
    public int time;
    public bool replicating;
    public RecipeExecuteData recipeExecuteData;
    public int[] served;
    public int[] produced;

    public void SetRecipe(int newRecipeId)
    {
        RecipeProto r = LDB.recipes.Select(newRecipeId);
        recipeId = r != null ? r.ID : 0;
        time = 0;
        replicating = false;
        recipeExecuteData = r == null ? null : new RecipeExecuteData
        {
            requires = r.Items, requireCounts = r.ItemCounts, products = r.Results, productCounts = r.ResultCounts, timeSpend = r.TimeSpend,
        };
        served = r == null ? null : new int[r.Items.Length];
        produced = r == null ? null : new int[r.Results.Length];
    }

    /// <summary>A run starts once every input is served and ends after timeSpend at speed / 10000
    /// per tick; it does not start while an output holds ten runs.</summary>
    internal void InternalUpdate(float power, FactoryProductionStat stat)
    {
        RecipeExecuteData d = recipeExecuteData;
        if (d == null) return;
        if (!replicating)
        {
            for (int i = 0; i < produced.Length; i++) if (produced[i] >= d.productCounts[i] * 10) return;
            for (int i = 0; i < served.Length; i++) if (served[i] < d.requireCounts[i]) return;
            for (int i = 0; i < served.Length; i++) served[i] -= d.requireCounts[i];
            replicating = true;
        }
        time += (int)(speed * power);
        if (time < d.timeSpend * 10000) return;
        time = 0;
        replicating = false;
        for (int i = 0; i < produced.Length; i++) produced[i] += d.productCounts[i];
        for (int i = 0; i < d.products.Length; i++)
            stat.productRegister[d.products[i]] += d.productCounts[i];
    }
}

public struct TechState
{
    public bool unlocked;
    public long hashUploaded;
    public long hashNeeded;
}

public struct LabComponent
{
    public int id;
    public int entityId;
    public bool researchMode;
    public int techId;
    public float speed;
    public float speedOverride;
    /// <summary>
    /// The stub never reads nextLabId, so stacked labs stay apart. In the game, each lab in a stack
    /// passes matrices on to the lab above it.
    /// </summary>
    public int nextLabId;
    public int[] matrixServed;
    public float hashFraction;
    public int recipeId;
    public RecipeExecuteData recipeExecuteData;
    public int[] produced;

    /// <summary>Research at research_speed hashes per tick at full power; each hash uses one point
    /// (a cube is 3600) of every matrix the tech needs. Returns the hashes done.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int InternalUpdateResearch(float power, float research_speed, TechProto tech, ref TechState ts)
    {
        hashFraction += research_speed * power;
        int hashes = (int)hashFraction;
        foreach (int m in tech.Items)
        {
            int h = m - 6001;
            hashes = Math.Min(hashes, h >= 0 && h < matrixServed.Length ? matrixServed[h] : 0);
        }
        hashes = (int)Math.Min(hashes, ts.hashNeeded - ts.hashUploaded);
        if (hashes <= 0) return 0;
        hashFraction -= hashes;
        foreach (int m in tech.Items) matrixServed[m - 6001] -= hashes;
        ts.hashUploaded += hashes;
        return hashes;
    }
}

/// <summary>A sorter takes from the building at its pick end and puts into the one at its insert end.</summary>
public struct InserterComponent
{
    public int id;
    public int entityId;
    public int pickTarget;
    public int insertTarget;
    public bool canStack;
    public int stackInput;
    public int stackOutput;
    public int stt;
    public int delay;
    public int time;
}

public class FactorySystem
{
    public PlanetFactory factory;
    public AssemblerComponent[] assemblerPool = new AssemblerComponent[16];
    public int assemblerCursor = 1;
    public LabComponent[] labPool = new LabComponent[16];
    public int labCursor = 1;
    public InserterComponent[] inserterPool = new InserterComponent[16];
    public int inserterCursor = 1;

    internal FactorySystem(PlanetFactory factory) { this.factory = factory; }

    public int NewAssemblerComponent(int entityId, int speed)
    {
        int id = Pools.Next(ref assemblerPool, ref assemblerCursor);
        assemblerPool[id] = new AssemblerComponent { id = id, entityId = entityId, speed = speed };
        return id;
    }

    public int NewLabComponent(int entityId, PrefabDesc desc)
    {
        int id = Pools.Next(ref labPool, ref labCursor);
        labPool[id] = new LabComponent { id = id, entityId = entityId, researchMode = true, speed = desc.labAssembleSpeed, matrixServed = new int[6] };
        return id;
    }

    public int NewInserterComponent(int entityId, PrefabDesc desc)
    {
        int id = Pools.Next(ref inserterPool, ref inserterCursor);
        inserterPool[id] = new InserterComponent
        {
            id = id, entityId = entityId, canStack = desc.inserterCanStack, stackInput = 1,
            stackOutput = desc.inserterCanStack ? desc.inserterStackSize : 1, stt = desc.inserterSTT,
        };
        return id;
    }

    private float Power(int entityId, bool working, out int consumerId)
    {
        PowerSystem ps = factory.powerSystem;
        consumerId = factory.entityPool[entityId].powerConId;
        if (consumerId <= 0) return 1f;
        ref PowerConsumerComponent c = ref ps.consumerPool[consumerId];
        c.requiredEnergy = working ? c.workEnergyPerTick : c.idleEnergyPerTick;
        return ps.networkServes[c.networkId];
    }

    internal void GameTick(long time)
    {
        for (int i = 1; i < assemblerCursor; i++)
        {
            ref AssemblerComponent a = ref assemblerPool[i];
            if (a.id != i) continue;
            a.InternalUpdate(Power(a.entityId, a.replicating, out _), GameMain.statistics.production.factoryStatPool[factory.index]);
        }
        GameHistoryData history = GameMain.history;
        TechProto tech = LDB.techs.Select(history.currentTech);
        for (int i = 1; i < labCursor; i++)
        {
            ref LabComponent l = ref labPool[i];
            if (l.id != i || !l.researchMode || tech == null) continue;
            TechState ts = history.techStates[tech.ID];
            l.techId = tech.ID;
            l.InternalUpdateResearch(Power(l.entityId, true, out _), history.techSpeed, tech, ref ts);
            history.techStates[tech.ID] = ts;
            if (ts.hashUploaded >= ts.hashNeeded) history.UnlockTech(tech.ID);
            tech = LDB.techs.Select(history.currentTech);
        }
        for (int i = 1; i < inserterCursor; i++)
        {
            ref InserterComponent s = ref inserterPool[i];
            if (s.id != i || s.pickTarget <= 0 || s.insertTarget <= 0) continue;
            Power(s.entityId, true, out _);
            if (++s.time < Math.Max(1, (s.stt + s.delay) / 10000)) continue;
            s.time = 0;
            Carry(s.pickTarget, s.insertTarget, s.canStack ? Math.Max(1, s.stackOutput) : 1);
        }
    }

    /// <summary>One sorter hand: the first item at the pick end that the insert end takes.</summary>
    private void Carry(int from, int to, int count)
    {
        EntityData src = factory.entityPool[from], dst = factory.entityPool[to];
        if (src.id != from || dst.id != to) return;
        foreach (int item in Offered(src))
        {
            if (!Accepts(dst, item)) continue;
            int taken = Take(src, item, count);
            if (taken > 0) Put(dst, item, taken);
            return;
        }
    }

    private System.Collections.Generic.IEnumerable<int> Offered(EntityData e)
    {
        if (e.stationId > 0)
            foreach (StationStore s in factory.transport.stationPool[e.stationId].storage)
                if (s.itemId > 0 && s.count > 0) yield return s.itemId;
        if (e.storageId > 0)
            foreach (StorageComponent.GRID g in factory.factoryStorage.storagePool[e.storageId].grids)
                if (g.count > 0) yield return g.itemId;
        if (e.assemblerId > 0 && assemblerPool[e.assemblerId].recipeExecuteData != null)
        {
            AssemblerComponent a = assemblerPool[e.assemblerId];
            for (int i = 0; i < a.produced.Length; i++)
                if (a.produced[i] > 0) yield return a.recipeExecuteData.products[i];
        }
    }

    private bool Accepts(EntityData e, int item)
    {
        if (e.assemblerId > 0)
        {
            AssemblerComponent a = assemblerPool[e.assemblerId];
            int k = a.recipeExecuteData == null ? -1 : Array.IndexOf(a.recipeExecuteData.requires, item);
            return k >= 0 && a.served[k] < a.recipeExecuteData.requireCounts[k] * 4;
        }
        if (e.labId > 0) return item >= 6001 && item <= 6006 && labPool[e.labId].matrixServed[item - 6001] < 3600 * 100;
        return e.stationId > 0 || e.storageId > 0;
    }

    private int Take(EntityData e, int item, int count)
    {
        if (e.stationId > 0)
        {
            int id = item, n = count;
            StationComponent st = factory.transport.stationPool[e.stationId];
            st.TakeItem(ref id, ref n, new[] { item }, out _);
            return n;
        }
        if (e.storageId > 0) return factory.factoryStorage.storagePool[e.storageId].TakeItem(item, count, out _);
        ref AssemblerComponent a = ref assemblerPool[e.assemblerId];
        int k = Array.IndexOf(a.recipeExecuteData.products, item);
        int t = Math.Min(count, a.produced[k]);
        a.produced[k] -= t;
        return t;
    }

    private void Put(EntityData e, int item, int count)
    {
        if (e.assemblerId > 0)
        {
            ref AssemblerComponent a = ref assemblerPool[e.assemblerId];
            a.served[Array.IndexOf(a.recipeExecuteData.requires, item)] += count;
        }
        else if (e.labId > 0) labPool[e.labId].matrixServed[item - 6001] += count * 3600;
        else if (e.stationId > 0) factory.transport.stationPool[e.stationId].AddItem(item, count, 0);
        else factory.factoryStorage.storagePool[e.storageId].AddItemStacked(item, count, 0, out _);
    }
}
