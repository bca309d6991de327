/*
 * Keeps a registry of mod state chunks keyed by namespace and four-character ID, and stores their
 * contents in a ".mod.dat" sidecar file beside a game save. Writing serializes the chunks of one
 * namespace, or of all namespaces when ns is null. It merges them with the blocks of the existing
 * sidecar that are not being rewritten, and stamps the header with the save file's length and
 * write time. Reading clears the targeted chunks. It then restores blocks only when the recorded
 * length matches the save, the block version is supported and the hash matches. The public methods
 * that use the registry lock on sync.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace PelleRex.Framework.Save;

public static class ModSave
{
    private sealed class Entry
    {
        public string Namespace;
        public IModSaveChunk Chunk;
    }

    private static readonly object sync = new object();
    /// <summary>
    /// Entries keeps registration order for listing, clearing and writing; ByKey indexes the same
    /// Entry objects by "ns/ID".
    /// </summary>
    private static readonly List<Entry> Entries = new List<Entry>();
    private static readonly Dictionary<string, Entry> ByKey = new Dictionary<string, Entry>(StringComparer.Ordinal);

    public const uint Magic = 0x31504D44U;
    public const byte Format = 0x02;

    /// <summary>
    /// Exposes the lock object; C# locks are re-entrant, so a caller holding it can still call the
    /// methods here while keeping other threads out across several calls.
    /// </summary>
    public static object Sync => sync;

    // ns 用插件名（Namespace）
    public static void Register(string ns, IModSaveChunk chunk)
    {
        if (chunk == null)
        {
            throw new ArgumentNullException(nameof(chunk));
        }

        if (string.IsNullOrEmpty(ns))
        {
            throw new ArgumentException("命名空间不能为空，用插件名（例如 PelleRex.Buildings）", nameof(ns));
        }

        // A namespace is 1–64 characters and has no '/', the separator that Key and the log and
        // DescribeCounts output put between namespace and ID.
        if (ns.Length > 64 || ns.IndexOf('/') >= 0)
        {
            throw new ArgumentException("命名空间不合法（不超过 64 字符、不含 '/'）：" + ns, nameof(ns));
        }

        // The ID must be four characters in 0x20–0x7E, one byte each, which matches the 32-bit Id
        // that SidecarChunk stores.
        if (chunk.Id == null || chunk.Id.Length != 4)
        {
            throw new ArgumentException("状态块 ID 必须是 4 个字符：" + chunk.Id, nameof(chunk));
        }

        for (int i = 0; i < chunk.Id.Length; i++)
        {
            char c = chunk.Id[i];
            if (c < 0x20 || c > 0x7E)
            {
                throw new ArgumentException("状态块 ID 必须是可打印 ASCII：" + chunk.Id, nameof(chunk));
            }
        }

        lock (sync)
        {
            string key = Key(ns, chunk.Id);
            // Registering the same namespace and ID a second time throws and leaves the registry
            // unchanged.
            if (ByKey.ContainsKey(key))
            {
                throw new ArgumentException("状态块重复注册：" + ns + "/" + chunk.Id, nameof(chunk));
            }

            Entry entry = new Entry { Namespace = ns, Chunk = chunk };
            Entries.Add(entry);
            ByKey[key] = entry;
        }
    }

    /// <summary>
    /// Returns the distinct namespaces in the order they were first registered.
    /// </summary>
    public static string[] Namespaces()
    {
        lock (sync)
        {
            List<string> found = new List<string>();
            for (int i = 0; i < Entries.Count; i++)
            {
                if (!found.Contains(Entries[i].Namespace))
                {
                    found.Add(Entries[i].Namespace);
                }
            }

            return found.ToArray();
        }
    }

    /// <summary>
    /// Takes no lock; returns false when the save name does not resolve to a path or no sidecar
    /// file exists.
    /// </summary>
    public static bool HasSidecar(string saveName)
    {
        string path = SidecarPath(SavePathOf(saveName));
        return path != null && File.Exists(path);
    }

    public static bool WriteForSaveName(string saveName)
    {
        return WriteForSaveName(saveName, null);
    }

    /// <summary>
    /// With ns null, every registered chunk is written; returns false if the save path does not
    /// resolve, the save file is missing or the write fails.
    /// </summary>
    public static bool WriteForSaveName(string saveName, string ns)
    {
        lock (sync)
        {
            string dsv = SavePathOf(saveName);
            return dsv != null && WriteSidecar(dsv, ns);
        }
    }

    public static bool ReadForSaveName(string saveName)
    {
        return ReadForSaveName(saveName, null);
    }

    // 无旁车时也会清空。
    public static bool ReadForSaveName(string saveName, string ns)
    {
        lock (sync)
        {
            // Clearing comes before the path check, so an unresolved save name or an unpaired
            // sidecar still leaves the targeted chunks empty; returns true only when at least one
            // block was restored.
            ClearAll(ns);
            string dsv = SavePathOf(saveName);
            return dsv != null && ReadSidecar(dsv, ns);
        }
    }

    public static void ClearAll()
    {
        ClearAll(null);
    }

    public static void ClearAll(string ns)
    {
        lock (sync)
        {
            for (int i = 0; i < Entries.Count; i++)
            {
                Entry entry = Entries[i];
                if (ns == null || entry.Namespace == ns)
                {
                    entry.Chunk.Clear();
                }
            }
        }
    }

    public static string DescribeCounts()
    {
        return DescribeCounts(null);
    }

    /// <summary>
    /// Produces "ns/ID=count" pairs in registration order, separated by single spaces, e.g.
    /// "A/ABCD=3 B/WXYZ=0"; returns an empty string when nothing matches.
    /// </summary>
    public static string DescribeCounts(string ns)
    {
        lock (sync)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < Entries.Count; i++)
            {
                Entry entry = Entries[i];
                if (ns != null && entry.Namespace != ns)
                {
                    continue;
                }

                if (sb.Length > 0)
                {
                    sb.Append(' ');
                }

                sb.Append(entry.Namespace).Append('/').Append(entry.Chunk.Id).Append('=').Append(entry.Chunk.Count);
            }

            return sb.ToString();
        }
    }

    /// <summary>
    /// Keeps the directory and replaces the extension: "saves/slot1.dsv" gives
    /// "saves/slot1.mod.dat". GetDirectoryName returns null for a root path, so an empty directory
    /// is used instead.
    /// </summary>
    public static string SidecarPath(string dsvPath)
    {
        if (string.IsNullOrEmpty(dsvPath))
        {
            return null;
        }

        string dir = Path.GetDirectoryName(dsvPath);
        string stem = Path.GetFileNameWithoutExtension(dsvPath);
        if (dir == null)
        {
            dir = string.Empty;
        }

        return Path.Combine(dir, stem + ".mod.dat");
    }

    public static void DeleteSidecar(string dsvPath)
    {
        lock (sync)
        {
            string path = SidecarPath(dsvPath);
            if (path != null)
            {
                TryDelete(path);
            }
        }
    }

    /// <summary>
    /// Any exception from GameSave.SavePath is logged as a warning and becomes null, which callers
    /// treat as having no save.
    /// </summary>
    public static string SavePathOf(string saveName)
    {
        if (string.IsNullOrEmpty(saveName))
        {
            return null;
        }

        try
        {
            return GameSave.SavePath(saveName);
        }
        catch (Exception e)
        {
            LogWarn("[ModSave] 解析存档路径失败：" + saveName + " -> " + e.Message);
            return null;
        }
    }

    /// <summary>
    /// Both default to no-op delegates; assign them to route messages to a logger.
    /// </summary>
    public static Action<string> LogInfo = _ => { };
    public static Action<string> LogWarn = _ => { };

    // 新格式（byte format = 0x02）：块头带命名空间。
    private static bool WriteSidecar(string dsvPath, string ns)
    {
        // The main save must exist, because its length and last write time go into the header that
        // ReadSidecar uses to pair the two files.
        FileInfo info = new FileInfo(dsvPath);
        if (!info.Exists)
        {
            LogWarn("[ModSave] 主存档不存在，跳过旁车写入：" + dsvPath);
            return false;
        }

        string path = SidecarPath(dsvPath);

        // 目标 namespace 内的模组块
        List<Entry> targets = new List<Entry>();
        for (int i = 0; i < Entries.Count; i++)
        {
            Entry entry = Entries[i];
            if (ns == null || entry.Namespace == ns)
            {
                targets.Add(entry);
            }
        }

        // 旧文件里不是这次目标的块原样带过来（第二个 Mod 不会抹掉第一个的数据）。
        // 版本比当前注册更新的块也原样保留，不做降级重写。
        List<SidecarChunk> carried = new List<SidecarChunk>();
        int preserved = 0;
        // An existing but unreadable sidecar is logged and replaced from memory, and its blocks
        // are lost; a missing sidecar yields just the target blocks.
        if (SidecarFile.TryRead(path, out SidecarHeader oldHeader, out List<SidecarChunk> oldChunks, out string readError))
        {
            bool oldFormat = oldHeader.Format < 2;
            for (int i = 0; i < oldChunks.Count; i++)
            {
                SidecarChunk old = oldChunks[i];
                // Old-format blocks carry no namespace, so they can be matched by ID alone through
                // FindUnique.
                Entry mine = oldFormat ? FindUnique(old.IdText) : Lookup(old.Namespace, old.IdText);
                // A block is kept if no chunk matches it, if it belongs to another namespace while
                // ns is set, or if its version is newer than the registered one. E.g. with ns "A",
                // an old "B/WXYZ" block is carried, while an old "A/ABCD" v1, with "A/ABCD"
                // registered at v1, is dropped and serialized again from memory below.
                bool keep = mine == null || (ns != null && mine.Namespace != ns) || old.Version > mine.Chunk.Version;
                if (!keep)
                {
                    continue;
                }

                carried.Add(old);
                preserved++;
            }

            if (oldFormat)
            {
                LogInfo("[ModSave] 旁车是格式 " + oldHeader.Format + " 的旧文件，本次写出会升级为格式 " + Format + "（块头带命名空间）");
            }
        }
        else if (File.Exists(path))
        {
            LogWarn("[ModSave] 旧旁车无法解析（" + readError + "），本次按当前内存状态整体重写：" + path);
        }

        // Fresh blocks are appended after the carried ones.
        for (int i = 0; i < targets.Count; i++)
        {
            carried.Add(SerializeEntry(targets[i]));
        }

        // ReadSidecar checks SaveLength for pairing and prints GameTick and SaveTicks in its log
        // line.
        SidecarHeader header = new SidecarHeader
        {
            SaveLength = info.Length,
            SaveTicks = info.LastWriteTimeUtc.Ticks,
            GameTick = GameMain.gameTick,
            Format = Format,
        };

        if (!SidecarFile.TryWrite(path, header, carried, out string error))
        {
            LogWarn("[ModSave] 写入旁车失败：" + error);
            return false;
        }

        if (preserved > 0)
        {
            LogInfo("[ModSave] 旁车已保留 " + preserved + " 个不属于本次命名空间的数据块");
        }

        return true;
    }

    // 返回 true 表示旁车存在、配对成功、且真的恢复了至少一块数据
    // 只恢复目标 namespace 的块：旁车里没有的块保持清空后的默认值。
    private static bool ReadSidecar(string dsvPath, string ns)
    {
        string path = SidecarPath(dsvPath);

        if (!SidecarFile.TryRead(path, out SidecarHeader header, out List<SidecarChunk> chunks, out string error))
        {
            if (File.Exists(path))
            {
                LogWarn("[ModSave] 读取旁车失败：" + error + "（" + path + "）");
            }

            return false;
        }

        // Pairing compares byte length alone; on a mismatch this returns false, and the caller has
        // already cleared the targeted chunks.
        long dsvLength = new FileInfo(dsvPath).Length;
        if (dsvLength != header.SaveLength)
        {
            LogWarn("[ModSave] 旁车与存档不配对（存档 " + dsvLength + " 字节，旁车记录 " +
                    header.SaveLength + " 字节），本次按无模组数据加载：" + path);
            return false;
        }

        int restored = 0;
        for (int i = 0; i < chunks.Count; i++)
        {
            SidecarChunk sidecar = chunks[i];
            // Blocks that resolve to no registered chunk, or to a namespace other than ns, are
            // skipped without a warning.
            Entry entry = Resolve(sidecar, header.Format);
            if (entry == null)
            {
                continue;
            }

            if (ns != null && entry.Namespace != ns)
            {
                continue;
            }

            string id = entry.Namespace + "/" + sidecar.IdText;

            // 比当前支持版本更新的数据块直接跳过
            if (sidecar.Version > entry.Chunk.Version)
            {
                LogWarn("[ModSave] 跳过版本过新的数据块 " + id + " v" + sidecar.Version +
                        "（支持到 v" + entry.Chunk.Version + "）");
                continue;
            }

            // Fnv1a over the payload must equal the hash that SerializeEntry stored at write time.
            if (SidecarFile.Fnv1a(sidecar.Payload) != sidecar.Hash)
            {
                LogWarn("[ModSave] 数据块校验失败，已跳过：" + id);
                continue;
            }

            try
            {
                using (MemoryStream stream = new MemoryStream(sidecar.Payload, writable: false))
                using (BinaryReader reader = new BinaryReader(stream, Encoding.UTF8))
                {
                    // The block's stored version is passed on so the chunk can read older layouts.
                    entry.Chunk.Read(reader, sidecar.Version);
                    restored++;
                }
            }
            catch (Exception e)
            {
                LogWarn("[ModSave] 读取数据块失败，已跳过：" + id + " -> " + e.Message);
                // Clear drops any records read before the failure, so a broken block leaves the
                // chunk empty rather than partly filled.
                entry.Chunk.Clear();
            }
        }

        LogInfo("[ModSave] 已读取旁车 " + Path.GetFileName(path) + "：块 " + restored + "/" + chunks.Count +
                (ns == null ? "" : "（命名空间 " + ns + "）") +
                "，存档 tick " + header.GameTick + "，写出时间 " + new DateTime(header.SaveTicks, DateTimeKind.Utc));
        return restored > 0;
    }

    // 旧格式旁车的块没有命名空间，只能在 id 全局唯一时按 id 匹配。
    private static Entry Resolve(SidecarChunk chunk, byte format)
    {
        if (format >= 2)
        {
            return Lookup(chunk.Namespace, chunk.IdText);
        }

        // In an old-format file an empty namespace means matching by ID only; a block that does
        // carry a namespace is looked up exactly.
        if (chunk.Namespace.Length == 0)
        {
            return FindUnique(chunk.IdText);
        }

        return Lookup(chunk.Namespace, chunk.IdText);
    }

    private static Entry Lookup(string ns, string id)
    {
        return ByKey.TryGetValue(Key(ns, id), out Entry entry) ? entry : null;
    }

    /// <summary>
    /// Returns the entry only when exactly one registered chunk has this ID; no match returns null
    /// quietly, and several matches log a warning and return null.
    /// </summary>
    private static Entry FindUnique(string id)
    {
        Entry found = null;
        int hits = 0;
        for (int i = 0; i < Entries.Count; i++)
        {
            if (Entries[i].Chunk.Id == id)
            {
                found = Entries[i];
                hits++;
            }
        }

        if (hits == 1)
        {
            return found;
        }

        if (hits > 1)
        {
            LogWarn("[ModSave] 旧格式旁车里的块 " + id + " 同时被 " + hits + " 个命名空间注册，无法判断归属，已跳过");
        }

        return null;
    }

    private static SidecarChunk SerializeEntry(Entry entry)
    {
        byte[] payload = Serialize(entry.Chunk);
        return new SidecarChunk
        {
            Namespace = entry.Namespace,
            Id = SidecarFile.PackId(entry.Chunk.Id),
            Version = entry.Chunk.Version,
            Payload = payload,
            Hash = SidecarFile.Fnv1a(payload),
        };
    }

    /// <summary>
    /// The writer is disposed, which flushes it, before ToArray; leaveOpen stops that disposal from
    /// closing the stream first.
    /// </summary>
    private static byte[] Serialize(IModSaveChunk chunk)
    {
        using (MemoryStream stream = new MemoryStream())
        {
            using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true))
            {
                chunk.Write(writer);
            }

            return stream.ToArray();
        }
    }

    private static string Key(string ns, string id)
    {
        return ns + "/" + id;
    }

    /// <summary>
    /// Errors from the existence check or the delete are swallowed.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception)
        {
        }
    }
}
