/*
 * Four kinds of component edge, numbered 0 to 3, with Symmetry as the default.
 */
namespace IsolineSegmentation
{
    public enum ComponentEdgeType
    {
        Symmetry,
        Underneath,
        Upon,
        Contact
    }
}
