/*
 * Routes tile collision queries (rays, spheres, capsules) to a single CollisionHandler and tells a
 * MeshCacheThread which mesh cell an observer is in. The constructor only stores the renderer. One
 * of the InitializeWith* methods must then build the handler and the cache thread from an
 * OctreeNode, give the cache thread the same handler instance, and start a worker, because the
 * query and cell-update methods dereference those fields. The UpdateCellAnd* methods turn a
 * position into a cell index through the renderer and send a request only when that index changes.
 * The remaining lifecycle methods walk the node's children, then forward to the handler and the
 * worker.
 */
using UnityEngine;

namespace RensaVia
{
    //所有碰撞查询入口
    public partial class ColliderManager
    {
        //当前Mesh的ID
        private uint _curVailedMeshID;//当前meshid
        /// <summary>
        /// Cell index written as an out argument by every TryGetCell call in the UpdateCellAnd*
        /// methods; it is compared with _curVailedMeshID to decide whether a request goes out.
        /// </summary>
        private uint _index;
        /// <summary>
        /// Supplied by the constructor; used for TryGetCell and also handed to the cache thread
        /// built in each InitializeWith* method.
        /// </summary>
        private Renderer _localSpaceRenderer;//地块渲染器。用于坐标系转换
        /// <summary>
        /// Written as an out argument of TryGetCell together with _index and _gutter on every cell
        /// update.
        /// </summary>
        private uint _hubID;
        private uint _gutter;

        /// <summary>
        /// Set directly from the return value of TryGetCell; when it is true the update method
        /// stops before touching the cached id or the worker.
        /// </summary>
        private bool _queryInvailed;//当前查询方式是否无效（关闭状态或请求结果不可用）

        /// <summary>
        /// Null until an InitializeWith* call; the lifecycle methods test it before iterating its
        /// children, so they can run before initialization.
        /// </summary>
        private OctreeNode _csData;//地块碰撞体数据
        /// <summary>
        /// Created and started by the InitializeWith* methods with the same handler as _handlers;
        /// every UpdateCellAnd* request and every Stop call goes to it.
        /// </summary>
        private MeshCacheThread _cacheThread;//Mesh缓存线程

        /// <summary>
        /// Stays null until an InitializeWith* call, so any query method called earlier throws
        /// NullReferenceException; the lifecycle methods use ?. and skip it instead.
        /// </summary>
        private CollisionHandler _handlers;

        /// <summary>
        /// 射线检测
        /// </summary>
        /// <param name="ray">射线数据。传入的方向向量必须范数为1</param>
        /// <param name="distance">检测距离</param>
        /// <param name="hitResult">碰撞结果</param>
        /// <param name="leftArea">左侧可行区域aabb包围盒</param>
        /// <returns>射线可行性</returns>
        internal bool RayHitPrimary(Ray ray, float distance, out HitResult hitResult, out Bounds leftArea)
        {
            // Origin and direction are copied from the Unity ray with no normalization here, so a
            // direction that is not unit length reaches the handler as given. Example: origin
            // (0,1,0), direction (0,-1,0) and distance 10 become a Ray2 built from exactly those
            // three values.
            Ray2 rayQuery = new Ray2(ray.origin, ray.direction, distance);
            // On a handler hit, both out values are returned exactly as the handler filled them.
            if (_handlers.Raycast(rayQuery, out hitResult, out leftArea))
            {
                return true;
            }
            // On a miss, the handler's hitResult is replaced with a fresh HitResult(false), while
            // leftArea keeps whatever the handler wrote.
            hitResult = new HitResult(false);
            return false;
        }

        /// <summary>
        /// 射线检测
        /// </summary>
        /// <param name="ray">射线数据。传入的方向向量必须范数为1</param>
        /// <param name="distance">检测距离</param>
        /// <param name="hitResult">碰撞结果</param>
        /// <param name="leftArea">左侧可行区域aabb包围盒</param>
        /// <returns>射线可行性</returns>
        internal bool RayHitTertiary(Ray ray, float distance, out HitResult hitResult, out Bounds leftArea)
        {
            // Same construction and same Raycast call as RayHitPrimary, so both methods give
            // identical results for the same input.
            Ray2 rayQuery = new Ray2(ray.origin, ray.direction, distance);
            if (_handlers.Raycast(rayQuery, out hitResult, out leftArea))
            {
                return true;
            }
            hitResult = new HitResult(false);
            return false;
        }

