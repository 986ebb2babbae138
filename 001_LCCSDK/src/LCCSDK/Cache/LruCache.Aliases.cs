// The names DualCollectionStore calls LruCache by, joined to the member that trims the cache to its capacity.
partial class LruCache
{
    internal void ShrinkToLimit() => ReleaseUnused();
    internal void EvictUnreferenced() => ReleaseUnused();
}
