/*
 * Makes the mod's building settings travel with blueprints by registering one BlueprintChannel per
 * building kind. Each registration passes three callbacks. The first serializes a source building
 * to bytes, or to null when it has nothing stored. The second checks a payload, and the third
 * applies it to the new building. Both the check and the apply run through Read, which accepts a
 * payload only when the callback succeeds and consumes every byte. This means the layout each
 * writer produces must match its reader exactly, field for field.
 */
using System;
using System.IO;
using PelleRex.Buildings.Buildings;
using PelleRex.Buildings.Persistence;
using PelleRex.Framework.Blueprint;

namespace PelleRex.Buildings.Blueprint
{
    /// <summary>
    /// 本模组建筑的设置随蓝图复制：采矿功率、炮台与防卫站开关、发射器开关、黑箱目标与配方设置。
    /// 每项都先校验再写入新建筑，数值越界的整项丢弃。
    /// </summary>
    internal static class ModBlueprints
    {
        /// <summary>
        /// Makes a second call to Register do nothing, so no channel is added twice.
        /// </summary>
        private static bool registered;

        public static void Register()
        {
            if (registered)
            {
                return;
            }
            registered = true;

            // Only miners with an entry in GameState.MinerRates are copied. The payload is one
            // Int32 rate, and the check accepts only 50 to 300.
            BlueprintChannel.Register("PelleRex.Miner",
                (f, id) => BuildingLogic.IsMiner(f, id) && GameState.MinerRates.ContainsKey(GameState.Key(f, id))
                    ? Bytes(w => w.Write(BuildingLogic.GetMinerRate(f, id))) : null,
                b => Read(b, r => InRange(r.ReadInt32(), 50, 300)),
                (f, id, b) => Read(b, r => { BuildingLogic.SetMinerRate(f, id, r.ReadInt32()); return true; }));

            // Payload of five bytes: the range in tenths of an AU as an Int32 (checked to 0..150,
            // that is 0 to 15 AU), then a flag byte (bit 0 relay, bit 1 space) of at most 3.
            BlueprintChannel.Register("PelleRex.Turret",
                (f, id) => BuildingLogic.IsTurret(f, id) && GameState.Turrets.ContainsKey(GameState.Key(f, id))
                    ? Bytes(w =>
                    {
                        BuildingLogic.TurretConfig c = BuildingLogic.GetTurretConfig(f, id);
                        // Range in tenths of an AU, as the save chunk keeps it.
                        w.Write((int)Math.Round(c.RangeAU * 10f));
                        w.Write(Flags(c.AttackRelay, c.AttackSpace));
                    }) : null,
                b => Read(b, r => InRange(r.ReadInt32(), 0, 150) && r.ReadByte() <= 3),
                (f, id, b) => Read(b, r =>
                {
                    // Converted back from tenths: 125 becomes 12.5 AU.
                    int range = r.ReadInt32();
                    byte flags = r.ReadByte();
                    BuildingLogic.SetTurretConfig(f, id, new BuildingLogic.TurretConfig
                    {
                        RangeAU = range / 10f, AttackRelay = (flags & 1) != 0, AttackSpace = (flags & 2) != 0,
                    });
                    return true;
                }));

            // A single flag byte with the same bit layout as the turret's.
            BlueprintChannel.Register("PelleRex.Defense",
                (f, id) => BuildingLogic.IsDefenseStation(f, id) && GameState.Defenses.ContainsKey(GameState.Key(f, id))
                    ? Bytes(w =>
                    {
                        BuildingLogic.DefenseConfig c = BuildingLogic.GetDefenseConfig(f, id);
                        w.Write(Flags(c.AttackRelay, c.AttackSpace));
                    }) : null,
                b => Read(b, r => r.ReadByte() <= 3),
                (f, id, b) => Read(b, r =>
                {
                    byte flags = r.ReadByte();
                    BuildingLogic.SetDefenseConfig(f, id, new BuildingLogic.DefenseConfig { AttackRelay = (flags & 1) != 0, AttackSpace = (flags & 2) != 0 });
                    return true;
                }));

            // A single byte of switches, accepted only up to 3.
            BlueprintChannel.Register("PelleRex.Ejector",
                (f, id) => BuildingLogic.IsEjector(f, id) && GameState.Ejectors.ContainsKey(GameState.Key(f, id))
                    ? Bytes(w => w.Write((byte)BuildingLogic.GetEjectorSwitches(f, id))) : null,
                b => Read(b, r => r.ReadByte() <= 3),
                (f, id, b) => Read(b, r => { BuildingLogic.SetEjectorSwitches(f, id, r.ReadByte()); return true; }));

            // Copied only when a target is set. The check runs ReadBlackbox and discards what it
            // reads; the apply reads again, then sets the target before writing the settings.
            BlueprintChannel.Register("PelleRex.Blackbox",
                (f, id) => BuildingLogic.IsBlackbox(f, id) && BuildingLogic.GetBlackboxTarget(f, id) > 0
                    ? Bytes(w => WriteBlackbox(w, BuildingLogic.GetBlackboxTarget(f, id), BuildingLogic.GetSettings(f, id))) : null,
                b => Read(b, r => ReadBlackbox(r, out _, out _)),
                (f, id, b) => Read(b, r =>
                {
                    ReadBlackbox(r, out int target, out BuildingLogic.BlackboxSettings s);
                    BuildingLogic.SetBlackboxTarget(f, id, target);
                    BuildingLogic.WriteSettings(f, id, s);
                    return true;
                }));
        }

