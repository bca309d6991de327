using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;

namespace PelleRex.Framework.Blueprint;

/// <summary>
/// 让模组建筑的设置跟着蓝图走：复制时每个登记的通道把建筑的设置导出成字节，附在蓝图建筑参数末尾；
/// 粘贴时先取下这段（原版只读自己的参数），建好后逐段校验再导入到新建筑，校验不过的丢弃并警告。
/// </summary>
public static class BlueprintChannel
{
    private const string HarmonyId = "PelleRex.Framework.BlueprintChannel";

    /// <summary>
    /// Marks the start of the mod section in a building's parameters: the marker, the section count,
    /// then per section the key length, the key's chars, the byte length and the bytes packed four
    /// to an int.
    /// </summary>
    private const int Marker = 0x4D424450;

    private sealed class Channel
    {
        public string Key;
        public Func<PlanetFactory, int, byte[]> Export;
        public Func<byte[], bool> Validate;
        public Action<PlanetFactory, int, byte[]> Import;
    }

    private static readonly List<Channel> Channels = new List<Channel>();
    private static bool installed;

    /// <summary>Sections taken off the buildings of the blueprint being pasted, by building index.</summary>
    private static Dictionary<int, List<KeyValuePair<string, byte[]>>> pasting;

    public static Action<string> LogWarn = _ => { };

    /// <summary>
    /// export gives the entity's settings or null when it has none; validate sees the bytes before
    /// import writes them to the new entity.
    /// </summary>
    public static void Register(string key, Func<PlanetFactory, int, byte[]> export, Func<byte[], bool> validate, Action<PlanetFactory, int, byte[]> import)
    {
        if (string.IsNullOrEmpty(key) || export == null || validate == null || import == null)
        {
            throw new ArgumentException("蓝图通道需要 key、导出、校验与导入");
        }

        if (Channels.Exists(c => c.Key == key))
        {
            throw new ArgumentException("蓝图通道重复登记：" + key);
        }

        Channels.Add(new Channel { Key = key, Export = export, Validate = validate, Import = import });
    }

    /// <summary>幂等。</summary>
    public static void Install()
    {
        if (installed)
        {
            return;
        }

        Patches patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(BlueprintData), nameof(BlueprintData.Paste)));
        if (patches == null || !patches.Postfixes.Any(p => p.owner == HarmonyId))
        {
            new Harmony(HarmonyId).CreateClassProcessor(typeof(BlueprintChannelPatches)).Patch();
        }

        installed = true;
    }

    internal static void AfterCopy(PlanetFactory factory, int[] entityIds, BlueprintData data)
    {
        foreach (BlueprintBuilding b in data.buildings)
        {
            var sections = new List<KeyValuePair<string, byte[]>>();
            foreach (Channel c in Channels)
            {
                try
                {
                    byte[] bytes = c.Export(factory, entityIds[b.index]);
                    if (bytes != null)
                    {
                        sections.Add(new KeyValuePair<string, byte[]>(c.Key, bytes));
                    }
                }
                catch (Exception e)
                {
                    LogWarn("[蓝图] 导出 " + c.Key + " 失败：" + e.Message);
                }
            }

            Append(b, sections);
        }
    }

    private static void Append(BlueprintBuilding b, List<KeyValuePair<string, byte[]>> sections)
    {
        if (sections.Count == 0)
        {
            return;
        }

        var words = new List<int>(b.parameters) { Marker, sections.Count };
        foreach (KeyValuePair<string, byte[]> s in sections)
        {
            words.Add(s.Key.Length);
            words.AddRange(s.Key.Select(ch => (int)ch));
            words.Add(s.Value.Length);
            for (int i = 0; i < s.Value.Length; i += 4)
            {
                int word = 0;
                for (int j = 0; j < 4 && i + j < s.Value.Length; j++)
                {
                    word |= s.Value[i + j] << (8 * j);
                }

                words.Add(word);
            }
        }

        b.parameters = words.ToArray();
    }

    internal static void BeforePaste(BlueprintData data)
    {
        pasting = new Dictionary<int, List<KeyValuePair<string, byte[]>>>();
        foreach (BlueprintBuilding b in data.buildings)
        {
            int at = Array.LastIndexOf(b.parameters, Marker);
            if (at < 0)
            {
                continue;
            }

            var found = new List<KeyValuePair<string, byte[]>>();
            try
            {
                int k = at + 2;
                for (int s = 0; s < b.parameters[at + 1]; s++)
                {
                    string key = new string(b.parameters.Skip(k + 1).Take(b.parameters[k]).Select(i => (char)i).ToArray());
                    k += 1 + key.Length;
                    var bytes = new byte[b.parameters[k++]];
                    for (int i = 0; i < bytes.Length; i++)
                    {
                        bytes[i] = (byte)(b.parameters[k + i / 4] >> (8 * (i % 4)));
                    }

                    k += (bytes.Length + 3) / 4;
                    found.Add(new KeyValuePair<string, byte[]>(key, bytes));
                }
            }
            catch (Exception e) when (e is IndexOutOfRangeException || e is OverflowException || e is ArgumentException)
            {
                LogWarn("[蓝图] 建筑 #" + b.index + " 的模组数据已损坏，已丢弃");
            }

            pasting[b.index] = found;
            // The game's own apply sees only its own parameters.
            b.parameters = b.parameters.Take(at).ToArray();
        }
    }

    internal static void AfterPaste(BlueprintData data, PlanetFactory factory, int[] ids)
    {
        if (pasting == null)
        {
            return;
        }

        foreach (KeyValuePair<int, List<KeyValuePair<string, byte[]>>> building in pasting)
        {
            foreach (KeyValuePair<string, byte[]> section in building.Value)
            {
                Channel c = Channels.Find(x => x.Key == section.Key);
                if (c == null || !SafeValidate(c, section.Value))
                {
                    LogWarn("[蓝图] 建筑 #" + building.Key + " 的 " + section.Key + " 数据未通过校验，已丢弃");
                    continue;
                }

                c.Import(factory, ids[building.Key], section.Value);
            }
        }

        // The blueprint gets its sections back, so it can be pasted again.
        foreach (BlueprintBuilding b in data.buildings)
        {
            if (pasting.TryGetValue(b.index, out var sections))
            {
                Append(b, sections);
            }
        }

        pasting = null;
    }

    private static bool SafeValidate(Channel c, byte[] bytes)
    {
        try
        {
            return c.Validate(bytes);
        }
        catch (Exception)
        {
            return false;
        }
    }
}

[HarmonyPatch]
internal static class BlueprintChannelPatches
{
    [HarmonyPatch(typeof(BlueprintData), nameof(BlueprintData.FromEntities))]
    [HarmonyPostfix]
    private static void Copied(PlanetFactory factory, int[] entityIds, BlueprintData __result) => BlueprintChannel.AfterCopy(factory, entityIds, __result);

    [HarmonyPatch(typeof(BlueprintData), nameof(BlueprintData.Paste))]
    [HarmonyPrefix]
    private static void Pasting(BlueprintData __instance) => BlueprintChannel.BeforePaste(__instance);

    [HarmonyPatch(typeof(BlueprintData), nameof(BlueprintData.Paste))]
    [HarmonyPostfix]
    private static void Pasted(BlueprintData __instance, PlanetFactory factory, int[] __result) => BlueprintChannel.AfterPaste(__instance, factory, __result);
}
