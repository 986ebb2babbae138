/*
 * Chooses which level-of-detail nodes around the camera to load and render, doing the work on a
 * background thread. EnterChild sizes the per-level tables and starts the worker. Each
 * TraverseSegment call copies the camera pose under a lock and signals an AutoResetEvent. The
 * worker then runs one pass: it picks candidate cells by angle and distance and orders them
 * nearest first. It gathers ready nodes into a render queue until a splat budget is exceeded,
 * sends unready nodes to the data loader, and hands the queue to the renderer. VisitNode and
 * ExitChild bound the levels a pass may pick, ComputeDistance reports the share of candidates
 * already loaded, and Finish stops and joins the worker.
 */
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

namespace RensaVia
{

    public class AndroidTraversal : AbstractTraversal
    {
        /// <summary>
        /// Guards the camera pose and cell that TraverseSegment writes on the calling thread and
        /// the worker reads; the worker holds it for its whole pass.
        /// </summary>
        private object mutex = new object();

        /// <summary>
        /// Auto-reset, so each Set releases at most one WaitOne; several Set calls before the
        /// worker waits collapse into a single pass.
        /// </summary>
        private AutoResetEvent waitHandle;

        /// <summary>
        /// Finish clears this before it signals the event, so the woken worker returns instead of
        /// running another pass.
        /// </summary>
        private bool isRun = true;

        /// <summary>
        /// Toggled by Descend and Ascend; while false, TraverseSegment ignores requests.
        /// </summary>
        private bool isCalThisFrame = true;

        /// <summary>
        /// Written by the worker around each pass and read without the lock by TraverseSegment,
        /// which drops requests that arrive while a pass runs.
        /// </summary>
        private bool isBusy;

        private Vector3 cameraPos;

        private Vector3 cameraForward;

        private FrameContext _camera;

        private float maxOffsetSpeed;

        private float[] disThresholds;

        /// <summary>
        /// Cell key from TryGetCell; it is both the node id passed to GetLoder and the key that
        /// excludes the camera's own cell from the candidates.
        /// </summary>
        private uint nowLod;

        /// <summary>
        /// Upper bound on the level a candidate may get; it starts at the coarsest level and
        /// VisitNode replaces it.
        /// </summary>
        private int hasLod0InFrustum;

        private uint nowNodeX = 0;

        private uint nowNodeY = 0;

        /// <summary>
        /// Candidates for the current pass; sortByAngle replaces its contents with the nodes that
        /// exist, nearest first.
        /// </summary>
        private Queue<Candidate> traversal;

        /// <summary>
        /// Nodes that were wanted but are not yet data-ready; they go to the data loader after the
        /// pass.
        /// </summary>
        private Queue<PathNode> _lodQueue;

        /// <summary>
        /// Ready nodes chosen for rendering; each pass creates a new queue instead of clearing this
        /// one, so a queue already passed to SetRenderQueue2 is not emptied here.
        /// </summary>
        private Queue<PathNode> _lodLock;

        private List<PathNode> _sortFileLock;

        private List<Candidate> _sortLoaderLock;

        private Renderer mapInfo;

        private AbstractDataLoad dataLoad;

        private DataAssemblyThread _dataThread;

        private Thread _thread;

        private int _totalLod;

        /// <summary>
        /// Running sum of splatCount over the nodes put in _lodLock, compared with
        /// Config.MeshBudgetBytes and with _lastLodLock.
        /// </summary>
        private int _lodFileSize = 0;

        private PathNode _lod0;
        private bool isInit;
        /// <summary>
        /// Starts at int.MaxValue so the first pass with a nonzero total always sends its queue.
        /// </summary>
        private int _lastLodLock = int.MaxValue;
        /// <summary>
        /// With _lodNow this gives the loaded fraction that ComputeDistance reads; it stays at
        /// least 1 because it is the divisor.
        /// </summary>
        private int _lodTotalCount = 1;
        private int _lodNow = 1;
        /// <summary>
        /// Finest level a pass may pick; EnterChild sets it and ExitChild replaces it.
        /// </summary>
        private int startLod = 1;

        internal AndroidTraversal(AbstractDataLoad dataLoad, DataAssemblyThread dataThread, Renderer mapInfo, float areaWidth, float maxOffsetForCalLod)
        {
            this.maxOffsetSpeed = maxOffsetForCalLod;
            this.mapInfo = mapInfo;
            this.dataLoad = dataLoad;
            this._dataThread = dataThread;
            waitHandle = new AutoResetEvent(false);
            _lodTotalCount = 1;
            // Starting at 0 makes ComputeDistance report 0 until the first pass completes.
            _lodNow = 0;
        }

