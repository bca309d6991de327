// Stand-in for the game's player, mecha and item storage. Written from the mod's callers.
using System;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum ESandSource { Player }

public class StorageComponent
{
    public struct GRID
    {
        public int itemId;
        public int count;
        public int inc;
    }

    public int id;
    public int entityId;
    public GRID[] grids;

    public StorageComponent(int size) { grids = new GRID[size]; }

    public static int StackOf(int itemId)
    {
        ItemProto p = LDB.items.Select(itemId);
        return p != null && p.StackSize > 0 ? p.StackSize : 1;
    }

    public int GetItemCount(int itemId)
    {
        int n = 0;
        foreach (GRID g in grids)
            if (g.itemId == itemId) n += g.count;
        return n;
    }

    /// <summary>Adds into stacks of the item first, then empty slots; returns how many went in.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int AddItemStacked(int itemId, int count, int inc, out int remainInc)
    {
        int stack = StackOf(itemId), added = 0;
        for (int pass = 0; pass < 2 && added < count; pass++)
        {
            for (int i = 0; i < grids.Length && added < count; i++)
            {
                bool fits = pass == 0 ? grids[i].itemId == itemId && grids[i].count > 0 : grids[i].count <= 0;
                if (!fits) continue;
                int put = Math.Min(stack - grids[i].count, count - added);
                if (put <= 0) continue;
                int putInc = count > 0 ? (int)((long)inc * put / count) : 0;
                grids[i].itemId = itemId;
                grids[i].count += put;
                grids[i].inc += putInc;
                added += put;
            }
        }
        remainInc = count > 0 ? inc - (int)((long)inc * added / count) : 0;
        return added;
    }

    /// <summary>Takes up to count of the item, last slots first; returns how many were taken.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int TakeItem(int itemId, int count, out int inc)
    {
        int taken = 0;
        inc = 0;
        for (int i = grids.Length - 1; i >= 0 && taken < count; i--)
        {
            if (grids[i].itemId != itemId || grids[i].count <= 0) continue;
            int take = Math.Min(grids[i].count, count - taken);
            int takeInc = grids[i].inc * take / grids[i].count;
            grids[i].count -= take;
            grids[i].inc -= takeInc;
            inc += takeInc;
            taken += take;
            if (grids[i].count == 0) grids[i] = default;
        }
        return taken;
    }

    internal void Export(BinaryWriter w)
    {
        w.Write(grids.Length);
        foreach (GRID g in grids) { w.Write(g.itemId); w.Write(g.count); w.Write(g.inc); }
    }

    internal static StorageComponent Import(BinaryReader r)
    {
        var s = new StorageComponent(r.ReadInt32());
        for (int i = 0; i < s.grids.Length; i++) s.grids[i] = new GRID { itemId = r.ReadInt32(), count = r.ReadInt32(), inc = r.ReadInt32() };
        return s;
    }
}

public class Mecha
{
    public double coreEnergyCap = 1.0e8;
    public double coreEnergy = 5.0e7;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddProductionStat(int itemId, int count, PlanetFactory factory)
    {
        GameMain.statistics.production.factoryStatPool[factory.index].productRegister[itemId] += count;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddConsumptionStat(int itemId, int count, PlanetFactory factory)
    {
        GameMain.statistics.production.factoryStatPool[factory.index].consumeRegister[itemId] += count;
    }
}

public class Player
{
    public const int PackageSize = 30;

    public StorageComponent package = new StorageComponent(PackageSize);
    public Mecha mecha = new Mecha();
    public int inhandItemId;
    public int inhandItemCount;
    public int inhandItemInc;
    public long sandCount;
    public PlanetFactory nearestFactory;
    public PlanetFactory factory;
    public Vector3 position;

    public void SetHandItemId_Unsafe(int itemId) => inhandItemId = itemId;

    public void SetHandItemCount_Unsafe(int count) => inhandItemCount = count;

    public void SetHandItemInc_Unsafe(int inc) => inhandItemInc = inc;

    public void AddHandItemCount_Unsafe(int delta) => inhandItemCount += delta;

    public void LeavePlanet() => factory = null;

    public void ArrivePlanet(PlanetFactory planetFactory) => factory = planetFactory;

    /// <summary>Counts what came into the package by other ways than a pick-up.</summary>
    public void NotifyPackageAddItem(int itemId, int count, int inc) => packageAdded += count;

    public long packageAdded;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetSandCount(long newSandCount, ESandSource source) => sandCount = newSandCount;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetHandItems(int itemId, int count, int inc)
    {
        inhandItemId = count > 0 ? itemId : 0;
        inhandItemCount = count > 0 ? count : 0;
        inhandItemInc = count > 0 ? inc : 0;
    }

    /// <summary>Uses up to count of what is in hand; the hand empties when nothing is left.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseHandItems(int count, out int handItemInc)
    {
        int use = Math.Min(count, inhandItemCount);
        handItemInc = inhandItemCount > 0 ? inhandItemInc * use / inhandItemCount : 0;
        SetHandItems(inhandItemId, inhandItemCount - use, inhandItemInc - handItemInc);
    }

    /// <summary>
    /// The stub ignores throwTrash, objId and playerAction and drops whatever does not fit in the
    /// package. In the game, throwTrash set to true throws the items that do not fit out as trash.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int TryAddItemToPackage(int itemId, int count, int itemInc, bool throwTrash, int objId = 0, bool playerAction = false)
    {
        return package.AddItemStacked(itemId, count, itemInc, out _);
    }

    internal void Export(BinaryWriter w)
    {
        w.Write(sandCount);
        w.Write(inhandItemId);
        w.Write(inhandItemCount);
        w.Write(inhandItemInc);
        package.Export(w);
    }

    internal void Import(BinaryReader r)
    {
        sandCount = r.ReadInt64();
        inhandItemId = r.ReadInt32();
        inhandItemCount = r.ReadInt32();
        inhandItemInc = r.ReadInt32();
        package = StorageComponent.Import(r);
    }
}
