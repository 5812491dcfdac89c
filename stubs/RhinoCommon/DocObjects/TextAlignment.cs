// Stand-in for RhinoCommon (Rhino is not available here): text alignment enums used by Text3d.
namespace Rhino.DocObjects
{
    public enum TextHorizontalAlignment
    {
        Left,
    }

    public enum TextVerticalAlignment
    {
        Bottom,
        Middle,
    }
}
