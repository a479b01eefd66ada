/*
 * Seven proxy shape kinds numbered 0 to 6, where BOX is the default.
 */
namespace melreBex
{
    public enum ProxyType
    {
        BOX,
        QUAD,
        POLY,
        CYLINDER,
        CONE,
        JOINTBOX,
        polyhedron
    }
}
