// dotnet run --project stubs/Host -- [--root DIR] [SCRIPT]: boots the game with the plug-ins and runs
// the commands of SCRIPT, or of standard input, one a line.
using System;
using System.IO;

namespace Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string root = "run", script = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--root" && i + 1 < args.Length) root = args[++i];
                else script = args[i];
            }
            Console.OutputEncoding = System.Text.Encoding.UTF8;
            var host = new GameHost(root);
            host.Boot();
            TextReader input = script != null ? new StreamReader(script) : Console.In;
            string line;
            while ((line = input.ReadLine()) != null) host.Run(line);
            return 0;
        }
    }
}
