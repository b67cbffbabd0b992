// Stand-in for the game's executable: it lays out the game folder, runs the mod loader, runs frames and
// carries out the player's commands, printing what the game would show. It does the host's part and no more.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;

namespace Host
{
    public sealed partial class CommandRunner
    {
        private readonly TextWriter _output;
        private readonly Dictionary<string, Action<string[]>> _commands =
            new Dictionary<string, Action<string[]>>(StringComparer.Ordinal);
        private Chainloader _loader;

        public CommandRunner(TextWriter output)
        {
            _output = output;
            _commands["frames"] = args => RunFrames(Number(args, 0, 1));
            RegisterWorldCommands();
            RegisterPanelCommands();
        }

        public bool Quit { get; private set; }

        /// <summary>Starts the game: the loader finds, creates and wakes the plug-ins.</summary>
        public void Boot()
        {
            BepInEx.Logging.Logger.LineWritten += Print;
            LayOutGameFolder();
            _loader = Chainloader.Start("Diplomacy.dll");
        }

        /// <summary>Runs one command line; returns false once the game has quit.</summary>
        public bool Run(string line)
        {
            string[] words = (line ?? string.Empty).Trim().Split(
                new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || words[0].StartsWith("#", StringComparison.Ordinal))
                return !Quit;
            if (words[0] == "quit")
            {
                Shutdown();
                return false;
            }
            string[] args = new string[words.Length - 1];
            Array.Copy(words, 1, args, 0, args.Length);
            Action<string[]> command;
            if (!_commands.TryGetValue(words[0], out command))
                Print("unknown command: " + words[0]);
            else
            {
                try { command(args); }
                catch (Exception error) when (error is FormatException || error is ArgumentException ||
                    error is IndexOutOfRangeException || error is IOException)
                {
                    Print("bad arguments for " + words[0] + ": " + error.Message);
                }
            }
            return !Quit;
        }

        public void Shutdown()
        {
            if (Quit)
                return;
            Quit = true;
            OnQuit();
            if (_loader != null)
                _loader.Quit();
            BepInEx.Logging.Logger.LineWritten -= Print;
        }

        public void RunFrames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                OnFrame();
                _loader.Update();
            }
        }

        internal void Print(string line)
        {
            _output.WriteLine(line);
        }

        internal static int Number(string[] args, int index, int fallback)
        {
            return args.Length > index ? int.Parse(args[index], CultureInfo.InvariantCulture) : fallback;
        }

        private static void LayOutGameFolder()
        {
            Directory.CreateDirectory(Paths.GameRootPath);
            OnLayOutGameFolder(Paths.GameRootPath);
        }

        static partial void OnLayOutGameFolder(string gameRoot);
        partial void OnFrame();
        partial void OnQuit();
        partial void RegisterWorldCommands();
        partial void RegisterPanelCommands();
    }
}
