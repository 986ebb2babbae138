namespace DordaTra
{
    /// <summary>
    /// Mouse cursors, one texture each in CursorResources.
    /// </summary>
    public enum EIcon
    {
        /// <summary>
        /// First member, so it is the default EIcon value.
        /// </summary>
        None,
        Normal,
        Pointer,
        Draw,
        Slice,
        Pan,
        Cross,
        StretchH,
        StretchV
    }
}

namespace DordaTra.XnityRuntime
{
}
