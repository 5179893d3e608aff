using UnityEngine;
using UnityEngine.XR.Interaction.Toolkit;
using UnityEngine.XR.Interaction.Toolkit.Interactables;
using UnityEngine.XR.Interaction.Toolkit.Transformers;

namespace BrameNix.CoasterCreator
{
    /// <summary>
    /// Keeps a grabbed object level: its heading follows the grab while pitch and roll are dropped.
    /// <para>
    /// Registers itself after the general grab transformer, so the flattening is applied to that
    /// transformer's result.
    /// </para>
    /// </summary>
    [RequireComponent(typeof(XRGrabInteractable))]
    public class LevelGrabTransformer : XRBaseGrabTransformer
    {
        protected override RegistrationMode registrationMode
        {
            // None stops the base class adding this transformer itself; Start adds it explicitly
            // so the order is controlled.
            get { return RegistrationMode.None; }
        }

        protected override void Start()
        {
            base.Start();

            var grabInteractable = GetComponent<XRGrabInteractable>();
            // A general transformer is added when absent, so there is always a result for this one
            // to flatten.
            if (!TryGetComponent<XRGeneralGrabTransformer>(out XRGeneralGrabTransformer generalTransformer))
                generalTransformer = gameObject.AddComponent<XRGeneralGrabTransformer>();

            // Removed and re-added so this transformer runs after the general one.
            grabInteractable.RemoveSingleGrabTransformer(this);
            grabInteractable.RemoveMultipleGrabTransformer(this);
            // Adding the general transformer first puts it ahead in the list, so Process here sees
            // its output.
            grabInteractable.AddSingleGrabTransformer(generalTransformer);
            grabInteractable.AddMultipleGrabTransformer(generalTransformer);
            grabInteractable.AddSingleGrabTransformer(this);
            grabInteractable.AddMultipleGrabTransformer(this);
        }

        public override void Process(XRGrabInteractable grabInteractable, XRInteractionUpdateOrder.UpdatePhase updatePhase,
            ref Pose targetPose, ref Vector3 localScale)
        {
            // Only rotation is changed; position and scale from the earlier transformer pass
            // through.
            targetPose.rotation = Flatten(targetPose.rotation);
        }

        /// <summary>A rotation with the same heading but level, so "forward" stays on the horizontal plane.</summary>
        public static Quaternion Flatten(Quaternion rotation)
        {
            Vector3 forward = rotation * Vector3.forward;
            // The sign is taken before y is zeroed, as it picks the fallback axis below.
            bool wasUp = forward.y >= 0f;
            forward.y = 0f;

            // Looking straight up or down leaves no heading; take it from the rotated down or up axis instead.
            if (forward.sqrMagnitude < 1e-6f)
            {
                // Pitched up, the object's down axis tips forward along its heading; pitched down,
                // the up axis does.
                forward = rotation * (wasUp ? Vector3.down : Vector3.up);
                forward.y = 0f;
            }

            // If both axes are vertical, no heading exists and the rotation falls back to
            // identity.
            return forward.sqrMagnitude < 1e-6f
                ? Quaternion.identity
                : Quaternion.LookRotation(forward.normalized, Vector3.up);
        }
    }
}
