/// <summary>
/// Holds fields with no behavior; the empty constructor leaves arrays null, numbers zero and
/// IsEnabled false until callers assign them.
/// </summary>
internal class DataFrame
{
    internal bool IsEnabled;

    internal byte[] Payload;

    internal float[] Weights;

    internal uint[] Indices;

    internal uint Length;

    internal uint Offset;

    internal byte[] Checksum;

    internal SpatialNode2 Header;

    internal BuildCallback Context;

    public DataFrame() { }
}
