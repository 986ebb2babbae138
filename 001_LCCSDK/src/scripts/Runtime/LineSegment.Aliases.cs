// The name SphereTriangleTests calls LineSegment by, joined to the member that does that work.
internal partial class LineSegment
{
    internal void InterpolateBeta(float t, ref UnityEngine.Vector3 result) => InterpolateAlpha(t, ref result);
}