        /// <summary>
        /// 射线檢測
        /// </summary>
        /// <param name="ray">射線數據。傳入的方向向量必須範數為1</param>
        /// <param name="distance">檢測距離</param>
        /// <param name="hitResult">碰撞結果</param>
        /// <returns>射線可行性</returns>
        internal bool RayHitSecondary(Ray ray, float distance, out HitResult hitResult, out Bounds leftArea)
        {
            // Unlike RayHitPrimary, this goes through RaycastSecondary and reverses the boolean it
            // reports.
            Ray2 rayQuery = new Ray2(ray.origin, ray.direction, distance);
            if (_handlers.RaycastSecondary(rayQuery, out hitResult, out leftArea))
            {
                // A handler result of true makes this method return false, leaving hitResult and
                // leftArea as the handler set them.
                return false;
            }
            // When the handler returns false, hitResult is reset to HitResult(false) and the
            // method returns true.
            hitResult = new HitResult(false);
            return true;
        }

        /// <summary>
        /// 射线检测
        /// </summary>
        /// <param name="ray">射线数据。传入的方向向量必须范数为1</param>
        /// <param name="distance">检测距离</param>
        /// <param name="hitResult">碰撞结果</param>
        /// <param name="leftArea">左侧可行区域aabb包围盒</param>
        /// <returns>射线可行性</returns>
        internal bool RayHitQuaternary(Ray ray, float distance, out HitResult hitResult, out Bounds leftArea)
        {
            Ray2 rayQuery = new Ray2(ray.origin, ray.direction, distance);
            // Uses RaycastTertiary with the same reversed mapping as RayHitSecondary: handler true
            // gives false with the handler's outputs, handler false gives true with hitResult
            // reset.
            if (_handlers.RaycastTertiary(rayQuery, out hitResult, out leftArea))
            {
                return false;
            }
            hitResult = new HitResult(false);
            return true;
        }

        /// <summary>
        /// 射线檢測
        /// </summary>
        /// <param name="ray">射線數據。傳入的方向向量必須範數為1</param>
        /// <param name="distance">檢測距離</param>
        /// <param name="hitResult">碰撞結果</param>
        /// <returns>射線可行性</returns>
        internal bool RayHitQuinary(Ray ray, float distance, out HitResult hitResult, out Bounds leftArea)
        {
            // Identical in construction and result mapping to RayHitPrimary and RayHitTertiary.
            Ray2 rayQuery = new Ray2(ray.origin, ray.direction, distance);
            if (_handlers.Raycast(rayQuery, out hitResult, out leftArea))
            {
                return true;
            }
            hitResult = new HitResult(false);
            return false;
        }

        /// <summary>
        /// 胶囊体碰撞
        /// </summary>
        /// <param name="capsule">胶囊体"碰撞体"</param>
        /// <returns>胶囊体是否碰撞</returns>
        internal bool CapsuleOverlapTertiary(Capsule capsule)
        {
            // Receives the handler's out vector only to satisfy the out parameter; it is dropped,
            // so callers see just the bool.
            Vector3 offset;
            // Same call and arguments as CapsuleOverlapPrimary.
            return _handlers.CapsuleOverlap(0, capsule, out offset);
        }

        /// <summary>
        /// 球型碰撞
        /// </summary>
        /// <param name="sphere">球型"碰撞体"</param>
        /// <param name="value">球型穿过碰撞体需要额外推出的偏移量</param>
        /// <returns>球是否碰撞</returns>
        internal bool SphereSweepSecondary(Sphere sphere, out Vector3 value)
        {
            // Passes the sphere with a leading 1, while SphereCastPrimary and SphereCastTertiary
            // make the same call with 0; the out vector is forwarded to the caller unchanged.
            return _handlers.SphereCast(1, sphere, out value);
        }

