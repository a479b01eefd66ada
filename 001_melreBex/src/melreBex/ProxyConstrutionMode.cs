/*
 * Declares ProxyConstrutionMode, five named values numbered 0 to 4 in the order listed.
 */
namespace melreBex
{
    public enum ProxyConstrutionMode
    {
        AXISALIGNED,
        SPECIFYHEIGHT,
        OTHERS,
        NONE,
        UNKNOWN
    }
}
