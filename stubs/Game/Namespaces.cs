// Stand-in for namespaces of the game (Assembly-CSharp) that the plug-in imports without using a type from them.
namespace CrusaderDE.Interop { internal static class NamespaceMarker { } }
namespace CrusaderDE.Diplomacy { internal static class NamespaceMarker { } }
namespace CrusaderDE.GameManagers.Player { internal static class NamespaceMarker { } }
namespace CrusaderDE.GameManagers.Players { internal static class NamespaceMarker { } }
namespace CrusaderDE.GameManagers.Players.AI { internal static class NamespaceMarker { } }
namespace Localization { internal static class NamespaceMarker { } }
