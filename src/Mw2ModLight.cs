namespace MW2
{
    using System.Collections.Generic;
    using UnityEngine;

    /// <summary>
    /// A light a weapon of a mod lights things with, of any colour,
    /// brighter or dimmer and over a different length than the world
    /// puts out.
    ///
    /// The lights that are on are handed to the shaders once a frame
    /// as global arrays, the nearest to the camera first when there
    /// are more than fit.
    /// </summary>
    public class Mw2ModLight : MonoBehaviour
    {
        public Color Color = Color.white;

        /// <summary>
        /// The strength once in full, times the colour.
        /// </summary>
        public float Intensity = 1f;

        /// <summary>
        /// How far it shows.
        /// </summary>
        public float Range = 10f;

        /// <summary>
        /// How long this light goes on before it is taken away, fading
        /// over that time; 0 for always.
        /// </summary>
        public float Life;

        /// <summary>
        /// The most lights handed to the shaders at once. The global arrays are always set at this
        /// full length, and the count says how many to read.
        /// </summary>
        private const int Max = 16;

        private static readonly List<Mw2ModLight> s_lights = new List<Mw2ModLight>();
        private static readonly Vector4[] s_positions = new Vector4[Max];
        private static readonly Vector4[] s_colors = new Vector4[Max];

        private static int s_frame = -1;
        /// <summary>
        /// Starts true, so the first Push with no lights still sets the count to zero once.
        /// </summary>
        private static bool s_pushedAny = true;

        private float _age;

        private void OnEnable()
        {
            // Keeps the same light from being listed twice.
            if (!s_lights.Contains(this))
            {
                s_lights.Add(this);
            }
        }

        private void OnDisable()
        {
            s_lights.Remove(this);

            // The last one going out clears the globals.
            if (s_lights.Count == 0)
            {
                // Disabled lights run no LateUpdate, so without this the last light's values would
                // stay on the shaders.
                Push();
            }
        }

        private void Update()
        {
            if (Life <= 0f)
            {
                return;
            }

            _age += Time.deltaTime;
            if (_age >= Life)
            {
                Destroy(gameObject);
            }
        }

        private void LateUpdate()
        {
            // Once a frame, by whichever light gets here first.
            if (s_frame == Time.frameCount)
            {
                return;
            }

            s_frame = Time.frameCount;
            Push();
        }

        /// <summary>
        /// How strong it is right now: fading out over its life, if it
        /// has one.
        /// </summary>
        private float Strength
        {
            get
            {
                if (Life <= 0f)
                {
                    return Intensity;
                }

                // Example: with Life 2, a light 0.5 s old shines at 75% of Intensity.
                return Intensity * Mathf.Clamp01(1f - _age / Life);
            }
        }

        private static void Push()
        {
            if (s_lights.Count == 0 && !s_pushedAny)
            {
                return;
            }

            // With more lights than fit, the nearest to the camera
            // are the ones passed on.
            Camera cam = Camera.main;
            Vector3 eye = cam != null ? cam.transform.position : Vector3.zero;

            if (s_lights.Count > Max)
            {
                // Sorts only when over Max, and reorders s_lights itself.
                s_lights.Sort((a, b) => (a.transform.position - eye).sqrMagnitude
                    .CompareTo((b.transform.position - eye).sqrMagnitude));
            }

            int n = 0;
            foreach (Mw2ModLight l in s_lights)
            {
                if (l == null)
                {
                    continue;
                }

                if (n >= Max)
                {
                    break;
                }

                Vector3 pos = l.transform.position;
                // The fourth value carries the range, at least 0.01.
                s_positions[n] = new Vector4(pos.x, pos.y, pos.z,
                    Mathf.Max(l.Range, 0.01f));

                float s = l.Strength;
                // The colour is multiplied by the current strength here, so the shader gets one
                // value per light.
                s_colors[n] = new Vector4(
                    l.Color.r * s, l.Color.g * s, l.Color.b * s, 1f);

                n++;
            }

            // Entries past n keep what they last held. Only the count tells them apart.
            Shader.SetGlobalVectorArray("_Mw2ExtraLightPos", s_positions);
            Shader.SetGlobalVectorArray("_Mw2ExtraLightColor", s_colors);
            Shader.SetGlobalFloat("_Mw2ExtraLightCount", n);

            s_pushedAny = n > 0;
        }
    }
}
