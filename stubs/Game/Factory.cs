// Stand-in for a planet's factory: its entities with their components, veins, ground enemies,
// storage boxes and belts, and what a tick of the factory does. Written from the mod's callers.
using System;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct EntityData
{
    public int id;
    public int protoId;
    public int modelIndex;
    public Vector3 pos;
    public Quaternion rot;
    public int stationId;
    public int powerConId;
    public int powerNodeId;
    public int powerGenId;
    public int labId;
    public int assemblerId;
    public int inserterId;
    public int storageId;
    public int beltId;
}

/// <summary>Animation state the game keeps per entity.</summary>
public struct AnimData
{
    public float time;
    public float working_length;
    public float prepare_length;
}

public struct VeinData
{
    public int id;
    public int productId;
    public int amount;
    public int groupIndex;
    public Vector3 pos;
}

public struct VeinGroup
{
    public int productId;
    public int count;
    public long amount;
}

public struct BeltComponent
{
    public int id;
    public int entityId;
    public int speed;
}

public class CargoTraffic
{
    public BeltComponent[] beltPool = new BeltComponent[16];
    public int beltCursor = 1;

    public int NewBeltComponent(int entityId, int speed)
    {
        int id = Pools.Next(ref beltPool, ref beltCursor);
        beltPool[id] = new BeltComponent { id = id, entityId = entityId, speed = speed };
        return id;
    }
}

public class FactoryStorage
{
    public StorageComponent[] storagePool = new StorageComponent[16];
    public int storageCursor = 1;

    public int NewStorageComponent(int entityId, int size)
    {
        int id = Pools.Next(ref storagePool, ref storageCursor);
        storagePool[id] = new StorageComponent(size) { id = id, entityId = entityId };
        return id;
    }
}

public class PlanetFactory
{
    public int index;
    public int planetId;
    public PlanetData planet;
    public EntityData[] entityPool = new EntityData[64];
    public AnimData[] entityAnimPool = new AnimData[64];
    public int entityCursor = 1;
    public int entityCount;
    public VeinData[] veinPool = new VeinData[32];
    public int veinCursor = 1;
    public VeinGroup[] veinGroups = new VeinGroup[16];
    public EnemyData[] enemyPool = new EnemyData[64];
    public int enemyCursor = 1;
    public PowerSystem powerSystem;
    public FactorySystem factorySystem;
    public PlanetTransport transport;
    public FactoryStorage factoryStorage = new FactoryStorage();
    public CargoTraffic cargoTraffic = new CargoTraffic();
    public SkillSystem skillSystem;
    public DysonSphere dysonSphere;

    internal PlanetFactory(int index, PlanetData planet)
    {
        this.index = index;
        this.planet = planet;
        planetId = planet.id;
        planet.factory = this;
        powerSystem = new PowerSystem(this);
        factorySystem = new FactorySystem(this);
        transport = new PlanetTransport(this);
    }

    /// <summary>Work the game does at the start of every tick on each factory.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BeforeGameTick(long time) { }

    internal void GameTick(long time)
    {
        BeforeGameTick(time);
        powerSystem.GameTick(time);
        factorySystem.GameTick(time);
        transport.GameTick(time);
        for (int i = 1; i < enemyCursor; i++)
        {
            if (enemyPool[i].id != i || enemyPool[i].combatStatId <= 0) continue;
            if (skillSystem.combatStats.buffer[enemyPool[i].combatStatId].hp > 0) continue;
            // This stub prints a console line and clears the slot itself; the game does not log
            // ground-enemy kills to the console.
            Console.WriteLine("[游戏] 地面敌人 " + i + " 被消灭");
            enemyPool[i] = default;
        }
    }

    /// <summary>The star's sphere, made the first time it is asked for.</summary>
    public DysonSphere CheckOrCreateDysonSphere()
    {
        if (dysonSphere == null) dysonSphere = GameMain.data.SphereOf(planet.star);
        return dysonSphere;
    }

