/// <summary>
/// Records an id, index and priority; both constructors leave Group null, and the two-argument one
/// sets Priority to zero.
/// </summary>
internal class CullEntry
{
    internal uint Id;
    internal int Index;
    internal GaussianSplatRenderer Group;
    internal float Priority;

    internal CullEntry(uint id, int index, float priority)
    {
        Id = id;
        Index = index;
        Group = null;
        Priority = priority;
    }
    internal CullEntry(uint id, int index)
    {
        Id = id;
        Index = index;
        Group = null;
        Priority = 0f;
    }
}
