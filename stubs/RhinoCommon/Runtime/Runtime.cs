// Stand-in for RhinoCommon (Rhino is not available here): the namespace Rhino.Runtime, imported by src but otherwise unused.
namespace Rhino.Runtime
{
    internal static class NamespaceMarker { }
}