        /// <summary>
        /// Layout: target Int32, flag byte, choice count followed by (item, choice) Int32 pairs,
        /// raw count followed by item Int32s. ReadBlackbox reads in this same order.
        /// </summary>
        private static void WriteBlackbox(BinaryWriter w, int target, BuildingLogic.BlackboxSettings s)
        {
            w.Write(target);
            w.Write(Flags(s.WorkOn, s.LogisticsOn));
            w.Write(s.RecipeChoice.Count);
            foreach (var kv in s.RecipeChoice)
            {
                w.Write(kv.Key);
                w.Write(kv.Value);
            }
            w.Write(s.Raw.Count);
            foreach (int id in s.Raw)
            {
                w.Write(id);
            }
        }

        /// <summary>
        /// The target must be an item some recipe makes, the choices 0..7 for such items, and the
        /// raw marks known items; the same bounds the settings chunk reads with.
        /// </summary>
        private static bool ReadBlackbox(BinaryReader r, out int target, out BuildingLogic.BlackboxSettings s)
        {
            s = new BuildingLogic.BlackboxSettings();
            target = r.ReadInt32();
            if (target <= 0 || LDB.items.Select(target) == null || BuildingLogic.Producers(target).Count == 0) return false;
            byte flags = r.ReadByte();
            s.WorkOn = (flags & 1) != 0;
            s.LogisticsOn = (flags & 2) != 0;
            int choices = r.ReadInt32();
            // Counts are capped at 4096 before looping, so a corrupt count cannot run a huge loop;
            // data that ends early throws EndOfStreamException, which Read turns into false.
            if (!InRange(choices, 0, 4096)) return false;
            for (int i = 0; i < choices; i++)
            {
                int item = r.ReadInt32(), choice = r.ReadInt32();
                if (LDB.items.Select(item) == null || !InRange(choice, 0, 7)) return false;
                // A repeated item keeps its last choice.
                s.RecipeChoice[item] = choice;
            }
            int raws = r.ReadInt32();
            if (!InRange(raws, 0, 4096)) return false;
            for (int i = 0; i < raws; i++)
            {
                int item = r.ReadInt32();
                if (LDB.items.Select(item) == null) return false;
                s.Raw.Add(item);
            }
            s.Rehash();
            return flags <= 3;
        }

        /// <summary>
        /// Bit 0 comes from the first argument and bit 1 from the second: (true, false) gives 1,
        /// (false, true) gives 2, and both give 3.
        /// </summary>
        private static byte Flags(bool bit0, bool bit1) => (byte)((bit0 ? 1 : 0) | (bit1 ? 2 : 0));

        private static bool InRange(int value, int min, int max) => value >= min && value <= max;

        /// <summary>
        /// The writer is disposed before ToArray so its data is flushed; ToArray still works on the
        /// closed MemoryStream.
        /// </summary>
        private static byte[] Bytes(Action<BinaryWriter> write)
        {
            using (var ms = new MemoryStream())
            {
                using (var w = new BinaryWriter(ms))
                {
                    write(w);
                }
                return ms.ToArray();
            }
        }

        /// <summary>False when the data is short or has bytes left over after what read takes.</summary>
        private static bool Read(byte[] bytes, Func<BinaryReader, bool> read)
        {
            using (var r = new BinaryReader(new MemoryStream(bytes)))
            {
                // Only a short payload is caught; other exceptions from the callback propagate to
                // the caller.
                try
                {
                    // Leftover bytes fail the check: an 8-byte miner payload is rejected even
                    // though its first 4 bytes hold a valid rate.
                    return read(r) && r.BaseStream.Position == bytes.Length;
                }
                catch (EndOfStreamException)
                {
                    return false;
                }
            }
        }
    }
}
