// Stand-in for Unity: Collider, the base of the shapes that physics queries test.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// A shape for physics queries. Every collider made is known to Physics; a query tests each one
    /// that is enabled, on an active GameObject and not destroyed, reading its Transform as it is now.
    /// </summary>
    public class Collider : Component
    {
        /// <summary>Every collider made so far; destroyed ones are dropped by the next query.</summary>
        internal static readonly List<Collider> s_all = new List<Collider>();

        [SerializeField] private bool m_Enabled = true;
        [SerializeField] private bool m_IsTrigger;

        public Collider()
        {
            s_all.Add(this);
        }

        /// <summary>Whether the collider takes part in physics queries.</summary>
        public bool enabled
        {
            get { return m_Enabled; }
            set { m_Enabled = value; }
        }

        /// <summary>A trigger is skipped by queries with QueryTriggerInteraction.Ignore.</summary>
        public bool isTrigger
        {
            get { return m_IsTrigger; }
            set { m_IsTrigger = value; }
        }

        /// <summary>True while the collider is in the physics world: enabled, live and on an active GameObject.</summary>
        internal bool IsQueryable
        {
            get
            {
                GameObject go = _gameObject;
                return m_Enabled && !_destroyed && (object)go != null && !go._destroyed && go.activeInHierarchy;
            }
        }

        /// <summary>The world-space axis-aligned box around the shape; an empty box at the origin when disabled or inactive.</summary>
        public Bounds bounds
        {
            get
            {
                if (!IsQueryable)
                {
                    return new Bounds(Vector3.zero, Vector3.zero);
                }
                return ComputeWorldBounds();
            }
        }

        /// <summary>
        /// Casts a ray against this collider alone (layers and the trigger flag do not matter); a ray
        /// that starts inside a box or sphere does not hit it.
        /// </summary>
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default(RaycastHit);
            if (!IsQueryable || maxDistance < 0f)
            {
                return false;
            }
            Vector3 direction = ray.direction;
            if (direction.sqrMagnitude == 0f)
            {
                return false;
            }
            return RaycastWorld(ray.origin, direction, maxDistance, out hitInfo);
        }

        /// <summary>The world box around the shape, for an enabled collider.</summary>
        internal virtual Bounds ComputeWorldBounds()
        {
            return new Bounds(transform.position, Vector3.zero);
        }

        /// <summary>
        /// The ray test in world space: origin, a unit direction and the longest distance. A hit
        /// fills point, normal (facing the ray), distance and this collider.
        /// </summary>
        internal virtual bool RaycastWorld(Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit)
        {
            hit = default(RaycastHit);
            return false;
        }
    }
}