        internal override void Descend()
        {
            this.isCalThisFrame = true;
        }

        internal override void Ascend()
        {
            this.isCalThisFrame = false;
        }

        /// <summary>
        /// Runs on the caller's thread and only records state; the traversal itself happens on the
        /// worker, which always works from the latest pose rather than a backlog.
        /// </summary>
        internal override void TraverseSegment(Vector3 cameraPosition, Vector3 forward, FrameContext context, Barrier[] planes)
        {
            if (isBusy || !isCalThisFrame)
            {
                return;
            }
            lock (mutex)
            {
                cameraPos = cameraPosition;
                // The TryGetCell result goes to isInit, and the worker runs its pass only when
                // that result is false.
                isInit = mapInfo.TryGetCell(cameraPos, out nowLod, out nowNodeX, out nowNodeY);
                cameraForward = forward;
                _camera = context;
                waitHandle.Set();
            }
        }

        /// <summary>
        /// Must run after MainThread has reset the collections. A ready node goes into _lodLock; an
        /// unready one is queued for loading, and the first ready level of the same node, searched
        /// from level 0 upward, is shown in its place.
        /// </summary>
        private void MainTraversal()
        {
            nowLOTFile();
            sortByAngle();

            if (_lod0 != null)
            {
                if (!_lod0.dataReady)
                {
                    _lodQueue.Enqueue(_lod0);
                    for (int nLod = 0; nLod < _totalLod; nLod += 1)
                    {
                        PathNode lodLod = mapInfo.Nodes.GetLoder(nLod, nowLod);
                        if (lodLod != null && lodLod.dataReady)
                        {
                            _lodFileSize += lodLod.splatCount;
                            // DateTime ticks are 100 ns, so dividing by 10,000,000 stamps the time
                            // in whole seconds.
                            lodLod.lastSortTicks = System.DateTime.Now.Ticks / 10000000L;
                            _lodLock.Enqueue(lodLod);
                            break;
                        }
                    }

                }
                else
                {
                    _lodFileSize += _lod0.splatCount;
                    _lod0.lastSortTicks = System.DateTime.Now.Ticks / 10000000L;

                    _lodLock.Enqueue(_lod0);

                }
            }
            foreach (Candidate aloader in traversal)
            {
                // Candidates with an Index of -1 are skipped and add nothing to the budget.
                if (aloader.Index != -1)
                {
                    var lod = aloader.Link;

                    if (!lod.dataReady)
                    {
                        _lodQueue.Enqueue(lod);
                        for (int nLod = 0; nLod < _totalLod; nLod += 1)
                        {
                            PathNode alod = mapInfo.Nodes.GetLoder(nLod, lod.instanceId);
                            if (alod != null && alod.dataReady)
                            {
                                _lodFileSize += alod.splatCount;
                                alod.lastSortTicks = System.DateTime.Now.Ticks / 10000000L;
                                _lodLock.Enqueue(alod);
                                break;
                            }
                        }

                    }
                    else
                    {
                        _lodFileSize += lod.splatCount;
                        lod.lastSortTicks = System.DateTime.Now.Ticks / 10000000L;
                        _lodLock.Enqueue(lod);
                    }
                    // The check comes after a candidate is added, so the queue can end one node
                    // over budget, and _lod0 alone never stops the loop.
                    if (_lodFileSize > Config.MeshBudgetBytes)
                    {
                        break;
                    }
                }
            }
            if (traversal.Count == 0)
            {
                _lodTotalCount = 1;//由于优先级计算，所以这里不能为0
                _lodNow = 1;
            }
            else
            {
                _lodTotalCount = traversal.Count;
                // Example: 10 candidates with 3 queued for loading give 7/10 = 0.7; _lodQueue may
                // also hold _lod0, so with every candidate pending this is -1, which
                // ComputeDistance clamps.
                _lodNow = traversal.Count - _lodQueue.Count;
            }
            // Reorders the chosen nodes farthest first before the worker hands them to the
            // renderer.
            SortForPerload();
        }

