using UnityEngine;

namespace RensaVia
{
    // The names the Renderer calls ColliderManager by, joined to the members that do that work.
    public partial class ColliderManager
    {
        internal bool CollideSphere(Sphere sphere, out Vector3 value) => SphereCastPrimary(sphere, out value);
        internal bool IntersectsCapsule(Capsule capsule) => CapsuleOverlapPrimary(capsule);
        internal void DisposeGpuResources() => ShutdownColliders();
    }
}
