namespace RensaVia
{
    // The name Plane2 calls Sphere by, joined to the member that does that work.
    public partial class Sphere
    {
        internal bool IntersectsPlaneDistance(Plane2 plane) => IntersectsPlane(plane);
    }
}
