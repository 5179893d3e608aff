using UnityEngine;

namespace BrameNix.CoasterCreator
{
    /// Keeps the attached object facing the player (used by the labels in the scene).
    public class FaceCamera : MonoBehaviour
    {
        private Camera m_Camera;

        private void LateUpdate()
        {
            if (m_Camera == null)
                m_Camera = Camera.main;
            if (m_Camera == null)
                return;

            Vector3 fromCamera = transform.position - m_Camera.transform.position;
            // Height is flattened so labels turn only about the vertical and never tilt back.
            fromCamera.y = 0f;
            // Skipped when the camera is right above or at the label, where the direction has no
            // length.
            if (fromCamera.sqrMagnitude > 1e-6f)
                transform.rotation = Quaternion.LookRotation(fromCamera, Vector3.up);
        }
    }
}
