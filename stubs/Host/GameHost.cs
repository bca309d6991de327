// The start: does the loader's and the game's part (boot the game stand-in, load the plug-ins as
// BepInEx does, run the game's start-up) and carries out the player's commands, one a line,
// through the game's own methods. It does none of the plug-ins' work.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Host
{
    public sealed class GameHost
    {
        private readonly Dictionary<string, Action<string[], string>> commands;

        public GameHost(string root)
        {
            Root = Path.GetFullPath(root);
            commands = new Dictionary<string, Action<string[], string>>
            {
                ["frame"] = (args, _) => Frames(args.Length > 0 ? int.Parse(args[0]) : 1),
                ["key"] = (args, _) => Key(args[0], args.Length > 1 ? args[1] : null),
                ["click"] = (args, _) => Click(args),
                ["drag"] = (args, _) => Drag(args),
                ["type"] = (args, rest) => Type(args[0], rest.Substring(rest.IndexOf(args[0], StringComparison.Ordinal) + args[0].Length).Trim()),
                ["screen"] = (args, _) => Screen(),
                ["give"] = (args, _) => Give(args),
                ["hand"] = (args, _) => { GameMain.mainPlayer.SetHandItems(ItemId(args[0]), int.Parse(args[1]), 0); Player(); },
                ["sand"] = (args, _) => { GameMain.mainPlayer.SetSandCount(long.Parse(args[0]), ESandSource.Player); Player(); },
                ["player"] = (args, _) => Player(),
                ["stats"] = (args, _) => Stats(),
                ["picker"] = (args, _) => OpenPicker(args.Length > 0 && args[0] == "recipe"),
                ["pick"] = (args, _) => Pick(int.TryParse(args[0], out int n) ? n : ItemId(args[0])),
                ["save"] = (args, _) => GameSave.SaveCurrentGame(args[0]),
                ["load"] = (args, _) => GameSave.LoadCurrentGame(args[0]),
                ["newgame"] = (args, _) => { GameMain.NewGame(); builds = 0; Console.WriteLine("[游戏] 新游戏"); },
                ["profiler"] = (args, _) => Profiler(args.Length == 0 || args[0] != "off"),
                ["tech"] = (args, _) => GameMain.history.UnlockTech(int.Parse(args[0])),
                ["menu"] = (args, _) => Menu(int.Parse(args[0])),
                ["build"] = (args, _) => Build(args),
                ["demolish"] = (args, _) => Demolish(Entity(args[0])),
                ["entity"] = (args, _) => Console.Write(World.Describe(Factory, Entity(args[0]))),
                ["veins"] = (args, _) => Console.Write(World.Veins(Factory)),
                ["enemy"] = (args, _) => Console.Write(args.Length == 0 ? World.Enemies() : World.AddEnemy(Factory, args[0], int.Parse(args[1]), args.Length > 2 ? float.Parse(args[2]) : -1f)),
                ["inspect"] = (args, _) => UIRoot.instance.uiGame.OnPlayerInspecteeChange(args[0] == "none" ? EObjectType.None : EObjectType.Entity, args[0] == "none" ? 0 : Entity(args[0])),
                ["station"] = (args, _) => UIRoot.instance.uiGame.stationWindow.OpenStation(Factory, Component(args[0], e => e.stationId)),
                ["assembler"] = (args, _) => UIRoot.instance.uiGame.assemblerWindow.OpenAssembler(Factory, Component(args[0], e => e.assemblerId)),
                ["replicator"] = (args, _) => UIRoot.instance.uiGame.replicator._Open(),
                ["slide"] = (args, _) => Slide(args[0], float.Parse(args[1])),
                ["blueprint"] = (args, _) => Copy(args),
                ["paste"] = (args, _) => Paste(),
                ["leave"] = (args, _) => { GameMain.mainPlayer.LeavePlanet(); Console.WriteLine("[游戏] 离开星球"); },
                ["land"] = (args, _) => { GameMain.mainPlayer.ArrivePlanet(GameMain.data.factories[0]); Console.WriteLine("[游戏] 降落母星"); },
            };
        }

        public string Root { get; }

        public List<BaseUnityPlugin> Plugins { get; } = new List<BaseUnityPlugin>();

        /// <summary>The game boots, the plug-ins load, the game starts up.</summary>
        public void Boot()
        {
            Paths.SetGameRoot(Root);
            GameSave.saveFolder = Path.Combine(Root, "Save");
            LDB.Load();
            UIRoot.Create();
            GameMain.NewGame();
            LoadPlugins();
            GameMain.Begin();
        }

        /// <summary>Every PelleRex.*.dll beside the host is scanned for [BepInPlugin] classes, each
        /// of which gets its own GameObject and AddComponent, so its Awake runs.</summary>
        private void LoadPlugins()
        {
            // Only files matching this pattern in the host's own directory are scanned, in plain
            // path order. BepInEx instead searches its plugins folder including subfolders, and
            // orders plug-ins by their declared dependencies; this loop never reads
            // [BepInDependency] or [BepInProcess].
            foreach (string path in Directory.GetFiles(AppContext.BaseDirectory, "PelleRex.*.dll").OrderBy(p => p))
            {
                System.Type[] types;
                try
                {
                    types = Assembly.Load(AssemblyName.GetAssemblyName(path)).GetTypes();
                }
                catch (Exception e) when (e is FileNotFoundException || e is ReflectionTypeLoadException)
                {
                    continue; // not a plug-in this process can load (a test assembly beside the host)
                }
                foreach (System.Type t in types)
                {
                    // Every matching type is loaded, even when two share a GUID. BepInEx loads
                    // only one plug-in per GUID and skips the duplicates.
                    if (!typeof(BaseUnityPlugin).IsAssignableFrom(t) || t.GetCustomAttribute<BepInPlugin>() == null) continue;
                    BepInPlugin meta = t.GetCustomAttribute<BepInPlugin>();
                    Console.WriteLine("[Info   :BepInEx] Loading [" + meta.Name + " " + meta.Version + "]");
                    // Each plug-in gets a GameObject of its own, named by its GUID. BepInEx adds
                    // every plug-in as a component of one shared manager object, so code that
                    // looks for sibling plug-in components on its own gameObject finds them under
                    // BepInEx but finds none here.
                    var go = new GameObject(meta.GUID);
                    Plugins.Add((BaseUnityPlugin)go.AddComponent(t));
                }
            }
        }

        /// <summary>Runs one command line; an unknown or malformed command says so.</summary>
        public void Run(string line)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) return;
            Console.WriteLine("> " + line);
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (!commands.TryGetValue(words[0], out var command))
            {
                Console.WriteLine("未知命令：" + words[0]);
                return;
            }
            try
            {
                command(words.Skip(1).ToArray(), line.Substring(words[0].Length).Trim());
            }
            catch (Exception e) when (e is HostError || (e is FormatException || e is IndexOutOfRangeException) && e.TargetSite?.DeclaringType?.Assembly == typeof(GameHost).Assembly)
            {
                Console.WriteLine("命令有误：" + (e is HostError ? e.Message : line));
            }
        }

        private sealed class HostError : Exception
        {
            public HostError(string message) : base(message) { }
        }

        // --- frames and input --------------------------------------------------------------------

        public void Frames(int n)
        {
            for (int i = 0; i < n; i++)
            {
                long t0 = Stopwatch.GetTimestamp();
                PlayerLoop.RunFrame();
                long t1 = Stopwatch.GetTimestamp();
                GameMain.Tick();
                long t2 = Stopwatch.GetTimestamp();
                PerformanceMonitor.Record("界面与脚本", (t1 - t0) / (double)Stopwatch.Frequency);
                PerformanceMonitor.Record("游戏逻辑", (t2 - t1) / (double)Stopwatch.Frequency);
            }
        }

        private static KeyCode Modifier(string word) =>
            word == "shift" ? KeyCode.LeftShift : word == "ctrl" ? KeyCode.LeftControl : KeyCode.None;

        private void Key(string name, string modifier)
        {
            if (!Enum.TryParse(name, true, out KeyCode key)) throw new HostError("没有这个键：" + name);
            KeyCode mod = modifier != null ? Modifier(modifier) : KeyCode.None;
            if (mod != KeyCode.None) Input.SetKey(mod, true);
            Input.SetKey(key, true);
            Frames(1);
            Input.SetKey(key, false);
            if (mod != KeyCode.None) Input.SetKey(mod, false);
        }

        private void Click(string[] args)
        {
            KeyCode mod = args.Length > 1 ? Modifier(args[^1]) : KeyCode.None;
            string target = string.Join(" ", mod == KeyCode.None ? args : args[..^1]);
            RectTransform rt = Find(target);
            Input.SetMouse(rt.WorldRect().center);
            Frames(1);
            if (mod != KeyCode.None) Input.SetKey(mod, true);
            Input.SetMouseButton(0, true);
            Frames(1);
            Input.SetMouseButton(0, false);
            if (mod != KeyCode.None) Input.SetKey(mod, false);
        }

        private void Drag(string[] args)
        {
            float dx = float.Parse(args[^2]), dy = float.Parse(args[^1]);
            RectTransform rt = Find(string.Join(" ", args[..^2]));
            Vector2 start = rt.WorldRect().center;
            Input.SetMouse(start);
            Frames(1);
            Input.SetMouseButton(0, true);
            Frames(1);
            for (int step = 1; step <= 4; step++)
            {
                Input.SetMouse(start + new Vector2(dx, dy) * (step / 4f));
                Frames(1);
            }
            Input.SetMouseButton(0, false);
            Frames(1);
            Console.WriteLine("位置 " + rt.WorldRect().center);
        }

        private void Type(string field, string text)
        {
            InputField input = Visible().Select(t => t.GetComponent<InputField>()).FirstOrDefault(f => f != null && f.name == field)
                               ?? throw new HostError("没有输入框：" + field);
            EventSystem.current.SetSelectedGameObject(input.gameObject);
            input.text = input.Filter(text);
            Frames(1);
            Console.WriteLine(field + " = \"" + input.text + "\"");
        }

        // --- the screen -------------------------------------------------------------------------

        private static IEnumerable<Transform> Walk(Transform t)
        {
            if (!t.gameObject.activeInHierarchy) yield break;
            yield return t;
            foreach (Transform c in t.Cast<Transform>().ToList())
                foreach (Transform x in Walk(c)) yield return x;
        }

        private static IEnumerable<Transform> Visible() => Walk(UIRoot.instance.transform);

        private static string PathOf(Transform t) => t.parent == null ? t.name : PathOf(t.parent) + "/" + t.name;

        /// <summary>What the player would point at: a name or the end of a path of names, else a
        /// label's text (exact, then the start of it); the front-most of several.</summary>
        private static RectTransform Find(string target)
        {
            List<Transform> all = Visible().Where(t => t is RectTransform).ToList();
            Transform hit = all.LastOrDefault(t => t.name == target || PathOf(t).EndsWith("/" + target, StringComparison.Ordinal))
                            ?? all.LastOrDefault(t => t.GetComponent<Text>()?.text.Trim() == target)
                            ?? all.LastOrDefault(t => t.GetComponent<Text>()?.text.StartsWith(target, StringComparison.Ordinal) == true);
            return (RectTransform)hit ?? throw new HostError("屏幕上没有：" + target);
        }

        private void Screen()
        {
            Frames(1);
            foreach (Transform window in UIRoot.instance.uiGame.transform.Cast<Transform>())
            {
                if (!window.gameObject.activeInHierarchy) continue;
                var sb = new StringBuilder();
                Describe(window, 1, sb);
                if (window.GetComponent<UIItemPicker>() != null) sb.AppendLine("  图标：" + string.Join("，", Shown(false).Select(p => p.ID + " " + p.name)));
                if (window.GetComponent<UIRecipePicker>() != null) sb.AppendLine("  配方：" + string.Join("，", Shown(true).Select(p => p.ID + " " + p.name)));
                if (sb.Length > 0) Console.Write("[" + window.name + "]\n" + sb);
            }
        }

        private static void Describe(Transform t, int depth, StringBuilder sb)
        {
            foreach (Transform c in t.Cast<Transform>())
            {
                if (!c.gameObject.activeInHierarchy) continue;
                string pad = new string(' ', depth * 2);
                Button b = c.GetComponent<Button>();
                InputField f = c.GetComponent<InputField>();
                Slider s = c.GetComponent<Slider>();
                Text text = c.GetComponent<Text>();
                if (b != null)
                {
                    string label = string.Join(" ", c.GetComponentsInChildren<Text>(false).Select(x => x.text).Where(x => x.Length > 0));
                    sb.AppendLine(pad + "[" + label + "]" + (b.interactable ? "" : " (不可用)"));
                    continue;
                }
                if (f != null)
                {
                    sb.AppendLine(pad + c.name + " 输入框：\"" + f.text + "\"" + (f.isFocused ? " (焦点)" : ""));
                    continue;
                }
                if (s != null) sb.AppendLine(pad + c.name + " 滑块：" + s.value + "（" + s.minValue + "~" + s.maxValue + "）");
                else if (text != null && text.text.Length > 0) sb.AppendLine(pad + c.name + "：" + text.text.Replace("\r", "").Replace("\n", " / "));
                Describe(c, depth + 1, sb);
            }
        }

        // --- the player -------------------------------------------------------------------------

        private static int ItemId(string word)
        {
            if (int.TryParse(word, out int id)) return id;
            ItemProto item = LDB.items.dataArray.FirstOrDefault(p => p.Name == word || p.name == word);
            return item?.ID ?? throw new HostError("没有这个物品：" + word);
        }

        private static string Name(int id) => LDB.items.Select(id)?.name ?? "物品 " + id;

        private void Give(string[] args)
        {
            int id = ItemId(args[0]);
            int added = GameMain.mainPlayer.TryAddItemToPackage(id, int.Parse(args[1]), 0, false);
            Console.WriteLine("背包放入 " + Name(id) + " ×" + added);
        }

        private static void Player()
        {
            Player p = GameMain.mainPlayer;
            var package = new SortedDictionary<int, int>();
            foreach (StorageComponent.GRID g in p.package.grids)
                if (g.count > 0) package[g.itemId] = package.GetValueOrDefault(g.itemId) + g.count;
            int free = p.package.grids.Count(g => g.count <= 0);
            Console.WriteLine("手上：" + (p.inhandItemCount > 0 ? Name(p.inhandItemId) + " ×" + p.inhandItemCount : "空"));
            Console.WriteLine("沙土：" + p.sandCount);
            Console.WriteLine("机甲能量：" + (p.mecha.coreEnergy / 1e6).ToString("0.###") + " / " + (p.mecha.coreEnergyCap / 1e6).ToString("0.###") + " MJ");
            Console.WriteLine("背包：" + string.Join("，", package.Select(kv => Name(kv.Key) + " ×" + kv.Value)) + "（空格 " + free + "）");
        }

        private static void Stats()
        {
            FactoryProductionStat stat = GameMain.statistics.production.factoryStatPool[GameMain.mainPlayer.nearestFactory.index];
            for (int id = 0; id < stat.productRegister.Length; id++)
            {
                if (stat.productRegister[id] != 0) Console.WriteLine("生产 " + Name(id) + " ×" + stat.productRegister[id]);
                if (stat.consumeRegister[id] != 0) Console.WriteLine("消耗 " + Name(id) + " ×" + stat.consumeRegister[id]);
            }
        }

        // --- the game's windows -----------------------------------------------------------------

        private static readonly FieldInfo ProtoArray = typeof(UIItemPicker).GetField("protoArray", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo RecipeArray = typeof(UIRecipePicker).GetField("protoArray", BindingFlags.Instance | BindingFlags.NonPublic);

        private static Proto[] Cells(bool recipes) => recipes
            ? (Proto[])RecipeArray.GetValue(UIRoot.instance.uiGame.recipePicker)
            : (Proto[])ProtoArray.GetValue(UIRoot.instance.uiGame.itemPicker);

        private static IEnumerable<Proto> Shown(bool recipes) => Cells(recipes).Where(p => p != null);

        private void OpenPicker(bool recipes)
        {
            if (recipes) UIRecipePicker.Popup(Vector2.zero, p => Console.WriteLine("选中配方 " + p.ID + " " + p.name), ERecipeType.None);
            else UIItemPicker.Popup(Vector2.zero, p => Console.WriteLine("选中 " + p.ID + " " + p.name));
            Screen();
        }

        /// <summary>A click on the cell of the open picker (the item picker first) that holds the entry.</summary>
        private void Pick(int id)
        {
            UIGame g = UIRoot.instance.uiGame;
            bool recipes = !g.itemPicker.active;
            ManualBehaviour picker = recipes ? g.recipePicker : g.itemPicker;
            int index = picker.active ? Array.FindIndex(Cells(recipes), p => p != null && p.ID == id) : -1;
            if (index < 0) throw new HostError("选择器里没有 " + id);
            Vector3 corner = picker.transform.position;
            Input.SetMouse(new Vector2(corner.x + UIItemPicker.GridLeft + (index % UIItemPicker.Cols + 0.5f) * UIItemPicker.Cell,
                                       corner.y - UIItemPicker.GridTop - (index / UIItemPicker.Cols + 0.5f) * UIItemPicker.Cell));
            Input.SetMouseButton(0, true);
            Frames(1);
            Input.SetMouseButton(0, false);
        }

        // --- the factory ------------------------------------------------------------------------

        private static PlanetFactory Factory => GameMain.data.factories[0];

        private int builds;
        private BlueprintData clipboard;

        private static int Entity(string word)
        {
            int id = int.Parse(word);
            if (id <= 0 || id >= Factory.entityCursor || Factory.entityPool[id].id != id) throw new HostError("没有实体 " + id);
            return id;
        }

        private static int Component(string word, Func<EntityData, int> of)
        {
            int c = of(Factory.entityPool[Entity(word)]);
            return c > 0 ? c : throw new HostError("实体 " + word + " 没有这个窗口");
        }

        /// <summary>Builds from the package; a sorter takes its pick and insert ends.</summary>
        private void Build(string[] args)
        {
            int item = ItemId(args[0]);
            Player p = GameMain.mainPlayer;
            if (p.package.GetItemCount(item) <= 0) throw new HostError("背包里没有 " + Name(item));
            p.package.TakeItem(item, 1, out _);
            int id = Factory.AddEntityWithComponents(item, p.position + new Vector3(12f * ++builds, 0f, 0f), Quaternion.identity,
                                                     args.Length > 2 ? Entity(args[1]) : 0, args.Length > 2 ? Entity(args[2]) : 0);
            Console.WriteLine("建造 " + Name(item) + " → 实体 " + id);
        }

        private static void Demolish(int id)
        {
            int item = Factory.entityPool[id].protoId;
            Factory.RemoveEntityWithComponents(id);
            GameMain.mainPlayer.TryAddItemToPackage(item, 1, 0, true);
            Console.WriteLine("拆除实体 " + id + "（" + Name(item) + " 回到背包）");
        }

        private void Menu(int category)
        {
            UIButton b = UIRoot.instance.uiGame.buildMenu.categoryButtons.ElementAtOrDefault(category)
                         ?? throw new HostError("建造栏没有类别 " + category);
            Click(new[] { PathOf(b.transform).Substring(PathOf(b.transform).IndexOf("/Build Menu/", StringComparison.Ordinal) + 1) });
            Screen();
        }

        private void Slide(string name, float value)
        {
            Slider s = Visible().Select(t => t.GetComponent<Slider>()).FirstOrDefault(x => x != null && x.name == name)
                       ?? throw new HostError("没有滑块：" + name);
            s.value = value;
            Frames(1);
            Console.WriteLine(name + " = " + s.value);
        }

        private void Copy(string[] args)
        {
            clipboard = BlueprintData.FromEntities(Factory, args.Select(Entity).ToArray());
            Console.WriteLine("蓝图：" + string.Join("，", clipboard.buildings.Select(b => Name(b.itemId))));
        }

        /// <summary>Pastes the blueprint 30 m further along, using buildings from the package.</summary>
        private void Paste()
        {
            if (clipboard == null) throw new HostError("还没有蓝图");
            Player p = GameMain.mainPlayer;
            foreach (var need in clipboard.buildings.GroupBy(b => b.itemId))
                if (p.package.GetItemCount(need.Key) < need.Count()) throw new HostError("背包里的 " + Name(need.Key) + " 不够");
            foreach (BlueprintBuilding b in clipboard.buildings) p.package.TakeItem(b.itemId, 1, out _);
            int[] ids = clipboard.Paste(Factory, new Vector3(0f, 0f, 30f * ++builds));
            Console.WriteLine("粘贴 → 实体 " + string.Join("，", ids));
        }

        private void Profiler(bool on)
        {
            PerformanceMonitor.CpuProfilerOn = on;
            UIPerformancePanel panel = UIRoot.instance.uiGame.performancePanel;
            panel._Open();
            Frames(1);
            panel.RefreshCpuStatTexts();
            string[] l = panel.cpuLabelText.text.Replace("\r", "").Split('\n');
            string[] m = panel.cpuValueText1.text.Replace("\r", "").Split('\n');
            string[] r = panel.cpuValueText2.text.Replace("\r", "").Split('\n');
            for (int i = 0; i < l.Length && (l[i].Trim().Length > 0 || i + 1 < l.Length); i++)
                Console.WriteLine(l[i].PadRight(24) + (i < m.Length ? m[i] : "").PadLeft(12) + (i < r.Length ? r[i] : "").PadLeft(10));
        }
    }

    internal static class RectExtensions
    {
        /// <summary>The rect in screen pixels: the local rect moved to the world position.</summary>
        public static Rect WorldRect(this RectTransform rt)
        {
            Rect r = rt.rect;
            Vector3 p = rt.position;
            return new Rect(r.x + p.x, r.y + p.y, r.width, r.height);
        }
    }
}