    /// <summary>Sums the veins of one group again.</summary>
    public void RecalculateVeinGroup(int groupIndex)
    {
        VeinGroup g = veinGroups[groupIndex];
        g.count = 0;
        g.amount = 0;
        for (int i = 1; i < veinCursor; i++)
        {
            if (veinPool[i].id != i || veinPool[i].groupIndex != groupIndex) continue;
            g.productId = veinPool[i].productId;
            g.count++;
            g.amount += veinPool[i].amount;
        }
        veinGroups[groupIndex] = g;
    }

    internal void AddVein(int productId, int amount, int groupIndex, Vector3 pos)
    {
        veinPool[veinCursor] = new VeinData { id = veinCursor, productId = productId, amount = amount, groupIndex = groupIndex, pos = pos };
        veinCursor++;
        RecalculateVeinGroup(groupIndex);
    }

    public int AddEnemy(EnemyData e, int hp) => skillSystem.AddEnemy(ref enemyPool, ref enemyCursor, e, hp);

    internal void Export(BinaryWriter w)
    {
        SaveIO.Write(w, entityPool, entityCursor);
        w.Write(entityCount);
        SaveIO.Write(w, entityAnimPool);
        SaveIO.Write(w, veinPool, veinCursor);
        SaveIO.Write(w, veinGroups);
        SaveIO.Write(w, powerSystem.consumerPool, powerSystem.consumerCursor);
        SaveIO.Write(w, powerSystem.nodePool, powerSystem.nodeCursor);
        SaveIO.Write(w, powerSystem.genPool, powerSystem.genCursor);
        SaveIO.Write(w, factorySystem.assemblerPool, factorySystem.assemblerCursor);
        SaveIO.Write(w, factorySystem.labPool, factorySystem.labCursor);
        SaveIO.Write(w, factorySystem.inserterPool, factorySystem.inserterCursor);
        SaveIO.Write(w, factoryStorage.storagePool, factoryStorage.storageCursor);
        SaveIO.Write(w, cargoTraffic.beltPool, cargoTraffic.beltCursor);
        transport.Export(w);
    }

    internal void Import(BinaryReader r)
    {
        entityPool = SaveIO.Read<EntityData>(r, out entityCursor);
        entityCount = r.ReadInt32();
        entityAnimPool = SaveIO.Read<AnimData[]>(r);
        veinPool = SaveIO.Read<VeinData>(r, out veinCursor);
        veinGroups = SaveIO.Read<VeinGroup[]>(r);
        powerSystem.consumerPool = SaveIO.Read<PowerConsumerComponent>(r, out powerSystem.consumerCursor);
        powerSystem.nodePool = SaveIO.Read<PowerNodeComponent>(r, out powerSystem.nodeCursor);
        powerSystem.genPool = SaveIO.Read<PowerGeneratorComponent>(r, out powerSystem.genCursor);
        factorySystem.assemblerPool = SaveIO.Read<AssemblerComponent>(r, out factorySystem.assemblerCursor);
        factorySystem.labPool = SaveIO.Read<LabComponent>(r, out factorySystem.labCursor);
        factorySystem.inserterPool = SaveIO.Read<InserterComponent>(r, out factorySystem.inserterCursor);
        factoryStorage.storagePool = SaveIO.Read<StorageComponent>(r, out factoryStorage.storageCursor);
        cargoTraffic.beltPool = SaveIO.Read<BeltComponent>(r, out cargoTraffic.beltCursor);
        transport.Import(r);
        powerSystem.renderer.RefreshPowerCover();
    }

