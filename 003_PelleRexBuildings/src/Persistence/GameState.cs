/*
 * Keeps the module's per-building saved state in eight static dictionaries, all keyed by planet
 * and entity ID, and binds each dictionary to a save chunk that serializes it. The static
 * constructor registers every chunk with ModSave under one namespace, so registration happens as
 * soon as any GameState member is first used. Each chunk class is built around the dictionary it
 * is given. It supplies only a four-letter Id, a Version, and how a single value is written and
 * read. ResetAll empties the dictionaries in place, so the chunks keep pointing at the same
 * instances, and it also resets BuildingLogic's runtime caches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using PelleRex.Buildings.Buildings;
using PelleRex.Buildings.Protos;
using PelleRex.Framework.Save;

namespace PelleRex.Buildings.Persistence
{
    /// <summary>
    /// 自定义建筑的持久化状态
    ///
    /// 键一律由 <see cref="Key"/> 从 <see cref="PlanetFactory.planetId"/>
    /// 与实体 ID 拼成。<br/>
    ///
    /// 每组数据对应一个 <see cref="IModSaveChunk"/>，在静态构造里注册到
    /// <see cref="ModSave"/>。
    /// 加新状态 = 在这里加一个字典 + 一个块。
    /// </summary>
    public static class GameState
    {
        /// <summary>本模块的条目，须与别的 mod 唯一。</summary>
        public const string SaveNamespace = "PelleRex.Buildings";

        /// <summary>
        /// Each map field is readonly and is handed to its chunk at registration. The field cannot
        /// be reassigned, so the chunk and the rest of the code always share one instance and only
        /// its contents change.
        /// </summary>
        public static readonly Dictionary<long, int> MinerRates
            = new Dictionary<long, int>();
        public static readonly Dictionary<long, BuildingLogic.TurretConfig> Turrets
            = new Dictionary<long, BuildingLogic.TurretConfig>();
        public static readonly Dictionary<long, BuildingLogic.DefenseConfig> Defenses
            = new Dictionary<long, BuildingLogic.DefenseConfig>();
        public static readonly Dictionary<long, int> BlackboxTargets
            = new Dictionary<long, int>();
        public static readonly Dictionary<long, BuildingLogic.BlackboxSettings> Blackboxes
            = new Dictionary<long, BuildingLogic.BlackboxSettings>();
        public static readonly Dictionary<long, MachineSlot> Machines
            = new Dictionary<long, MachineSlot>();
        public static readonly Dictionary<long, int> Ejectors
            = new Dictionary<long, int>();
        public static readonly Dictionary<long, BlackboxRunState> BlackboxRuns
            = new Dictionary<long, BlackboxRunState>();

        /// <summary>
        /// 星球 ID 进高 32 位，实体 ID 进低 32 位。
        /// </summary>
        public static long Key(PlanetFactory f, int entityId)
        {
            // The entity ID is cast to uint so that a negative value fills only the low 32 bits
            // instead of sign-extending over the planet half. For example, planet 103 and entity 5
            // give (103 << 32) | 5 = 0x0000006700000005.
            return ((long)f.planetId << 32) | (uint)entityId;
        }

        /// <summary>兼容旧调用点；初始化已在静态构造阶段完成。</summary>
        public static void Initialize()
        {
        }

        /// <summary>新开/载入前清空。</summary>
        public static void ResetAll()
        {
            // Clear is used instead of new dictionaries because the chunks registered below hold
            // these exact instances.
            MinerRates.Clear();
            Turrets.Clear();
            Defenses.Clear();
            BlackboxTargets.Clear();
            Blackboxes.Clear();
            Machines.Clear();
            Ejectors.Clear();
            BlackboxRuns.Clear();
            // BuildingLogic's runtime caches are reset in the same call, so a caller needs only
            // ResetAll before a new or loaded game.
            BuildingLogic.ResetRuntimeCaches();
        }

        /// <summary>
        /// Calling any static member, including the empty Initialize, makes the runtime run this
        /// constructor first. That guarantees all eight chunks are registered before any dictionary
        /// is read or saved.
        /// </summary>
        static GameState()
        {
            ModSave.Register(SaveNamespace, new MinerRateChunk(MinerRates));
            ModSave.Register(SaveNamespace, new TurretChunk(Turrets));
            ModSave.Register(SaveNamespace, new DefenseChunk(Defenses));
            ModSave.Register(SaveNamespace, new BlackboxTargetChunk(BlackboxTargets));
            ModSave.Register(SaveNamespace, new BlackboxConfigChunk(Blackboxes));
            ModSave.Register(SaveNamespace, new MachineChunk(Machines));
            ModSave.Register(SaveNamespace, new EjectorChunk(Ejectors));
            ModSave.Register(SaveNamespace, new BlackboxRunChunk(BlackboxRuns));
        }

        // ---- 各块 ----------------------------------------------------

        private sealed class MinerRateChunk : EntityStateChunk<int>
        {
            public MinerRateChunk(Dictionary<long, int> map) : base(map) { }
            /// <summary>
            /// The chunk Ids in this class are distinct four-letter strings within the shared
            /// namespace. This chunk is at version 1, and its ReadValue ignores the version it is
            /// given.
            /// </summary>
            public override string Id { get { return "MINE"; } }
            public override int Version { get { return 1; } }
            protected override void WriteValue(BinaryWriter w, int value)
            {
                // Each value is stored as a raw Int32 of four bytes, and ReadValue must consume
                // exactly that.
                w.Write(value);
            }
            protected override int ReadValue(BinaryReader r, int version)
            {
                return r.ReadInt32();
            }
        }

        private sealed class TurretChunk : EntityStateChunk<BuildingLogic.TurretConfig>
        {
            public TurretChunk(Dictionary<long, BuildingLogic.TurretConfig> map) : base(map) { }
            public override string Id { get { return "TURT"; } }
            public override int Version { get { return 1; } }
            protected override void WriteValue(BinaryWriter w,
                                               BuildingLogic.TurretConfig cfg)
            {
                // 半径按 0.1AU 单位存成整数
                int rangeTenths = (int)Math.Round(cfg.RangeAU * 10f);
                // For example, RangeAU 2.3 is written as 23 and read back as 2.3. Values that fall
                // between tenths are rounded by Math.Round, whose default rounds halves to the
                // even neighbour.
                w.Write(rangeTenths);
                // One flag byte holds the switches: bit 0 is AttackRelay and bit 1 is AttackSpace,
                // so both on gives 3.
                w.Write((byte)((cfg.AttackRelay ? 1 : 0) | (cfg.AttackSpace ? 2 : 0)));
            }
            protected override BuildingLogic.TurretConfig ReadValue(BinaryReader r,
                                                                    int version)
            {
                // The read order must mirror WriteValue: the Int32 range comes first, then the
                // flag byte.
                int rangeTenths = r.ReadInt32();
                byte flags = r.ReadByte();
                return new BuildingLogic.TurretConfig
                {
                    RangeAU = rangeTenths / 10f,
                    AttackRelay = (flags & 1) != 0,
                    AttackSpace = (flags & 2) != 0,
                };
            }
        }

        /// <summary>防御设置：只有两个开关</summary>
        private sealed class DefenseChunk : EntityStateChunk<BuildingLogic.DefenseConfig>
        {
            public DefenseChunk(Dictionary<long, BuildingLogic.DefenseConfig> map) : base(map) { }
            public override string Id { get { return "DEFN"; } }
            public override int Version { get { return 1; } }
            protected override void WriteValue(BinaryWriter w,
                                               BuildingLogic.DefenseConfig cfg)
            {
                // Uses the same bit assignment as the turret flag byte, but with no range field
                // before it.
                w.Write((byte)((cfg.AttackRelay ? 1 : 0) | (cfg.AttackSpace ? 2 : 0)));
            }
            protected override BuildingLogic.DefenseConfig ReadValue(BinaryReader r,
                                                                     int version)
            {
                byte flags = r.ReadByte();
                return new BuildingLogic.DefenseConfig
                {
                    AttackRelay = (flags & 1) != 0,
                    AttackSpace = (flags & 2) != 0,
                };
            }
        }

        private sealed class BlackboxTargetChunk : EntityStateChunk<int>
        {
            public BlackboxTargetChunk(Dictionary<long, int> map) : base(map) { }
            public override string Id { get { return "BBTG"; } }
            public override int Version { get { return 1; } }
            protected override void WriteValue(BinaryWriter w, int value)
            {
                w.Write(value);
            }
            protected override int ReadValue(BinaryReader r, int version)
            {
                return r.ReadInt32();
            }
        }

        /// <summary>
        /// 加载时给条目数一个上界，不让一个坏档把内存吃空。
        /// </summary>
        private sealed class BlackboxConfigChunk : EntityStateChunk<BuildingLogic.BlackboxSettings>
        {
            public BlackboxConfigChunk(Dictionary<long, BuildingLogic.BlackboxSettings> map)
                : base(map) { }
            public override string Id { get { return "BBCF"; } }
            public override int Version { get { return 1; } }

            protected override void WriteValue(BinaryWriter w,
                                               BuildingLogic.BlackboxSettings s)
            {
                // The layout is a flag byte, then a recipe count followed by that many key/value
                // Int32 pairs, then a raw count followed by that many Int32 IDs. ReadValue expects
                // exactly this sequence.
                w.Write((byte)((s.WorkOn ? 1 : 0) | (s.LogisticsOn ? 2 : 0)));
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

            protected override BuildingLogic.BlackboxSettings ReadValue(BinaryReader r,
                                                                        int version)
            {
                var s = new BuildingLogic.BlackboxSettings();
                byte flags = r.ReadByte();
                s.WorkOn = (flags & 1) != 0;
                s.LogisticsOn = (flags & 2) != 0;

                int recipeCount = r.ReadInt32();
                // A count outside 0..4096 aborts the read with InvalidDataException, so a corrupt
                // length never drives allocation or a long loop.
                if (recipeCount < 0 || recipeCount > 4096)
                {
                    throw new InvalidDataException(
                        "黑箱配方条目数非法：" + recipeCount);
                }
                for (int i = 0; i < recipeCount; i++)
                {
                    int itemId = r.ReadInt32();
                    int choice = r.ReadInt32();
                    // Pairs whose item ID is zero or less are still read, which keeps the stream
                    // aligned, but they are not stored.
                    if (itemId > 0)
                    {
                        s.RecipeChoice[itemId] = choice;
                    }
                }

                int rawCount = r.ReadInt32();
                if (rawCount < 0 || rawCount > 4096)
                {
                    throw new InvalidDataException(
                        "黑箱原矿条目数非法：" + rawCount);
                }
                for (int i = 0; i < rawCount; i++)
                {
                    int itemId = r.ReadInt32();
                    if (itemId > 0)
                    {
                        s.Raw.Add(itemId);
                    }
                }

                // Rehash is called once, after both collections are filled, just as the legacy
                // station import does after building its settings.
                s.Rehash();
                return s;
            }
        }

        private sealed class MachineChunk : EntityStateChunk<MachineSlot>
        {
            public MachineChunk(Dictionary<long, MachineSlot> map) : base(map) { }
            public override string Id { get { return "MACH"; } }
            public override int Version { get { return 1; } }
            protected override void WriteValue(BinaryWriter w, MachineSlot slot)
            {
                // Two Int32s, item then count; ReadValue reads them back in the same order inside
                // the initializer.
                w.Write(slot.ItemId);
                w.Write(slot.Count);
            }
            protected override MachineSlot ReadValue(BinaryReader r, int version)
            {
                return new MachineSlot { ItemId = r.ReadInt32(), Count = r.ReadInt32() };
            }
        }

        private sealed class EjectorChunk : EntityStateChunk<int>
        {
            public EjectorChunk(Dictionary<long, int> map) : base(map) { }
            public override string Id { get { return "EJCT"; } }
            public override int Version { get { return 1; } }
            protected override void WriteValue(BinaryWriter w, int value)
            {
                w.Write(value);
            }
            protected override int ReadValue(BinaryReader r, int version)
            {
                return r.ReadInt32();
            }
        }

        /// <summary>
        /// 跑到一半的黑箱批次。
        /// <para>
        /// 只存真实量：目标、签名、已完成的 <c>work</c>、本次总量、续跑时长；
        /// <b>不存百分比</b>——进度由 <c>work / total</c> 即时算出来。
        /// </para>
        /// </summary>
        private sealed class BlackboxRunChunk : EntityStateChunk<BlackboxRunState>
        {
            public BlackboxRunChunk(Dictionary<long, BlackboxRunState> map) : base(map) { }
            public override string Id { get { return "BBRN"; } }
            /// <summary>
            /// Version 3 is the current layout, and ReadValue still accepts the version 1 and 2
            /// layouts found in older saves.
            /// </summary>
            public override int Version { get { return 3; } }

            protected override void WriteValue(BinaryWriter w, BlackboxRunState run)
            {
                // The five fields are written in this order, and the version-3 branch reads them
                // back in the same order. Batches, RawIds and RawCounts are not written, so only
                // data from older saves supplies them.
                w.Write(run.Target);
                w.Write(run.Signature);
                w.Write(run.Work);
                w.Write(run.Total);
                w.Write(run.Ticks);
            }

            protected override BlackboxRunState ReadValue(BinaryReader r, int version)
            {
                var run = new BlackboxRunState();
                // The version stored with the data selects the layout; any version of 3 or above
                // is read as the current format.
                if (version >= 3)
                {
                    // 当前格式
                    run.Target = r.ReadInt32();
                    run.Signature = r.ReadInt32();
                    run.Work = r.ReadSingle();
                    run.Total = r.ReadSingle();
                    run.Ticks = r.ReadInt32();
                }
                else
                {
                    // ---- 兼容：v2（附带时长） ----
                    run.Target = r.ReadInt32();
                    run.Signature = r.ReadInt32();
                    // Older layouts carry Batches between Signature and Work, which is why this
                    // branch reads differently from the current one.
                    run.Batches = r.ReadInt32();
                    run.Work = r.ReadSingle();
                    run.Total = r.ReadSingle();
                    if (version >= 2)
                    {
                        run.Ticks = r.ReadInt32();
                    }
                    else
                    {
                        // ---- 兼容：v1（v1 还没有续跑时长这一项） ----
                        // 由 work 折算
                        int rate = Math.Max(1, ProtoInjector.BlackboxSpeedScale);
                        // For example, Work 250 with BlackboxSpeedScale 100 gives floor(2.5) = 2
                        // ticks. A scale of zero or less is treated as 1, and negative Work is
                        // treated as 0.
                        run.Ticks = (int)Math.Floor(
                            Math.Max(0f, run.Work) / rate);
                    }
                    // 旧格式里还带着批次原料清单
                    int count = r.ReadInt32();
                    if (count < 0 || count > 4096)
                    {
                        throw new InvalidDataException(
                            "黑箱批次原料条目数非法：" + count);
                    }
                    run.RawIds = new int[count];
                    run.RawCounts = new int[count];
                    for (int i = 0; i < count; i++)
                    {
                        run.RawIds[i] = r.ReadInt32();
                        run.RawCounts[i] = r.ReadInt32();
                    }
                }
                // These clamps apply to every version. Total below 1 becomes 1, so the work /
                // total progress always divides by at least 1; a stored Total of 0 reads back as
                // 1.
                if (run.Batches < 0)
                {
                    run.Batches = 0;
                }
                if (run.Total < 1f)
                {
                    run.Total = 1f;
                }
                if (run.Ticks < 0)
                {
                    run.Ticks = 0;
                }
                return run;
            }
        }
    }
}
