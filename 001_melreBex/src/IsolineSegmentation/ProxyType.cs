namespace IsolineSegmentation
{
    public enum ProxyType
    {
        BOX,
        QUAD,
        POLY,
        CYLINDER,
        CONE
    }
}
