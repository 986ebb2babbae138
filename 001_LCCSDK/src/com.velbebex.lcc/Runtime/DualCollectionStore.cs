/// <summary>
/// Keeps two LruCache instances, one named "CPU_COLL" and one named "GPU_COLL", and sends keyed
/// lookups, presence checks and inserts to one of them. Each such call first turns an id and an
/// index into a string key through a private builder. Fetch methods return whatever the chosen
/// cache call returns. Has methods reduce a lookup to a bool, and Match methods pass a value and
/// its size to TryAdd and return its answer. Bulk maintenance methods call one operation on the CPU
/// cache, then one on the GPU cache. Every internal method except the constructor reads the
/// disposed flag first, since a ReleaseBoth method leaves both cache fields null.
/// </summary>
internal class DualCollectionStore {
    /// <summary>
    /// Becomes true only inside the ReleaseBoth methods, after both caches are reset and their
    /// fields cleared. No method sets it back to false, so after the first release every later call
    /// takes its early-return branch and never touches the null cache fields.
    /// </summary>
    private bool disposed;
    /// <summary>
    /// Created in the constructor and cleared to null on release, so any new method that uses it
    /// must sit behind the disposed check.
    /// </summary>
    private LruCache cpuCache;
    /// <summary>
    /// Receives almost all traffic: all Match methods except MatchIndexPairOnCpuGeneric add here,
    /// and most Fetch and Has methods read from it.
    /// </summary>
    private LruCache gpuCache;
    /// <summary>
    /// Calls ShrinkToLimit on both caches, CPU first; FinalizeBothAlt and FinalizeBothAltTwo issue
    /// exactly the same pair of calls.
    /// </summary>
    internal void FinalizeBoth() {
        if (disposed) {
            return;
        }
        cpuCache.ShrinkToLimit();
        gpuCache.ShrinkToLimit();
    }
    private string BuildZeroKey(int id, uint index) {
        return string.Format("0", (object)id, (object)index);
    }
    /// <summary>
    /// Forwards markUsed unchanged to the GPU cache's Get using the key from
    /// BuildClipPlanePointKey. After release it returns null without building a key, so callers
    /// cannot tell a released store from a missing entry by the result alone.
    /// </summary>
    internal object FetchClipPlanePointFromGpu(int id, uint index, bool markUsed = true) {
        if (disposed) {
            return null;
        }
        string key = BuildClipPlanePointKey(id, index);
        return gpuCache.Get(key, markUsed);
    }
    /// <summary>
    /// Reads the padded-four key through TouchAndGet, the same call
    /// FetchPaddedKeyFourFromGpuChecked makes, while FetchPaddedKeyFourFromGpuAlt reaches the same
    /// key through GetAndMoveToTail instead.
    /// </summary>
    internal object FetchPaddedKeyFourFromGpu(int id, uint index, bool markUsed = true) {
        if (disposed) {
            return null;
        }
        string key = BuildPaddedKeyFour(id, index);
        return gpuCache.TouchAndGet(key, markUsed);
    }
    internal object FetchPaddedKeyFourFromGpuAlt(int id, uint index, bool markUsed = true) {
        if (disposed) {
            return null;
        }
        string key = BuildPaddedKeyFour(id, index);
        return gpuCache.GetAndMoveToTail(key, markUsed);
    }
    internal object FetchPaddedKeyFourFromGpuChecked(int id, uint index, bool markUsed = true) {
        if (disposed) {
            return null;
        }
        string key = BuildPaddedKeyFour(id, index);
        return gpuCache.TouchAndGet(key, markUsed);
    }
    private string BuildPaddedKeyOne(int id, uint index) {
        return string.Format(" ", (object)id, (object)index);
    }
    /// <summary>
    /// Uses Get with the id_index key, so for id 12 and index 5 it asks the GPU cache for "12_5";
    /// the Alt and Checked variants query the same key through GetAndMoveToTail.
    /// </summary>
    internal object FetchIndexPairFromGpu(int id, uint index, bool markUsed = true) {
        if (disposed) {
            return null;
        }
        string key = BuildIndexPairKey(id, index);
        return gpuCache.Get(key, markUsed);
    }
    /// <summary>
    /// Returns TryAdd's result as is, so the meaning of true or false for a duplicate key or a full
    /// cache is decided by LruCache, not here. Once disposed, nothing is stored and false comes
    /// back.
    /// </summary>
    internal bool MatchPaddedKeyOneOnGpu(int id, uint index, object value, uint size) {
        if (disposed) {
            return false;
        }
        string key = BuildPaddedKeyOne(id, index);
        return gpuCache.TryAdd(key, value, size);
    }
    /// <summary>
    /// Goes through TouchAndGet with the flag fixed to true, so this presence check makes the same
    /// cache call as a fetch with markUsed set.
    /// </summary>
    internal bool HasIndexPairOnGpu(int id, uint index) {
        if (disposed) {
            return false;
        }
        string key = BuildIndexPairKey(id, index);
        // Presence is inferred only from a non-null result, so anything the cache hands back as
        // null counts as absent.
        return gpuCache.TouchAndGet(key, true) != null;
    }
    /// <summary>
    /// Runs EvictUnreferenced on the CPU cache and then ReleaseUnused on the GPU cache.
    /// SyncCpuThenGpuAlt and MixedStepTwoAlt perform the identical pair.
    /// </summary>
    internal void SyncCpuThenGpu() {
        if (disposed) {
            return;
        }
        cpuCache.EvictUnreferenced();
        gpuCache.ReleaseUnused();
    }
    /// <summary>
    /// Each cache is reset while its reference still exists and only then set to null, and disposed
    /// is raised last. A second call on any ReleaseBoth method is a no-op because of the early
    /// return. All fifteen ReleaseBoth methods in this class share this exact body.
    /// </summary>
    internal void ReleaseBothReset() {
        if (disposed) {
            return;
        }
        cpuCache.ResetAll();
        cpuCache = null;
        gpuCache.ResetAll();
        gpuCache = null;
        disposed = true;
    }
    /// <summary>
    /// Differs from HasIndexPairOnGpu in both the cache call and the flag: GetAndMoveToTail with
    /// false rather than TouchAndGet with true, on the same "12_5"-style key.
    /// </summary>
    internal bool HasIndexPairOnGpuHandle(int id, uint index) {
        if (disposed) {
            return false;
        }
        string key = BuildIndexPairKey(id, index);
        return gpuCache.GetAndMoveToTail(key, false) != null;
    }
    /// <summary>
    /// Stores under the BuildTwoKey key. MatchTwoKeyOnGpuChecked, MatchTwoKeyOnGpuAlt and
    /// MatchTwoKeyOnGpuThird make the same TryAdd call with the same key.
    /// </summary>
    internal bool MatchTwoKeyOnGpu(int id, uint index, object value, uint size) {
        if (disposed) {
            return true;
        }
        string key = BuildTwoKey(id, index);
        return gpuCache.TryAdd(key, value, size);
    }
    /// <summary>
    /// Calls EvictUnreferenced on both caches, CPU first; SyncBothPhaseThreeAlt and
    /// SyncBothPhaseThreeThird repeat it exactly.
    /// </summary>
    internal void SyncBothPhaseThree() {
        if (disposed) {
            return;
        }
        cpuCache.EvictUnreferenced();
        gpuCache.EvictUnreferenced();
    }
    internal bool MatchTwoKeyOnGpuChecked(int id, uint index, object value, uint size) {
        if (disposed) {
            return true;
        }
        string key = BuildTwoKey(id, index);
        return gpuCache.TryAdd(key, value, size);
    }
    /// <summary>
    /// Checks the CPU cache through Get with the flag fixed to true, using the key from
    /// BuildPaddedKeyTwo.
    /// </summary>
    internal bool HasPaddedKeyTwoOnCpu(int id, uint index) {
        if (disposed) {
            return true;
        }
        string key = BuildPaddedKeyTwo(id, index);
        return cpuCache.Get(key, true) != null;
    }
    internal object FetchIndexPairFromGpuAlt(int id, uint index, bool markUsed = true) {
        if (disposed) {
            return null;
        }
        string key = BuildIndexPairKey(id, index);
        return gpuCache.GetAndMoveToTail(key, markUsed);
    }
    internal bool HasPaddedKeyFourOnGpu(int id, uint index) {
        if (disposed) {
            return true;
        }
        string key = BuildPaddedKeyFour(id, index);
        return gpuCache.GetAndMoveToTail(key, false) != null;
    }
    /// <summary>
    /// Calls ReleaseUnused on the CPU cache and then on the GPU cache; ApplyBothStepTwoAlt is the
    /// same sequence.
    /// </summary>
    internal void ApplyBothStepTwo() {
        if (disposed) {
            return;
        }
        cpuCache.ReleaseUnused();
        gpuCache.ReleaseUnused();
    }
    internal void ReleaseBothOnce() {
        if (disposed) {
            return;
        }
        cpuCache.ResetAll();
        cpuCache = null;
        gpuCache.ResetAll();
        gpuCache = null;
        disposed = true;
    }
    internal bool MatchTwoKeyOnGpuAlt(int id, uint index, object value, uint size) {
        if (disposed) {
            return true;
        }
        string key = BuildTwoKey(id, index);
        return gpuCache.TryAdd(key, value, size);
    }
    /// <summary>
    /// Only method that looks for an id_index key in the CPU cache as a bool. It passes false,
    /// where FetchIndexPairFromCpuAs passes its markUsed argument.
    /// </summary>
    internal bool HasIndexPairOnCpu(int id, uint index) {
        if (disposed) {
            return false;
        }
        string key = BuildIndexPairKey(id, index);
        return cpuCache.Get(key, false) != null;
    }
    /// <summary>
    /// Pairs ShrinkToLimit on the CPU cache with EvictUnreferenced on the GPU cache;
    /// MixedStepOneAlt and MixedStepOneAltTwo match it call for call.
    /// </summary>
    internal void MixedStepOne() {
        if (disposed) {
            return;
        }
        cpuCache.ShrinkToLimit();
        gpuCache.EvictUnreferenced();
    }
    /// <summary>
    /// Pairs ReleaseUnused on the CPU cache with EvictUnreferenced on the GPU cache. It is the only
    /// method with this combination.
    /// </summary>
    internal void MixedStepTwo() {
        if (disposed) {
            return;
        }
        cpuCache.ReleaseUnused();
        gpuCache.EvictUnreferenced();
    }
    internal void SyncBothPhaseThreeAlt() {
        if (disposed) {
            return;
        }
        cpuCache.EvictUnreferenced();
        gpuCache.EvictUnreferenced();
    }
    /// <summary>
    /// Adds under the key from BuildPaddedKeyThree. MatchPaddedKeyThreeOnGpuChecked makes the same
    /// TryAdd call.
    /// </summary>
    internal bool MatchPaddedKeyThreeOnGpu(int id, uint index, object value, uint size) {
        if (disposed) {
            return false;
        }
        string key = BuildPaddedKeyThree(id, index);
        return gpuCache.TryAdd(key, value, size);
    }
    private string BuildPaddedKeyTwo(int id, uint index) {
        return string.Format(" ", (object)id, (object)index);
    }
    private string BuildPropertyRestKey(int id, uint index) {
        return string.Format("property float f_rest_21\n", (object)id, (object)index);
    }
    /// <summary>
    /// Reads the CPU cache through TouchAndGet with true, while HasCollisionFileOnGpu uses Get with
    /// true on the GPU cache for the same key builder.
    /// </summary>
    internal bool HasCollisionFileOnCpu(int id, uint index) {
        if (disposed) {
            return true;
        }
        string key = BuildCollisionFileKey(id, index);
        return cpuCache.TouchAndGet(key, true) != null;
    }
    internal void ReleaseBothDisposed() {
        if (disposed) {
            return;
        }
        cpuCache.ResetAll();
        cpuCache = null;
        gpuCache.ResetAll();
        gpuCache = null;
        disposed = true;
    }
    internal void ReleaseBothClearFlagTwo() {
        if (disposed) {
            return;
        }
        cpuCache.ResetAll();
        cpuCache = null;
        gpuCache.ResetAll();
        gpuCache = null;
        disposed = true;
    }
    private string BuildPaddedKeyThree(int id, uint index) {
        return string.Format(" ", (object)id, (object)index);
    }
    private string BuildShaderIosKey(int id, uint index) {
        return string.Format("shader_IOS", (object)id, (object)index);
    }
    /// <summary>
    /// Reaches the GPU cache through GetAndMoveToTail, whereas FetchShaderIosFromCpu reads the CPU
    /// cache with Get; both forward markUsed.
    /// </summary>
    internal object FetchShaderIosFromGpu(int id, uint index, bool markUsed = true) {
        if (disposed) {
            return null;
        }
        string key = BuildShaderIosKey(id, index);
        return gpuCache.GetAndMoveToTail(key, markUsed);
    }
    /// <summary>
    /// Creates both caches at once, so between construction and release neither field is null. Each
    /// cache gets its own capacity and its own eviction callback, passed straight to the LruCache
    /// constructor. The store does not hold the callbacks itself.
    /// </summary>
    internal DualCollectionStore(uint cpuCapacity, System.Action<object, object, string> onCpuEvict, uint gpuCapacity, System.Action<object, object, string> onGpuEvict) {
        cpuCache = new LruCache("CPU_COLL", cpuCapacity, onCpuEvict);
        gpuCache = new LruCache("GPU_COLL", gpuCapacity, onGpuEvict);
    }
    internal void SyncCpuThenGpuAlt() {
        if (disposed) {
            return;
        }
        cpuCache.EvictUnreferenced();
        gpuCache.ReleaseUnused();
    }
    /// <summary>
    /// Uses TouchAndGet with false on the CPU cache; the GPU checks for the same padded-four key
    /// use GetAndMoveToTail, TouchAndGet or Get.
    /// </summary>
    internal bool HasPaddedKeyFourOnCpu(int id, uint index) {
        if (disposed) {
            return false;
        }
        string key = BuildPaddedKeyFour(id, index);
        return cpuCache.TouchAndGet(key, false) != null;
    }
    internal object FetchIndexPairFromGpuChecked(int id, uint index, bool markUsed = true) {
        if (disposed) {
            return null;
        }
        string key = BuildIndexPairKey(id, index);
        return gpuCache.GetAndMoveToTail(key, markUsed);
    }
    /// <summary>
    /// Looks up the error-message key in the GPU cache through TouchAndGet and forwards markUsed.
    /// </summary>
    internal object FetchErrorMessageFromGpu(int id, uint index, bool markUsed = true) {
        if (disposed) {
            return null;
        }
        string key = BuildErrorMessageKey(id, index);
        return gpuCache.TouchAndGet(key, markUsed);
    }
    /// <summary>
    /// Uses GetAndMoveToTail on the GPU cache with the caller's markUsed, under the key from
    /// BuildDeviceRadixAltPayloadKey.
    /// </summary>
    internal object FetchDeviceRadixAltPayloadFromGpu(int id, uint index, bool markUsed = true) {
        if (disposed) {
            return null;
        }
        string key = BuildDeviceRadixAltPayloadKey(id, index);
        return gpuCache.GetAndMoveToTail(key, markUsed);
    }
    /// <summary>
    /// Adds under the key from BuildPaddedKeySix and returns TryAdd's answer, or false after
    /// release.
    /// </summary>
    internal bool MatchPaddedKeySixOnGpu(int id, uint index, object value, uint size) {
        if (disposed) {
            return false;
        }
        string key = BuildPaddedKeySix(id, index);
        return gpuCache.TryAdd(key, value, size);
    }
    /// <summary>
    /// Inserts under the padded-four key that three Fetch methods and several Has methods read
    /// back. MatchPaddedKeyFourOnGpuAlt makes the same call.
    /// </summary>
    internal bool MatchPaddedKeyFourOnGpu(int id, uint index, object value, uint size) {
        if (disposed) {
            return false;
        }
        string key = BuildPaddedKeyFour(id, index);
        return gpuCache.TryAdd(key, value, size);
    }
    internal bool MatchPaddedKeyThreeOnGpuChecked(int id, uint index, object value, uint size) {
        if (disposed) {
            return true;
        }
        string key = BuildPaddedKeyThree(id, index);
        return gpuCache.TryAdd(key, value, size);
    }
    /// <summary>
    /// Stores under the key from BuildCommentKey, the key that HasCommentOnCpu and the three GPU
    /// comment checks look up.
    /// </summary>
    internal bool MatchCommentOnGpu(int id, uint index, object value, uint size) {
        if (disposed) {
            return false;
        }
        string key = BuildCommentKey(id, index);
        return gpuCache.TryAdd(key, value, size);
    }
    /// <summary>
    /// Checks the CPU cache through GetAndMoveToTail with true. HasDeviceRadixAltPayloadOnGpu
    /// instead uses Get with false on the GPU cache.
    /// </summary>
    internal bool HasDeviceRadixAltPayloadOnCpu(int id, uint index) {
        if (disposed) {
            return true;
        }
        string key = BuildDeviceRadixAltPayloadKey(id, index);
        return cpuCache.GetAndMoveToTail(key, true) != null;
    }
    /// <summary>
    /// Same call and flag as HasIndexPairOnGpuAlt: Get with false on the id_index key.
    /// </summary>
    internal bool HasIndexPairOnGpuChecked(int id, uint index) {
        if (disposed) {
            return false;
        }
        string key = BuildIndexPairKey(id, index);
        return gpuCache.Get(key, false) != null;
    }
    internal void ApplyBothStepTwoAlt() {
        if (disposed) {
            return;
        }
        cpuCache.ReleaseUnused();
        gpuCache.ReleaseUnused();
    }
    internal void MixedStepOneAlt() {
        if (disposed) {
            return;
        }
        cpuCache.ShrinkToLimit();
        gpuCache.EvictUnreferenced();
    }
    internal bool HasCommentOnCpu(int id, uint index) {
        if (disposed) {
            return false;
        }
        string key = BuildCommentKey(id, index);
        return cpuCache.Get(key, false) != null;
    }
    /// <summary>
    /// Uses Get with false, so this GPU check makes a different cache call than the CPU one above
    /// it, on the same key.
    /// </summary>
    internal bool HasDeviceRadixAltPayloadOnGpu(int id, uint index) {
        if (disposed) {
            return true;
        }
        string key = BuildDeviceRadixAltPayloadKey(id, index);
        return gpuCache.Get(key, false) != null;
    }
    private string BuildPaddedKeyFour(int id, uint index) {
        return string.Format(" ", (object)id, (object)index);
    }
    /// <summary>
    /// Uses TouchAndGet with false on the clip-plane key; FetchClipPlanePointFromGpu reads that key
    /// with Get.
    /// </summary>
    internal bool HasClipPlanePointOnGpu(int id, uint index) {
        if (disposed) {
            return true;
        }
        string key = BuildClipPlanePointKey(id, index);
        return gpuCache.TouchAndGet(key, false) != null;
    }
    internal void ReleaseBothClearFlagThree() {
        if (disposed) {
            return;
        }
        cpuCache.ResetAll();
        cpuCache = null;
        gpuCache.ResetAll();
        gpuCache = null;
        disposed = true;
    }
    /// <summary>
    /// Checks the GPU cache through GetAndMoveToTail with the flag fixed to true.
    /// </summary>
    internal bool HasPaddedKeyTwoOnGpu(int id, uint index) {
        if (disposed) {
            return false;
        }
        string key = BuildPaddedKeyTwo(id, index);
        return gpuCache.GetAndMoveToTail(key, true) != null;
    }
    internal bool HasZeroKeyOnGpu(int id, uint index) {
        if (disposed) {
            return false;
        }
        string key = BuildZeroKey(id, index);
        return gpuCache.Get(key, false) != null;
    }
    /// <summary>
    /// Joins the decimal text of id and index with an underscore: id 12, index 5 gives "12_5", and
    /// id -3, index 5 gives "-3_5". The text of neither number contains an underscore, so distinct
    /// pairs give distinct keys. This is the only builder whose format string uses both arguments.
    /// </summary>
    private string BuildIndexPairKey(int id, uint index) {
        return string.Format("{0}_{1}", (object)id, (object)index);
    }
    /// <summary>
    /// The three GPU comment checks differ only in cache call and flag. This one uses TouchAndGet
    /// with true, HasCommentOnGpuAlt uses Get with true, and HasCommentOnGpuChecked uses Get with
    /// false.
    /// </summary>
    internal bool HasCommentOnGpu(int id, uint index) {
        if (disposed) {
            return false;
        }
        string key = BuildCommentKey(id, index);
        return gpuCache.TouchAndGet(key, true) != null;
    }
    /// <summary>
    /// Makes the same GetAndMoveToTail call with false as HasErrorMessageOnCpuChecked.
    /// </summary>
    internal bool HasErrorMessageOnCpu(int id, uint index) {
        if (disposed) {
            return false;
        }
        string key = BuildErrorMessageKey(id, index);
        return cpuCache.GetAndMoveToTail(key, false) != null;
    }
    internal void ReleaseBothDisposedTwo() {
        if (disposed) {
            return;
        }
        cpuCache.ResetAll();
        cpuCache = null;
        gpuCache.ResetAll();
        gpuCache = null;
        disposed = true;
    }
    /// <summary>
    /// Uses TouchAndGet, as FetchTwoKeyFromGpuAlt does, while FetchTwoKeyFromGpuChecked reads the
    /// same key with Get.
    /// </summary>
    internal object FetchTwoKeyFromGpu(int id, uint index, bool markUsed = true) {
        if (disposed) {
            return null;
        }
        string key = BuildTwoKey(id, index);
        return gpuCache.TouchAndGet(key, markUsed);
    }
    internal void ReleaseBothClearFlagFour() {
        if (disposed) {
            return;
        }
        cpuCache.ResetAll();
        cpuCache = null;
        gpuCache.ResetAll();
        gpuCache = null;
        disposed = true;
    }
    internal void ReleaseBothClearFlagFive() {
        if (disposed) {
            return;
        }
        cpuCache.ResetAll();
        cpuCache = null;
        gpuCache.ResetAll();
        gpuCache = null;
        disposed = true;
    }
    internal bool HasIndexPairOnGpuAlt(int id, uint index) {
        if (disposed) {
            return false;
        }
        string key = BuildIndexPairKey(id, index);
        return gpuCache.Get(key, false) != null;
    }
    internal void ReleaseBothDisposedThree() {
        if (disposed) {
            return;
        }
        cpuCache.ResetAll();
        cpuCache = null;
        gpuCache.ResetAll();
        gpuCache = null;
        disposed = true;
    }
    /// <summary>
    /// Uses TouchAndGet with true, HasPaddedKeyFourOnGpu uses GetAndMoveToTail with false, and
    /// HasPaddedKeyFourOnGpuAlt uses Get with false.
    /// </summary>
    internal bool HasPaddedKeyFourOnGpuChecked(int id, uint index) {
        if (disposed) {
            return true;
        }
        string key = BuildPaddedKeyFour(id, index);
        return gpuCache.TouchAndGet(key, true) != null;
    }
    /// <summary>
    /// Reads the CPU cache through Get with true under the key from BuildDroneKey.
    /// </summary>
    internal bool HasDroneOnCpu(int id, uint index) {
        if (disposed) {
            return true;
        }
        string key = BuildDroneKey(id, index);
        return cpuCache.Get(key, true) != null;
    }
    /// <summary>
    /// Pairs ShrinkToLimit on the CPU cache with ReleaseUnused on the GPU cache; MixedStepThreeAlt
    /// and MixedStepThreeAltTwo do the same.
    /// </summary>
    internal void MixedStepThree() {
        if (disposed) {
            return;
        }
        cpuCache.ShrinkToLimit();
        gpuCache.ReleaseUnused();
    }
    /// <summary>
    /// Adds to the GPU cache under an id_index key such as "12_5". MatchIndexPairOnGpuAlt and
    /// MatchIndexPairOnGpuThird are identical calls.
    /// </summary>
    internal bool MatchIndexPairOnGpu(int id, uint index, object value, uint size) {
        if (disposed) {
            return false;
        }
        string key = BuildIndexPairKey(id, index);
        return gpuCache.TryAdd(key, value, size);
    }
    /// <summary>
    /// Adds under the key from BuildZeroKey; MatchZeroKeyOnGpuChecked makes the same TryAdd call.
    /// </summary>
    internal bool MatchZeroKeyOnGpu(int id, uint index, object value, uint size) {
        if (disposed) {
            return true;
        }
        string key = BuildZeroKey(id, index);
        return gpuCache.TryAdd(key, value, size);
    }
    internal void ReleaseBothClearFlagSix() {
        if (disposed) {
            return;
        }
        cpuCache.ResetAll();
        cpuCache = null;
        gpuCache.ResetAll();
        gpuCache = null;
        disposed = true;
    }
    internal bool HasPlyHeaderOnGpu(int id, uint index) {
        if (disposed) {
            return true;
        }
        string key = BuildPlyHeaderKey(id, index);
        return gpuCache.TouchAndGet(key, true) != null;
    }
    /// <summary>
    /// Uses Get with true, while HasPlyHeaderOnCpuChecked and HasPlyHeaderOnCpuAlt use
    /// GetAndMoveToTail with false on the same key.
    /// </summary>
    internal bool HasPlyHeaderOnCpu(int id, uint index) {
        if (disposed) {
            return true;
        }
        string key = BuildPlyHeaderKey(id, index);
        return cpuCache.Get(key, true) != null;
    }
    private string BuildTwoKey(int id, uint index) {
        return string.Format("2", (object)id, (object)index);
    }
    private string BuildPlyHeaderKey(int id, uint index) {
        return string.Format("format binary_little_endian 1.0\n", (object)id, (object)index);
    }
    private string BuildCollisionFileKey(int id, uint index) {
        return string.Format("collision.lci", (object)id, (object)index);
    }
    internal bool MatchZeroKeyOnGpuChecked(int id, uint index, object value, uint size) {
        if (disposed) {
            return false;
        }
        string key = BuildZeroKey(id, index);
        return gpuCache.TryAdd(key, value, size);
    }
    internal void MixedStepOneAltTwo() {
        if (disposed) {
            return;
        }
        cpuCache.ShrinkToLimit();
        gpuCache.EvictUnreferenced();
    }
    /// <summary>
    /// Forwards markUsed to the CPU cache's Get; HasShaderIosOnCpu reads the same key through
    /// GetAndMoveToTail with false.
    /// </summary>
    internal object FetchShaderIosFromCpu(int id, uint index, bool markUsed = true) {
        if (disposed) {
            return null;
        }
        string key = BuildShaderIosKey(id, index);
        return cpuCache.Get(key, markUsed);
    }
    internal bool HasErrorMessageOnCpuChecked(int id, uint index) {
        if (disposed) {
            return false;
        }
        string key = BuildErrorMessageKey(id, index);
        return cpuCache.GetAndMoveToTail(key, false) != null;
    }
    internal void ReleaseBothClearFlagSeven() {
        if (disposed) {
            return;
        }
        cpuCache.ResetAll();
        cpuCache = null;
        gpuCache.ResetAll();
        gpuCache = null;
        disposed = true;
    }
    /// <summary>
    /// Checks the CPU cache through GetAndMoveToTail with true under the key from
    /// BuildPropertyRestKey.
    /// </summary>
    internal bool HasPropertyRestOnCpu(int id, uint index) {
        if (disposed) {
            return true;
        }
        string key = BuildPropertyRestKey(id, index);
        return cpuCache.GetAndMoveToTail(key, true) != null;
    }
    private string BuildErrorMessageKey(int id, uint index) {
        return string.Format("Only support .lcc or .ply file !", (object)id, (object)index);
    }
    internal object FetchTwoKeyFromGpuChecked(int id, uint index, bool markUsed = true) {
        if (disposed) {
            return null;
        }
        string key = BuildTwoKey(id, index);
        return gpuCache.Get(key, markUsed);
    }
    internal void ReleaseBothClearFlagEight() {
        if (disposed) {
            return;
        }
        cpuCache.ResetAll();
        cpuCache = null;
        gpuCache.ResetAll();
        gpuCache = null;
        disposed = true;
    }
    /// <summary>
    /// Uses GetAndMoveToTail; FetchPaddedKeyTwoFromGpuAlt reads the same key through TouchAndGet.
    /// </summary>
    internal object FetchPaddedKeyTwoFromGpu(int id, uint index, bool markUsed = true) {
        if (disposed) {
            return null;
        }
        string key = BuildPaddedKeyTwo(id, index);
        return gpuCache.GetAndMoveToTail(key, markUsed);
    }
    /// <summary>
    /// Only method that adds to the CPU cache. A value-type T is boxed by the object cast, so
    /// storing an int 42 under "12_5" places a boxed int there for FetchIndexPairFromCpuAs to
    /// unbox.
    /// </summary>
    internal bool MatchIndexPairOnCpuGeneric<T>(int id, uint index, T value, uint size) {
        if (disposed) {
            return false;
        }
        string key = BuildIndexPairKey(id, index);
        return cpuCache.TryAdd(key, (object)value, size);
    }
    /// <summary>
    /// Uses TouchAndGet with true on the CPU cache under the BuildTwoKey key.
    /// </summary>
    internal bool HasTwoKeyOnCpu(int id, uint index) {
        if (disposed) {
            return false;
        }
        string key = BuildTwoKey(id, index);
        return cpuCache.TouchAndGet(key, true) != null;
    }
    /// <summary>
    /// Reads with Get and forwards markUsed; FetchCollisionFileFromGpuChecked makes the identical
    /// call.
    /// </summary>
    internal object FetchCollisionFileFromGpu(int id, uint index, bool markUsed = true) {
        if (disposed) {
            return null;
        }
        string key = BuildCollisionFileKey(id, index);
        return gpuCache.Get(key, markUsed);
    }
    internal bool HasPaddedKeyThreeOnCpu(int id, uint index) {
        if (disposed) {
            return true;
        }
        string key = BuildPaddedKeyThree(id, index);
        return cpuCache.Get(key, false) != null;
    }
    internal bool HasPlyHeaderOnCpuChecked(int id, uint index) {
        if (disposed) {
            return false;
        }
        string key = BuildPlyHeaderKey(id, index);
        return cpuCache.GetAndMoveToTail(key, false) != null;
    }
    private string BuildClipPlanePointKey(int id, uint index) {
        return string.Format("_clipPlanePoint", (object)id, (object)index);
    }
    /// <summary>
    /// Casts the cached object to T, so the caller must ask for the type that was stored. After
    /// MatchIndexPairOnCpuGeneric&lt;int&gt;(12, 5, 42, 4), a call with T as int and the same id
    /// and index unboxes 42. If the cache returns null and T is a value type, the cast throws
    /// NullReferenceException, and a stored object of another type throws InvalidCastException.
    /// After release the method returns default(T), which is 0 for int.
    /// </summary>
    internal T FetchIndexPairFromCpuAs<T>(int id, uint index, bool markUsed = true) {
        if (disposed) {
            return default(T);
        }
        string key = BuildIndexPairKey(id, index);
        return (T)cpuCache.Get(key, markUsed);
    }
    /// <summary>
    /// Adds under the collision-file key that FetchCollisionFileFromGpu and HasCollisionFileOnGpu
    /// read back.
    /// </summary>
    internal bool MatchCollisionFileOnGpu(int id, uint index, object value, uint size) {
        if (disposed) {
            return false;
        }
        string key = BuildCollisionFileKey(id, index);
        return gpuCache.TryAdd(key, value, size);
    }
    internal object FetchCollisionFileFromGpuChecked(int id, uint index, bool markUsed = true) {
        if (disposed) {
            return null;
        }
        string key = BuildCollisionFileKey(id, index);
        return gpuCache.Get(key, markUsed);
    }
    internal object FetchPaddedKeyTwoFromGpuAlt(int id, uint index, bool markUsed = true) {
        if (disposed) {
            return null;
        }
        string key = BuildPaddedKeyTwo(id, index);
        return gpuCache.TouchAndGet(key, markUsed);
    }
    internal bool HasPaddedKeyFourOnGpuAlt(int id, uint index) {
        if (disposed) {
            return true;
        }
        string key = BuildPaddedKeyFour(id, index);
        return gpuCache.Get(key, false) != null;
    }
    /// <summary>
    /// Same two calls as MixedStepThree: ShrinkToLimit on CPU, then ReleaseUnused on GPU.
    /// </summary>
    internal void MixedStepThreeAlt() {
        if (disposed) {
            return;
        }
        cpuCache.ShrinkToLimit();
        gpuCache.ReleaseUnused();
    }
    internal bool MatchIndexPairOnGpuAlt(int id, uint index, object value, uint size) {
        if (disposed) {
            return false;
        }
        string key = BuildIndexPairKey(id, index);
        return gpuCache.TryAdd(key, value, size);
    }
    internal void ReleaseBothDisposedFour() {
        if (disposed) {
            return;
        }
        cpuCache.ResetAll();
        cpuCache = null;
        gpuCache.ResetAll();
        gpuCache = null;
        disposed = true;
    }
    /// <summary>
    /// Identical to FinalizeBoth: ShrinkToLimit on both caches, CPU first.
    /// </summary>
    internal void FinalizeBothAlt() {
        if (disposed) {
            return;
        }
        cpuCache.ShrinkToLimit();
        gpuCache.ShrinkToLimit();
    }
    /// <summary>
    /// Differs from HasPaddedKeyThreeOnCpu only in using GetAndMoveToTail instead of Get, both with
    /// false.
    /// </summary>
    internal bool HasPaddedKeyThreeOnCpuChecked(int id, uint index) {
        if (disposed) {
            return false;
        }
        string key = BuildPaddedKeyThree(id, index);
        return cpuCache.GetAndMoveToTail(key, false) != null;
    }
    internal void ReleaseBothClearFlagNine() {
        if (disposed) {
            return;
        }
        cpuCache.ResetAll();
        cpuCache = null;
        gpuCache.ResetAll();
        gpuCache = null;
        disposed = true;
    }
    /// <summary>
    /// Third identical path into the GPU cache for id_index keys, with the same TryAdd call as
    /// MatchIndexPairOnGpu.
    /// </summary>
    internal bool MatchIndexPairOnGpuThird(int id, uint index, object value, uint size) {
        if (disposed) {
            return false;
        }
        string key = BuildIndexPairKey(id, index);
        return gpuCache.TryAdd(key, value, size);
    }
    internal bool HasShaderIosOnCpu(int id, uint index) {
        if (disposed) {
            return false;
        }
        string key = BuildShaderIosKey(id, index);
        return cpuCache.GetAndMoveToTail(key, false) != null;
    }
    internal void MixedStepThreeAltTwo() {
        if (disposed) {
            return;
        }
        cpuCache.ShrinkToLimit();
        gpuCache.ReleaseUnused();
    }
    internal object FetchTwoKeyFromGpuAlt(int id, uint index, bool markUsed = true) {
        if (disposed) {
            return null;
        }
        string key = BuildTwoKey(id, index);
        return gpuCache.TouchAndGet(key, markUsed);
    }
    /// <summary>
    /// Same TryAdd call on the BuildTwoKey key as MatchTwoKeyOnGpu.
    /// </summary>
    internal bool MatchTwoKeyOnGpuThird(int id, uint index, object value, uint size) {
        if (disposed) {
            return false;
        }
        string key = BuildTwoKey(id, index);
        return gpuCache.TryAdd(key, value, size);
    }
    private string BuildDeviceRadixAltPayloadKey(int id, uint index) {
        return string.Format("DeviceRadixAltPayload", (object)id, (object)index);
    }
    private string BuildDroneKey(int id, uint index) {
        return string.Format("drone", (object)id, (object)index);
    }
    private string BuildPaddedKeySix(int id, uint index) {
        return string.Format(" ", (object)id, (object)index);
    }
    internal bool HasPlyHeaderOnCpuAlt(int id, uint index) {
        if (disposed) {
            return false;
        }
        string key = BuildPlyHeaderKey(id, index);
        return cpuCache.GetAndMoveToTail(key, false) != null;
    }
    internal void ReleaseBothDisposedFive() {
        if (disposed) {
            return;
        }
        cpuCache.ResetAll();
        cpuCache = null;
        gpuCache.ResetAll();
        gpuCache = null;
        disposed = true;
    }
    internal bool HasCommentOnGpuAlt(int id, uint index) {
        if (disposed) {
            return false;
        }
        string key = BuildCommentKey(id, index);
        return gpuCache.Get(key, true) != null;
    }
    internal void SyncBothPhaseThreeThird() {
        if (disposed) {
            return;
        }
        cpuCache.EvictUnreferenced();
        gpuCache.EvictUnreferenced();
    }
    /// <summary>
    /// Uses Get with true on the GPU cache for the collision-file key.
    /// </summary>
    internal bool HasCollisionFileOnGpu(int id, uint index) {
        if (disposed) {
            return true;
        }
        string key = BuildCollisionFileKey(id, index);
        return gpuCache.Get(key, true) != null;
    }
    internal void ReleaseBothClearFlagTen() {
        if (disposed) {
            return;
        }
        cpuCache.ResetAll();
        cpuCache = null;
        gpuCache.ResetAll();
        gpuCache = null;
        disposed = true;
    }
    private string BuildCommentKey(int id, uint index) {
        return string.Format("comment minz ", (object)id, (object)index);
    }
    /// <summary>
    /// Adds under the error-message key that FetchErrorMessageFromGpu and both CPU error-message
    /// checks look up.
    /// </summary>
    internal bool MatchErrorMessageOnGpu(int id, uint index, object value, uint size) {
        if (disposed) {
            return false;
        }
        string key = BuildErrorMessageKey(id, index);
        return gpuCache.TryAdd(key, value, size);
    }
    /// <summary>
    /// Runs EvictUnreferenced on the CPU cache and then ReleaseUnused on the GPU cache, the same
    /// pair as SyncCpuThenGpu.
    /// </summary>
    internal void MixedStepTwoAlt() {
        if (disposed) {
            return;
        }
        cpuCache.EvictUnreferenced();
        gpuCache.ReleaseUnused();
    }
    /// <summary>
    /// Forwards markUsed to the GPU cache's Get under the key from BuildPropertyRestKey.
    /// </summary>
    internal object FetchPropertyRestFromGpu(int id, uint index, bool markUsed = true) {
        if (disposed) {
            return null;
        }
        string key = BuildPropertyRestKey(id, index);
        return gpuCache.Get(key, markUsed);
    }
    internal bool MatchPaddedKeyFourOnGpuAlt(int id, uint index, object value, uint size) {
        if (disposed) {
            return false;
        }
        string key = BuildPaddedKeyFour(id, index);
        return gpuCache.TryAdd(key, value, size);
    }
    /// <summary>
    /// Third copy of the FinalizeBoth sequence, ShrinkToLimit on CPU and then on GPU.
    /// </summary>
    internal void FinalizeBothAltTwo() {
        if (disposed) {
            return;
        }
        cpuCache.ShrinkToLimit();
        gpuCache.ShrinkToLimit();
    }
    /// <summary>
    /// Uses Get with false, unlike HasCommentOnGpuAlt, which passes true to the same call.
    /// </summary>
    internal bool HasCommentOnGpuChecked(int id, uint index) {
        if (disposed) {
            return false;
        }
        string key = BuildCommentKey(id, index);
        return gpuCache.Get(key, false) != null;
    }
}
