/*
 * Five 2D shape kinds numbered 0 to 4, where TRIANGLE is the default and NONE is 4.
 */
namespace melreBex
{
    public enum ShapeType2D
    {
        TRIANGLE,
        QUAD,
        POLYGON,
        CIRCLLE,
        NONE
    }
}
