using UnityEngine;
using UnityEngine.XR.Interaction.Toolkit;
using UnityEngine.XR.Interaction.Toolkit.Interactables;
using UnityEngine.XR.Interaction.Toolkit.Transformers;

namespace BrameNix.CoasterCreator
{
    /// <summary>
    /// Holds the height slider's pole along its own axis while it is grabbed.
    /// </summary>
    [RequireComponent(typeof(XRGrabInteractable))]
    public class PoleGrabTransformer : XRBaseGrabTransformer
    {
        /// <summary>
        /// None leaves registration to Start, which sets the order itself.
        /// </summary>
        protected override RegistrationMode registrationMode => RegistrationMode.None;

        public HeightAdjuster slider;

        protected override void Start()
        {
            base.Start();
            XRGrabInteractable interactable = GetComponent<XRGrabInteractable>();

            // Keep the general transformer registered too, ahead of this one, so
            // it moves the interactable before this constrains the result.
            if (!TryGetComponent(out XRGeneralGrabTransformer general))
                general = gameObject.AddComponent<XRGeneralGrabTransformer>();

            // Removed first so that re-adding puts this transformer after the general one in both
            // lists.
            interactable.RemoveSingleGrabTransformer(this);
            interactable.RemoveMultipleGrabTransformer(this);

            interactable.AddSingleGrabTransformer(general);
            interactable.AddMultipleGrabTransformer(general);

            interactable.AddSingleGrabTransformer(this);
            interactable.AddMultipleGrabTransformer(this);
        }

        /// <summary>
        /// Runs after the general transformer has produced a free pose, and only narrows it.
        /// </summary>
        public override void Process(XRGrabInteractable grabInteractable, XRInteractionUpdateOrder.UpdatePhase updatePhase,
            ref Pose targetPose, ref Vector3 localScale)
        {
            // With no slider assigned the position is left free, but the rotation below is still
            // pinned.
            if (slider != null)
                targetPose.position = slider.OnPole(targetPose.position);

            // The slider keeps its parent's orientation rather than turning with
            // the hand that holds it.
            targetPose.rotation = transform.parent != null ? transform.parent.rotation : Quaternion.identity;
        }
    }
}
