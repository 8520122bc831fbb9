// Stands in for the RevitMCPSDK package: namespaces the project's files import although they use no type of them.
// A namespace exists for an importing assembly only when it holds a type, so each holds one marker.
namespace RevitMCPSDK
{
    internal static class NamespaceMarker { }
}

namespace RevitMCPSDK.Exceptions
{
    internal static class NamespaceMarker { }
}

namespace RevitMCPSDK.Models.Common
{
    internal static class NamespaceMarker { }
}