        /// <summary>
        /// 球型碰撞
        /// </summary>
        /// <param name="sphere">球型"碰撞体"</param>
        /// <param name="value">球型穿过碰撞体需要额外推出的偏移量</param>
        /// <returns>球是否碰撞</returns>
        internal bool SphereCastQuaternary(Sphere sphere, out Vector3 value)
        {
            // Same call and arguments as SphereCastSecondary; the handler's out vector goes
            // straight to the caller.
            return _handlers.SphereContact(0, sphere, out value);
        }

        /// <summary>
        /// 球型碰撞
        /// </summary>
        /// <param name="sphere">球型"碰撞体"</param>
        /// <param name="value">球型穿过碰撞体需要额外推出的偏移量</param>
        /// <returns>球是否碰撞</returns>
        internal bool SphereCastPrimary(Sphere sphere, out Vector3 value)
        {
            // Same call and arguments as SphereCastTertiary.
            return _handlers.SphereCast(0, sphere, out value);
        }

        /// <summary>
        /// 胶囊体碰撞
        /// </summary>
        /// <param name="capsule">胶囊体"碰撞体"</param>
        /// <param name="value">胶囊体穿过碰撞体需要额外推出的偏移量</param>
        /// <returns>胶囊体是否碰撞</returns>
        internal bool CapsuleContactSecondary(Capsule capsule, out Vector3 value)
        {
            // Only wrapper that reaches CapsuleResolve; the out vector is passed through without
            // any change here.
            return _handlers.CapsuleResolve(1, capsule, out value);
        }

        /// <summary>
        /// 胶囊体碰撞
        /// </summary>
        /// <param name="capsule">胶囊体"碰撞体"</param>
        /// <returns>胶囊体是否碰撞</returns>
        internal bool CapsuleContactPrimary(Capsule capsule)
        {
            // Discards the handler's out vector; CapsuleCastSecondary calls the same handler
            // method with 1 and exposes that vector.
            Vector3 offset;
            return _handlers.CapsuleContact(0, capsule, out offset);
        }

        /// <summary>
        /// 球型碰撞
        /// </summary>
        /// <param name="sphere">球型"碰撞体"</param>
        /// <returns>球是否碰撞</returns>
        internal bool SphereContactTertiary(Sphere sphere)
        {
            // Overload of SphereContact without an out vector, selected with 1;
            // SphereContactPrimary and SphereContactSecondary pass 0.
            return _handlers.SphereContact(1, sphere);
        }

        /// <summary>
        /// 球型碰撞
        /// </summary>
        /// <param name="sphere">球型"碰撞体"</param>
        /// <returns>球是否碰撞</returns>
        internal bool SphereContactPrimary(Sphere sphere)
        {
            // Identical to SphereContactSecondary.
            return _handlers.SphereContact(0, sphere);
        }

        /// <summary>
        /// 胶囊体碰撞
        /// </summary>
        /// <param name="capsule">胶囊体"碰撞体"</param>
        /// <param name="value">胶囊体穿过碰撞体需要额外推出的偏移量</param>
        /// <returns>胶囊体是否碰撞</returns>
        internal bool CapsuleCastSecondary(Capsule capsule, out Vector3 value)
        {
            // Forwards to CapsuleContact with 1 and returns the handler's out vector as value.
            return _handlers.CapsuleContact(1, capsule, out value);
        }

        /// <summary>
        /// 胶囊体碰撞
        /// </summary>
        /// <param name="capsule">胶囊体"碰撞体"</param>
        /// <param name="value">胶囊体穿过碰撞体需要额外推出的偏移量</param>
        /// <returns>胶囊体是否碰撞</returns>
        internal bool CapsuleCastPrimary(Capsule capsule, out Vector3 value)
        {
            // Forwards to CapsulePenetration with 0; CapsuleOverlapQuaternary makes the same call
            // with 1 and drops the vector.
            return _handlers.CapsulePenetration(0, capsule, out value);
        }

