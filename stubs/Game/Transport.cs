// Stand-in for the game's planetary logistics: stations with their storage slots, needs and
// drones, and the drone trips that carry from supply slots to demand slots. Written from the
// mod's callers. The station's own item methods see its first six slots, as the mod's patches
// for bigger stations say.
using System;
using System.IO;
using System.Runtime.CompilerServices;

public enum ELogisticStorage { None, Supply, Demand }

public struct StationStore
{
    public int itemId;
    public int count;
    public int inc;
    public int max;
    public int localOrder;
    public int remoteOrder;
    public ELogisticStorage localLogic;
    public ELogisticStorage remoteLogic;
    public int keepMode;
}

public struct StationPriorityLock
{
    public byte priorityIndex;
    public byte lockIndex;
}

public struct DroneData
{
    public int endId;
    public float t;
}

public struct LocalLogisticOrder
{
    public int otherStationId;
    public int thisIndex;
    public int otherIndex;
    public int thisOrdered;
}

public class StationComponent
{
    /// <summary>Slots the station's own methods look at.</summary>
    private const int BaseSlots = 6;

    public int id;
    public int entityId;
    public StationStore[] storage;
    public int[] needs = new int[BaseSlots];
    public bool isStellar;
    public bool isCollector;
    public bool isVeinCollector;
    public int idleDroneCount;
    public int workDroneCount;
    public DroneData[] workDroneDatas;
    public LocalLogisticOrder[] workDroneOrders;
    public StationPriorityLock[] priorityLocks;
    public long energy;
    public long energyMax;
    public long energyPerTick;
    public int localPairCount;
    public double tripRangeDrones;
    public float droneDock;
    public int warperMaxCount;
    public int deliveryShips;
    public double tripRangeShips;
    public double warpEnableDist;

    /// <summary>Adds to the slot holding the item; returns how many went in.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int AddItem(int itemId, int count, int inc)
    {
        for (int i = 0; i < storage.Length && i < BaseSlots; i++)
        {
            if (storage[i].itemId != itemId) continue;
            storage[i].count += count;
            storage[i].inc += inc;
            return count;
        }
        return 0;
    }

    /// <summary>Lists the items of slots that are not full.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateNeeds()
    {
        for (int i = 0; i < needs.Length; i++)
            needs[i] = i < storage.Length && storage[i].count < storage[i].max ? storage[i].itemId : 0;
    }

    /// <summary>Takes up to _count of _itemId when it is one of _needs; both come back as what was taken.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TakeItem(ref int _itemId, ref int _count, int[] _needs, out int _inc)
    {
        _inc = 0;
        if (_needs != null && Array.IndexOf(_needs, _itemId) >= 0)
        {
            for (int i = 0; i < storage.Length && i < BaseSlots; i++)
            {
                if (storage[i].itemId != _itemId || storage[i].count <= 0) continue;
                _count = Math.Min(_count, storage[i].count);
                _inc = storage[i].count > 0 ? storage[i].inc * _count / storage[i].count : 0;
                storage[i].count -= _count;
                storage[i].inc -= _inc;
                return;
            }
        }
        _itemId = 0;
        _count = 0;
    }
}

public class PlanetTransport
{
    /// <summary>Items one drone carries on a trip.</summary>
    public const int DroneCarry = 100;

    public PlanetFactory factory;
    public PlanetData planet;
    public StationComponent[] stationPool = new StationComponent[8];
    public int stationCursor = 1;

    internal PlanetTransport(PlanetFactory factory)
    {
        this.factory = factory;
        planet = factory.planet;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public StationComponent NewStationComponent(int _entityId, int _pcId, PrefabDesc _desc)
    {
        int id = Pools.Next(ref stationPool, ref stationCursor);
        var st = new StationComponent
        {
            id = id, entityId = _entityId, isStellar = _desc.isStellarStation,
            storage = new StationStore[_desc.stationMaxItemKinds],
            priorityLocks = new StationPriorityLock[_desc.stationMaxItemKinds],
            workDroneDatas = new DroneData[_desc.stationMaxDroneCount],
            workDroneOrders = new LocalLogisticOrder[_desc.stationMaxDroneCount],
            energyMax = _desc.workEnergyPerTick * 60, energyPerTick = _desc.workEnergyPerTick,
            tripRangeDrones = 0.5, droneDock = 1f,
            deliveryShips = 100, tripRangeShips = 2.4e10, warpEnableDist = 480000.0,
        };
        stationPool[id] = st;
        RefreshStationTraffic(0);
        return st;
    }

    /// <summary>Counts, for every station, the pairs of its demand slots with another station's
    /// supply slot of the same item.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshStationTraffic(int keyStationGId = 0)
    {
        for (int a = 1; a < stationCursor; a++)
        {
            StationComponent d = stationPool[a];
            if (d == null) continue;
            d.localPairCount = 0;
            foreach (StationStore want in d.storage)
            {
                if (want.itemId <= 0 || want.localLogic != ELogisticStorage.Demand) continue;
                for (int b = 1; b < stationCursor; b++)
                    if (b != a && stationPool[b] != null && SupplySlot(stationPool[b], want.itemId) >= 0) d.localPairCount++;
            }
        }
    }

    private static int SupplySlot(StationComponent s, int itemId)
    {
        for (int i = 0; i < s.storage.Length; i++)
            if (s.storage[i].itemId == itemId && s.storage[i].localLogic == ELogisticStorage.Supply) return i;
        return -1;
    }

    /// <summary>Every 10 ticks a station with an idle drone fetches, for each of its demand slots
    /// that is not full, one load from a station that supplies the item.</summary>
    internal void GameTick(long time)
    {
        if (time % 10 != 0) return;
        for (int a = 1; a < stationCursor; a++)
        {
            StationComponent d = stationPool[a];
            if (d == null || d.idleDroneCount <= 0) continue;
            d.UpdateNeeds();
            for (int j = 0; j < d.storage.Length; j++)
            {
                StationStore want = d.storage[j];
                if (want.itemId <= 0 || want.localLogic != ELogisticStorage.Demand || want.count >= want.max) continue;
                for (int b = 1; b < stationCursor; b++)
                {
                    StationComponent s = stationPool[b];
                    if (b == a || s == null || SupplySlot(s, want.itemId) < 0) continue;
                    int item = want.itemId, n = Math.Min(DroneCarry, want.max - want.count);
                    s.TakeItem(ref item, ref n, d.needs, out int inc);
                    if (n <= 0) continue;
                    int put = d.AddItem(item, n, inc);
                    if (put < n) s.storage[SupplySlot(s, item)].count += n - put;
                    break;
                }
            }
        }
    }

    internal void Export(BinaryWriter w) => SaveIO.Write(w, stationPool, stationCursor);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Import(BinaryReader r)
    {
        stationPool = SaveIO.Read<StationComponent>(r, out stationCursor);
    }
}
