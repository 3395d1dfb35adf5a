/*
 * Animates this object's mesh by cycling a list of material words through its face ranges,
 * rewriting per-vertex colors and the uv2 material ids. Start checks that the arrays line up with
 * each other and with the mesh, and disables the component on any mismatch. Update advances a tick
 * clock and calls Apply only when the step changes. Apply rewrites every face range and uploads
 * both arrays.
 */
using UnityEngine;
using MW2.Formats;

namespace MW2
{
    /// <summary>Cycles one imported visual slot's MW2 material word through per-face colors.</summary>
    [RequireComponent(typeof(MeshFilter))]
    public sealed class Mw2MaterialTask : MonoBehaviour
    {
        public ushort[] Materials;
        public Color32[] MaterialColors;
        public int[] FaceStarts, FaceLengths;
        // Ticks per material step; the task clock runs at 181 ticks a second.
        public int PeriodTicks = 1;
        public int[] VertexIndices;
        public Color32[] Palette;
        private Mesh _mesh;
        private Color32[] _colors;
        private Vector2[] _materialIds;
        private double _ticks;
        private int _phase = -1;
        void Start()
        {
            if (Materials == null || Materials.Length == 0 || FaceStarts == null || FaceLengths == null ||
                FaceStarts.Length != FaceLengths.Length || MaterialColors == null || MaterialColors.Length != Materials.Length)
            { enabled = false; return; }
            // Reading mesh rather than sharedMesh gives this object its own mesh instance, so the
            // rewrites do not change the shared asset.
            _mesh = GetComponent<MeshFilter>().mesh;
            _colors = _mesh.colors32; _materialIds = _mesh.uv2;
            if (_colors.Length != _mesh.vertexCount || _materialIds.Length != _mesh.vertexCount)
            { enabled = false; return; }
            Apply(0);
        }
        void Update()
        {
            // Advance the 181 Hz task clock.
            _ticks += Time.deltaTime * 181;
            // The clock is truncated and divided by the period, which is clamped to at least 1 so
            // zero or negative values cannot divide by zero; with PeriodTicks 3, four materials
            // and 10 ticks, 10/3 = 3 and 3 % 4 = 3.
            int next = (int)((long)_ticks / Mathf.Max(1, PeriodTicks) % Materials.Length);
            if (next != _phase) Apply(next);
        }
        void Apply(int phase)
        {
            for (int task = 0; task < FaceStarts.Length; task++)
            {
                // Each range runs its index steps ahead of the phase; with three materials at
                // phase 2, range 0 uses slot 2 and range 1 uses slot 0.
                int slot = (phase + task) % Materials.Length;
                ushort word = Materials[slot];
                var id = PolyMeshBuilder.MaterialId(word, null);
                // Words of type 4 take each vertex's color from the palette when one is supplied.
                bool texterrain = word >> 12 == 4 && VertexIndices != null && Palette != null;
                for (int i = FaceStarts[task]; i < FaceStarts[task] + FaceLengths[task]; i++)
                {
                    // Vertices past the end of VertexIndices fall back to the slot's flat color.
                    if (texterrain && i < VertexIndices.Length)
                    {
                        int pixel = VertexIndices[i];
                        _colors[i] = Palette[pixel];
                        _materialIds[i] = new Vector2(pixel, word >> 8);
                    }
                    else
                    {
                        _colors[i] = MaterialColors[slot];
                        _materialIds[i] = id;
                    }
                }
            }
            // Recording the phase lets Update skip Apply until the step changes.
            _mesh.colors32 = _colors; _mesh.uv2 = _materialIds; _phase = phase;
        }
    }
}
