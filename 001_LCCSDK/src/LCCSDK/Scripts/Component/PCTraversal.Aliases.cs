using System;

namespace RensaVia
{
    // The PC traversal's helpers called under other names, and the comparers its sorts use.
    public partial class PCTraversal : AbstractTraversal
    {
        private void CollectCandidates() => CollectNeighborCandidates();
        private void CollectCandidatesByDepth() => CollectNeighborCandidates();
        private void RebuildFrontierFromOne() => RebuildFrontier();
        private int FindBandForDistanceScan(float distance) => FindThresholdIndex(distance);

        // squared distance (xy) of a node to the camera
        private float GetSortKey(PathNode node)
        {
            float dx = targetPosition.x - node.center.x;
            float dy = targetPosition.y - node.center.y;
            return dx * dx + dy * dy;
        }

        // Render queue order: farthest node from the camera first
        private sealed class NodeComparer
        {
            internal PCTraversal owner;

            internal int Compare(PathNode x, PathNode y)
            {
                return owner.GetSortKey(y).CompareTo(owner.GetSortKey(x));
            }
        }

        // Candidate order: least distance per splat first
        private sealed class CandidateComparers
        {
            internal static readonly CandidateComparers instance = new CandidateComparers();

            internal int Compare(Candidate x, Candidate y)
            {
                return Math.Sign(x.Weight / x.Link.splatCount - y.Weight / y.Link.splatCount);
            }
        }
    }
}
