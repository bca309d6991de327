/*
 * Maps entity ids to per-mod state of type T and serializes it as an Int32 record count followed,
 * for each record, by an Int64 id and a value that the subclass writes in WriteValue.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace PelleRex.Framework.Save;

// 实体 ID → 某模组状态的块。
public abstract class EntityStateChunk<T> : IModSaveChunk
{
    public readonly Dictionary<long, T> Map;

    public abstract string Id { get; }

    public abstract int Version { get; }

    // 单存档记录数上限一百万。
    private const int MaxRecords = 1000000;

    /// <summary>
    /// Map is the dictionary passed in, not a copy, so Read and Clear change the caller's instance.
    /// </summary>
    protected EntityStateChunk(Dictionary<long, T> map)
    {
        if (map == null) throw new ArgumentNullException(nameof(map));
        Map = map;
    }

    public int Count { get { return Map.Count; } }

    protected abstract void WriteValue(BinaryWriter writer, T value);
    protected abstract T ReadValue(BinaryReader reader, int version);

    public void Write(BinaryWriter writer)
    {
        writer.Write(Map.Count);
        foreach (KeyValuePair<long, T> pair in Map)
        {
            writer.Write(pair.Key);
            WriteValue(writer, pair.Value);
        }
    }

    public void Read(BinaryReader reader, int version)
    {
        // Clearing first means a throwing read leaves only the records read so far; a repeated id
        // keeps its last value.
        Map.Clear();
        int n = reader.ReadInt32();
        if (n < 0 || n > MaxRecords) throw new InvalidDataException("状态块 " + Id + " 记录数非法：" + n);
        for (int i = 0; i < n; i++)
        {
            long id = reader.ReadInt64();
            Map[id] = ReadValue(reader, version);
        }
    }

    public void Clear() { Map.Clear(); }
}