        /// <summary>
        /// 胶囊体碰撞
        /// </summary>
        /// <param name="capsule">胶囊体"碰撞体"</param>
        /// <param name="value">胶囊体穿过碰撞体需要额外推出的偏移量</param>
        /// <returns>胶囊体是否碰撞</returns>
        internal bool CapsuleCastTertiary(Capsule capsule, out Vector3 value)
        {
            // Same handler method as CapsuleOverlapPrimary and CapsuleOverlapTertiary, but with 1
            // and with the vector returned to the caller.
            return _handlers.CapsuleOverlap(1, capsule, out value);
        }

        /// <summary>
        /// 胶囊体碰撞
        /// </summary>
        /// <param name="capsule">胶囊体"碰撞体"</param>
        /// <param name="value">胶囊体穿过碰撞体需要额外推出的偏移量</param>
        /// <returns>胶囊体是否碰撞</returns>
        internal bool CapsuleCastQuaternary(Capsule capsule, out Vector3 value)
        {
            // Shares its call with CapsuleSweepTertiary; this one hands the out vector back, the
            // other drops it.
            return _handlers.CapsuleCast(1, capsule, out value);
        }

        /// <summary>
        /// 胶囊体碰撞
        /// </summary>
        /// <param name="capsule">胶囊体"碰撞体"</param>
        /// <returns>胶囊体是否碰撞</returns>
        internal bool CapsuleSweepTertiary(Capsule capsule)
        {
            // Local only absorbs the out vector of CapsuleCast(1, ...), leaving the caller with
            // the bool alone.
            Vector3 offset;
            return _handlers.CapsuleCast(1, capsule, out offset);
        }

        /// <summary>
        /// 胶囊体碰撞
        /// </summary>
        /// <param name="capsule">胶囊体"碰撞体"</param>
        /// <returns>胶囊体是否碰撞</returns>
        internal bool CapsuleSweepPrimary(Capsule capsule)
        {
            // Only wrapper that reaches CapsuleDistance; its vector is dropped here.
            Vector3 offset;
            return _handlers.CapsuleDistance(0, capsule, out offset);
        }

        /// <summary>
        /// 胶囊体碰撞
        /// </summary>
        /// <param name="capsule">胶囊体"碰撞体"</param>
        /// <returns>胶囊体是否碰撞</returns>
        internal bool CapsuleOverlapQuaternary(Capsule capsule)
        {
            // Bool-only form of CapsulePenetration with 1.
            Vector3 offset;
            return _handlers.CapsulePenetration(1, capsule, out offset);
        }

        /// <summary>
        /// 胶囊体碰撞
        /// </summary>
        /// <param name="capsule">胶囊体"碰撞体"</param>
        /// <returns>胶囊体是否碰撞</returns>
        internal bool CapsuleOverlapPrimary(Capsule capsule)
        {
            // Same call and arguments as CapsuleOverlapTertiary.
            Vector3 offset;
            return _handlers.CapsuleOverlap(0, capsule, out offset);
        }

        /// <summary>
        /// 胶囊体碰撞
        /// </summary>
        /// <param name="capsule">胶囊体"碰撞体"</param>
        /// <returns>胶囊体是否碰撞</returns>
        internal bool CapsuleOverlapSecondary(Capsule capsule)
        {
            // CapsuleOverlapSecondary, CapsuleSweepSecondary and CapsuleDistanceQuery all end in
            // CapsuleSweep(0, ...); the first two drop the vector, the third returns it.
            Vector3 offset;
            return _handlers.CapsuleSweep(0, capsule, out offset);
        }

        /// <summary>
        /// 胶囊体碰撞
        /// </summary>
        /// <param name="capsule">胶囊体"碰撞体"</param>
        /// <returns>胶囊体是否碰撞</returns>
        internal bool CapsuleSweepSecondary(Capsule capsule)
        {
            // Identical to CapsuleOverlapSecondary.
            Vector3 offset;
            return _handlers.CapsuleSweep(0, capsule, out offset);
        }

        /// <summary>
        /// 胶囊体碰撞
        /// </summary>
        /// <param name="capsule">胶囊体"碰撞体"</param>
        /// <param name="value">胶囊体穿过碰撞体需要额外推出的偏移量</param>
        /// <returns>胶囊体是否碰撞</returns>
        internal bool CapsuleDistanceQuery(Capsule capsule, out Vector3 value)
        {
            // Returns CapsuleSweep's out vector to the caller as value.
            return _handlers.CapsuleSweep(0, capsule, out value);
        }

