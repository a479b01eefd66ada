/*
 * Lists five curve styles: circle, ellipse, rectangle, polyline and cubic spline.
 */
namespace melreBex
{
    public enum CurveStyle
    {
        circle,
        ellipse,
        rectangle,
        polyline,
        cubicspline
    }
}
