// Stand-in for the game's executable: `Host.exe [script]` reads commands from the script file, else from standard input.
using System;
using System.IO;

namespace Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            CommandRunner runner = new CommandRunner(Console.Out);
            runner.Boot();
            using (TextReader input = args.Length > 0 ? new StreamReader(args[0]) : Console.In)
            {
                string line;
                while ((line = input.ReadLine()) != null)
                {
                    Console.WriteLine("> " + line);
                    if (!runner.Run(line))
                        break;
                }
            }
            runner.Shutdown();
            return 0;
        }
    }
}