        /// <summary>
        /// 球型碰撞
        /// </summary>
        /// <param name="sphere">球型"碰撞体"</param>
        /// <param name="value">球型穿过碰撞体需要额外推出的偏移量</param>
        /// <returns>球是否碰撞</returns>
        internal bool SphereSweepPrimary(Sphere sphere, out Vector3 value)
        {
            // Pairs with SphereSweepTertiary, which differs only by passing 1 instead of 0.
            return _handlers.SphereSweep(0, sphere, out value);
        }

        /// <summary>
        /// 球型碰撞
        /// </summary>
        /// <param name="sphere">球型"碰撞体"</param>
        /// <param name="value">球型穿过碰撞体需要额外推出的偏移量</param>
        /// <returns>球是否碰撞</returns>
        internal bool SphereSweepTertiary(Sphere sphere, out Vector3 value)
        {
            return _handlers.SphereSweep(1, sphere, out value);
        }

        /// <summary>
        /// 球型碰撞
        /// </summary>
        /// <param name="sphere">球型"碰撞体"</param>
        /// <returns>球是否碰撞</returns>
        internal bool SphereContactQuaternary(Sphere sphere)
        {
            // Only wrapper that reaches SphereOverlap; it takes no out vector.
            return _handlers.SphereOverlap(1, sphere);
        }

        /// <summary>
        /// 球型碰撞
        /// </summary>
        /// <param name="sphere">球型"碰撞体"</param>
        /// <param name="value">球型穿过碰撞体需要额外推出的偏移量</param>
        /// <returns>球是否碰撞</returns>
        internal bool SphereCastQuinary(Sphere sphere, out Vector3 value)
        {
            // Out-vector form of SphereContact with 1; SphereCastQuaternary and
            // SphereCastSecondary use 0.
            return _handlers.SphereContact(1, sphere, out value);
        }

        /// <summary>
        /// 球型碰撞
        /// </summary>
        /// <param name="sphere">球型"碰撞体"</param>
        /// <returns>球是否碰撞</returns>
        internal bool SphereContactSecondary(Sphere sphere)
        {
            return _handlers.SphereContact(0, sphere);
        }

        /// <summary>
        /// 球型碰撞
        /// </summary>
        /// <param name="sphere">球型"碰撞体"</param>
        /// <param name="value">球型穿过碰撞体需要额外推出的偏移量</param>
        /// <returns>球是否碰撞</returns>
        internal bool SphereCastSecondary(Sphere sphere, out Vector3 value)
        {
            return _handlers.SphereContact(0, sphere, out value);
        }

        /// <summary>
        /// 球型碰撞
        /// </summary>
        /// <param name="sphere">球型"碰撞体"</param>
        /// <param name="value">球型穿过碰撞体需要额外推出的偏移量</param>
        /// <returns>球是否碰撞</returns>
        internal bool SphereCastTertiary(Sphere sphere, out Vector3 value)
        {
            return _handlers.SphereCast(0, sphere, out value);
        }

        /// <summary>
        /// 更新查询方式。传入的值为观察者的坐标
        /// </summary>
        /// <param name="position"></param>
        internal void UpdateCellAndStream(Vector3 position)
        {
            // The renderer maps the position to a cell index and two further values; all three
            // fields are written on every call, and the return value becomes _queryInvailed even
            // when the method exits early.
            _queryInvailed = _localSpaceRenderer.TryGetCell(position, out _index, out _hubID, out _gutter);
            // A true result ends the call here: _curVailedMeshID keeps its old value and no
            // request is sent.
            if (_queryInvailed)
            {
                return;
            }
            // Repeated calls from the same cell return here, so the worker gets one request per
            // cell change. Example: after initialization the cached id is uint.MaxValue; a first
            // position in cell 5 sends RequestKey08(5) and stores 5, later positions in cell 5
            // stop at this check, and a move to cell 6 sends RequestKey08(6).
            if (_curVailedMeshID == _index)
            {
                return;
            }
            // The id is updated before the request, so an exception thrown by the request still
            // leaves the new cell marked as current.
            _curVailedMeshID = _index;
            // Needs an InitializeWith* call first: _cacheThread is null until then and this line
            // would throw.
            _cacheThread.RequestKey08(_index);
        }

