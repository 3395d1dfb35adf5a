/*
 * Draws a shot as line renderers that trail behind the moving bolt. Attach adds the component,
 * builds a glow line and, if wanted, a narrower core line that shares the glow's material, and
 * draws them once. Each LateUpdate then sets both lines from a tail point back along the bolt to
 * its head.
 */
using UnityEngine;

namespace MW2
{
    /// <summary>A shot, drawn as a beam hanging behind its head at a constant length, so that
    /// it grows away from the muzzle and never reaches back past it.</summary>
    public class Mw2ModShot : MonoBehaviour
    {
        private Formats.WeaponLook.BeamLook _beam;
        private LineRenderer _glow;
        private LineRenderer _core;
        private Vector3 _start;

        public static void Attach(GameObject shot, Formats.WeaponLook.BeamLook beam, Vector3 muzzle)
        {
            Mw2ModShot component = shot.AddComponent<Mw2ModShot>();
            component._beam = beam;
            component._start = muzzle;
            Material material = Mw2WeaponLooks.Material(beam.Texture, Mw2WeaponLooks.Builtin.Beam);
            component._glow = component.Line("mod beam glow", material, beam.Width, Mw2WeaponLooks.ToColor(beam.Color));
            // CoreWidth is a fraction of Width: a Width of 0.4 with a CoreWidth of 0.5 gives a
            // core 0.2 wide.
            if (beam.CoreWidth > 0f)
                component._core = component.Line("mod beam core", material, beam.Width * beam.CoreWidth, Mw2WeaponLooks.ToColor(beam.CoreColor));
            // Positions the lines at once so the first frame is not drawn with default points.
            component.LateUpdate();
        }

        private LineRenderer Line(string name, Material material, float width, Color color)
        {
            GameObject child = new GameObject(name);
            child.transform.SetParent(transform, false);
            LineRenderer line = child.AddComponent<LineRenderer>();
            line.sharedMaterial = material;
            // The ends are set in world coordinates, so moving the parent does not shift them
            // twice.
            line.useWorldSpace = true;
            line.positionCount = 2;
            line.alignment = LineAlignment.View;
            line.textureMode = LineTextureMode.Stretch;
            line.widthMultiplier = width;
            line.startColor = line.endColor = color;
            line.numCapVertices = 0;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            return line;
        }

        private void LateUpdate()
        {
            if (_glow == null)
                return;
            Vector3 head = transform.position;
            Vector3 back = -transform.forward;
            float from = Vector3.Distance(head, _start);
            // The tail length is capped by how far the head has come: with Length 5 and 2 units
            // flown, the tail is 2 units back.
            Vector3 tail = head + back * Mathf.Min(_beam.Length, from);
            if ((head - tail).sqrMagnitude < 1e-6f)
                tail = head + back * 0.01f;
            _glow.SetPosition(0, tail);
            _glow.SetPosition(1, head);
            if (_core != null)
            {
                _core.SetPosition(0, tail);
                _core.SetPosition(1, head);
            }
        }
    }
}
