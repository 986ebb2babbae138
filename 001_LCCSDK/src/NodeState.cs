/// <summary>
/// Pairs two flags; a default-constructed value has both IsReady and IsDirty false.
/// </summary>
internal struct NodeState
{
    internal bool IsReady;

    internal bool IsDirty;
}
