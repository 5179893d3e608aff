/*
 * Fades the alpha of the `_BaseColor` on the first renderer in this object or its children. The
 * alpha rises towards `hoverOpacity` while the grab interactable is hovered or selected, and falls
 * back to `idleOpacity` otherwise. The colour goes through a `MaterialPropertyBlock`, so the
 * shared material keeps its own values.
 */
using UnityEngine;
using UnityEngine.XR.Interaction.Toolkit.Interactables;

namespace BrameNix.CoasterCreator
{
    /// <summary>
    /// Fades an anchor's renderer between an idle opacity and a stronger one
    /// while it is hovered or held.
    /// </summary>
    [RequireComponent(typeof(XRGrabInteractable))]
    public class AnchorHighlight : MonoBehaviour
    {
        [Range(0f, 1f)]
        public float idleOpacity = 0.4f;
        [Range(0f, 1f)]
        public float hoverOpacity = 0.85f;
        [Tooltip("How fast the opacity changes, per second.")]
        public float fadeSpeed = 6f;

        XRGrabInteractable m_Interactable;
        Renderer m_Renderer;
        MaterialPropertyBlock m_Block;
        Color m_BaseColor;
        /// <summary>
        /// This stays negative until the first `Update`, which then jumps straight to the target
        /// instead of fading in from zero.
        /// </summary>
        float m_Opacity = -1f;

        void Awake()
        {
            m_Interactable = GetComponent<XRGrabInteractable>();
            m_Renderer = GetComponentInChildren<Renderer>();
            m_Block = new MaterialPropertyBlock();
            // This needs a `Renderer` on this object or a child, and its shared material's colour,
            // alpha included, is the base for every later write.
            m_BaseColor = m_Renderer.sharedMaterial.GetColor("_BaseColor");
        }

        void Update()
        {
            var target = m_Interactable.isHovered || m_Interactable.isSelected ? hoverOpacity : idleOpacity;
            // The fade uses unscaled time, so it keeps moving while the time scale is zero. At
            // `fadeSpeed` 6 and 90 fps, each step is about 0.067, so the change from 0.4 to 0.85
            // takes about seven frames.
            var value = m_Opacity < 0 ? target : Mathf.MoveTowards(m_Opacity, target, fadeSpeed * Time.unscaledDeltaTime);
            // Once the target is reached, `MoveTowards` returns it unchanged, so the property
            // block is not rewritten every frame.
            if (Mathf.Approximately(value, m_Opacity))
                return;

            m_Opacity = value;
            var color = m_BaseColor;
            color.a = value;
            m_Block.SetColor("_BaseColor", color);
            m_Renderer.SetPropertyBlock(m_Block);
        }
    }
}
