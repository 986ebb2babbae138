internal class LineSegment2 { internal UnityEngine.Vector3 Start; internal UnityEngine.Vector3 End;
    /// <summary>
    /// Unity's Vector3.Lerp clamps t to 0..1, so the written point always lies on the segment.
    /// </summary>
    internal void LerpPosition1(float t, ref UnityEngine.Vector3 result)
    { result = UnityEngine.Vector3.Lerp(Start, End, t); }
    /// <summary>
    /// Projects point onto the line through Start and End. For Start (0,0,0), End (2,0,0) and point
    /// (3,1,0), t is 6/4 = 1.5, which clamping limits to 1, giving (2,0,0).
    /// </summary>
    internal UnityEngine.Vector3 ProjectOntoSegment(UnityEngine.Vector3 point, bool clampToSegment, UnityEngine.Vector3 result)
    { UnityEngine.Vector3 toPoint = point - Start; UnityEngine.Vector3 direction = End - Start; float lengthSquared = UnityEngine.Vector3.Dot(direction, direction); float t = UnityEngine.Vector3.Dot(direction, toPoint) / lengthSquared; if (clampToSegment) { t = UnityEngine.Mathf.Clamp(t, 0f, 1f); } result = direction * t + Start; return result; }
internal LineSegment2(UnityEngine.Vector3 Start, UnityEngine.Vector3 End) { this.Start = Start; this.End = End; } }
