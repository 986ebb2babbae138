/*
 * Declares traversal hooks with no state or implementation. The hooks visit nodes by index,
 * descend and ascend, enter and exit children, walk a segment against barriers with a frame
 * context, compute a distance, and finish.
 */
namespace RensaVia
{
    public abstract partial class AbstractTraversal
    {
        internal abstract void VisitNode(int nodeIndex);

        internal abstract void Descend();

        internal abstract void Ascend();

        internal abstract void TraverseSegment(UnityEngine.Vector3 start, UnityEngine.Vector3 end, FrameContext context, Barrier[] barriers);

        internal abstract float ComputeDistance();

        internal abstract void EnterChild(int childIndex);

        internal abstract void ExitChild(int nodeIndex);

        internal abstract void Finish();
    }
}
