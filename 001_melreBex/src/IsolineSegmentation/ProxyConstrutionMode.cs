namespace IsolineSegmentation
{
    public enum ProxyConstrutionMode
    {
        AXISALIGNED,
        SPECIFYHEIGHT,
        OTHERS,
        NONE
    }
}
