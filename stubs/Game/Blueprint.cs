// Stand-in for the game's blueprints: a copy of buildings with their offsets and the game's own
// settings as int parameters, and pasting it, which builds the copies and applies the settings.
// Written from the mod's callers.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class BlueprintBuilding
{
    public int index;
    public int itemId;
    public Vector3 localOffset;
    public int[] parameters;
}

public class BlueprintData
{
    public BlueprintBuilding[] buildings;

    /// <summary>Copies the entities: a station's slots (item, max, logic) and an assembler's recipe.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static BlueprintData FromEntities(PlanetFactory factory, int[] entityIds)
    {
        var list = new List<BlueprintBuilding>();
        Vector3 origin = entityIds.Length > 0 ? factory.entityPool[entityIds[0]].pos : Vector3.zero;
        foreach (int id in entityIds)
        {
            EntityData e = factory.entityPool[id];
            var p = new List<int>();
            if (e.stationId > 0)
                foreach (StationStore s in factory.transport.stationPool[e.stationId].storage)
                    p.AddRange(new[] { s.itemId, s.max, (int)s.localLogic });
            if (e.assemblerId > 0) p.Add(factory.factorySystem.assemblerPool[e.assemblerId].recipeId);
            list.Add(new BlueprintBuilding { index = list.Count, itemId = e.protoId, localOffset = e.pos - origin, parameters = p.ToArray() });
        }
        return new BlueprintData { buildings = list.ToArray() };
    }

    /// <summary>Builds a copy of every building at offset from where the blueprint was taken and
    /// applies its settings; returns the new entity IDs, by building index.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int[] Paste(PlanetFactory factory, Vector3 offset)
    {
        var ids = new int[buildings.Length];
        foreach (BlueprintBuilding b in buildings)
        {
            int id = factory.AddEntityWithComponents(b.itemId, b.localOffset + offset, Quaternion.identity);
            ids[b.index] = id;
            EntityData e = factory.entityPool[id];
            int k = 0;
            if (e.stationId > 0)
                for (int i = 0; i < factory.transport.stationPool[e.stationId].storage.Length && k + 2 < b.parameters.Length; i++, k += 3)
                {
                    ref StationStore s = ref factory.transport.stationPool[e.stationId].storage[i];
                    s.itemId = b.parameters[k];
                    s.max = b.parameters[k + 1];
                    s.localLogic = (ELogisticStorage)b.parameters[k + 2];
                }
            if (e.assemblerId > 0 && k < b.parameters.Length) factory.factorySystem.assemblerPool[e.assemblerId].SetRecipe(b.parameters[k]);
        }
        return ids;
    }
}
