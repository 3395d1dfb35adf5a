// Stand-in for Unity: Transform, the place of a GameObject (local position, rotation and scale
// relative to its parent) and the hierarchy of parents and children.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Whether a rotation is about the object's own axes or the world's.</summary>
    public enum Space
    {
        World = 0,
        Self = 1,
    }

    /// <summary>
    /// Position, rotation and scale of a GameObject, kept relative to the parent. World values go
    /// through the parents: a point is scaled, then rotated, then moved, at each level.
    /// </summary>
    public class Transform : Component, IEnumerable
    {
        /// <summary>Transforms without a parent, in the order they became roots.</summary>
        internal static readonly List<Transform> s_roots = new List<Transform>();

        internal Transform _parent;
        internal readonly List<Transform> _children = new List<Transform>();
        private Vector3 _localPosition = Vector3.zero;
        private Quaternion _localRotation = Quaternion.identity;
        private Vector3 _localScale = Vector3.one;

        internal Transform()
        {
        }

        /// <summary>The parent, or null at the root.</summary>
        public Transform parent
        {
            get { return _parent; }
        }

        /// <summary>How many children this Transform has.</summary>
        public int childCount
        {
            get { return _children.Count; }
        }

        /// <summary>Position relative to the parent.</summary>
        public Vector3 localPosition
        {
            get { return _localPosition; }
            set { _localPosition = value; }
        }

        /// <summary>Rotation relative to the parent.</summary>
        public Quaternion localRotation
        {
            get { return _localRotation; }
            set { _localRotation = value; }
        }

        /// <summary>Scale relative to the parent.</summary>
        public Vector3 localScale
        {
            get { return _localScale; }
            set { _localScale = value; }
        }

        /// <summary>Position in the world.</summary>
        public Vector3 position
        {
            get { return (object)_parent == null ? _localPosition : _parent.TransformPoint(_localPosition); }
            set { _localPosition = (object)_parent == null ? value : _parent.InverseTransformPoint(value); }
        }

        /// <summary>Rotation in the world.</summary>
        public Quaternion rotation
        {
            get { return (object)_parent == null ? _localRotation : _parent.rotation * _localRotation; }
            set { _localRotation = (object)_parent == null ? value : Quaternion.Inverse(_parent.rotation) * value; }
        }

        /// <summary>The world rotation as Euler angles in degrees, each in [0, 360).</summary>
        public Vector3 eulerAngles
        {
            get { return rotation.eulerAngles; }
        }

        /// <summary>The world scale, the product of the local scales up the hierarchy (exact without skew).</summary>
        public Vector3 lossyScale
        {
            get
            {
                Vector3 s = _localScale;
                for (Transform p = _parent; (object)p != null; p = p._parent)
                {
                    s = Multiply(s, p._localScale);
                }
                return s;
            }
        }

        /// <summary>The object's forward (blue) axis in the world.</summary>
        public Vector3 forward
        {
            get { return rotation * Vector3.forward; }
        }

        /// <summary>The object's right (red) axis in the world.</summary>
        public Vector3 right
        {
            get { return rotation * Vector3.right; }
        }

        /// <summary>The object's up (green) axis in the world.</summary>
        public Vector3 up
        {
            get { return rotation * Vector3.up; }
        }

        /// <summary>The matrix from this object's local space to the world: the parents' matrices times this one's TRS.</summary>
        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 m = Matrix4x4.TRS(_localPosition, _localRotation, _localScale);
                return (object)_parent == null ? m : _parent.localToWorldMatrix * m;
            }
        }

        /// <summary>The matrix from the world to this object's local space (the inverse of localToWorldMatrix).</summary>
        public Matrix4x4 worldToLocalMatrix
        {
            get { return localToWorldMatrix.inverse; }
        }

        /// <summary>Turns a point from this object's local space into the world.</summary>
        public Vector3 TransformPoint(Vector3 position)
        {
            Transform t = this;
            Vector3 p = position;
            while ((object)t != null)
            {
                p = t._localRotation * Multiply(t._localScale, p) + t._localPosition;
                t = t._parent;
            }
            return p;
        }

        /// <summary>Turns a world point into this object's local space.</summary>
        public Vector3 InverseTransformPoint(Vector3 position)
        {
            Vector3 p = (object)_parent == null ? position : _parent.InverseTransformPoint(position);
            p = Quaternion.Inverse(_localRotation) * (p - _localPosition);
            return Divide(p, _localScale);
        }

        /// <summary>Sets the world position and rotation together.</summary>
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        /// <summary>Turns the object so that its forward axis points at a world position, with the world's up as up.</summary>
        public void LookAt(Vector3 worldPosition)
        {
            Vector3 dir = worldPosition - position;
            if (dir.sqrMagnitude < 1e-10f)
            {
                return;
            }
            rotation = Quaternion.LookRotation(dir, Vector3.up);
        }

        /// <summary>Rotates by Euler angles (Z, then X, then Y) about the object's own axes or the world's.</summary>
        public void Rotate(Vector3 eulers, Space relativeTo)
        {
            Quaternion q = Quaternion.Euler(eulers.x, eulers.y, eulers.z);
            if (relativeTo == Space.Self)
            {
                _localRotation = _localRotation * q;
            }
            else
            {
                rotation = q * rotation;
            }
        }

        /// <summary>True when this Transform is the given one or lies anywhere below it.</summary>
        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; (object)t != null; t = t._parent)
            {
                if ((object)t == (object)parent)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>The child at an index, in sibling order.</summary>
        public Transform GetChild(int index)
        {
            return _children[index];
        }

        /// <summary>The place of this Transform among its siblings (among the roots when it has no parent).</summary>
        public int GetSiblingIndex()
        {
            return (object)_parent == null ? s_roots.IndexOf(this) : _parent._children.IndexOf(this);
        }

        /// <summary>The child with that name, or a deeper one by a path "a/b"; null when there is none.</summary>
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                if (part.Length == 0)
                {
                    continue;
                }
                Transform next = null;
                foreach (Transform child in t._children)
                {
                    if (child.name == part)
                    {
                        next = child;
                        break;
                    }
                }
                if ((object)next == null)
                {
                    return null;
                }
                t = next;
            }
            return t;
        }

        /// <summary>Sets the parent and keeps the world position, rotation and scale.</summary>
        public void SetParent(Transform p)
        {
            SetParent(p, true);
        }

        /// <summary>
        /// Sets the parent (null for the root). With worldPositionStays the object keeps its place in
        /// the world; without it the local values stay and the world place follows the new parent.
        /// Moving under an inactive parent, or out from under one, sends OnDisable or OnEnable.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if ((object)parent == (object)_parent)
            {
                return;
            }
            if ((object)parent != null && parent.IsChildOf(this))
            {
                Debug.LogError("Cannot make " + name + " a child of its own child " + parent.name);
                return;
            }
            Vector3 worldPos = position;
            Quaternion worldRot = rotation;
            Vector3 worldScale = lossyScale;
            bool wasActive = _gameObject.activeInHierarchy;

            if ((object)_parent != null)
            {
                _parent._children.Remove(this);
            }
            else
            {
                s_roots.Remove(this);
            }
            _parent = parent;
            if ((object)parent != null)
            {
                parent._children.Add(this);
            }
            else
            {
                s_roots.Add(this);
            }

            if (worldPositionStays)
            {
                _localPosition = (object)parent == null ? worldPos : parent.InverseTransformPoint(worldPos);
                _localRotation = (object)parent == null ? worldRot : Quaternion.Inverse(parent.rotation) * worldRot;
                _localScale = (object)parent == null ? worldScale : Divide(worldScale, parent.lossyScale);
            }

            bool isActive = _gameObject.activeInHierarchy;
            if (wasActive && !isActive)
            {
                // OnDisable runs as if the object were still active under its old parent.
                Lifecycle.Deactivate(this);
            }
            else if (!wasActive && isActive)
            {
                Lifecycle.Activate(this);
            }
        }

        /// <summary>Enumerates the children in sibling order (a copy taken when the loop starts).</summary>
        public IEnumerator GetEnumerator()
        {
            return _children.ToArray().GetEnumerator();
        }

        private static Vector3 Multiply(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        }

        /// <summary>Divides component by component; a zero scale gives zero.</summary>
        private static Vector3 Divide(Vector3 a, Vector3 b)
        {
            return new Vector3(b.x == 0f ? 0f : a.x / b.x, b.y == 0f ? 0f : a.y / b.y, b.z == 0f ? 0f : a.z / b.z);
        }
    }
}
