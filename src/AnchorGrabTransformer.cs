using UnityEngine;
using UnityEngine.XR.Interaction.Toolkit;
using UnityEngine.XR.Interaction.Toolkit.Interactables;

namespace BrameNix.CoasterCreator
{
    /// <summary>
    /// Holds a dragged arrow to the rules of the segments on either side of it, through
    /// TrackBuilder.ConstrainAnchor.
    /// <para>
    /// Registers after the general grab transformer the way LevelGrabTransformer does, so the
    /// rules are applied to where the hand puts the arrow.
    /// </para>
    /// </summary>
    public class AnchorGrabTransformer : LevelGrabTransformer
    {
        TrackBuilder m_Builder;

        public override void Process(XRGrabInteractable grabInteractable, XRInteractionUpdateOrder.UpdatePhase updatePhase,
            ref Pose targetPose, ref Vector3 localScale)
        {
            // Arrows are made as children of the builder, so it is found above them.
            if (m_Builder == null)
                m_Builder = GetComponentInParent<TrackBuilder>();
            if (m_Builder != null)
                targetPose = m_Builder.ConstrainAnchor(transform, targetPose);
        }
    }
}
