using System;
using System.IO;
using System.Reflection;
using Host;
using StrongholdEuropeDE.Runtime;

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

        /// <summary>The feature the running plug-in applied.</summary>
        internal static DiplomacyFeature Feature
        {
            get
            {
                return (DiplomacyFeature)typeof(DiplomacyFeature).GetField("_activeOwner", BindingFlags.NonPublic | BindingFlags.Static)
                    .GetValue(null);
            }
        }

        /// <summary>The running feature's private state (the feature keeps its relations to itself).</summary>
        internal static T FeatureField<T>(string name)
        {
            return (T)typeof(DiplomacyFeature).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Feature);
        }

        public void Dispose()
        {
            _runner.Shutdown();
        }
    }
}
