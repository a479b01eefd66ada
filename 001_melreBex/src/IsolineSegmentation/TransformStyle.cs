namespace IsolineSegmentation
{
    public enum TransformStyle
	{
		Translation,
		Rotation,
		Scaling,
		None
	}
}
