using System.Collections.Generic;
using MW2.Formats;
using UnityEngine;

namespace MW2
{
    /// <summary>
    /// Four-step distance switch for a map mesh. On every frame,
    /// <see cref="UpdateAll"/> picks a step from the distance to the camera
    /// and the focal length (see <see cref="PolyModel.SelectLod"/>).
    /// </summary>
    public sealed class Mw2SceneLod : MonoBehaviour
    {
        /// <summary>One renderer per MSHs record of the group.</summary>
        public Renderer[] Renderers;

        /// <summary>Assigned step index (0 = near) per renderer.</summary>
        public int[] RendererSteps;

        /// <summary>Distances at which steps 1..3 begin.</summary>
        public float[] Thresholds;

        /// <summary>Group centre in renderer-local space.</summary>
        public Vector3 LocalCentre;

        /// <summary>
        /// Registry of enabled groups that UpdateAll walks each frame.
        /// </summary>
        private static readonly List<Mw2SceneLod> Active = new();
        private int _shown = -1;

        private void OnEnable()
        {
            Active.Add(this);
            // Forgets the last step so the first Show after enabling applies its step even if it
            // equals the one shown before disabling.
            _shown = -1;
        }

        private void OnDisable() => Active.Remove(this);

        /// <summary>Switches every active group of this camera.</summary>
        public static void UpdateAll(Camera cam, float focalScale)
        {
            var position = cam.transform.position;
            var view = cam.transform.forward;
            // Runs backwards so RemoveAt on a destroyed entry does not skip the next one.
            for (var i = Active.Count - 1; i >= 0; i--)
            {
                var lod = Active[i];
                // A destroyed Unity object compares equal to null while its reference is still
                // listed.
                if (lod == null) { Active.RemoveAt(i); continue; }
                var world = lod.transform.TransformPoint(lod.LocalCentre);
                // Depth along the view axis, not straight-line distance, so groups at the screen
                // edge switch with those in the centre.
                var depth = Vector3.Dot(world - position, view);
                // Dividing by 0.01 scales scene depth up by 100 before the threshold test: a depth
                // of 2.5 is passed as 250.
                lod.Show(PolyModel.SelectLod(lod.Thresholds, depth / 0.01f, focalScale));
            }
        }

        /// <summary>Shows exactly the renderers of <paramref name="step"/>.</summary>
        public void Show(int step)
        {
            // An unchanged step touches no renderer; a null Renderers array shows nothing.
            if (step == _shown || Renderers == null) { return; }
            _shown = step;
            for (var i = 0; i < Renderers.Length; i++)
            {
                // RendererSteps must be at least as long as Renderers.
                if (Renderers[i] != null) { Renderers[i].forceRenderingOff = RendererSteps[i] != step; }
            }
        }
    }
}
