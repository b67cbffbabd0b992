// Stand-in for the Unity engine's managed assemblies (UnityEngine.dll and its modules), which can't be had here.
// It holds only the types the plug-in and the other stand-ins name; nothing renders or plays.
namespace UnityEngine
{
    public class Object
    {
        public string name;
    }

    public class Component : Object
    {
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Material : Object
    {
    }

    public class AssetBundle : Object
    {
    }

    public class AudioClip : Object
    {
    }
}

namespace UnityEngine.Events
{
    /// <summary>Marks the namespace the plug-in imports; no engine event type is used.</summary>
    internal static class EventsNamespace
    {
    }
}
