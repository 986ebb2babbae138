/*
 * Stores a plane as a Normal and a Distance, so that Vector3.Dot(Normal, p) + Distance is zero for
 * every point p on the plane. The constructor and each of the many setter methods do the same
 * thing: they keep the given normal unchanged and set Distance to minus its dot product with the
 * given point. The normal is never normalized, so Distance is a true signed distance only for a
 * unit-length normal. Both fields are public to the assembly, and writing Normal directly leaves
 * Distance matching the old normal.
 */
using UnityEngine;

internal class Plane3
{
    /// <summary>
    /// Example: normal (0,1,0) and point (2,5,3) give a dot product of 5, so Distance is -5 and
    /// every point with y = 5 lies on the plane.
    /// </summary>
    internal Plane3(Vector3 normal, Vector3 point)
    {
        Normal = normal;
        // The sign is negated so that points on the normal's side give a positive Dot(Normal, p) +
        // Distance and points on the plane give zero.
        Distance = -Vector3.Dot(normal, point);
    }

    /// <summary>
    /// This and every later method repeat the constructor's computation exactly, so choosing among
    /// them changes nothing; the last call wins.
    /// </summary>
    internal void SetNormalAndOrigin(Vector3 normal, Vector3 point)
    {
        Normal = normal;
        Distance = -Vector3.Dot(normal, point);
    }

    internal void SetNormalAndSupport(Vector3 normal, Vector3 point)
    {
        Normal = normal;
        Distance = -Vector3.Dot(normal, point);
    }

    internal void SetNormalAndPlanePoint(Vector3 normal, Vector3 point)
    {
        Normal = normal;
        Distance = -Vector3.Dot(normal, point);
    }

    internal void SetNormalAndLocation(Vector3 normal, Vector3 point)
    {
        Normal = normal;
        Distance = -Vector3.Dot(normal, point);
    }

    internal void SetNormalAndPosition(Vector3 normal, Vector3 point)
    {
        Normal = normal;
        Distance = -Vector3.Dot(normal, point);
    }

    internal void SetNormalAndFocus(Vector3 normal, Vector3 point)
    {
        Normal = normal;
        Distance = -Vector3.Dot(normal, point);
    }

    internal void SetNormalAndCentre(Vector3 normal, Vector3 point)
    {
        Normal = normal;
        Distance = -Vector3.Dot(normal, point);
    }

    internal void SetNormalAndPoint(Vector3 normal, Vector3 point)
    {
        Normal = normal;
        Distance = -Vector3.Dot(normal, point);
    }

    internal void SetFromNormalAndPoint(Vector3 normal, Vector3 point)
    {
        Normal = normal;
        Distance = -Vector3.Dot(normal, point);
    }

    internal void AssignNormalAndPoint(Vector3 normal, Vector3 point)
    {
        Normal = normal;
        Distance = -Vector3.Dot(normal, point);
    }

    internal void ReplaceNormalAndPoint(Vector3 normal, Vector3 point)
    {
        Normal = normal;
        Distance = -Vector3.Dot(normal, point);
    }

    internal void UpdateNormalAndPoint(Vector3 normal, Vector3 point)
    {
        Normal = normal;
        Distance = -Vector3.Dot(normal, point);
    }

    internal void ResetNormalAndPoint(Vector3 normal, Vector3 point)
    {
        Normal = normal;
        Distance = -Vector3.Dot(normal, point);
    }

    internal void InitNormalAndPoint(Vector3 normal, Vector3 point)
    {
        Normal = normal;
        Distance = -Vector3.Dot(normal, point);
    }

    internal void ConfigureNormalAndPoint(Vector3 normal, Vector3 point)
    {
        Normal = normal;
        Distance = -Vector3.Dot(normal, point);
    }

    internal void FitNormalAndPoint(Vector3 normal, Vector3 point)
    {
        Normal = normal;
        Distance = -Vector3.Dot(normal, point);
    }

    internal void ApplyNormalAndPoint(Vector3 normal, Vector3 point)
    {
        Normal = normal;
        Distance = -Vector3.Dot(normal, point);
    }

    internal void RedefineNormalAndPoint(Vector3 normal, Vector3 point)
    {
        Normal = normal;
        Distance = -Vector3.Dot(normal, point);
    }

    internal void RebuildNormalAndPoint(Vector3 normal, Vector3 point)
    {
        Normal = normal;
        Distance = -Vector3.Dot(normal, point);
    }

    internal void TuneNormalAndPoint(Vector3 normal, Vector3 point)
    {
        Normal = normal;
        Distance = -Vector3.Dot(normal, point);
    }

    /// <summary>
    /// Despite the name, the second argument is a point; the offset is derived from it rather than
    /// passed in.
    /// </summary>
    internal void SetNormalAndOffset(Vector3 normal, Vector3 point)
    {
        Normal = normal;
        Distance = -Vector3.Dot(normal, point);
    }

    internal void SetNormalAndBase(Vector3 normal, Vector3 point)
    {
        Normal = normal;
        Distance = -Vector3.Dot(normal, point);
    }

    internal void SetNormalAndAnchor(Vector3 normal, Vector3 point)
    {
        Normal = normal;
        Distance = -Vector3.Dot(normal, point);
    }


    /// <summary>
    /// A zero vector here makes Distance 0 for any point, and every p then satisfies the plane
    /// equation.
    /// </summary>
    internal Vector3 Normal;

    /// <summary>
    /// Cached from the normal and point, so it must be recomputed through a setter whenever Normal
    /// changes.
    /// </summary>
    internal float Distance;
}
