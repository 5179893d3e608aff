/*
 * Runs once as a coroutine at start. It fills in the rig and the target by searching the scene
 * when they are unset, waits for head tracking, then turns the rig so the camera looks level
 * toward the center of the target's rendered bounds.
 */
using System.Collections;
using Unity.XR.CoreUtils;
using UnityEngine;

namespace BrameNix.CoasterCreator
{
    /// <summary>
    /// Turns the rig at start so that the player faces the target, by default the station.
    /// </summary>
    public class SpawnFacing : MonoBehaviour
    {
        public XROrigin rig;

        [Tooltip("What to face; the station if left empty.")]
        public Transform target;

        [Tooltip("Longest to wait for the headset's tracking, in seconds.")]
        public float maxWait = 3f;

        IEnumerator Start()
        {
            if (rig == null)
                rig = FindAnyObjectByType<XROrigin>();
            if (target == null)
            {
                var station = FindAnyObjectByType<CoasterStation>();
                if (station != null)
                    target = station.transform;
            }

            if (rig == null || rig.Camera == null || target == null)
                yield break;
            var head = rig.Camera.transform;

            // Wait until the headset reports a position, then one frame more.
            var waited = 0f;
            // A head local position within 0.001 units of zero counts as not yet tracked. The loop
            // stops after maxWait unscaled seconds, so the rig is still turned without tracking.
            while (waited < maxWait && head.localPosition.sqrMagnitude < 1e-6f)
            {
                waited += Time.unscaledDeltaTime;
                yield return null;
            }
            yield return null;

            var toTarget = Center(target) - head.position;
            toTarget.y = 0f;
            // Flattening the direction makes the rig turn only about the vertical. A target
            // straight above or below leaves nothing to face and is skipped.
            if (toTarget.sqrMagnitude > 1e-6f)
                rig.MatchOriginUpCameraForward(Vector3.up, toTarget.normalized);
        }

        static Vector3 Center(Transform target)
        {
            // Faces the middle of all child renderer bounds, and falls back to the transform's
            // position when there are no renderers.
            var renderers = target.GetComponentsInChildren<Renderer>();
            if (renderers.Length == 0)
                return target.position;
            var bounds = renderers[0].bounds;
            foreach (var child in renderers)
                bounds.Encapsulate(child.bounds);
            return bounds.center;
        }
    }
}
