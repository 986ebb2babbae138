namespace DordaTra
{
    /// <summary>
    /// Layers of the Revit model shown in the viewer.
    /// </summary>
    public enum EBIMLayerType
    {
        /// <summary>
        /// Keys of the layer table filled in RevitBIMManager.Awake.
        /// </summary>
        Wall,
        Door,
        Window
    }
}