    /// <summary>Places an entity of the item and gives it the components its prefab asks for.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int AddEntityWithComponents(int protoId, Vector3 pos, Quaternion rot, int pickTarget = 0, int insertTarget = 0)
    {
        ItemProto item = LDB.items.Select(protoId);
        PrefabDesc desc = item?.prefabDesc;
        if (desc == null) return 0;
        if (entityCursor >= entityPool.Length)
        {
            Array.Resize(ref entityPool, entityPool.Length * 2);
            Array.Resize(ref entityAnimPool, entityPool.Length);
        }
        int id = entityCursor++;
        entityCount++;
        entityPool[id] = new EntityData { id = id, protoId = protoId, modelIndex = item.ModelIndex, pos = pos, rot = rot };
        entityAnimPool[id] = new AnimData { working_length = desc.anim_working_length, prepare_length = desc.anim_prepare_length };
        ref EntityData e = ref entityPool[id];
        if (desc.isPowerNode)
        {
            e.powerNodeId = powerSystem.NewNodeComponent(id, desc.powerCoverRadius, desc.powerConnectDistance);
            ref PowerNodeComponent node = ref powerSystem.nodePool[e.powerNodeId];
            node.isCharger = desc.isPowerCharger;
            node.idleEnergyPerTick = desc.idleEnergyPerTick;
            node.workEnergyPerTick = desc.workEnergyPerTick;
            node.requiredEnergy = (int)desc.idleEnergyPerTick;
            powerSystem.renderer.RefreshPowerCover();
        }
        else if (desc.isPowerConsumer)
        {
            e.powerConId = powerSystem.NewConsumerComponent(id, desc.workEnergyPerTick, desc.idleEnergyPerTick);
            powerSystem.renderer.RefreshPowerConsumers();
        }
        if (desc.isPowerGen) e.powerGenId = powerSystem.NewGeneratorComponent(id, desc);
        if (desc.isStation) e.stationId = transport.NewStationComponent(id, e.powerConId, desc).id;
        if (desc.isAssembler) e.assemblerId = factorySystem.NewAssemblerComponent(id, desc.assemblerSpeed);
        if (desc.isLab) e.labId = factorySystem.NewLabComponent(id, desc);
        if (desc.isInserter)
        {
            e.inserterId = factorySystem.NewInserterComponent(id, desc);
            factorySystem.inserterPool[e.inserterId].pickTarget = pickTarget;
            factorySystem.inserterPool[e.inserterId].insertTarget = insertTarget;
        }
        if (desc.isStorage) e.storageId = factoryStorage.NewStorageComponent(id, Math.Max(1, desc.storageSize));
        if (desc.isBelt) e.beltId = cargoTraffic.NewBeltComponent(id, desc.beltSpeed);
        return id;
    }

    /// <summary>Removes the entity and its components. What a station or box held goes to the main
    /// player's package, as a dismantle does.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveEntityWithComponents(int id)
    {
        if (id <= 0 || id >= entityCursor || entityPool[id].id != id) return;
        EntityData e = entityPool[id];
        Player player = GameMain.mainPlayer;
        if (e.stationId > 0)
        {
            foreach (StationStore s in transport.stationPool[e.stationId].storage)
                if (s.itemId > 0 && s.count > 0) player.TryAddItemToPackage(s.itemId, s.count, s.inc, true);
            transport.stationPool[e.stationId] = null;
        }
        if (e.storageId > 0)
        {
            foreach (StorageComponent.GRID g in factoryStorage.storagePool[e.storageId].grids)
                if (g.count > 0) player.TryAddItemToPackage(g.itemId, g.count, g.inc, true);
            factoryStorage.storagePool[e.storageId] = null;
        }
        if (e.powerConId > 0) powerSystem.consumerPool[e.powerConId] = default;
        if (e.powerGenId > 0) powerSystem.genPool[e.powerGenId] = default;
        if (e.powerNodeId > 0)
        {
            powerSystem.nodePool[e.powerNodeId] = default;
            powerSystem.renderer.RefreshPowerCover();
        }
        if (e.assemblerId > 0) factorySystem.assemblerPool[e.assemblerId] = default;
        if (e.labId > 0) factorySystem.labPool[e.labId] = default;
        if (e.inserterId > 0) factorySystem.inserterPool[e.inserterId] = default;
        if (e.beltId > 0) cargoTraffic.beltPool[e.beltId] = default;
        entityPool[id] = default;
        entityAnimPool[id] = default;
        entityCount--;
    }
}
