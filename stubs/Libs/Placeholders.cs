// Stands in for namespaces the app only imports (Rg.Plugins.Popup, TouchTracking, LibYuvSharp): one empty type each, so the usings resolve.
namespace Rg.Plugins.Popup.Services { internal static class Placeholder { } }
namespace Rg.Plugins.Popup.Contracts { internal static class Placeholder { } }
namespace Rg.Plugins.Popup.Pages { internal static class Placeholder { } }
namespace Rg.Plugins.Popup.Extensions { internal static class Placeholder { } }
namespace TouchTracking { internal static class Placeholder { } }
namespace LibYuvSharp { internal static class Placeholder { } }
