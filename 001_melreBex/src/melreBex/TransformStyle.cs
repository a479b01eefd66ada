/*
 * Four transform styles, where Translation is the default value and None is 3.
 */
namespace melreBex
{
    public enum TransformStyle
	{
		Translation,
		Rotation,
		Scaling,
		None
	}
}
