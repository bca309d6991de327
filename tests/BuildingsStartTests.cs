/*
 * Drives the buildings plug-in through the shared host and checks what its start-up leaves behind:
 * the written config, eleven items with their recipes and a tech added to the game tables, the
 * item page chosen for them, profiler rows for buildings that ran, and framework messages in each
 * plug-in's log. Every test begins from a new game started in the constructor. The test that
 * corrupts the config runs a separate host process under its own root, so the shared host keeps
 * its defaults. Reflection calls the injector's private slot chooser and reads its private page
 * property to simulate another mod holding the page.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using PelleRex.Buildings.Protos;
using Xunit;

namespace PelleRex.Tests
{
    /// <summary>The buildings plug-in starting up: config, injected protos, profiler rows, logs.</summary>
    [Collection("host")]
    public sealed class BuildingsStartTests
    {
        /// <summary>
        /// The eleven item IDs 11500 through 11510, which match the first and last building IDs the
        /// config test expects.
        /// </summary>
        private static readonly int[] Ids = Enumerable.Range(11500, 11).ToArray();
        private readonly HostFixture h;

        public BuildingsStartTests(HostFixture fixture)
        {
            h = fixture;
            // A new game before each test resets research, such as the tech 1999 unlock in the
            // table test, so the tests don't depend on their order.
            h.Run("newgame");
        }

        [Fact]
        public void StartWritesTheConfigWithTechItemIdsAndPlayMode()
        {
            Assert.Contains("Loading [PelleRex.Buildings 0.2.39]", h.BootLog);
            string cfg = File.ReadAllText(Path.Combine(h.Root, "BepInEx", "config", "PelleRex.Buildings.cfg"));
            // The tech ID 1999 is the one the table test looks up later, and the play-mode default
            // of 5 is also the value a bad mode falls back to in the next test.
            Assert.Contains("ID = 1999", cfg);
            Assert.Contains("方案 = 5", cfg);
            Assert.Contains("超级采矿机 = 11500", cfg);
            Assert.Contains("太空超级防卫站 = 11510", cfg);
        }

        [Fact]
        public void BadPlayModeFallsBackAndBadIdsStopTheInjectionWhileTheGameGoesOn()
        {
            // A separate root gives this run its own config, so the edits below never reach the
            // shared host.
            string root = Path.Combine(h.Root, "badids");
            // One frame is enough for the plug-in to write a default config that can then be
            // edited.
            HostFixture.RunProcess(root, "frame");
            string cfg = Path.Combine(root, "BepInEx", "config", "PelleRex.Buildings.cfg");
            // Each replacement causes exactly one of the rejections asserted below: mode 9 outside
            // 0-6, tech 2000 out of range, 1101 already used by an existing item, 12000 out of
            // range, and 11500 duplicating the mining machine.
            File.WriteAllText(cfg, File.ReadAllText(cfg)
                .Replace("方案 = 5", "方案 = 9").Replace("ID = 1999", "ID = 2000")
                .Replace("超级制造机 = 11501", "超级制造机 = 1101").Replace("超级炮台 = 11504", "超级炮台 = 12000")
                .Replace("超级传送带 = 11505", "超级传送带 = 11500"));
            string run = HostFixture.RunProcess(root, "tech 1001", "picker item");
            Assert.Contains("游玩模式配置为 9，超出 0-6，已回退 5", run);
            // Any bad ID makes the injector give up on all eleven buildings, not only the bad
            // ones, and the final assertion confirms this through the picker.
            Assert.Contains("已放弃注入", run);
            Assert.Contains("超级制造机 的物品 ID 1101 已被「铁块」占用", run);
            Assert.Contains("超级炮台 的物品 ID 12000 越界", run);
            Assert.Contains("超级传送带 与 超级采矿机 都配置成物品 ID 11500", run);
            Assert.Contains("科技 ID 2000 越界", run);
            // Research of tech 1001 still completing shows the game keeps running after the
            // injection is abandoned.
            Assert.Contains("科技「电磁学」研究完成", run);
            // Only output after the picker command is searched, because the error lines above also
            // name this building.
            Assert.DoesNotContain("超级采矿机", run.Substring(run.IndexOf("> picker item")));
        }

        [Fact]
        public void ElevenBuildingsTheirRecipesAndTechEnterTheTablesOnFreeSlotsOnce()
        {
            Assert.True(ProtoInjector.Injected);
            // GridIndex / 1000 gives the page and BuildIndex / 100 the build group, so for example
            // a BuildIndex of 1203 lands in group 12.
            Assert.All(Ids, id => Assert.Equal(3, LDB.items.Select(id).GridIndex / 1000));
            Assert.All(Ids, id => Assert.Equal(12, LDB.items.Select(id).BuildIndex / 100));
            // Distinct values across all eleven items and recipes show that no two share a slot.
            Assert.Equal(11, Ids.Select(id => LDB.items.Select(id).BuildIndex).Distinct().Count());
            Assert.Equal(11, ProtoInjector.recipes.Select(r => r.GridIndex).Distinct().Count());
            Assert.Equal(new[] { 1103, 1107, 1301, 1205 }, LDB.items.Select(11500).maincraft.Items);
            TechProto tech = LDB.techs.Select(1999);
            Assert.Equal("改版建筑", tech.Name);
            // Lengths taken before running the initialization again must stay the same, which
            // proves a second pass adds no duplicate protos.
            int items = LDB.items.Length, recipes = LDB.recipes.Length;
            ItemProto.InitConstructableItems();
            Assert.Equal(items, LDB.items.Length);
            Assert.Equal(recipes, LDB.recipes.Length);

            // Recipes stay locked until tech 1999 is researched, and then all of them unlock
            // together.
            Assert.False(GameMain.history.RecipeUnlocked(ProtoInjector.recipes[0].ID));
            h.Run("tech 1999");
            Assert.All(ProtoInjector.recipes, r => Assert.True(GameMain.history.RecipeUnlocked(r.ID)));
            // The last picker section in the output is the one drawn after the mod page tab was
            // clicked.
            string page = h.Run("picker item", "click PelleRex.ModPageTab", "screen");
            Assert.Contains("11500 超级采矿机", page.Substring(page.LastIndexOf("[Item Picker]")));
            // Closing the picker means later tests never start with it open.
            UIItemPicker.Close();
        }

        [Fact]
        public void TheItemPageMovesOnWhenAnotherModHoldsIt()
        {
            // ChooseSlots is private and static, so reflection can re-run slot selection without a
            // restart.
            MethodInfo choose = typeof(ProtoInjector).GetMethod("ChooseSlots", BindingFlags.Static | BindingFlags.NonPublic);
            ItemProto[] own = LDB.items.dataArray;
            try
            {
                // An item at GridIndex 3101 occupies page 3, so choosing again must move the
                // buildings to page 4.
                LDB.items.dataArray = own.Append(new ItemProto { ID = 9001, Name = "别的模组", GridIndex = 3101 }).ToArray();
                choose.Invoke(null, null);
                Assert.Equal(4, (int)typeof(ProtoInjector).GetProperty("ItemPage", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null));
            }
            finally
            {
                // Restoring the table and choosing again puts the slots back on page 3 for the
                // other tests that share the host.
                LDB.items.dataArray = own;
                choose.Invoke(null, null);
            }
        }

        [Fact]
        public void ProfilerShowsTheModuleAndEachBuildingThatRan()
        {
            // The first profiler command switches rows on, and 30 frames give both placed
            // buildings time to run before the second prints.
            string rows = h.Run("give 超级采矿机 1", "give 超级发电机 1", "build 超级发电机", "build 超级采矿机", "profiler", "frame 30", "profiler");
            rows = rows.Substring(rows.LastIndexOf("> profiler"));
            Assert.Contains("模组 PelleRex.Buildings", rows);
            Assert.Contains("· 超级采矿机", rows);
            Assert.Contains("· 超级发电机", rows);
            // The turret was never built, so it gets no row, because only buildings that ran are
            // listed.
            Assert.DoesNotContain("超级炮台", rows);
            // Switching the profiler off keeps its rows out of other tests' output.
            h.Run("profiler off");
        }

        [Fact]
        public void FrameworkMessagesReachEachPluginsLog()
        {
            // The bracketed source tag shows that one save event was written into both plug-ins'
            // logs.
            string saved = h.Run("save logs");
            Assert.Contains("[Info   :PelleRex.Buildings] [ModSave]", saved);
            Assert.Contains("[Info   :PelleRex.Exchange] [ModSave]", saved);
        }
    }
}
