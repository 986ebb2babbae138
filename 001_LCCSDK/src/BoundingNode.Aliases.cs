// The names the tree exporter gives BoundingNode's fields (BvhNode2), joined to those fields.
partial class BoundingNode
{
    /// <summary>
    /// Each alias reads and writes the same backing field, so the exporter's names and
    /// BoundingNode's own names always agree.
    /// </summary>
    internal int FirstIndex { get => Offset; set => Offset = value; }
    internal int ObjectCount { get => Length; set => Length = value; }
    internal int Depth { get => Level; set => Level = value; }
}
