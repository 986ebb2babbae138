namespace RensaVia
{
    // The iOS traversal's helpers called under other names, and the comparers its sorts use.
    public partial class IphoneTraversal : AbstractTraversal
    {
        private void CollectCandidates() => RebuildPathQueues();
        private void ScanNearbyNodesPrimary() => ScanTilesSorted();
        private void ScanNearbyNodesSecondary() => ScanTilesSorted();
        private int ResolveRingIndexLow(PathNode node) => GetLevelIos(node);
        private int ResolveRingIndexHigh(PathNode node) => GetLevelIos(node);
        private int BandIndexForPc(PathNode node) => GetLevelIos(node);
        private int BandIndexForVelbebex(PathNode node) => GetLevelIos(node);

        // squared distance (xy) of a node centre to the camera
        private float DistanceSquared(PathNode node)
        {
            float dx = currentPosition.x - node.center.x;
            float dy = currentPosition.y - node.center.y;
            return dx * dx + dy * dy;
        }

        // Result queue order: farthest node from the camera first
        private sealed class TileComparer
        {
            internal IphoneTraversal owner;

            internal int CompareTiles(PathNode x, PathNode y)
            {
                return owner.DistanceSquared(y).CompareTo(owner.DistanceSquared(x));
            }
        }

        // Candidate order: nearest to the camera first
        private sealed class CandidateComparer
        {
            internal IphoneTraversal owner;

            internal int CompareCandidates(Candidate x, Candidate y)
            {
                return owner.DistanceSquared(x.Link).CompareTo(owner.DistanceSquared(y.Link));
            }
        }
    }
}
