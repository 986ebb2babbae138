// Stand-in for the Unity engine (UnityEngine Transform): the transform hierarchy with local and world placement composed through the parents.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum Space
    {
        World = 0,
        Self = 1,
    }

    /// <summary>
    /// Position, rotation and scale of a GameObject relative to its parent. World values are composed
    /// through the parent chain (negative scales included); world rotation is the product of the local
    /// rotations, as the engine reports it.
    /// </summary>
    public class Transform : Component
    {
        private Vector3 m_LocalPosition = Vector3.zero;
        private Quaternion m_LocalRotation = Quaternion.identity;
        private Vector3 m_LocalScale = Vector3.one;
        private Transform m_Parent;
        private readonly List<Transform> m_Children = new List<Transform>();

        internal Transform()
        {
        }

        /// <summary>Takes over place, parent and children of the transform it replaces.</summary>
        internal void CopyFrom(Transform other)
        {
            m_LocalPosition = other.m_LocalPosition;
            m_LocalRotation = other.m_LocalRotation;
            m_LocalScale = other.m_LocalScale;
            hasChanged = other.hasChanged;
            m_Parent = other.m_Parent;
            if (m_Parent != null)
            {
                int i = m_Parent.m_Children.IndexOf(other);
                m_Parent.m_Children[i] = this;
            }
            foreach (Transform child in other.m_Children)
            {
                child.m_Parent = this;
                m_Children.Add(child);
            }
            other.m_Children.Clear();
            other.m_Parent = null;
        }

        public bool hasChanged { get; set; } = true;

        internal List<Transform> ChildrenSnapshot() => new List<Transform>(m_Children);

        private void MarkChanged()
        {
            hasChanged = true;
            foreach (Transform child in m_Children)
            {
                child.MarkChanged();
            }
            OnPlacementChanged();
        }

        /// <summary>Hook for RectTransform.</summary>
        internal virtual void OnPlacementChanged()
        {
        }

        public Vector3 localPosition
        {
            get => m_LocalPosition;
            set
            {
                m_LocalPosition = value;
                MarkChanged();
            }
        }

        public Quaternion localRotation
        {
            get => m_LocalRotation;
            set
            {
                m_LocalRotation = value.Normalized();
                MarkChanged();
            }
        }

        public Vector3 localScale
        {
            get => m_LocalScale;
            set
            {
                m_LocalScale = value;
                MarkChanged();
            }
        }

        public Transform parent => m_Parent;

        public int childCount => m_Children.Count;

        public Transform GetChild(int index)
        {
            if (index < 0 || index >= m_Children.Count)
            {
                // An index outside the children throws ArgumentOutOfRangeException in this stub,
                // unlike Unity, which throws a UnityException with this message.
                throw new ArgumentOutOfRangeException(nameof(index), "Transform child out of bounds");
            }
            return m_Children[index];
        }

        public void SetAsFirstSibling()
        {
            // A transform without a parent keeps its place in this stub, unlike Unity, where it
            // moves to the first or last place among the scene's root objects.
            if (m_Parent != null)
            {
                m_Parent.m_Children.Remove(this);
                m_Parent.m_Children.Insert(0, this);
            }
        }

        public void SetAsLastSibling()
        {
            // As with SetAsFirstSibling, a root transform is left where it is here, while Unity
            // reorders it among the scene's root objects.
            if (m_Parent != null)
            {
                m_Parent.m_Children.Remove(this);
                m_Parent.m_Children.Add(this);
            }
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(m_LocalPosition, m_LocalRotation, m_LocalScale);
                return m_Parent == null ? local : m_Parent.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix => Matrix4x4.Inverse(localToWorldMatrix);

        public Vector3 position
        {
            get => m_Parent == null ? m_LocalPosition : m_Parent.localToWorldMatrix.MultiplyPoint3x4(m_LocalPosition);
            set => localPosition = m_Parent == null ? value : m_Parent.worldToLocalMatrix.MultiplyPoint3x4(value);
        }

        public Quaternion rotation
        {
            get => m_Parent == null ? m_LocalRotation : m_Parent.rotation * m_LocalRotation;
            set => localRotation = m_Parent == null ? value : Quaternion.Inverse(m_Parent.rotation) * value;
        }

        /// <summary>World scale as the product of the local scales (exact without rotated skew).</summary>
        internal Vector3 lossyScale => m_Parent == null ? m_LocalScale : Vector3.Scale(m_Parent.lossyScale, m_LocalScale);

        public Vector3 right => rotation * Vector3.right;

        public Vector3 up => rotation * Vector3.up;

        public Vector3 forward => rotation * Vector3.forward;

        public void SetParent(Transform p)
        {
            SetParent(p, true);
        }

        /// <summary>Re-parents; with worldPositionStays the world place is kept, else the local values are.</summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == this)
            {
                return;
            }
            for (Transform t = p; t != null; t = t.m_Parent)
            {
                if (t == this)
                {
                    Debug.LogError("Cannot set the parent: the new parent is a child of this transform.");
                    return;
                }
            }
            Vector3 worldPos = position;
            Quaternion worldRot = rotation;
            Vector3 worldScale = lossyScale;
            if (m_Parent != null)
            {
                m_Parent.m_Children.Remove(this);
            }
            m_Parent = p;
            if (p != null)
            {
                p.m_Children.Add(this);
            }
            if (worldPositionStays)
            {
                m_LocalPosition = p == null ? worldPos : p.worldToLocalMatrix.MultiplyPoint3x4(worldPos);
                m_LocalRotation = p == null ? worldRot : (Quaternion.Inverse(p.rotation) * worldRot).Normalized();
                Vector3 ps = p == null ? Vector3.one : p.lossyScale;
                m_LocalScale = new Vector3(
                    ps.x == 0f ? 0f : worldScale.x / ps.x,
                    ps.y == 0f ? 0f : worldScale.y / ps.y,
                    ps.z == 0f ? 0f : worldScale.z / ps.z);
            }
            MarkChanged();
            if (gameObject != null)
            {
                Lifecycle.RefreshTree(gameObject);
            }
        }

        internal void DetachFromParent()
        {
            if (m_Parent != null)
            {
                m_Parent.m_Children.Remove(this);
                m_Parent = null;
            }
        }

        public Vector3 InverseTransformPoint(Vector3 position) => worldToLocalMatrix.MultiplyPoint3x4(position);

        /// <summary>Rotates a direction (scale ignored).</summary>
        private Vector3 TransformDirection(Vector3 direction) => rotation * direction;

        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

        public void Translate(Vector3 translation, Space relativeTo)
        {
            position += relativeTo == Space.World ? translation : TransformDirection(translation);
        }

        /// <summary>Rotates by angle degrees about the axis taken in local axes.</summary>
        public void Rotate(Vector3 axis, float angle)
        {
            localRotation = m_LocalRotation * Quaternion.AngleAxis(angle, axis);
        }

        /// <summary>Turns the forward axis to the point, world up kept up.</summary>
        public void LookAt(Vector3 worldPosition)
        {
            Vector3 dir = worldPosition - position;
            if (dir.sqrMagnitude > 1e-12f)
            {
                rotation = Quaternion.LookRotation(dir, Vector3.up);
            }
        }
    }
}