        /// <summary>
        /// 更新查询方式。传入的值为观察者的坐标
        /// </summary>
        /// <param name="position"></param>
        internal void UpdateCellAndRebuild(Vector3 position)
        {
            // Same steps as UpdateCellAndStream; only the request method differs, here
            // RequestKey17.
            _queryInvailed = _localSpaceRenderer.TryGetCell(position, out _index, out _hubID, out _gutter);
            if (_queryInvailed)
            {
                return;
            }
            if (_curVailedMeshID == _index)
            {
                return;
            }
            _curVailedMeshID = _index;
            _cacheThread.RequestKey17(_index);
        }

        /// <summary>
        /// 更新查询方式。传入的值为观察者的坐标
        /// </summary>
        /// <param name="position"></param>
        internal void UpdateCellAndRefresh(Vector3 position)
        {
            // Same steps as UpdateCellAndStream, ending in RequestKey02.
            _queryInvailed = _localSpaceRenderer.TryGetCell(position, out _index, out _hubID, out _gutter);
            if (_queryInvailed)
            {
                return;
            }
            if (_curVailedMeshID == _index)
            {
                return;
            }
            _curVailedMeshID = _index;
            _cacheThread.RequestKey02(_index);
        }

        /// <summary>
        /// 更新查询方式。传入的值为观察者的坐标
        /// </summary>
        /// <param name="position"></param>
        internal void UpdateCellAndReload(Vector3 position)
        {
            // Same steps as UpdateCellAndStream, ending in RequestKey06.
            _queryInvailed = _localSpaceRenderer.TryGetCell(position, out _index, out _hubID, out _gutter);
            if (_queryInvailed)
            {
                return;
            }
            if (_curVailedMeshID == _index)
            {
                return;
            }
            _curVailedMeshID = _index;
            _cacheThread.RequestKey06(_index);
        }

        /// <summary>
        /// 更新查询方式。传入的值为观察者的坐标
        /// </summary>
        /// <param name="position"></param>
        internal void UpdateCellAndRebuildMesh(Vector3 position)
        {
            // Same steps as UpdateCellAndStream, ending in RequestKey10.
            _queryInvailed = _localSpaceRenderer.TryGetCell(position, out _index, out _hubID, out _gutter);
            if (_queryInvailed)
            {
                return;
            }
            if (_curVailedMeshID == _index)
            {
                return;
            }
            _curVailedMeshID = _index;
            _cacheThread.RequestKey10(_index);
        }

        /// <summary>
        /// 更新查询方式。传入的值为观察者的坐标
        /// </summary>
        /// <param name="position"></param>
        internal void UpdateCellAndFlush(Vector3 position)
        {
            _queryInvailed = _localSpaceRenderer.TryGetCell(position, out _index, out _hubID, out _gutter);
            if (_queryInvailed)
            {
                return;
            }
            if (_curVailedMeshID == _index)
            {
                return;
            }
            _curVailedMeshID = _index;
            // Only variant that passes the raw observer position along with the cell index.
            _cacheThread.RequestKey14(_index, position);
        }

        /// <summary>
        /// 更新查询方式。传入的值为观察者的坐标
        /// </summary>
        /// <param name="position"></param>
        internal void UpdateCellAndPrefetch(Vector3 position)
        {
            // Same steps as UpdateCellAndStream, ending in RequestKey13.
            _queryInvailed = _localSpaceRenderer.TryGetCell(position, out _index, out _hubID, out _gutter);
            if (_queryInvailed)
            {
                return;
            }
            if (_curVailedMeshID == _index)
            {
                return;
            }
            _curVailedMeshID = _index;
            _cacheThread.RequestKey13(_index);
        }

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="renderer">Tile网格渲染器</param>
        internal ColliderManager(Renderer renderer)
        {
            // Handler, cache thread and cached mesh id are not set here; they stay at their
            // defaults (null, null, 0) until an InitializeWith* call.
            _csData = null;
            _localSpaceRenderer = renderer;
        }

