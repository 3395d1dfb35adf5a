// Stand-in for Unity: Physics, ray queries against the scene's colliders (no simulation).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Ray queries. A query tests every enabled collider on an active GameObject whose layer is in
    /// layerMask, skipping triggers when asked to, and reads each Transform as it is at that moment.
    /// </summary>
    public class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = ~0;

        /// <summary>Whether queries with QueryTriggerInteraction.UseGlobal report triggers.</summary>
        public static bool queriesHitTriggers { get; set; } = true;

        /// <summary>Queries read transforms as they are, so there is nothing to sync: a no-op.</summary>
        public static void SyncTransforms()
        {
        }

        /// <summary>The nearest hit along the ray within maxDistance; false when there is none.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = Collect(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = default(RaycastHit);
            if (hits.Count == 0)
            {
                return false;
            }
            RaycastHit nearest = hits[0];
            for (int i = 1; i < hits.Count; i++)
            {
                if (hits[i].distance < nearest.distance)
                {
                    nearest = hits[i];
                }
            }
            hitInfo = nearest;
            return true;
        }

        /// <summary>Whether anything is hit along the ray within maxDistance.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Raycast(origin, direction, out RaycastHit _, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        }

        /// <summary>Every collider hit along the ray within maxDistance (one hit each), nearest first.</summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = Collect(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            SortByDistance(hits);
            return hits.ToArray();
        }

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
        }

        /// <summary>
        /// Stores the hits along the ray in results, at most results.Length of them (the nearest
        /// ones), and returns how many were stored.
        /// </summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            List<RaycastHit> hits = Collect(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            SortByDistance(hits);
            int count = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < count; i++)
            {
                results[i] = hits[i];
            }
            return count;
        }

        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return RaycastNonAlloc(ray.origin, ray.direction, results, maxDistance, layerMask, queryTriggerInteraction);
        }

        private static void SortByDistance(List<RaycastHit> hits)
        {
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
        }

        /// <summary>The hit of every collider that the query may see, in no order.</summary>
        private static List<RaycastHit> Collect(Vector3 origin, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            List<RaycastHit> hits = new List<RaycastHit>();
            if (maxDistance < 0f || float.IsNaN(maxDistance))
            {
                return hits;
            }
            Vector3 dir = direction.normalized;
            if (dir.sqrMagnitude == 0f)
            {
                return hits;
            }
            bool hitTriggers = queryTriggerInteraction == QueryTriggerInteraction.Collide
                || (queryTriggerInteraction == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            List<Collider> all = Collider.s_all;
            all.RemoveAll(c => c._destroyed);
            for (int i = 0; i < all.Count; i++)
            {
                Collider c = all[i];
                if (!c.IsQueryable)
                {
                    continue;
                }
                if ((layerMask & (1 << c._gameObject.layer)) == 0)
                {
                    continue;
                }
                if (c.isTrigger && !hitTriggers)
                {
                    continue;
                }
                if (c.RaycastWorld(origin, dir, maxDistance, out RaycastHit hit))
                {
                    hits.Add(hit);
                }
            }
            return hits;
        }
    }
}
