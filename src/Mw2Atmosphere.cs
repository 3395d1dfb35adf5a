/*
 * Each frame this reads the main camera's height, turns it into a fog factor from DensityA and
 * DensityB, paints the camera background, and publishes fog, light and sun values as global shader
 * properties that every material shares. Flash and EndFlash turn the sun into a point light for a
 * while, saving the prior sun, direction flag and ambient level and putting them back. Cloud
 * scrolling runs only when a cloud material is assigned, and disabling the component zeroes the
 * fog and light parameters.
 */
using UnityEngine;
using MW2.Formats;

namespace MW2
{
    /// <summary>
    /// Distance fog and sky colour from SKYGND.PAR, driven by the camera's world
    /// altitude. The fog strength is limited to [densityB, 1]; the sky colour
    /// blends from the fog colour toward the sky colour by that strength.
    /// Also feeds the mission lights to the shaders and scrolls the cloud layer.
    /// </summary>
    public class Mw2Atmosphere : MonoBehaviour
    {
        public Color32 FogColor = new Color32(200, 200, 200, 255);
        public Color32 SkyColor = new Color32(64, 64, 255, 255);
        [Tooltip("density=a: altitude scale of the fog strength, model units.")]
        public float DensityA;
        [Tooltip("density=b: lower limit of the fog strength.")]
        public float DensityB;
        [Tooltip("Fog distance in metres (density c * 2 units); 0 = no distance fog.")]
        public float FogDistance;

        [Header("Lights (mission LITE + SKYGND.PAR amb/wa/wb, see Mw2Light.cginc)")]
        public bool LightsSet;
        public Color32 Ambient;
        public SkyGround.Light LightA;
        public SkyGround.Light LightB;
        [Tooltip("LITE ambient level (camera +0x2a).")]
        public int AmbientLevel;
        public bool SunEnabled;
        [Tooltip("SKYGND.PAR globalintensity, limited to 0..128 (0x1002e817).")]
        public int GlobalIntensity = 128;
        public bool SunIsDirection = true;
        [Tooltip("LITE sun vector, model units, engine axes.")]
        public Vector3 Sun;

        public Material CloudMaterial;
        public Vector2 CloudSpeed;

        /// <summary>The most recently enabled atmosphere.</summary>
        public static Mw2Atmosphere Instance;

        private readonly static int FogColorId = Shader.PropertyToID("_Mw2FogColor");
        private readonly static int AmbientId = Shader.PropertyToID("_Mw2Ambient");
        private readonly static int LightAColorId = Shader.PropertyToID("_Mw2LightAColor");
        private readonly static int LightAVectorId = Shader.PropertyToID("_Mw2LightAVector");
        private readonly static int LightBColorId = Shader.PropertyToID("_Mw2LightBColor");
        private readonly static int LightBVectorId = Shader.PropertyToID("_Mw2LightBVector");
        private readonly static int SunId = Shader.PropertyToID("_Mw2Sun");
        private readonly static int LightParamsId = Shader.PropertyToID("_Mw2LightParams");
        private readonly static int FogParamsId = Shader.PropertyToID("_Mw2FogParams");

        private bool _flash;
        private Vector3 _savedSun;
        private bool _savedDirection;
        private int _savedAmbient;
        private Vector2 _cloudOffset;

        private void OnEnable() { Instance = this; }

        /// <summary>The engine's light flash: the sun becomes a point light at the flash position.</summary>
        public bool Flashing { get { return _flash; } }
        /// <summary>
        /// Sun is held in model units, so multiplying by the scale reverses the division done in
        /// Flash and gives metres.
        /// </summary>
        public Vector3 FlashPosition { get { return Sun * Mw2Coords.Scale; } }

        public void Flash(Vector3 pointMeters)
        {
            // Only the first call saves state, so repeated Flash calls just move the point and
            // EndFlash still restores the state from before the flash.
            if (!_flash)
            {
                _flash = true;
                _savedSun = Sun;
                _savedDirection = SunIsDirection;
                _savedAmbient = AmbientLevel;
                AmbientLevel -= 10;
                // Out-of-range results fall back to 64; for example, a level of 5 becomes -5 and
                // is reset to 64.
                if (AmbientLevel > 255 || AmbientLevel < 0) AmbientLevel = 64;
                SunIsDirection = false;
            }
            Sun = pointMeters / Mw2Coords.Scale;
        }

        public void EndFlash()
        {
            if (!_flash) return;
            _flash = false;
            Sun = _savedSun;
            SunIsDirection = _savedDirection;
            AmbientLevel = _savedAmbient;
        }

