/*
 * Writes Flags and an override marker into its renderer's property block, on enable and from each
 * OnPreRender of Mw2ImageEnhancement.
 */
using UnityEngine;

namespace MW2
{
    // Flags that override a renderer's image-enhancement flags.
    public sealed class Mw2ImageNode : MonoBehaviour
    {
        public int Flags;

        void OnEnable() => Apply();

        public void Apply()
        {
            if (!TryGetComponent<Renderer>(out var r)) return;
            var block = new MaterialPropertyBlock();
            r.GetPropertyBlock(block);
            // Only the low 16 bits are kept: 0x12345 becomes 0x2345.
            block.SetFloat("_Mw2EnhancedFlags", Flags & 0xFFFF);
            block.SetFloat("_Mw2EnhancedOverride", 1f);
            r.SetPropertyBlock(block);
        }
    }
}
