using System;
using System.Collections.Generic;
using UnityEngine;

namespace MW2
{
    /// <summary>Main-camera LOD switching: the nearest mech gets full detail, the next two a reduced
    /// level, the rest go by distance; mechs in the cockpit, destroyed mechs and MaxMechDetail are fixed.</summary>
    public class Mw2LodSwitcher : MonoBehaviour
    {
        private readonly List<(Mw2LodGroup g, int lod, float dist)> _units = new();

        // The group list is refreshed every two seconds rather than every frame.
        private Mw2LodGroup[] _groups;
        private float _groupsTime = -1;

        private void LateUpdate()
        {
            var cam = Camera.main;
            if (cam == null) return;
            // Thresholds grow as the view narrows. At 60° FOV and aspect 16/9: 1/(0.577×1.778) ≈
            // 0.97, so near ≈ 1460 cm.
            float smallLod1 = 1 / (Mathf.Tan(cam.fieldOfView * Mathf.Deg2Rad * 0.5f) * cam.aspect);
            float near = smallLod1 * 1500;
            float high = smallLod1 * 13000;
            float mid = smallLod1 * 21200;
            Mw2SceneLod.UpdateAll(cam, smallLod1);
            _units.Clear();
            int nearest = -1, second = -1, third = -1;
            // Only mechs horizontally closer than near can rank. Ranks shift down only when a new
            // closest one is found.
            float best = near;
            // Refreshed on unscaled time, so new groups can wait up to two seconds, and destroyed
            // ones show up as null.
            if (_groups == null || Time.unscaledTime - _groupsTime > 2) { _groups = UnityEngine.Object.FindObjectsByType<Mw2LodGroup>(FindObjectsSortMode.None); _groupsTime = Time.unscaledTime; }
            foreach (var lods in _groups)
            {
                if (lods == null) continue;
                int i = _units.Count;
                // 4 becomes Show(5), which is clamped to the coarsest level present.
                if (lods.TryGetComponent(out Mw2Cockpit cockpit) && cockpit.InCockpit)
                    _units.Add((lods, 4, 0));
                else if (Mw2ModRules.Current.MaxMechDetail)
                    _units.Add((lods, 0, 0));
                else if (lods.TryGetComponent(out Mw2MechCombat combatState) && combatState.Destroyed)
                    // A destroyed AI mech stays visible but never spends LOD1/LOD2 budget near the player.
                    _units.Add((lods, combatState.IsPlayer ? 0 : 1, 0));
                else
                {
                    var rel = lods.transform.position - cam.transform.position;
                    // Distance in centimetres.
                    float dist = rel.magnitude / 0.01f;
                    // Ranking uses horizontal distance; the thresholds use full 3D distance.
                    float horiz = new Vector2(rel.x, rel.z).magnitude / 0.01f;
                    _units.Add((lods, -2, dist));
                    if (horiz < best) { best = horiz; third = second; second = nearest; nearest = i; }
                }
            }
            int lod1Used = 0;
            for (int i = 0; i < _units.Count; i++)
            {
                var (lods, lod, dist) = _units[i];
                // Because && binds tighter, the second-ranked mech always gets level 1, and the
                // third only within high.
                if (lod == -2)
                {
                    if (i == nearest && dist < near) lod = 0;
                    else if (i == second || i == third && dist < high) { lod1Used++; lod = 1; }
                    else if ((second == -1 || third == -1) && dist < high && lod1Used < 3) { lod1Used++; lod = 1; }
                    else lod = dist < mid ? 2 : 3;
                }
                // lod here is 0-based, while Show takes 1-based levels.
                lods.Show(lod + 1);
            }
        }
    }
}
