// Stand-in for Unity: Camera, a view into the world. Its settings are kept and its projection maths
// are real; it renders nothing.
using System;

namespace UnityEngine
{
    /// <summary>What a camera clears its target to before drawing.</summary>
    public enum CameraClearFlags
    {
        Skybox = 1,
        Color = 2,
        SolidColor = 2,
        Depth = 3,
        Nothing = 4,
    }

    /// <summary>
    /// A camera: keeps its view settings and projects points with Unity's conventions (the camera
    /// looks down +Z of its transform, screen pixel (0, 0) is the bottom-left corner). Draws nothing.
    /// </summary>
    public sealed class Camera : Behaviour
    {
        /// <summary>A handler of a camera's rendering events.</summary>
        public delegate void CameraCallback(Camera cam);

        /// <summary>Called before any camera renders.</summary>
        public static CameraCallback onPreRender;

        /// <summary>Called after any camera has rendered.</summary>
        public static CameraCallback onPostRender;

        private float? _aspect;

        /// <summary>
        /// The first enabled camera on an active GameObject tagged "MainCamera", or null.
        /// </summary>
        public static Camera main
        {
            get
            {
                foreach (Camera c in FindObjectsByType<Camera>(FindObjectsSortMode.None))
                {
                    if (c.enabled && c.gameObject.tag == "MainCamera")
                    {
                        return c;
                    }
                }
                return null;
            }
        }

        /// <summary>The camera that is rendering now; null outside rendering.</summary>
        public static Camera current { get; internal set; }

        /// <summary>True for an orthographic projection, false for a perspective one.</summary>
        public bool orthographic { get; set; }

        /// <summary>Half the view's height in world units when orthographic.</summary>
        public float orthographicSize { get; set; } = 5f;

        /// <summary>What the camera clears to before drawing.</summary>
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;

        /// <summary>The colour cleared to with SolidColor.</summary>
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);

        /// <summary>Vertical field of view in degrees.</summary>
        public float fieldOfView { get; set; } = 60f;

        /// <summary>Distance of the near clipping plane.</summary>
        public float nearClipPlane { get; set; } = 0.3f;

        /// <summary>Distance of the far clipping plane.</summary>
        public float farClipPlane { get; set; } = 1000f;

        /// <summary>Layers the camera draws, one bit per layer.</summary>
        public int cullingMask { get; set; } = -1;

        /// <summary>Draw order among cameras.</summary>
        public float depth { get; set; }

        /// <summary>Where on the screen (or target) the camera draws, in 0..1 of its size.</summary>
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);

        /// <summary>The texture drawn into instead of the screen, or null.</summary>
        public RenderTexture targetTexture { get; set; }

        /// <summary>Width in pixels of the camera's part of its target.</summary>
        public int pixelWidth
        {
            get { return (int)(TargetWidth * rect.width); }
        }

        /// <summary>Height in pixels of the camera's part of its target.</summary>
        public int pixelHeight
        {
            get { return (int)(TargetHeight * rect.height); }
        }

        private int TargetWidth
        {
            get { return targetTexture != null ? targetTexture.width : Screen.width; }
        }

        private int TargetHeight
        {
            get { return targetTexture != null ? targetTexture.height : Screen.height; }
        }

        /// <summary>Width divided by height: the pixel size's unless set.</summary>
        public float aspect
        {
            get
            {
                if (_aspect.HasValue)
                {
                    return _aspect.Value;
                }
                int h = pixelHeight;
                return h == 0 ? 1f : (float)pixelWidth / h;
            }
            set { _aspect = value; }
        }

        /// <summary>
        /// The matrix from world to camera space. Camera space follows OpenGL: the camera looks down
        /// its -Z, so this is the inverse of the transform's position and rotation with Z negated.
        /// </summary>
        public Matrix4x4 worldToCameraMatrix
        {
            get
            {
                Quaternion rot = transform.rotation;
                Vector3 pos = transform.position;
                Vector3 r = rot * new Vector3(1f, 0f, 0f);
                Vector3 u = rot * new Vector3(0f, 1f, 0f);
                Vector3 f = rot * new Vector3(0f, 0f, 1f);
                Matrix4x4 m = Matrix4x4.identity;
                m.m00 = r.x;
                m.m01 = r.y;
                m.m02 = r.z;
                m.m03 = -Vector3.Dot(r, pos);
                m.m10 = u.x;
                m.m11 = u.y;
                m.m12 = u.z;
                m.m13 = -Vector3.Dot(u, pos);
                m.m20 = -f.x;
                m.m21 = -f.y;
                m.m22 = -f.z;
                m.m23 = Vector3.Dot(f, pos);
                return m;
            }
        }

        /// <summary>
        /// The projection matrix (OpenGL convention): perspective from fieldOfView, aspect and the
        /// clip planes, or orthographic from orthographicSize.
        /// </summary>
        public Matrix4x4 projectionMatrix
        {
            get
            {
                if (orthographic)
                {
                    float h = orthographicSize;
                    float w = h * aspect;
                    return Matrix4x4.Ortho(-w, w, -h, h, nearClipPlane, farClipPlane);
                }
                return Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);
            }
        }

        /// <summary>The vertical field of view that gives the horizontal one at the aspect ratio.</summary>
        public static float HorizontalToVerticalFieldOfView(float horizontalFieldOfView, float aspectRatio)
        {
            double h = horizontalFieldOfView * Mathf.Deg2Rad * 0.5;
            return (float)(2.0 * Math.Atan(Math.Tan(h) / aspectRatio) * Mathf.Rad2Deg);
        }

        /// <summary>
        /// Projects a world point to screen pixels: x and y from the bottom-left of the screen, z the
        /// distance in world units in front of the camera.
        /// </summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector4 view = worldToCameraMatrix * new Vector4(position.x, position.y, position.z, 1f);
            Vector4 clip = projectionMatrix * view;
            float w = clip.w == 0f ? 1e-6f : clip.w;
            float nx = clip.x / w;
            float ny = clip.y / w;
            Rect r = rect;
            float x = r.x * TargetWidth + (nx + 1f) * 0.5f * pixelWidth;
            float y = r.y * TargetHeight + (ny + 1f) * 0.5f * pixelHeight;
            return new Vector3(x, y, -view.z);
        }

        /// <summary>
        /// Copies every setting of another camera, and its transform's position and rotation and its
        /// GameObject's layer, as Unity does.
        /// </summary>
        public void CopyFrom(Camera other)
        {
            orthographic = other.orthographic;
            orthographicSize = other.orthographicSize;
            clearFlags = other.clearFlags;
            backgroundColor = other.backgroundColor;
            fieldOfView = other.fieldOfView;
            nearClipPlane = other.nearClipPlane;
            farClipPlane = other.farClipPlane;
            cullingMask = other.cullingMask;
            depth = other.depth;
            rect = other.rect;
            targetTexture = other.targetTexture;
            _aspect = other._aspect;
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
            gameObject.layer = other.gameObject.layer;
        }

        /// <summary>Renders the camera once; there is no renderer, so nothing happens.</summary>
        public void Render()
        {
        }

        /// <summary>Renders the camera once with a replacement shader; there is no renderer, so nothing happens.</summary>
        public void RenderWithShader(Shader shader, string replacementTag)
        {
        }
    }
}
