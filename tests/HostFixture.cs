using System;
using System.Diagnostics;
using System.IO;
using Host;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PelleRex.Tests
{
    /// <summary>One host for the whole run, booted once in this process as the start does.</summary>
    public sealed class HostFixture
    {
        public HostFixture()
        {
            Root = Path.Combine(Path.GetTempPath(), "pellerex-tests-" + Guid.NewGuid().ToString("N"));
            Host = new GameHost(Root);
            BootLog = Capture(Host.Boot);
        }

        public GameHost Host { get; }
        public string Root { get; }
        public string BootLog { get; }

        public string Run(params string[] lines) => Capture(() => { foreach (string l in lines) Host.Run(l); });

        /// <summary>Gives the player one ITEM and builds it (a sorter between the entities in ends); returns its entity ID.</summary>
        public int Build(string item, string ends = "")
        {
            string o = Run("give " + item + " 1", "build " + item + (ends.Length > 0 ? " " + ends : ""));
            return int.Parse(System.Text.RegularExpressions.Regex.Match(o, "→ 实体 (\\d+)").Groups[1].Value);
        }

        /// <summary>Closes what earlier tests left open: inspected windows, pickers, the exchange panel.</summary>
        public void Close()
        {
            Run("inspect none");
            UIGame game = UIRoot.instance.uiGame;
            foreach (ManualBehaviour w in game.GetComponentsInChildren<ManualBehaviour>(false))
                if (!(w is UIBuildMenu)) w._Close();
            UIRecipePicker.Close();
            game.itemPicker.OnTypeButtonClick(1);
            game.recipePicker.OnTypeButtonClick(1);
            game.buildMenu.SetCurrentCategory(0);
            if (Run("screen").Contains("[PelleRex.ExchangePanelBody]")) Run("key K");
        }

        private static string Capture(Action action)
        {
            TextWriter old = Console.Out;
            var sw = new StringWriter();
            Console.SetOut(sw);
            try { action(); }
            finally { Console.SetOut(old); }
            return sw.ToString();
        }

        /// <summary>A fresh process of the start, for what only takes effect after a restart.</summary>
        public static string RunProcess(string root, params string[] lines)
        {
            Directory.CreateDirectory(root);
            string script = Path.Combine(root, "script.txt");
            File.WriteAllLines(script, lines);
            var psi = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "Host.dll")}\" --root \"{root}\" \"{script}\"")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            using Process p = Process.Start(psi);
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output;
        }
    }

    [CollectionDefinition("host")]
    public sealed class HostCollection : ICollectionFixture<HostFixture> { }
}
