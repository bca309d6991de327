using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace PelleRex.Framework.Save;

/// <summary>
/// The "&lt;save&gt;.mod.dat" layout: uint magic, byte format, int64 save length, int64 save write
/// time (ticks), int64 game tick, int32 chunk count; then per chunk, format 2 only, the namespace
/// as a length-prefixed UTF-8 string, and for every format uint id, int32 version, uint FNV-1a hash,
/// int32 payload length and the payload bytes. Format 1 files have no namespace and still read.
/// </summary>
public static class SidecarFile
{
    // 单文件块数与单块字节数上限，超出只能是坏档。
    private const int MaxChunks = 4096;
    private const int MaxPayload = 64 * 1024 * 1024;

    public static uint PackId(string id)
    {
        uint packed = 0;
        for (int i = 0; i < 4; i++)
        {
            packed |= (uint)(byte)id[i] << (8 * i);
        }

        return packed;
    }

    public static string UnpackId(uint id)
    {
        char[] chars = new char[4];
        for (int i = 0; i < 4; i++)
        {
            chars[i] = (char)((id >> (8 * i)) & 0xFF);
        }

        return new string(chars);
    }

    // 32 位 FNV-1a。
    public static uint Fnv1a(byte[] data)
    {
        uint hash = 2166136261U;
        for (int i = 0; i < data.Length; i++)
        {
            hash ^= data[i];
            hash *= 16777619U;
        }

        return hash;
    }

    public static bool TryRead(string path, out SidecarHeader header, out List<SidecarChunk> chunks, out string error)
    {
        header = null;
        chunks = null;
        error = null;
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            error = "文件不存在";
            return false;
        }

        try
        {
            using (FileStream stream = File.OpenRead(path))
            using (BinaryReader reader = new BinaryReader(stream, Encoding.UTF8))
            {
                if (reader.ReadUInt32() != ModSave.Magic)
                {
                    error = "文件头不对";
                    return false;
                }

                SidecarHeader h = new SidecarHeader { Format = reader.ReadByte() };
                if (h.Format < 1 || h.Format > ModSave.Format)
                {
                    error = "不支持的格式 " + h.Format;
                    return false;
                }

                h.SaveLength = reader.ReadInt64();
                h.SaveTicks = reader.ReadInt64();
                h.GameTick = reader.ReadInt64();
                int count = reader.ReadInt32();
                if (count < 0 || count > MaxChunks)
                {
                    error = "块数非法：" + count;
                    return false;
                }

                List<SidecarChunk> list = new List<SidecarChunk>(count);
                for (int i = 0; i < count; i++)
                {
                    SidecarChunk chunk = new SidecarChunk();
                    if (h.Format >= 2)
                    {
                        chunk.Namespace = reader.ReadString();
                    }

                    chunk.Id = reader.ReadUInt32();
                    chunk.Version = reader.ReadInt32();
                    chunk.Hash = reader.ReadUInt32();
                    int length = reader.ReadInt32();
                    if (length < 0 || length > MaxPayload)
                    {
                        error = "块长度非法：" + length;
                        return false;
                    }

                    chunk.Payload = reader.ReadBytes(length);
                    if (chunk.Payload.Length != length)
                    {
                        error = "文件被截断";
                        return false;
                    }

                    list.Add(chunk);
                }

                header = h;
                chunks = list;
                return true;
            }
        }
        catch (Exception e)
        {
            // A file cut short ends in EndOfStreamException here.
            error = e.Message;
            return false;
        }
    }

    // 先写临时文件再替换，写到一半失败时旧旁车还在。
    public static bool TryWrite(string path, SidecarHeader header, List<SidecarChunk> chunks, out string error)
    {
        error = null;
        string temp = path + ".tmp";
        try
        {
            using (FileStream stream = File.Create(temp))
            using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8))
            {
                writer.Write(ModSave.Magic);
                writer.Write(header.Format);
                writer.Write(header.SaveLength);
                writer.Write(header.SaveTicks);
                writer.Write(header.GameTick);
                writer.Write(chunks.Count);
                for (int i = 0; i < chunks.Count; i++)
                {
                    SidecarChunk chunk = chunks[i];
                    if (header.Format >= 2)
                    {
                        writer.Write(chunk.Namespace ?? "");
                    }

                    writer.Write(chunk.Id);
                    writer.Write(chunk.Version);
                    writer.Write(chunk.Hash);
                    writer.Write(chunk.Payload.Length);
                    writer.Write(chunk.Payload);
                }
            }

            File.Move(temp, path, true);
            return true;
        }
        catch (Exception e)
        {
            error = e.Message;
            try
            {
                File.Delete(temp);
            }
            catch (Exception)
            {
            }

            return false;
        }
    }
}
