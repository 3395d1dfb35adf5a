using System.Collections.Generic;
using UnityEngine;

namespace MW2
{
    /// <summary>
    /// Flat projected shadows: every mech's meshes are drawn with the shadow
    /// material into a horizontal plane at the ground height of its position
    /// (<see cref="Mw2Ground.Height"/> for mechs without a controller).
    /// </summary>
    public class Mw2UnitShadows : MonoBehaviour
    {
        private static readonly int ShadowYId = Shader.PropertyToID("_ShadowY");
        /// <summary>
        /// Controller ground units to scene units: 250 becomes 2.5.
        /// </summary>
        private const float Units = 0.01f;

        public Material Material;
        private MaterialPropertyBlock _block;
        private readonly List<MeshRenderer> _renderers = new();

        private void LateUpdate()
        {
            // Nothing is drawn without a material or with shadows switched
            // off in the options.
            if (Material == null || !Mw2Options.Shadows)
            {
                return;
            }

            // One block reused for every mech; _ShadowY is set before that mech's draws.
            _block ??= new MaterialPropertyBlock();
            foreach (var mech in Mw2MechCombat.All)
            {
                if (mech == null || mech.Destroyed)
                {
                    continue;
                }

                // Ground from the controller when present, else from the
                // level's ground grid.
                float y;
                if (mech.TryGetComponent<Mw2MechController>(out var ctrl))
                {
                    y = ctrl.GroundUnits * Units;
                }
                else
                {
                    y = Mw2Ground.Height(mech.transform.position);
                }

                // Nonzero ground is raised by 0.05 (2.5 gives 2.55); a height of exactly 0 stays
                // 0.
                var sy = y == 0 ? 0f : y + 0.05f;
                _block.SetFloat(ShadowYId, sy);
                // Refills the reused list with this mech's renderers.
                mech.GetComponentsInChildren(_renderers);
                foreach (var r in _renderers)
                {
                    // Disabled renderers and those without a mesh cast no shadow.
                    if (!r.enabled || !r.TryGetComponent<MeshFilter>(out var mf) || mf.sharedMesh == null)
                    {
                        continue;
                    }

                    var mesh = mf.sharedMesh;
                    var matrix = r.localToWorldMatrix;
                    for (var sm = 0; sm < mesh.subMeshCount; sm++)
                    {
                        // One draw per submesh, all with the shadow material; the drawn copy
                        // neither casts nor receives shadows.
                        Graphics.DrawMesh(mesh, matrix, Material, r.gameObject.layer, null, sm, _block, false, false);
                    }
                }
            }
        }
    }
}
