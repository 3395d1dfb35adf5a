// Stand-in for Unity: GL, immediate-mode drawing. Every call is accepted and draws nothing.
namespace UnityEngine
{
    /// <summary>Immediate-mode drawing; there is no graphics device, so every call draws nothing.</summary>
    public sealed class GL
    {
        /// <summary>Begin mode: lines, two vertices each.</summary>
        public const int LINES = 1;

        /// <summary>Begin mode: quads, four vertices each.</summary>
        public const int QUADS = 7;

        /// <summary>The current model-view matrix (kept only).</summary>
        public static Matrix4x4 modelview { get; set; } = Matrix4x4.identity;

        /// <summary>Starts a primitive; nothing is drawn.</summary>
        public static void Begin(int mode)
        {
        }

        /// <summary>Ends a primitive; nothing is drawn.</summary>
        public static void End()
        {
        }

        /// <summary>Sets the colour of the next vertices; nothing is drawn.</summary>
        public static void Color(Color c)
        {
        }

        /// <summary>Adds a vertex; nothing is drawn.</summary>
        public static void Vertex(Vector3 v)
        {
        }

        /// <summary>Adds a vertex; nothing is drawn.</summary>
        public static void Vertex3(float x, float y, float z)
        {
        }

        /// <summary>Sets a pixel projection; nothing is drawn.</summary>
        public static void LoadPixelMatrix()
        {
        }

        /// <summary>Sets the projection matrix; nothing is drawn.</summary>
        public static void LoadProjectionMatrix(Matrix4x4 mat)
        {
        }

        /// <summary>Multiplies the model-view matrix; nothing is drawn.</summary>
        public static void MultMatrix(Matrix4x4 m)
        {
        }

        /// <summary>Saves the matrices; nothing is drawn.</summary>
        public static void PushMatrix()
        {
        }

        /// <summary>Restores the matrices; nothing is drawn.</summary>
        public static void PopMatrix()
        {
        }
    }
}
