using System;
using System.IO;
using Host;

namespace Tests
{
    /// <summary>Runs the Host's commands in-process and keeps what it printed.</summary>
    internal sealed class HostSession : IDisposable
    {
        private readonly StringWriter _output = new StringWriter();
        private readonly CommandRunner _runner;

        internal HostSession(params string[] lines)
        {
            _runner = new CommandRunner(_output);
            _runner.Boot();
            Run(lines);
        }

        internal string Output { get { return _output.ToString(); } }

        /// <summary>Runs the lines and returns what they printed.</summary>
        internal string Run(params string[] lines)
        {
            int start = _output.GetStringBuilder().Length;
            foreach (string line in lines)
                _runner.Run(line);
            return _output.ToString().Substring(start);
        }

        public void Dispose()
        {
            _runner.Shutdown();
        }
    }
}
