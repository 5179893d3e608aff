// Stand-in for Unity's XR Core Utilities (com.unity.xr.core-utils): the XR Origin (the player rig) with the
// camera queries and the two moves the game uses, computed for real on the Transform hierarchy.
using UnityEngine;

namespace Unity.XR.CoreUtils
{
    public class XROrigin : MonoBehaviour
    {
        [SerializeField] UnityEngine.Camera m_Camera;
        [SerializeField] GameObject m_OriginBaseGameObject;
        [SerializeField] GameObject m_CameraFloorOffsetObject;

        /// The head camera (a child of the origin).
        public UnityEngine.Camera Camera { get => m_Camera; set => m_Camera = value; }
        /// The object that is moved; this GameObject unless set.
        public GameObject Origin { get => m_OriginBaseGameObject != null ? m_OriginBaseGameObject : gameObject; set => m_OriginBaseGameObject = value; }
        public GameObject CameraFloorOffsetObject { get => m_CameraFloorOffsetObject; set => m_CameraFloorOffsetObject = value; }

        /// The camera's position in the origin's local space (scale included).
        public Vector3 CameraInOriginSpacePos =>
            Camera == null ? Vector3.zero : Origin.transform.InverseTransformPoint(Camera.transform.position);
        public float CameraInOriginSpaceHeight => CameraInOriginSpacePos.y;

        /// Rotates the origin about the camera's world position so that the origin's up is `up` and the
        /// camera's forward, flattened onto the plane normal to `up`, points along `forward` (flattened).
        public bool MatchOriginUpCameraForward(Vector3 up, Vector3 forward)
        {
            if (Camera == null || up.sqrMagnitude < 1e-12f) return false;
            Transform origin = Origin.transform, cam = Camera.transform;
            up = up.normalized;
            Vector3 target = Vector3.ProjectOnPlane(forward, up);
            Quaternion current = origin.rotation;
            Vector3 local = Quaternion.Inverse(current) * cam.forward;
            local.y = 0f;
            if (target.sqrMagnitude < 1e-10f || local.sqrMagnitude < 1e-10f) return false;
            Quaternion wanted = Quaternion.LookRotation(target.normalized, up)
                * Quaternion.Inverse(Quaternion.LookRotation(local.normalized, Vector3.up));
            Quaternion delta = wanted * Quaternion.Inverse(current);
            Vector3 pivot = cam.position;
            origin.SetPositionAndRotation(pivot + delta * (origin.position - pivot), wanted);
            return true;
        }

        /// Shifts the origin so the camera ends up at `desiredWorldLocation`.
        public bool MoveCameraToWorldLocation(Vector3 desiredWorldLocation)
        {
            if (Camera == null) return false;
            Transform origin = Origin.transform;
            origin.position = origin.position + (desiredWorldLocation - Camera.transform.position);
            return true;
        }
    }
}
