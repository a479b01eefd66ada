/*
 * Four functionality labels, where supportive is the default and none is 3.
 */
namespace IsolineSegmentation
{
    public enum Functionality
    {
        supportive,
        contacting,
        anti_supportive,
        none
    }
}
