/*
 * Exercises how the mod buildings' settings and blackbox runs persist. Saving writes a sidecar
 * file beside the game save, loading reads it back, and a new game empties the GameState
 * dictionaries keyed by factory and entity. Other tests build inputs the loader must cope with:
 * settings packed into the game's own fields in a save without a sidecar, an older-version run
 * chunk re-hashed into the sidecar, and altered blueprint parameters. They check the imported
 * values, the defaults used when data is rejected and the console messages. The last test checks
 * that the abnormality guard passes mod content but flags an unknown statistic.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PelleRex.Buildings.Buildings;
using PelleRex.Buildings.Persistence;
using PelleRex.Buildings.Protos;
using PelleRex.Framework.Save;
using Xunit;

namespace PelleRex.Tests
{
    /// <summary>The buildings' state across saves and old saves, blueprints, and the abnormality guard.</summary>
    [Collection("host")]
    public sealed class BuildingSaveTests
    {
        private readonly HostFixture h;

        public BuildingSaveTests(HostFixture fixture)
        {
            h = fixture;
            // Each test begins from a new game with a powered generator, since the host fixture is
            // shared across the collection.
            h.Close();
            h.Run("newgame", "give 超级发电机 1", "build 超级发电机");
        }

        private static PlanetFactory F => GameMain.data.factories[0];

        /// <summary>
        /// GameState's per-building dictionaries are keyed by this long, built from the factory and
        /// the entity id.
        /// </summary>
        private static long Key(int id) => GameState.Key(F, id);

        private StationComponent Station(int id) => F.transport.stationPool[F.entityPool[id].stationId];

        [Fact]
        public void ModStateComesBackAfterSaveAndLoadAndANewGameClearsIt()
        {
            h.Run("tech 1999");
            int miner = h.Build("超级采矿机"), turret = h.Build("超级炮台"), ejector = h.Build("超级电磁-火箭发射器");
            int defense = h.Build("太空超级防卫站"), box = h.Build("超级黑箱超市");
            BuildingLogic.SetMinerRate(F, miner, 220);
            BuildingLogic.SetTurretConfig(F, turret, new BuildingLogic.TurretConfig { RangeAU = 6.5f, AttackRelay = true });
            BuildingLogic.SetEjectorSwitches(F, ejector, BuildingLogic.EjectRocket);
            BuildingLogic.SetDefenseConfig(F, defense, new BuildingLogic.DefenseConfig { AttackSpace = true });
            // Sets the blackbox to 1201, turns logistics on, hands in four of item 2303 and runs
            // frames. It then opens the station so ore can be dropped in.
            h.Run("inspect " + box, "click 选择产物", "pick 1201", "click 物流：关", "hand 2303 4", "click MachineSlot", "frame 31", "hand 铁矿 100", "station " + box);
            int ore = Array.FindIndex(Station(box).storage, s => s.itemId == 1001);
            // Saving three frames into the round captures a run in progress, and its Work must
            // match after the reload.
            h.Run("click storage-" + ore + "/slot-icon", "frame 3", "save state");
            BlackboxRunState run = GameState.BlackboxRuns[Key(box)];
            // state.mod.dat must hold eight chunks in the buildings' namespace and exactly one in
            // PelleRex.Exchange.
            Assert.True(SidecarFile.TryRead(Path.Combine(h.Root, "Save", "state.mod.dat"), out _, out List<SidecarChunk> chunks, out _));
            Assert.Equal(8, chunks.Count(c => c.Namespace == "PelleRex.Buildings"));
            Assert.Single(chunks, c => c.Namespace == "PelleRex.Exchange");

            // The new game must empty the dictionaries, so whatever the load brings back comes
            // from the file.
            h.Run("newgame");
            Assert.Empty(GameState.MinerRates);
            Assert.Empty(GameState.BlackboxRuns);
            h.Run("load state");
            Assert.Equal(220, BuildingLogic.GetMinerRate(F, miner));
            Assert.Equal(6.5f, BuildingLogic.GetTurretConfig(F, turret).RangeAU);
            Assert.Equal(BuildingLogic.EjectRocket, BuildingLogic.GetEjectorSwitches(F, ejector));
            // Only AttackSpace was set, so AttackRelay keeps its false default through save and
            // load.
            Assert.False(BuildingLogic.GetDefenseConfig(F, defense).AttackRelay);
            Assert.Equal(1201, BuildingLogic.GetBlackboxTarget(F, box));
            Assert.True(BuildingLogic.GetSettings(F, box).LogisticsOn);
            Assert.Equal(4, BuildingLogic.GetMachineCount(F, box));
            Assert.Equal(run.Work, GameState.BlackboxRuns[Key(box)].Work);
            h.Run("inspect none");
        }

        /// <summary>The legacy carriers: a mark in the high 16 bits of working_length, a payload below.</summary>
        private static float Mark(int mark, int payload) => BitConverter.ToSingle(BitConverter.GetBytes((mark << 16) | payload), 0);

        [Fact]
        public void OldSavesImportSettingsFromTheGamesFieldsUnlockModRecipesAndGrowStations()
        {
            // Writes legacy carriers into the animation and station fields of three buildings, the
            // form an old save holds them in.
            int miner = h.Build("超级采矿机"), turret = h.Build("超级炮台"), box = h.Build("超级黑箱超市");
            AnimData[] anim = F.entityAnimPool;
            // A miner payload of 500 comes back as rate 300.
            anim[miner].working_length = Mark(19291, 500);
            // Turret payload 75 with bit 8 set imports as a 7.5 AU range with relay attacks on.
            anim[turret].working_length = Mark(19034, 75 | 1 << 8);
            anim[box].working_length = Mark(19548, 1202);
            // 2303 in the low 16 bits and 3 from bit 16 up come back as three machines.
            anim[box].prepare_length = BitConverter.ToSingle(BitConverter.GetBytes(1 << 30 | 3 << 16 | 2303), 0);
            // Two 18-bit entries: 1119 with recipe 1, then 1109 marked raw; the second runs from
            // deliveryShips into tripRangeShips.
            ulong bits = (ulong)(1119 | 1 << 14) | (ulong)(1109 | 1 << 17) << 18;
            StationComponent st = Station(box);
            // A marked carrier in warperMaxCount. After the import the field reads 0, logistics
            // reads on and work reads off.
            st.warperMaxCount = 19266 << 16 | 1 | 2 << 8 | 2 << 11;
            // deliveryShips takes the low 32 bits of the entry list. The remaining high bits are
            // stored as the bit pattern of a double in tripRangeShips.
            st.deliveryShips = (int)(uint)bits;
            st.tripRangeShips = BitConverter.Int64BitsToDouble((long)(bits >> 32));
            // Shrunk arrays: the load must grow the miner's storage to 7 rows and the blackbox's
            // drone data to 120 entries.
            Station(miner).storage = new StationStore[5];
            st.workDroneDatas = new DroneData[50];
            // Set directly so the save records technology 1999 as unlocked. After the load every
            // injected mod recipe must be unlocked.
            GameMain.history.techStates[1999] = new TechState { unlocked = true };
            h.Run("save old");
            // Without the sidecar, loading has to fall back to the legacy carriers in the game's
            // own fields.
            File.Delete(Path.Combine(h.Root, "Save", "old.mod.dat"));

            string load = h.Run("load old");
            // The message counts three buildings and one blackbox settings entry migrated.
            Assert.Contains("旧存档载体迁移完成：建筑 3 项，黑箱设置 1 项", load);
            Assert.Equal(300, BuildingLogic.GetMinerRate(F, miner));
            Assert.Equal(7.5f, BuildingLogic.GetTurretConfig(F, turret).RangeAU);
            Assert.True(BuildingLogic.GetTurretConfig(F, turret).AttackRelay);
            Assert.Equal(1202, BuildingLogic.GetBlackboxTarget(F, box));
            Assert.Equal(3, BuildingLogic.GetMachineCount(F, box));
            BuildingLogic.BlackboxSettings s = BuildingLogic.GetSettings(F, box);
            Assert.Equal(1, s.RecipeChoice[1119]);
            Assert.Contains(1109, s.Raw);
            Assert.True(s.LogisticsOn);
            Assert.False(s.WorkOn);
            // After the import the carriers are plain values again: working_length 1,
            // deliveryShips 100 and warperMaxCount 0.
            Assert.Equal(1f, F.entityAnimPool[miner].working_length);
            Assert.Equal(100, Station(box).deliveryShips);
            Assert.Equal(0, Station(box).warperMaxCount);
            Assert.All(ProtoInjector.recipes, r => Assert.True(GameMain.history.RecipeUnlocked(r.ID)));
            Assert.Equal(7, Station(miner).storage.Length);
            Assert.Equal(120, Station(box).workDroneDatas.Length);
            // A second save and load finds nothing left to migrate.
            Assert.DoesNotContain("迁移完成", h.Run("save old", "load old"));
        }

        [Fact]
        public void OlderRunChunksReadWithTheirRawListsAndAreRefunded()
        {
            int box = h.Build("超级黑箱超市");
            BuildingLogic.SetBlackboxTarget(F, box, 1201);
            // Saving once creates a sidecar whose current run chunk can then be replaced.
            h.Run("frame 31", "save runs");
            string path = Path.Combine(h.Root, "Save", "runs.mod.dat");
            Assert.True(SidecarFile.TryRead(path, out SidecarHeader header, out List<SidecarChunk> chunks, out _));
            var ms = new MemoryStream();
            // Writes a version-1 run payload by hand. It holds one entry: key, target, settings
            // signature, batches, work, total, then a raw list whose single entry is 1001 with 7.
            using (var w = new BinaryWriter(ms))
            {
                w.Write(1);
                w.Write(Key(box));
                w.Write(1201);
                w.Write(BuildingLogic.GetSettings(F, box).Signature);
                w.Write(2);      // batches
                w.Write(30f);    // work
                w.Write(120f);   // total
                w.Write(1);      // one raw entry
                w.Write(1001);
                w.Write(7);
            }
            byte[] v1 = ms.ToArray();
            // Swaps the current run chunk for the version-1 one and gives it a matching FNV-1a
            // hash, so the reader accepts it.
            chunks.RemoveAll(c => c.IdText == "BBRN");
            chunks.Add(new SidecarChunk { Namespace = "PelleRex.Buildings", Id = SidecarFile.PackId("BBRN"), Version = 1, Payload = v1, Hash = SidecarFile.Fnv1a(v1) });
            Assert.True(SidecarFile.TryWrite(path, header, chunks, out _));
            h.Run("load runs");
            // The old chunk loads with its raw list, and one frame later the refund leaves 14 of
            // 1001 in the blackbox storage.
            BlackboxRunState run = GameState.BlackboxRuns[Key(box)];
            Assert.Equal(6, run.Ticks);
            Assert.Equal(new[] { 1001 }, run.RawIds);
            h.Run("frame");
            Assert.Equal(14, Station(box).storage.Single(s => s.itemId == 1001).count);
        }

        [Fact]
        public void BlueprintCopiesCarryTheSettingsAndDataFailingValidationIsDropped()
        {
            h.Run("tech 1999");
            int miner = h.Build("超级采矿机"), turret = h.Build("超级炮台"), box = h.Build("超级黑箱超市");
            BuildingLogic.SetMinerRate(F, miner, 180);
            BuildingLogic.SetTurretConfig(F, turret, new BuildingLogic.TurretConfig { RangeAU = 4f, AttackRelay = true });
            BuildingLogic.SetBlackboxTarget(F, box, 1301);
            BuildingLogic.SetRecipeChoice(F, box, 1106, 0);
            h.Run("give 超级采矿机 1", "give 超级炮台 1", "give 超级黑箱超市 1", "blueprint " + miner + " " + turret + " " + box);
            // The paste output lists the new entity ids after "实体 ", separated by full-width
            // commas.
            int[] copies = h.Run("paste").Split("实体 ")[1].Trim().Split('，').Select(int.Parse).ToArray();
            Assert.Equal(180, BuildingLogic.GetMinerRate(F, copies[0]));
            Assert.Equal(4f, BuildingLogic.GetTurretConfig(F, copies[1]).RangeAU);
            Assert.Equal(1301, BuildingLogic.GetBlackboxTarget(F, copies[2]));
            Assert.Equal(0, BuildingLogic.GetSettings(F, copies[2]).RecipeChoice[1106]);

            // Builds blueprint data directly so its parameters can be altered before pasting.
            BlueprintData data = BlueprintData.FromEntities(F, new[] { miner, turret, box });
            int[] p = data.buildings[0].parameters;
            p[p.Length - 1] = 999;                                              // a rate past 300
            data.buildings[1].parameters = data.buildings[1].parameters[..^1];  // turret data cut short
            int[] ids = null;
            // Paste's console output is captured to check the rejection messages.
            string o = Console(() => ids = data.Paste(F, new UnityEngine.Vector3(0, 0, 500)));
            Assert.Contains("PelleRex.Miner 数据未通过校验，已丢弃", o);
            Assert.Contains("建筑 #1 的模组数据已损坏，已丢弃", o);
            // The rejected miner data falls back to rate 100 and the truncated turret data to
            // relay attacks off. The untouched blackbox keeps 1301.
            Assert.Equal(100, BuildingLogic.GetMinerRate(F, ids[0]));
            Assert.False(BuildingLogic.GetTurretConfig(F, ids[1]).AttackRelay);
            Assert.Equal(1301, BuildingLogic.GetBlackboxTarget(F, ids[2]));
        }

        /// <summary>
        /// Redirects Console.Out only while the action runs. The finally block restores the
        /// previous writer even if the action throws.
        /// </summary>
        private static string Console(Action a)
        {
            TextWriter old = System.Console.Out;
            var sw = new StringWriter();
            System.Console.SetOut(sw);
            try { a(); }
            finally { System.Console.SetOut(old); }
            return sw.ToString();
        }

        [Fact]
        public void AbnormalityGuardPassesTheModsOwnContentButNotOtherUnknowns()
        {
            h.Run("tech 1999");
            int box = h.Build("超级黑箱超市");
            // 11505 is one of the mod's items. The guard must pass it and report that it did,
            // leaving the game normal.
            BuildingLogic.SetBlackboxTarget(F, box, 11505);
            string saved = h.Run("frame", "save guard");
            Assert.DoesNotContain("检测到异常", saved);
            Assert.Contains("放行模组注入的内容", saved);
            Assert.True(GameMain.data.abnormality.isGameNormal);
            // One unit of unknown item 9999 registered in the first factory's production
            // statistics must be reported and mark the game abnormal.
            GameMain.statistics.production.factoryStatPool[0].productRegister[9999] += 1;
            Assert.Contains("检测到异常：统计 9999", h.Run("save guard"));
            Assert.False(GameMain.data.abnormality.isGameNormal);
        }
    }
}
