// Stand-in for Unity: Renderer, the base of everything that draws. Nothing is drawn; the settings are kept.
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// A drawable part of a GameObject. Its settings are plain values; bounds is real: the world box
    /// around the MeshFilter's mesh bounds placed by the Transform, or an empty box at the position
    /// when there is no mesh.
    /// </summary>
    public class Renderer : Component
    {
        [SerializeField] private bool m_Enabled = true;
        [SerializeField] private bool m_ForceRenderingOff;
        [SerializeField] private bool m_ReceiveShadows = true;
        [SerializeField] private ShadowCastingMode m_CastShadows = ShadowCastingMode.On;
        [SerializeField] private Material[] m_Materials = Array.Empty<Material>();
        private MaterialPropertyBlock _propertyBlock;

        public bool enabled
        {
            get { return m_Enabled; }
            set { m_Enabled = value; }
        }

        public bool forceRenderingOff
        {
            get { return m_ForceRenderingOff; }
            set { m_ForceRenderingOff = value; }
        }

        public bool receiveShadows
        {
            get { return m_ReceiveShadows; }
            set { m_ReceiveShadows = value; }
        }

        public ShadowCastingMode shadowCastingMode
        {
            get { return m_CastShadows; }
            set { m_CastShadows = value; }
        }

        /// <summary>The first material, or null; setting it replaces the first slot (making one when there is none).</summary>
        public Material sharedMaterial
        {
            get { return m_Materials.Length > 0 ? m_Materials[0] : null; }
            set
            {
                if (m_Materials.Length == 0)
                {
                    m_Materials = new Material[1];
                }
                m_Materials[0] = value;
            }
        }

        /// <summary>A copy of the material slots; setting it stores a copy of the array.</summary>
        public Material[] sharedMaterials
        {
            get { return (Material[])m_Materials.Clone(); }
            set { m_Materials = value != null ? (Material[])value.Clone() : Array.Empty<Material>(); }
        }

        /// <summary>The GameObject's local-to-world matrix.</summary>
        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;

        /// <summary>The GameObject's world-to-local matrix.</summary>
        public Matrix4x4 worldToLocalMatrix => transform.worldToLocalMatrix;

        /// <summary>The mesh bounds in local space, or an empty box when there is no mesh.</summary>
        public Bounds localBounds
        {
            get
            {
                Mesh mesh = RenderedMesh();
                return mesh != null ? mesh.bounds : new Bounds();
            }
        }

        /// <summary>The world axis-aligned box around the rendered mesh; an empty box at the position without one.</summary>
        public Bounds bounds
        {
            get
            {
                Mesh mesh = RenderedMesh();
                if (mesh == null)
                {
                    return new Bounds(transform.position, Vector3.zero);
                }
                return Bounds.Transform(mesh.bounds, transform.localToWorldMatrix);
            }
        }

        /// <summary>The mesh this renderer draws: the sharedMesh of the GameObject's MeshFilter, if any.</summary>
        internal virtual Mesh RenderedMesh()
        {
            MeshFilter filter = _gameObject.GetComponent<MeshFilter>();
            return filter != null ? filter.sharedMesh : null;
        }

        /// <summary>Stores a copy of the block's values for this renderer; null clears them.</summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null)
            {
                _propertyBlock = null;
                return;
            }
            // A new block each time, so a copied renderer never shares its values with the original.
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            block.CopyFrom(properties);
            _propertyBlock = block;
        }

        /// <summary>Replaces the block's values with this renderer's (an empty block when none were set).</summary>
        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.CopyFrom(_propertyBlock);
        }
    }
}
