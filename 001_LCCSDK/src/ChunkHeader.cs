/// <summary>
/// Holds a chunk's point count, offset and size; offset is a long, so it can exceed int.MaxValue
/// while size stays an int.
/// </summary>
internal class ChunkHeader
{
    public int pointsCount;
    public long offset;
    public int size;
}
