/*
 * Simulates falling streaks in a 3×3 grid of emitter cells that follows the main camera. Update
 * steps the particles and spawns new ones, and LateUpdate rebuilds one line mesh from them and
 * submits it with Graphics.DrawMesh. Time is counted in whole ticks at 181 per second, and both
 * motion and spawning scale with the ticks elapsed. Positions are kept in internal units equal to
 * world position divided by Units, and are turned back into world units only when vertices are
 * written. Type 2 adds horizontal drift and draws one streak per particle, while any other Type
 * draws two pale streaks along the velocity.
 */
using UnityEngine;

namespace MW2
{
    /// <summary>
    /// Rain/snow particles around the camera, drawn each frame with DrawMesh.
    /// </summary>
    public class Mw2Weather : MonoBehaviour
    {
        /// <summary>
        /// Scale between internal units and world units: 1 world unit is 100 internal units.
        /// </summary>
        private const float Units = 0.01f;
        private const int Emitters = 9;
        /// <summary>
        /// Cap on live particles per emitter list; spawn attempts beyond it are discarded.
        /// </summary>
        private const int Slots = 45;
        public int Type = 1;
        public float Rate = 14f;
        /// <summary>
        /// Internal units per second, because each step applies Velocity * delta / 181. The default
        /// -10000 falls 100 world units per second.
        /// </summary>
        public Vector3 Velocity = new Vector3(0f, -10000f, 0f);
        /// <summary>
        /// One list per emitter cell, indexed the same way as GridX and GridZ.
        /// </summary>
        private readonly System.Collections.Generic.List<Particle>[] _particles =
            new System.Collections.Generic.List<Particle>[Emitters];
        /// <summary>
        /// Fractional spawn count carried over between updates, per emitter.
        /// </summary>
        private readonly float[] _accumulator = new float[Emitters];
        /// <summary>
        /// Tick clock kept as a double so sub-tick time accumulates, with _now holding the last
        /// whole tick processed.
        /// </summary>
        private double _clock;
        private int _now;
        /// <summary>
        /// Scratch buffers that are cleared and refilled on every LateUpdate.
        /// </summary>
        private readonly System.Collections.Generic.List<Vector3> _vertices = new System.Collections.Generic.List<Vector3>();
        private readonly System.Collections.Generic.List<Color> _colors = new System.Collections.Generic.List<Color>();
        private readonly System.Collections.Generic.List<int> _indices = new System.Collections.Generic.List<int>();
        /// <summary>
        /// Created on the first LateUpdate and destroyed in OnDestroy.
        /// </summary>
        private Mesh _mesh;
        private Material _material;

        private void Awake()
        {
            for (int i = 0; i < Emitters; ++i)
                _particles[i] = new System.Collections.Generic.List<Particle>();
        }

        /// <summary>
        /// Random.Range with ints excludes the upper bound, so this returns 0..n-1, and 0 when n is
        /// zero or negative.
        /// </summary>
        private static int RandomInt(int n) => n > 0 ? Random.Range(0, n) : 0;

        private void Update()
        {
            Camera camera = Camera.main;
            if (camera == null)
                return;
            // At 60 fps a frame adds about 3.02 ticks, so delta is usually 3 and occasionally 4.
            _clock += Time.deltaTime * 181.0;
            int now = (int)_clock;
            int delta = now - _now;
            _now = now;
            // Frames shorter than a tick return here, and their time stays in _clock for the next
            // frame.
            if (delta <= 0)
                return;

            // Disabling particles empties every list, so the next LateUpdate builds no vertices
            // and only clears the mesh.
            if (!Mw2Options.Particles)
            {
                foreach (System.Collections.Generic.List<Particle> list in _particles)
                    list.Clear();
                return;
            }

            Vector3 center = camera.transform.position / Units;
            float nearestPlane = camera.farClipPlane / Units;
            for (int i = 0; i < Emitters; ++i)
            {
                System.Collections.Generic.List<Particle> particles = _particles[i];
                // Iterating backwards keeps RemoveAt from skipping the next element.
                for (int j = particles.Count - 1; j >= 0; --j)
                {
                    Particle p = particles[j];
                    // The ground check runs before the move, so a particle that crossed the plane
                    // is still drawn for one frame and removed on the next update.
                    if (p.Position.y <= (Type == 2 ? 0f : 0.0000001f))
                    {
                        particles.RemoveAt(j);
                        continue;
                    }

                    // Particle is a class, so changing p updates the list entry. The y step
                    // subtracts 0..9 of jitter; with velocity -10000 and delta 3 the fall is about
                    // 166 internal units, and a particle spawned at 10000 lands after roughly 181
                    // ticks.
                    p.Position += new Vector3(((p.Velocity.x + p.Drift.x) * delta) / 181f,
                        ((p.Velocity.y - RandomInt(10) + p.Drift.y) * delta) / 181f,
                        ((p.Velocity.z + p.Drift.z) * delta) / 181f);
                }

                // With Rate 14 and delta 3 this adds about 0.23 per update, giving one spawn
                // roughly every four or five updates per emitter.
                _accumulator[i] += delta * (Rate / 181f);
                int count = (int)_accumulator[i];
                if (count == 0)
                    continue;
                // Only the whole part is consumed, and the fraction carries over.
                _accumulator[i] -= count;
                for (int k = 0; k < count; ++k)
                {
                    // Each cell spans ±10000 around its grid offset, so cells spaced 16384 apart
                    // overlap by 3616 along each axis. Height is a fixed y of 10000 and is not
                    // relative to the camera.
                    Vector3 spawnPoint = new Vector3(GridX[i] + RandomInt(20000) - 10000 + center.x, 10000f,
                        GridZ[i] + RandomInt(20000) - 10000 + center.z);
                    // Discarded attempts still count against this update's spawn count.
                    if ((spawnPoint - center).magnitude > nearestPlane ||
                        particles.Count >= Slots)
                        continue;

                    // Each particle keeps the Velocity in force when it spawned, so later changes
                    // affect only new particles.
                    Vector3 velocity = new Vector3(Velocity.x, Velocity.y, Velocity.z);
                    Particle particle = new Particle { Position = spawnPoint, Velocity = velocity };
                    if (Type == 2)
                        particle.Drift = new Vector3(RandomInt(500) - 250, 0f, RandomInt(500) - 250);
                    // With the default velocity the tail is -625 on y. Each offset adds jitter of
                    // -5..4 on x and z and -25..24 on y, and Offset1 sits twice as far along the
                    // tail.
                    Vector3 tail = velocity / 16.0f;
                    particle.Offset0 = tail + new Vector3(RandomInt(10) - 5, RandomInt(50) - 25, RandomInt(10) - 5);
                    particle.Offset1 = tail * 2.0f + new Vector3(RandomInt(10) - 5, RandomInt(50) - 25, RandomInt(10) - 5);
                    particles.Add(particle);
                }
            }
        }

