using UnityEngine;

namespace MW2
{
    // Ground height below a point from walkable surfaces: the highest surface
    // within step range wins, else the highest one below the point.
    public static class Mw2Ground
    {
        const float Units = 0.01f;
        static RaycastHit[] s_hits = new RaycastHit[32];

        // Cast straight down from well above the point, collecting every hit.
        public static float Height(Vector3 point)
        {
            var nearest = float.NegativeInfinity;
            var best = float.NegativeInfinity;
            var origin = new Vector3(point.x,
                Mathf.Max(point.y, 0f) + 100f + 1000f, point.z);
            int hits;
            // A full buffer may have dropped hits, so the buffer is doubled and the cast repeated
            // until the hits fit with room to spare.
            while ((hits = Physics.RaycastNonAlloc(origin, Vector3.down,
                       s_hits, origin.y + 20000f, Mw2HitPart.MovementMask,
                       QueryTriggerInteraction.Ignore)) >= s_hits.Length)
                System.Array.Resize(ref s_hits, s_hits.Length * 2);
            var slopeLimit = 10f;  // step range above and below the point
            for (var i = 0; i < hits; i++)
            {
                var hit = s_hits[i];
                var surface = hit.collider.GetComponentInParent<Mw2Surface>();
                if (surface == null || !surface.Walkable) continue;
                var height = hit.point.y;
                // Nearest is the highest walkable surface strictly below the point.
                if (height < point.y && height > nearest) nearest = height;
                // This is a strict ±10 window, so a point at 5 accepts surfaces between -5 and 15.
                // The highest of these wins, even one above the point.
                if (point.y < height + slopeLimit && height - slopeLimit < point.y &&
                    height > best) best = height;
            }
            if (!float.IsNegativeInfinity(best)) return best;
            if (!float.IsNegativeInfinity(nearest)) return nearest;
            return 0f;  // no walkable ground
        }

    }
}
