using System.Collections.Generic;

namespace RensaVia
{
    // The names the Renderer calls DataAssemblyThread by, joined to the members that do that work.
    public partial class DataAssemblyThread
    {
        /// <summary>
        /// Each alias forwards straight to the member named, so callers using either name reach the
        /// same code.
        /// </summary>
        internal void SendNodeMessageToDispatcher(ref Queue<PathNode> dd, int num) => SubmitFramesLockA(ref dd, num);
        internal void StartSyncWorkerFalseD() => StartSyncWorkerFalse();
        internal void StartSyncWorkerFalseF() => StartSyncWorkerFalse();
        internal void Prepare() => StopWorkerDisposeB();
    }
}
