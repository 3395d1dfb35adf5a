using System.Collections.Generic;
using UnityEngine;
namespace MW2 {
	/// Point lights published to the shaders as global arrays; at most sixteen are pushed,
	/// in registration order, and only while multiple lights are enabled.
	public class Mw2PointLight : MonoBehaviour
	{
		const int Max = 16;
		public float Radius;
		public Color Color = new Color(0.6f, 0.6f, 0.6f);
		static readonly List<Mw2PointLight> s_lights = new List<Mw2PointLight>();
		static readonly Vector4[] s_positions = new Vector4[Max];
		static readonly Vector4[] s_colors = new Vector4[Max];
		static int s_frame = -1;
		/// <summary>
		/// The Contains check keeps a light from being listed twice.
		/// </summary>
		void OnEnable() { if (!s_lights.Contains(this)) s_lights.Add(this); }
		void OnDisable() { s_lights.Remove(this); }
		// One push per frame, from the first LateUpdate of the frame.
		void LateUpdate() { if (s_frame == Time.frameCount) return; s_frame = Time.frameCount; Push(); }
		/// <summary>
		/// Pushing again at once drops a destroyed light from the shader arrays this frame.
		/// </summary>
		void OnDestroy() { s_lights.Remove(this); Push(); }
		static void Push()
		{
			var n = 0;
			foreach (var light in s_lights)
			{
				// With MultipleLights off the count stays 0. Lights beyond sixteen are dropped.
				if (light == null || n >= Max || !Mw2Options.MultipleLights) continue;
				var p = light.transform.position; // world position
				s_positions[n] = new Vector4(p.x, p.y, p.z, light.Radius);
				s_colors[n] = light.Color;
				n++;
			}
			// Slots past the count keep stale values; _Mw2PointCount is what bounds them.
			Shader.SetGlobalVectorArray("_Mw2PointPos", s_positions);
			Shader.SetGlobalVectorArray("_Mw2PointColor", s_colors);
			Shader.SetGlobalFloat("_Mw2PointCount", n);
		}
	}
}
