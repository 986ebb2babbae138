namespace RensaVia
{
    // The comparers the Velbebex traversal's sorts use.
    public partial class VelbebexTraversal : AbstractTraversal
    {
        // squared distance (xy) of a node centre to the camera
        private float DistanceSquared(PathNode node)
        {
            float dx = origin.x - node.center.x;
            float dy = origin.y - node.center.y;
            return dx * dx + dy * dy;
        }

        // Render queue order: farthest node from the camera first
        private sealed class EntrySorter
        {
            internal VelbebexTraversal owner;

            internal int CompareWaypoints(PathNode x, PathNode y)
            {
                return owner.DistanceSquared(y).CompareTo(owner.DistanceSquared(x));
            }
        }

        // Candidate order: nearest to the camera first
        private sealed class CandidateComparer
        {
            internal VelbebexTraversal owner;

            internal int CompareCandidates(Candidate x, Candidate y)
            {
                return owner.DistanceSquared(x.Link).CompareTo(owner.DistanceSquared(y.Link));
            }
        }
    }
}
