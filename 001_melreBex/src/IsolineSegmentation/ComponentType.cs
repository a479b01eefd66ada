/*
 * Two component kinds, where Meta is 0 and also the default value.
 */
namespace IsolineSegmentation
{
    public enum ComponentType
    {
        Meta,
        Sub
    }
}