        /// <summary>
        /// Each wake runs at most one pass; the pass state is reset first because MainTraversal
        /// only appends.
        /// </summary>
        private void MainThread()
        {
            while (isRun)
            {
                waitHandle.WaitOne();
                if (!isRun)
                {
                    return;
                }
                isBusy = true;
                lock (mutex)
                {
                    if (!isInit)
                    {
                        _lodFileSize = 0;
                        _lodQueue.Clear();
                        _lodLock = new Queue<PathNode>();
                        traversal.Clear();
                        MainTraversal();
                        if (_lodQueue.Count > 0)
                        {
                            dataLoad.TryFillQueue(_lodQueue, 0);
                        }
                        // The queue is sent only when the splat total changes; totals of 1000 then
                        // 1000 send once, 1000 then 1200 send twice.
                        if (_lodFileSize > 0 && _lastLodLock != _lodFileSize)
                        {
                            mapInfo.SetRenderQueue2(ref _lodLock);
                            _lastLodLock = _lodFileSize;
                        }
                    }
                }
                isBusy = false;
            }
        }
        #region 计算LOT文件
        /// <summary>
        /// Picks _lod0, the camera cell's node at the first existing level from startLod upward,
        /// then turns level-0 cells near the view into candidates.
        /// </summary>
        private void nowLOTFile()
        {
            // If startLod is not below _totalLod the loop never runs and _lod0 keeps its value
            // from the previous pass; if no level has a node it ends as null.
            for (int i = startLod; i < _totalLod; ++i)
            {
                _lod0 = mapInfo.Nodes.GetLoder(i, nowLod);
                if (_lod0 != null)
                {
                    break;
                }
            }

            Dictionary<uint, PathNode> lod0Datas_ = mapInfo.Nodes.GetAllB1Lod(0);


            float angleValue = 0;
            bool hasAngle8 = false;
            foreach (var item in lod0Datas_)
            {
                angleValue = Vector3.Angle(item.Value.center - cameraPos, cameraForward);
                var key_ = item.Key;
                // The key packs the cell coordinates in bits 0-7 and 16-23, so key 0x00030005
                // gives 5 and 3.
                var a_ = (int)(key_ & 0x000000ff);
                var b_ = (int)((key_ >> 16) & 0x000000ff);
                var A_offset = a_ - nowNodeX;
                var B_offset = b_ - nowNodeY;
                // Cells within one step of the camera cell keep a wide cone of up to 150 degrees
                // and are flagged beyond 50 degrees; farther cells must be within 70 degrees of
                // forward.
                if (Mathf.Abs(A_offset) <2 && Mathf.Abs(B_offset) <2)
                {
                    if (angleValue > 150)
                    {
                        continue;
                    }
                    if (angleValue > 50)
                    {
                        hasAngle8 = true;
                    }
                }
                else
                {
                    if (angleValue > 70)
                    {
                        continue;
                    }
                }

                // Cells farther than twice Config.QuarterScale in 3D distance are dropped whatever
                // their angle.
                if (Vector3.Distance(item.Value.center, cameraPos) > Config.QuarterScale*2)
                {
                    continue;
                }
                int lod;
                // A flagged cell gets one level above startLod, or startLod if no such level
                // exists; other cells get startLod plus the band from GetLodLevel4Priority.
                if (hasAngle8)
                {
                    if (startLod + 1 < _totalLod)
                    {
                        lod = startLod + 1;
                    }
                    else
                    {
                        lod = startLod;
                    }

                }
                else
                {
                    lod = GetLodLevel4Priority(item.Value);
                    lod = startLod + lod;
                }
                // Clamped first to the coarsest level, then to the VisitNode cap; with 5 levels,
                // startLod 1, band 4 and cap 3, the value 5 becomes 4 and then 3.
                if (lod > _totalLod - 1)
                {
                    lod = _totalLod - 1;
                }
                if (lod >= hasLod0InFrustum)
                {
                    lod = hasLod0InFrustum;
                }
                // The camera's own cell is left out because it is handled through _lod0.
                if (nowLod != item.Key)
                {
                    traversal.Enqueue(new Candidate(item.Key, lod));
                }
                hasAngle8 = false;
            }

        }
        #endregion

        /// <summary>
        /// Caps the level nowLOTFile may assign.
        /// </summary>
        internal override void VisitNode(int nLodlevel)
        {
            hasLod0InFrustum = nLodlevel;
        }

        /// <summary>
        /// Sets the first level nowLOTFile searches for _lod0 and the base it adds to each
        /// candidate's band.
        /// </summary>
        internal override void ExitChild(int nLodlevel)
        {
            startLod = nLodlevel;
        }