        private void LateUpdate()
        {
            if (_mesh == null)
            {
                _mesh = new Mesh { name = "MW2 weather" };
                // Marked dynamic because the vertex data is replaced every frame.
                _mesh.MarkDynamic();
                // Vertex-coloured material with alpha blending, no culling and no depth writes, in
                // the transparent queue (3000).
                _material = new Material(Shader.Find("Hidden/Internal-Colored"))
                {
                    hideFlags = HideFlags.HideAndDontSave
                };
                _material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                _material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                _material.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
                _material.SetInt("_ZWrite", 0);
                _material.renderQueue = 3000;
            }

            _vertices.Clear();
            _colors.Clear();
            _indices.Clear();
            // Rain streaks are white at alpha 32/255, and Type 2 streaks are opaque grey.
            Color pale = new Color(1f, 1f, 1f, 32f / 255f);
            Color streak = new Color(180f / 255f, 180f / 255f, 180f / 255f, 1f);
            // Appends one segment as two new vertices and indices with no sharing. Scaling by
            // Units converts internal units back to world units.
            void Line(Vector3 a, Vector3 b, Color color)
            {
                _indices.Add(_vertices.Count);
                _vertices.Add(a * Units);
                _colors.Add(color);
                _indices.Add(_vertices.Count);
                _vertices.Add(b * Units);
                _colors.Add(color);
            }
            foreach (System.Collections.Generic.List<Particle> particles in _particles)
            foreach (Particle p in particles)
            {
                if (Type == 2)
                {
                    Vector3 bottom = p.Position + p.Offset0;
                    // A drift of (200, 0, -100) gives a segment of (50, 0, -25) internal units,
                    // which is half a world unit long.
                    Line(bottom, bottom + p.Drift / 4f, streak);
                }
                else
                {
                    Vector3 a = p.Position + p.Offset0;
                    Vector3 b = p.Position + p.Offset1;
                    // Each streak is velocity/16 long, so 6.25 world units for the default
                    // velocity.
                    Line(a, a + p.Velocity / 16f, pale);
                    Line(b, b + p.Velocity / 16f, pale);
                }
            }

            // Cleared before the empty check so that last frame's lines disappear when there are
            // no particles.
            _mesh.Clear();
            if (_vertices.Count == 0)
                return;
            _mesh.SetVertices(_vertices);
            _mesh.SetColors(_colors);
            _mesh.SetIndices(_indices, MeshTopology.Lines, 0, true, 0);
            // Replaces the computed bounds with a 100000-unit box around the world origin so the
            // mesh is not frustum-culled.
            _mesh.bounds = new Bounds(Vector3.zero, Vector3.one * 100000f);
            // DrawMesh renders for a single frame only, so it is issued again on every LateUpdate,
            // with identity transform and layer 0.
            Graphics.DrawMesh(_mesh, Matrix4x4.identity, _material, 0);
        }

        /// <summary>
        /// The mesh and material are created at runtime, so they are destroyed here.
        /// </summary>
        private void OnDestroy()
        {
            if (_mesh != null)
                Destroy(_mesh);
            if (_material != null)
                Destroy(_material);
        }

        /// <summary>
        /// Emitter i uses column i % 3 and row i / 3, with offsets -16384, 0 and 16384.
        /// </summary>
        private static readonly float[] GridX = { -16384f, 0f, 16384f, -16384f, 0f, 16384f, -16384f, 0f, 16384f };
        private static readonly float[] GridZ = { -16384f, -16384f, -16384f, 0f, 0f, 0f, 16384f, 16384f, 16384f };
        private sealed class Particle
        {
            public Vector3 Position;
            public Vector3 Velocity;
            public Vector3 Drift;
            public Vector3 Offset0;
            public Vector3 Offset1;
        }
    }
}