        private void LateUpdate()
        {
            Camera camera = Camera.main;
            // Altitude is in model units; with no camera it is 0, which takes the ground branch
            // below.
            float altitude = camera != null ? camera.transform.position.y / Mw2Coords.Scale : 0f;
            float factor = 1f;
            if (DensityA != 0f)
            {
                // At or below zero altitude a positive DensityA leaves the factor at 1, while a
                // negative one drops it to DensityB.
                if (altitude <= 0f)
                {
                    if (DensityA < 0f) factor = DensityB;
                }
                else
                {
                    // A positive DensityA thins the fog with height: DensityA 1000 at altitude
                    // 4000 gives t = 0.25, and at altitude 500 gives t = 2, so the factor stays 1.
                    // A negative DensityA makes t grow with altitude instead.
                    float t = DensityA > 0f ? DensityA / altitude : -DensityA * altitude;
                    if (t < DensityB) factor = DensityB;
                    else if (t < 1f) factor = t;
                }
            }
            Color colour;
            if (DensityA == 0f)
            {
                colour = SkyColor;
            }
            else
            {
                float t = factor;
                // For positive DensityA the factor is scaled by DensityA / 50000 before clamping;
                // DensityA 1000 with factor 0.25 gives 0.005, which then rises to DensityB if that
                // is larger.
                if (DensityA > 0f) t = DensityA / 50000f * t;
                if (t < DensityB) t = DensityB;
                else if (t > 1f) t = 1f;
                colour = Color.Lerp(FogColor, SkyColor, t);
            }
            if (camera != null) { camera.clearFlags = CameraClearFlags.SolidColor; camera.backgroundColor = colour; }
            Shader.SetGlobalColor(FogColorId, FogColor);
            // x is the reciprocal of the fog distance, with 0 meaning no distance fog; y carries
            // the altitude factor.
            Shader.SetGlobalVector(FogParamsId, new Vector4(FogDistance > 0f ? 1f / FogDistance : 0f, factor, 1f, 0f));
            SetLights();
            if (CloudMaterial != null)
            {
                _cloudOffset += CloudSpeed * Time.deltaTime;
                // Subtracting the floor keeps each offset component in [0, 1) instead of letting
                // it grow without limit.
                _cloudOffset.x -= Mathf.Floor(_cloudOffset.x);
                _cloudOffset.y -= Mathf.Floor(_cloudOffset.y);
                CloudMaterial.mainTextureOffset = new Vector2(_cloudOffset.x, -_cloudOffset.y);
            }
        }

        /// <summary>
        /// Engine axes are passed through unchanged.
        /// </summary>
        private static Vector3 ToUnity(Vector3 v) { return v; }

        private static void SetSlot(int colorId, int vectorId, SkyGround.Light light)
        {
            Color c = light.Color;
            Vector3 v = ToUnity(light.Vector);
            // Direction lights are normalised, and a zero vector stays zero; point lights are
            // converted from model units to metres. The w of the colour vector marks the kind: 1
            // for direction, 2 for point.
            Vector3 stored = light.IsDirection ? (v.sqrMagnitude > 0f ? v.normalized : Vector3.zero)
                                               : v * Mw2Coords.Scale;
            Shader.SetGlobalVector(colorId, new Vector4(c.r, c.g, c.b, light.IsDirection ? 1f : 2f));
            Shader.SetGlobalVector(vectorId, stored);
        }

        private void SetLights()
        {
            // Because shader globals are shared, the zero vector clears light parameters left
            // behind by another atmosphere.
            if (!LightsSet)
            {
                Shader.SetGlobalVector(LightParamsId, Vector4.zero);
                return;
            }
            Shader.SetGlobalColor(AmbientId, Ambient);
            SetSlot(LightAColorId, LightAVectorId, LightA);
            SetSlot(LightBColorId, LightBVectorId, LightB);
            // The w component is 1 for a directional sun and 0 for a point sun, such as during a
            // flash.
            Shader.SetGlobalVector(SunId, new Vector4(Sun.x, Sun.y, Sun.z, SunIsDirection ? 1f : 0f));
            // GlobalIntensity is clamped to 0..128 here, whatever value the field holds.
            Shader.SetGlobalVector(LightParamsId, new Vector4(
                AmbientLevel, Mathf.Clamp(GlobalIntensity, 0, 128), SunEnabled ? 1f : 0f, 1f));
        }

        private void OnDisable()
        {
            Shader.SetGlobalVector(FogParamsId, Vector4.zero);
            Shader.SetGlobalVector(LightParamsId, Vector4.zero);
            if (CloudMaterial != null) CloudMaterial.mainTextureOffset = Vector2.zero;
        }
    }
}