        #region 计算lod优先级
        /// <summary>
        /// Orders by distance, not angle: each candidate is resolved to its node and dropped if
        /// there is none or it has no splats. The rest are sorted nearest first by squared x/y
        /// distance, ignoring z. The Link set here is what MainTraversal reads, so this must run
        /// first.
        /// </summary>
        private void sortByAngle()
        {
            var dx1 = 0f;
            var dy1 = 0f;
            var dis1 = 0f;
            var dx2 = 0f;
            var dy2 = 0f;
            var dis2 = 0f;
            _sortLoaderLock.Clear();
            foreach (var lod in traversal)
            {
                PathNode aloder = mapInfo.Nodes.GetLoder(lod.Index, lod.Id);
                if (aloder != null && aloder.splatCount >= 1)
                {
                    lod.Link = aloder;
                    _sortLoaderLock.Add(lod);
                }
            }
            _sortLoaderLock.Sort(
                delegate (Candidate x, Candidate y)
                {
                    dx1 = cameraPos.x - x.Link.center.x;
                    dy1 = cameraPos.y - x.Link.center.y;
                    dis1 = dx1 * dx1 + dy1 * dy1;
                    dx2 = cameraPos.x - y.Link.center.x;
                    dy2 = cameraPos.y - y.Link.center.y;
                    dis2 = dx2 * dx2 + dy2 * dy2;
                    return dis1.CompareTo(dis2);
                });
            traversal.Clear();
            foreach (var aLodLock in _sortLoaderLock)
            {
                traversal.Enqueue(aLodLock);
            }
        }
        #endregion

        #region 计算预加载LOT优先级
        /// <summary>
        /// Orders _lodLock by the same squared x/y distance but farthest first, the reverse of
        /// sortByAngle; squared values keep the order without a square root.
        /// </summary>
        private void SortForPerload()
        {
            var dx1 = 0f;
            var dy1 = 0f;
            var dis1 = 0f;
            var dx2 = 0f;
            var dy2 = 0f;
            var dis2 = 0f;
            _sortFileLock.Clear();

            foreach (var itemLock in _lodLock)
            {
                _sortFileLock.Add(itemLock);
            }
            _sortFileLock.Sort(delegate (PathNode x, PathNode y)
            {
                dx1 = cameraPos.x - x.center.x;
                dy1 = cameraPos.y - x.center.y;
                dis1 = dx1 * dx1 + dy1 * dy1;
                dx2 = cameraPos.x - y.center.x;
                dy2 = cameraPos.y - y.center.y;
                dis2 = dx2 * dx2 + dy2 * dy2;
                return dis2.CompareTo(dis1);
            });
            _lodLock.Clear();
            foreach (var itemLocking in _sortFileLock)
            {
                _lodLock.Enqueue(itemLocking);
            }
        }
        #endregion

        /// <summary>
        /// isRun must be cleared before the event is set so the woken worker exits, and Join waits
        /// for a running pass to end before its collections are released; EnterChild recreates them
        /// and the thread.
        /// </summary>
        internal override void Finish()
        {
            isRun = false;
            if (_thread != null)
            {
                waitHandle.Set();
                _thread.Join();
                _thread = null;
            }
            traversal.Clear();
            traversal = null;
            _lodQueue.Clear();
            _lodQueue = null;
            _sortFileLock.Clear();
            _sortFileLock = null;
            _sortLoaderLock.Clear();
            _sortLoaderLock = null;
        }

        /// <summary>
        /// Returns the loaded fraction from the last pass, at most 1, with negative values clamped
        /// to 0.
        /// </summary>
        internal override float ComputeDistance()
        {
            float progress = _lodNow * 1f / _lodTotalCount;
            if (progress < 0f)
            {
                progress = 0f;
            }
            return progress;
        }

        #region 计算当前Lod的优先级
        /// <summary>
        /// Maps planar x/y distance to a band: beyond Config.QuarterScale it returns the coarsest
        /// level, otherwise the i with thresholds[i] &lt;= dis &lt; thresholds[i+1], or the
        /// coarsest level if none matches. With 5 levels (0,10,20,30,40) and both distances within
        /// Config.QuarterScale, 25 gives 2 and 45 gives 4.
        /// </summary>
        private int GetLodLevel4Priority(PathNode currentLoder)
        {
            int lod = 0;
            var dx = cameraPos.x - currentLoder.center.x;
            var dy = cameraPos.y - currentLoder.center.y;

            var dis = Mathf.Sqrt(dx * dx + dy * dy);
            if (dis > Config.QuarterScale)
            {
                lod = _totalLod - 1;
                return lod;
            }

            for (int i = 0; i < _totalLod; ++i)
            {
                if (i < _totalLod - 1)
                {
                    if (dis >= disThresholds[i] && dis < disThresholds[i + 1])
                    {
                        lod = i;
                        break;
                    }
                }
                else
                {
                    lod = _totalLod - 1;
                }
            }
            return lod;
        }
        #endregion

