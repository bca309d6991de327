// Stand-in for the game's power grid: one network per planet, its generators, consumers and
// nodes, the share of demand it serves each tick, chargers that fill the mecha's core, and the
// renderer's coverage circles. Written from the mod's callers.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct PowerConsumerComponent
{
    public int id;
    public int entityId;
    public int networkId;
    public long requiredEnergy;
    public long workEnergyPerTick;
    public long idleEnergyPerTick;
}

public struct PowerNodeComponent
{
    public int id;
    public int entityId;
    public int networkId;
    public bool isCharger;
    public Vector3 powerPoint;
    public float coverRadius;
    public float connectDistance;
    public long idleEnergyPerTick;
    public long workEnergyPerTick;
    public int requiredEnergy;
}

public struct PowerGeneratorComponent
{
    public int id;
    public int entityId;
    public int networkId;
    public bool wind;
    public bool geothermal;
    public long genEnergyPerTick;
    public float gthStrength;
    public float gthAffectStrength;
    public float warmup;
    public float warmupSpeed;
    public float currentStrength;
    public bool boost;
    public long capacityCurrentTick;

    /// <summary>A wind generator gives its rating times the planet's wind.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public long EnergyCap_Wind(float windStrength)
    {
        currentStrength = windStrength;
        capacityCurrentTick = (long)(genEnergyPerTick * currentStrength);
        return capacityCurrentTick;
    }

    /// <summary>A geothermal generator warms up to its rating times its site's strength.</summary>
    public long EnergyCap_GTH()
    {
        warmup = Math.Min(1f, warmup + warmupSpeed);
        capacityCurrentTick = (long)(genEnergyPerTick * gthStrength * gthAffectStrength * warmup);
        return capacityCurrentTick;
    }
}

public class PowerNetwork
{
    public int id;
    public long energyCapacity;
    public long energyRequired;
    public long energyServed;
}

public struct PowerDiskRD
{
    public Vector3 pos;
    public float r;
}

/// <summary>The coverage circles drawn for power nodes.</summary>
public class PowerSystemRenderer
{
    public PowerSystem powerSystem;
    public PowerDiskRD[] coverArr = new PowerDiskRD[16];
    public ComputeBuffer coverBuffer = new ComputeBuffer(16, 16);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshPowerCover()
    {
        if (coverArr.Length < powerSystem.nodePool.Length)
        {
            coverArr = new PowerDiskRD[powerSystem.nodePool.Length];
            coverBuffer = new ComputeBuffer(coverArr.Length, 16);
        }
        for (int i = 0; i < coverArr.Length; i++)
        {
            bool live = i < powerSystem.nodeCursor && powerSystem.nodePool[i].id == i && i > 0;
            coverArr[i] = live ? new PowerDiskRD { pos = powerSystem.nodePool[i].powerPoint, r = powerSystem.nodePool[i].coverRadius } : default;
        }
        coverBuffer.SetData(coverArr);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshPowerConsumers() { }
}

/// <summary>The game's pools: slots from 1 up to the cursor, doubled when full.</summary>
internal static class Pools
{
    internal static int Next<T>(ref T[] pool, ref int cursor)
    {
        if (cursor >= pool.Length) Array.Resize(ref pool, pool.Length * 2);
        return cursor++;
    }
}

public class PowerSystem
{
    public PlanetFactory factory;
    public PowerConsumerComponent[] consumerPool = new PowerConsumerComponent[16];
    public int consumerCursor = 1;
    public PowerNodeComponent[] nodePool = new PowerNodeComponent[16];
    public int nodeCursor = 1;
    public PowerGeneratorComponent[] genPool = new PowerGeneratorComponent[16];
    public int genCursor = 1;
    /// <summary>
    /// This stub keeps one network, id 1, per planet, and every new consumer, node and generator
    /// joins it. In the game, each connected grid of power nodes forms its own network.
    /// </summary>
    public PowerNetwork[] netPool = { null, new PowerNetwork { id = 1 } };
    public int netCursor = 2;
    public float[] networkServes = new float[2];
    public PowerSystemRenderer renderer;

    internal PowerSystem(PlanetFactory factory)
    {
        this.factory = factory;
        renderer = new PowerSystemRenderer { powerSystem = this };
    }

    public int NewConsumerComponent(int entityId, long work, long idle)
    {
        int id = Pools.Next(ref consumerPool, ref consumerCursor);
        consumerPool[id] = new PowerConsumerComponent { id = id, entityId = entityId, networkId = 1, workEnergyPerTick = work, idleEnergyPerTick = idle, requiredEnergy = idle };
        return id;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int NewNodeComponent(int entityId, float cover, float connect)
    {
        int id = Pools.Next(ref nodePool, ref nodeCursor);
        nodePool[id] = new PowerNodeComponent
        {
            id = id, entityId = entityId, networkId = 1, coverRadius = cover, connectDistance = connect,
            powerPoint = factory.entityPool[entityId].pos,
        };
        return id;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int NewGeneratorComponent(int entityId, PrefabDesc desc)
    {
        int id = Pools.Next(ref genPool, ref genCursor);
        genPool[id] = new PowerGeneratorComponent
        {
            id = id, entityId = entityId, networkId = 1, wind = desc.windForcedPower, geothermal = desc.geothermal,
            genEnergyPerTick = desc.genEnergyPerTick, gthStrength = 0.8f, gthAffectStrength = 1f, warmupSpeed = 0.01f,
        };
        return id;
    }

    /// <summary>Capacity against demand gives the served share; a charger node passes what it draws
    /// above idle into the mecha's core and goes back to idle.</summary>
    internal void GameTick(long time)
    {
        long capacity = 0, demand = 0;
        for (int i = 1; i < genCursor; i++)
        {
            ref PowerGeneratorComponent g = ref genPool[i];
            if (g.id != i) continue;
            capacity += g.wind ? g.EnergyCap_Wind(factory.planet.windStrength)
                      : g.geothermal ? g.EnergyCap_GTH() : g.capacityCurrentTick = g.genEnergyPerTick;
        }
        for (int i = 1; i < consumerCursor; i++)
            if (consumerPool[i].id == i) demand += consumerPool[i].requiredEnergy;
        for (int i = 1; i < nodeCursor; i++)
            if (nodePool[i].id == i) demand += nodePool[i].requiredEnergy;
        float serve = demand > 0 ? Math.Min(1f, capacity / (float)demand) : capacity > 0 ? 1f : 0f;
        networkServes[1] = serve;
        PowerNetwork net = netPool[1];
        net.energyCapacity = capacity;
        net.energyRequired = demand;
        net.energyServed = Math.Min(capacity, demand);
        Mecha mecha = GameMain.mainPlayer.mecha;
        for (int i = 1; i < nodeCursor; i++)
        {
            ref PowerNodeComponent n = ref nodePool[i];
            if (n.id != i || !n.isCharger) continue;
            long extra = n.requiredEnergy - n.idleEnergyPerTick;
            if (extra > 0) mecha.coreEnergy = Math.Min(mecha.coreEnergyCap, mecha.coreEnergy + extra * serve);
            n.requiredEnergy = (int)n.idleEnergyPerTick;
        }
    }
}
