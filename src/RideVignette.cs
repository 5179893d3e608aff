/*
 * Drives an XR tunneling vignette from the motion of the train's first car while the player rides.
 * Each LateUpdate measures turn rate and felt force against the previous frame, eases an intensity
 * toward that target and maps it onto the aperture of the parameter object handed out through
 * vignetteParameters. SetActive begins or ends the vignette only when the state changes, and
 * leaving the ride resets the history and ends it.
 */
using UnityEngine;
using UnityEngine.XR.Interaction.Toolkit.Locomotion.Comfort;

namespace BrameNix.CoasterCreator
{
    /// <summary>
    /// Closes the passenger's vignette down as the car turns hard or the feel of the ride swings away from
    /// 1 G, and opens it back up as it evens out.
    /// </summary>
    public class RideVignette : MonoBehaviour, ITunnelingVignetteProvider
    {
        public FirstPersonRide ride;
        public TrackTrain train;
        public TunnelingVignetteController vignette;

        [Tooltip("How fast the car has to turn, in degrees per second, for the strongest vignette.")]
        public float fullTurnRate = 120f;

        [Tooltip("How far the felt force has to be from 1 G for the strongest vignette.")]
        public float fullForce = 1.5f;

        [Tooltip("How quickly the vignette closes in, and opens back up, in seconds.")]
        public float closeTime = 0.12f;
        public float openTime = 0.6f;

        readonly VignetteParameters m_Parameters = new VignetteParameters
        {
            apertureSize = 1f, featheringEffect = 0.25f, easeInTime = 0f, easeOutTime = 0.3f,
            vignetteColor = Color.black, vignetteColorBlend = Color.black,
        };

        /// <summary>
        /// Both tables are indexed by the ride-vignette level. Intensity 0 picks the calm aperture
        /// and 1 the narrow one, so Medium at intensity 0.5 gives Lerp(0.9, 0.6, 0.5) = 0.75.
        /// </summary>
        static readonly float[] k_CalmAperture = { 1f, 1f, 0.9f, 0.8f };
        static readonly float[] k_NarrowAperture = { 1f, 0.75f, 0.6f, 0.45f };

        bool m_Active;
        float m_Intensity;
        Quaternion m_LastRotation;
        Vector3 m_LastVelocity;
        bool m_HasLast;

        public VignetteParameters vignetteParameters => m_Parameters;

        void OnDisable()
        {
            SetActive(false);
        }

        void LateUpdate()
        {
            var level = GameSettings.RideVignette;
            if (!ride || !ride.IsRiding || train == null || train.cars.Count == 0 || train.cars[0] == null ||
                level == 0 || vignette == null)
            {
                // Clearing the history makes the first frame after riding resumes report zero,
                // instead of a jump across the gap.
                m_HasLast = false;
                m_Intensity = 0f;
                SetActive(false);
                return;
            }

            var target = Measure();
            var delta = Time.deltaTime;
            var time = target > m_Intensity ? closeTime : openTime;
            // This easing does not depend on frame rate. Closing uses closeTime and opening uses
            // openTime, so with closeTime 0.12 and a 0.012 s frame the intensity moves 1 - e^-0.1,
            // about 9.5 percent of the remaining gap.
            m_Intensity = Mathf.Lerp(m_Intensity, target, 1f - Mathf.Exp(-delta / Mathf.Max(time, 0.001f)));
            m_Parameters.apertureSize = Mathf.Lerp(k_CalmAperture[level], k_NarrowAperture[level], m_Intensity);
            SetActive(true);
        }

        float Measure()
        {
            var car = train.cars[0];
            var delta = Time.deltaTime;

            var velocity = car.forward * train.Velocity;
            var level = 0f;
            if (m_HasLast && delta > 0f)
            {
                // Degrees turned per second since the last frame, so turning at 60 deg/s against
                // fullTurnRate 120 gives 0.5.
                var turn = Quaternion.Angle(m_LastRotation, car.rotation) / delta;
                var gravity = Mathf.Max(train.gravity, 0.0001f);
                // Felt force in G, measured from standing still. At constant velocity this is
                // zero, and a forward acceleration equal to gravity gives a magnitude of 1.
                var acceleration = ((velocity - m_LastVelocity) / delta + Vector3.up * gravity) / gravity -
                                   Vector3.up;
                var force = acceleration.magnitude;
                level = Mathf.Max(turn / fullTurnRate, force / fullForce);
            }

            m_LastRotation = car.rotation;
            m_LastVelocity = velocity;
            m_HasLast = true;
            return Mathf.Clamp01(level);
        }

        void SetActive(bool active)
        {
            if (m_Active == active || vignette == null)
                return;
            m_Active = active;
            if (active)
            {
                if (!vignette.gameObject.activeSelf)
                    vignette.gameObject.SetActive(true);
                vignette.BeginTunnelingVignette(this);
            }
            else
                vignette.EndTunnelingVignette(this);
        }
    }
}
