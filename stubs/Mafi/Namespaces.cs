// Stand-in for Captain of Industry, written for MyAirshipMod: namespaces that the mod imports but uses nothing from.
namespace Mafi.Core.Buildings.Assemblers { internal static class NamespaceMarker { } }
namespace Mafi.Core.Input { internal static class NamespaceMarker { } }
namespace Mafi.Core.Game { internal static class NamespaceMarker { } }
namespace Mafi.Core.Simulation { internal static class NamespaceMarker { } }
namespace Mafi.Core.Logistics { internal static class NamespaceMarker { } }
namespace Mafi.Core.Map { internal static class NamespaceMarker { } }
namespace Mafi.Base.Prototypes.Machines { internal static class NamespaceMarker { } }
namespace Mafi.Base.Prototypes.StaticEntities { internal static class NamespaceMarker { } }