        /// <summary>
        /// 传入地块碰撞体数据并启动Mesh缓存线程
        /// </summary>
        /// <param name="config">地块碰撞体数据</param>
        /// <param name="loader">数据加载器</param>
        internal void InitializeWithMeshLoad(OctreeNode config, DataLoader loader)
        {
            // uint.MaxValue marks no cell as current, so the first UpdateCellAnd* call with any
            // other index sends a request.
            _curVailedMeshID = uint.MaxValue;
            _csData = config;
            // The handler takes the node's bounds, LOD distance and screen error as given; nothing
            // here checks them.
            _handlers = new CollisionHandler(config.BoundsMin, config.BoundsMax, config.LodDistance, config.ScreenError);
            // The cache thread receives the same handler instance that the query methods use,
            // along with the loader, the node and the renderer.
            _cacheThread = new MeshCacheThread(loader, config, _localSpaceRenderer, _handlers);
            // Each InitializeWith* method runs these same setup steps and differs only in which
            // StartWorker method it calls here.
            _cacheThread.StartWorker05();
        }

        /// <summary>
        /// 传入地块碰撞体数据并启动Mesh缓存线程
        /// </summary>
        /// <param name="config">地块碰撞体数据</param>
        /// <param name="loader">数据加载器</param>
        internal void InitializeWithMeshUnload(OctreeNode config, DataLoader loader)
        {
            _curVailedMeshID = uint.MaxValue;
            _csData = config;
            _handlers = new CollisionHandler(config.BoundsMin, config.BoundsMax, config.LodDistance, config.ScreenError);
            _cacheThread = new MeshCacheThread(loader, config, _localSpaceRenderer, _handlers);
            _cacheThread.StartWorker14();
        }

        /// <summary>
        /// 传入地块碰撞体数据并启动Mesh缓存线程
        /// </summary>
        /// <param name="config">地块碰撞体数据</param>
        /// <param name="loader">数据加载器</param>
        internal void InitializeWithMeshSync(OctreeNode config, DataLoader loader)
        {
            _curVailedMeshID = uint.MaxValue;
            _csData = config;
            _handlers = new CollisionHandler(config.BoundsMin, config.BoundsMax, config.LodDistance, config.ScreenError);
            _cacheThread = new MeshCacheThread(loader, config, _localSpaceRenderer, _handlers);
            // Starts worker 21; DisposeColliders later calls StopWorker21.
            _cacheThread.StartWorker21();
        }

        /// <summary>
        /// 传入地块碰撞体数据并启动Mesh缓存线程
        /// </summary>
        /// <param name="config">地块碰撞体数据</param>
        /// <param name="loader">数据加载器</param>
        internal void InitializeWithMeshRebuild(OctreeNode config, DataLoader loader)
        {
            _curVailedMeshID = uint.MaxValue;
            _csData = config;
            _handlers = new CollisionHandler(config.BoundsMin, config.BoundsMax, config.LodDistance, config.ScreenError);
            _cacheThread = new MeshCacheThread(loader, config, _localSpaceRenderer, _handlers);
            // Starts worker 16; ResumeColliders later calls StopWorker16.
            _cacheThread.StartWorker16();
        }

        /// <summary>
        /// 传入地块碰撞体数据并启动Mesh缓存线程
        /// </summary>
        /// <param name="config">地块碰撞体数据</param>
        /// <param name="loader">数据加载器</param>
        internal void InitializeWithMeshBuild(OctreeNode config, DataLoader loader)
        {
            _curVailedMeshID = uint.MaxValue;
            _csData = config;
            _handlers = new CollisionHandler(config.BoundsMin, config.BoundsMax, config.LodDistance, config.ScreenError);
            _cacheThread = new MeshCacheThread(loader, config, _localSpaceRenderer, _handlers);
            _cacheThread.StartWorker13();
        }

