namespace RensaVia
{
    // The names the Renderer calls a traversal by, joined to the members that do that work.
    public abstract partial class AbstractTraversal
    {
        internal void SetStartLevel(int level) => ExitChild(level);
        internal void UpdateClipPlaneFromCamera(UnityEngine.Vector3 start, UnityEngine.Vector3 end, FrameContext context, Barrier[] barriers) => TraverseSegment(start, end, context, barriers);
    }
}
