namespace DordaTra
{
    /// <summary>
    /// Semantic layers of the scan that the filter can hide.
    /// </summary>
    public enum ELCCLayer
    {
        Ceilling,
        Ground,
        Walls,
        Desk,
        Door,
        Windows,
        Chair,
        Others
    }
}