        /// <summary>
        /// Prepares for lodcount levels: fresh collections, a cap at the coarsest level, startLod 1
        /// unless only one level exists, and distance bands. The worker is created only while
        /// _thread is null, so repeated calls reuse it until Finish.
        /// </summary>
        internal override void EnterChild(int lodcount)
        {
            traversal = new Queue<Candidate>();
            _lodQueue = new Queue<PathNode>();
            _sortFileLock = new List<PathNode>();
            _sortLoaderLock = new List<Candidate>();
            _totalLod = lodcount;
            hasLod0InFrustum = lodcount - 1;
            disThresholds = new float[_totalLod];
            startLod = _totalLod > 1 ? 1 : 0;
            calDisThresholds();
            if (_thread == null)
            {
                _thread = new Thread(MainThread);
                isRun = true;
                _thread.Start();
            }
            isCalThisFrame = true;
        }

        /// <summary>
        /// Fixed rising bands for 1 to 11 levels; for any other count the array stays all zeros, so
        /// GetLodLevel4Priority matches no band and returns the coarsest level.
        /// </summary>
        private void calDisThresholds()
        {
            switch (_totalLod)
            {
                default:
                    break;

                case 1:
                    disThresholds[0] = 0f;
                    break;

                case 2:
                    disThresholds[0] = 0f;
                    disThresholds[1] = 10f;
                    break;

                case 3:
                    disThresholds[0] = 0f;
                    disThresholds[1] = 10f;
                    disThresholds[2] = 20f;
                    break;

                case 4:
                    disThresholds[0] = 0f;
                    disThresholds[1] = 10f;
                    disThresholds[2] = 20f;
                    disThresholds[3] = 30f;
                    break;

                case 5:
                    disThresholds[0] = 0f;
                    disThresholds[1] = 10f;
                    disThresholds[2] = 20f;
                    disThresholds[3] = 30f;
                    disThresholds[4] = 40f;
                    break;

                case 6:
                    disThresholds[0] = 0f;
                    disThresholds[1] = 10f;
                    disThresholds[2] = 20f;
                    disThresholds[3] = 30f;
                    disThresholds[4] = 50f;
                    disThresholds[5] = 70f;
                    break;

                case 7:
                    disThresholds[0] = 0f;
                    disThresholds[1] = 10f;
                    disThresholds[2] = 20f;
                    disThresholds[3] = 30f;
                    disThresholds[4] = 50f;
                    disThresholds[5] = 70f;
                    disThresholds[6] = 100f;
                    break;

                case 8:
                    disThresholds[0] = 0f;
                    disThresholds[1] = 10f;
                    disThresholds[2] = 20f;
                    disThresholds[3] = 30f;
                    disThresholds[4] = 50f;
                    disThresholds[5] = 70f;
                    disThresholds[6] = 100f;
                    disThresholds[7] = 120f;
                    break;

                case 9:
                    disThresholds[0] = 0f;
                    disThresholds[1] = 10f;
                    disThresholds[2] = 20f;
                    disThresholds[3] = 30f;
                    disThresholds[4] = 50f;
                    disThresholds[5] = 70f;
                    disThresholds[6] = 100f;
                    disThresholds[7] = 120f;
                    disThresholds[8] = 150f;
                    break;

                case 10:
                    disThresholds[0] = 0f;
                    disThresholds[1] = 10f;
                    disThresholds[2] = 20f;
                    disThresholds[3] = 30f;
                    disThresholds[4] = 50f;
                    disThresholds[5] = 70f;
                    disThresholds[6] = 100f;
                    disThresholds[7] = 120f;
                    disThresholds[8] = 150f;
                    disThresholds[9] = 180f;
                    break;

                case 11:
                    disThresholds[0] = 0;
                    disThresholds[1] = 10;
                    disThresholds[2] = 20;
                    disThresholds[3] = 30;
                    disThresholds[4] = 50;
                    disThresholds[5] = 70;
                    disThresholds[6] = 100;
                    disThresholds[7] = 120;
                    disThresholds[8] = 150;
                    disThresholds[9] = 180;
                    disThresholds[10] = 210;
                    break;

            }
        }
    }
}
