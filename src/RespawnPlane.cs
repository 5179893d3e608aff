using UnityEngine;
using Unity.XR.CoreUtils;

namespace BrameNix.CoasterCreator
{
    /// <summary>
    /// Puts the player back at where the rig started (or at a chosen point) if they
    /// fall below this plane.
    /// </summary>
    public class RespawnPlane : MonoBehaviour
    {
        public XROrigin rig;

        [Tooltip("Where the player is put back. Defaults to wherever the rig starts.")]
        public Transform spawnPoint;

        Vector3 m_StartPosition;
        Quaternion m_StartRotation;

        void Start()
        {
            if (rig != null)
            {
                // Captured once at start, so the fallback spawn is the rig's first pose even after
                // later moves.
                m_StartPosition = rig.transform.position;
                m_StartRotation = rig.transform.rotation;
            }
        }

        void LateUpdate()
        {
            // Checked in LateUpdate so the comparison uses the position after this frame's
            // movement.
            if (rig != null && rig.transform.position.y < transform.position.y)
                Respawn();
        }

        public void Respawn()
        {
            if (rig == null) return;

            // A spawn point overrides both the start position and the start rotation together.
            Vector3 position = spawnPoint != null ? spawnPoint.position : m_StartPosition;
            Quaternion rotation = spawnPoint != null ? spawnPoint.rotation : m_StartRotation;

            // Let the character controller be moved without it pushing back.
            CharacterController controller = rig.GetComponent<CharacterController>();
            // Its previous state is restored afterwards, so a controller that was disabled stays
            // disabled.
            bool wasEnabled = controller != null && controller.enabled;
            if (controller != null) controller.enabled = false;

            rig.transform.SetPositionAndRotation(position, rotation);

            if (controller != null) controller.enabled = wasEnabled;

            // Otherwise gravity remembers a long fall and you snap back down on arrival.
            UnityEngine.XR.Interaction.Toolkit.Locomotion.Gravity.GravityProvider gravity =
                rig.GetComponentInChildren<UnityEngine.XR.Interaction.Toolkit.Locomotion.Gravity.GravityProvider>();
            if (gravity != null)
                gravity.ResetFallForce();
        }
    }
}
