// Stand-in for namespaces of the script extender (SHCDESE) that the plug-in imports without using a type from
// them: a namespace exists in metadata only with a type in it, so each holds one empty internal class.
namespace SHCDESE.EventAPI.AI { internal static class NamespaceMarker { } }
namespace SHCDESE.EventAPI.Diplomacy { internal static class NamespaceMarker { } }
namespace SHCDESE.EventAPI.Goods { internal static class NamespaceMarker { } }
namespace SHCDESE.EventAPI.Jobs { internal static class NamespaceMarker { } }
namespace SHCDESE.EventAPI.Menus { internal static class NamespaceMarker { } }
namespace SHCDESE.EventAPI.Players { internal static class NamespaceMarker { } }
namespace SHCDESE.EventAPI.Tiles { internal static class NamespaceMarker { } }
namespace SHCDESE.EventAPI.Unit { internal static class NamespaceMarker { } }
namespace SHCDESE.Patch { internal static class NamespaceMarker { } }
namespace SHCDESE.Structs { internal static class NamespaceMarker { } }
namespace SHCDESE.TextAPI { internal static class NamespaceMarker { } }
namespace SHCDESE.UIAPI.Buttons { internal static class NamespaceMarker { } }
namespace SHCDESE.UIAPI.DiplomacySubMenu { internal static class NamespaceMarker { } }
namespace SHCDESE.UIAPI.PlayerInfoWindow { internal static class NamespaceMarker { } }
namespace SHCDESE.UIAPI.Popups.DiplomacySubMenu { internal static class NamespaceMarker { } }
namespace SHC_DESE_Loader { internal static class NamespaceMarker { } }
