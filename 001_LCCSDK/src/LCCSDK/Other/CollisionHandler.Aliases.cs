/*
 * Gives callers many names for six collision operations: ray hits, sphere overlap tests, sphere
 * push-out, capsule push-out, building collision data and clearing it. Every member is a one-line
 * forward that passes its arguments on unchanged. Aliases in one group therefore behave
 * identically, and a change to the target member changes all of them.
 */
using UnityEngine;

namespace RensaVia
{
    // The names ColliderManager and MeshCacheThread call CollisionHandler by, joined to the members that do that work.
    public partial class CollisionHandler
    {
        /// <summary>
        /// The three ray aliases all run TryRaycastLastHit, and result and bounds come straight
        /// from it.
        /// </summary>
        internal bool Raycast(Ray2 rayInfo, out HitResult result, out Bounds bounds) => TryRaycastLastHit(rayInfo, out result, out bounds);
        internal bool RaycastSecondary(Ray2 rayInfo, out HitResult result, out Bounds bounds) => TryRaycastLastHit(rayInfo, out result, out bounds);
        internal bool RaycastTertiary(Ray2 rayInfo, out HitResult result, out Bounds bounds) => TryRaycastLastHit(rayInfo, out result, out bounds);

        /// <summary>
        /// These two return only a yes/no overlap for the object. The SphereContact overload below
        /// runs a different member, and the compiler picks it when the caller passes an out
        /// pushVector.
        /// </summary>
        internal bool SphereContact(int objectID, Sphere sphere) => IsSphereOverlapping(objectID, sphere);
        internal bool SphereOverlap(int objectID, Sphere sphere) => IsSphereOverlapping(objectID, sphere);

        /// <summary>
        /// All three sphere names here return the vector from PushSphereOutOfMesh, so SphereCast
        /// and SphereSweep do nothing beyond what that member does.
        /// </summary>
        internal bool SphereContact(int objectID, Sphere sphere, out Vector3 pushVector) => PushSphereOutOfMesh(objectID, sphere, out pushVector);
        internal bool SphereCast(int objectID, Sphere sphere, out Vector3 pushVector) => PushSphereOutOfMesh(objectID, sphere, out pushVector);
        internal bool SphereSweep(int objectID, Sphere sphere, out Vector3 pushVector) => PushSphereOutOfMesh(objectID, sphere, out pushVector);

        /// <summary>
        /// All seven capsule names run PushCapsuleOutOfMesh with the same arguments, so
        /// CapsuleDistance also yields a push vector, not a distance.
        /// </summary>
        internal bool CapsuleOverlap(int objectID, Capsule capsule, out Vector3 pushVector) => PushCapsuleOutOfMesh(objectID, capsule, out pushVector);
        internal bool CapsuleContact(int objectID, Capsule capsule, out Vector3 pushVector) => PushCapsuleOutOfMesh(objectID, capsule, out pushVector);
        internal bool CapsuleCast(int objectID, Capsule capsule, out Vector3 pushVector) => PushCapsuleOutOfMesh(objectID, capsule, out pushVector);
        internal bool CapsuleSweep(int objectID, Capsule capsule, out Vector3 pushVector) => PushCapsuleOutOfMesh(objectID, capsule, out pushVector);
        internal bool CapsulePenetration(int objectID, Capsule capsule, out Vector3 pushVector) => PushCapsuleOutOfMesh(objectID, capsule, out pushVector);
        internal bool CapsuleResolve(int objectID, Capsule capsule, out Vector3 pushVector) => PushCapsuleOutOfMesh(objectID, capsule, out pushVector);
        internal bool CapsuleDistance(int objectID, Capsule capsule, out Vector3 pushVector) => PushCapsuleOutOfMesh(objectID, capsule, out pushVector);

        // background BVH build (AddCollisionData(data, id)) and the file's prebuilt BVH (AddCollisionData(data, id, objectID))
        internal void BuildCollision(MeshData2 collisionDatas, uint collisionID) => AddCollisionData(collisionDatas, collisionID);
        /// <summary>
        /// BuildCollision2 to BuildCollision4 are the same two-argument build as BuildCollision
        /// above. Only passing objectID selects the other AddCollisionData overload, whatever the
        /// method name.
        /// </summary>
        internal void BuildCollision2(MeshData2 collisionDatas, uint collisionID) => AddCollisionData(collisionDatas, collisionID);
        internal void BuildCollision3(MeshData2 collisionDatas, uint collisionID) => AddCollisionData(collisionDatas, collisionID);
        internal void BuildCollision4(MeshData2 collisionDatas, uint collisionID) => AddCollisionData(collisionDatas, collisionID);
        internal void BuildCollision(MeshData2 collisionDatas, uint collisionID, int objectID) => AddCollisionData(collisionDatas, collisionID, objectID);
        internal void BuildLayerCollision1(MeshData2 collisionDatas, uint collisionID, int objectID) => AddCollisionData(collisionDatas, collisionID, objectID);
        internal void BuildLayerCollision2(MeshData2 collisionDatas, uint collisionID, int objectID) => AddCollisionData(collisionDatas, collisionID, objectID);
        internal void BuildLayerCollision3(MeshData2 collisionDatas, uint collisionID, int objectID) => AddCollisionData(collisionDatas, collisionID, objectID);
        internal void BuildLayerCollision4(MeshData2 collisionDatas, uint collisionID, int objectID) => AddCollisionData(collisionDatas, collisionID, objectID);

        /// <summary>
        /// Resume, Release, Shutdown and Pause all run ClearCollisionData, so they have the same
        /// effect whatever their names say.
        /// </summary>
        internal void Resume() => ClearCollisionData();
        internal void Release() => ClearCollisionData();
        internal void Shutdown() => ClearCollisionData();
        internal void Pause() => ClearCollisionData();
    }
}