        /// <summary>
        /// 传入地块碰撞体数据并启动Mesh缓存线程
        /// </summary>
        /// <param name="config">地块碰撞体数据</param>
        /// <param name="loader">数据加载器</param>
        internal void InitializeWithMeshWarm(OctreeNode config, DataLoader loader)
        {
            _curVailedMeshID = uint.MaxValue;
            _csData = config;
            _handlers = new CollisionHandler(config.BoundsMin, config.BoundsMax, config.LodDistance, config.ScreenError);
            _cacheThread = new MeshCacheThread(loader, config, _localSpaceRenderer, _handlers);
            _cacheThread.StartWorker19();
        }

        /// <summary>
        /// 传入地块碰撞体数据并启动Mesh缓存线程
        /// </summary>
        /// <param name="config">地块碰撞体数据</param>
        /// <param name="loader">数据加载器</param>
        internal void InitializeWithMeshCache(OctreeNode config, DataLoader loader)
        {
            _curVailedMeshID = uint.MaxValue;
            _csData = config;
            _handlers = new CollisionHandler(config.BoundsMin, config.BoundsMax, config.LodDistance, config.ScreenError);
            _cacheThread = new MeshCacheThread(loader, config, _localSpaceRenderer, _handlers);
            _cacheThread.StartWorker09();
        }

        /// <summary>
        /// 传入地块碰撞体数据并启动Mesh缓存线程
        /// </summary>
        /// <param name="config">地块碰撞体数据</param>
        /// <param name="loader">数据加载器</param>
        internal void InitializeWithMeshPrefetch(OctreeNode config, DataLoader loader)
        {
            _curVailedMeshID = uint.MaxValue;
            _csData = config;
            _handlers = new CollisionHandler(config.BoundsMin, config.BoundsMax, config.LodDistance, config.ScreenError);
            _cacheThread = new MeshCacheThread(loader, config, _localSpaceRenderer, _handlers);
            _cacheThread.StartWorker11();
        }

        /// <summary>
        /// Clears the latch on each child of the node, resumes the handler, then calls
        /// StopWorker16; with no node, handler or thread, the matching step is skipped.
        /// </summary>
        internal void ResumeColliders()
        {
            if (_csData != null)
            {
                // Iterates children.Values, so the entries touched are whatever the node holds at
                // this moment.
                foreach (MeshData2 meshData in _csData.children.Values)
                {
                    meshData.ClearStageZeroLatch();
                }
            }
            _handlers?.Resume();
            _cacheThread?.StopWorker16();
        }

        /// <summary>
        /// Same order as ResumeColliders, but resets each child's stage-zero data and calls
        /// StopWorker03; the handler also receives Resume.
        /// </summary>
        internal void DeactivateColliders()
        {
            if (_csData != null)
            {
                foreach (MeshData2 meshData in _csData.children.Values)
                {
                    meshData.ResetDataStageZero();
                }
            }
            _handlers?.Resume();
            _cacheThread?.StopWorker03();
        }

        /// <summary>
        /// Uses the same per-child latch clear as ResumeColliders, then releases the handler and
        /// calls StopWorker21; both fields keep their references afterwards.
        /// </summary>
        internal void DisposeColliders()
        {
            if (_csData != null)
            {
                foreach (MeshData2 meshData in _csData.children.Values)
                {
                    meshData.ClearStageZeroLatch();
                }
            }
            _handlers?.Release();
            _cacheThread?.StopWorker21();
        }

        /// <summary>
        /// Clears stage zero on each child, shuts the handler down and calls StopWorker15, in that
        /// order.
        /// </summary>
        internal void ShutdownColliders()
        {
            if (_csData != null)
            {
                foreach (MeshData2 meshData in _csData.children.Values)
                {
                    meshData.ClearStageZero();
                }
            }
            _handlers?.Shutdown();
            _cacheThread?.StopWorker15();
        }

        /// <summary>
        /// Resets stage one on each child, pauses the handler and calls StopWorker20, in that
        /// order.
        /// </summary>
        internal void PauseColliders()
        {
            if (_csData != null)
            {
                foreach (MeshData2 meshData in _csData.children.Values)
                {
                    meshData.ResetStageOne();
                }
            }
            _handlers?.Pause();
            _cacheThread?.StopWorker20();
        }
    }
}
