// Stand-in for the BepInEx mod loader, which can't be had here: the plug-in base class with its logger,
// the plug-in attribute, the game root, and the loader's part (find the plug-in class in the plug-in
// assembly, create it, call Awake, Update each frame and OnDestroy at quit).
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info != null ? info.Name : GetType().Name);
        }

        protected ManualLogSource Logger { get; }
    }

    public static class Paths
    {
        /// <summary>The game folder: the folder of the running program, holding every assembly side by side.</summary>
        public static string GameRootPath
        {
            get { return Path.GetDirectoryName(Path.GetFullPath(typeof(Paths).Assembly.Location)); }
        }
    }

    /// <summary>The loader's part: loads the plug-in assemblies of the game folder and drives their plug-in classes.</summary>
    public sealed class Chainloader
    {
        private readonly BaseUnityPlugin[] _plugins;

        private Chainloader(BaseUnityPlugin[] plugins)
        {
            _plugins = plugins;
        }

        /// <summary>Creates every plug-in class found in the given assembly files (relative to the game root) and calls Awake.</summary>
        public static Chainloader Start(params string[] pluginFiles)
        {
            BaseUnityPlugin[] plugins = pluginFiles
                .Select(file => Assembly.LoadFrom(Path.Combine(Paths.GameRootPath, file)))
                .SelectMany(assembly => assembly.GetTypes())
                .Where(type => typeof(BaseUnityPlugin).IsAssignableFrom(type) && !type.IsAbstract &&
                    type.GetCustomAttribute<BepInPlugin>() != null)
                .Select(type => (BaseUnityPlugin)Activator.CreateInstance(type, true))
                .ToArray();
            foreach (BaseUnityPlugin plugin in plugins)
                Call(plugin, "Awake");
            return new Chainloader(plugins);
        }

        public void Update()
        {
            foreach (BaseUnityPlugin plugin in _plugins)
                Call(plugin, "Update");
        }

        public void Quit()
        {
            foreach (BaseUnityPlugin plugin in _plugins)
                Call(plugin, "OnDestroy");
        }

        private static void Call(BaseUnityPlugin plugin, string message)
        {
            MethodInfo method = plugin.GetType().GetMethod(message,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (method == null)
                return;
            try { method.Invoke(plugin, null); }
            catch (TargetInvocationException error)
            {
                Logger.Write("Error", "BepInEx", message + " failed: " + error.InnerException);
            }
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>Where every log line goes; the host prints them as they happen.</summary>
    public static class Logger
    {
        public static event Action<string> LineWritten;

        internal static void Write(string level, string source, object data)
        {
            string line = "[" + level + ":" + source + "] " + data;
            Action<string> handler = LineWritten;
            if (handler != null) handler(line);
            else Console.WriteLine(line);
        }
    }

    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) { Logger.Write("Info", SourceName, data); }
        public void LogWarning(object data) { Logger.Write("Warning", SourceName, data); }
        public void LogError(object data) { Logger.Write("Error", SourceName, data); }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>Marks the namespace the plug-in imports; the loader's configuration is not used.</summary>
    internal static class ConfigurationNamespace
    {
    }
}
