/*
 * Drives a physical button that starts or stops the test run, or, when a ride is assigned, takes
 * the player into the front seat instead. It listens for TrackEndButton presses and for the
 * train's RunningChanged event. Refresh sets the visible shape, cap material and label from the
 * running state, and Update lowers the cap briefly after each press.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BrameNix.CoasterCreator
{
    // A button that starts and stops the test run, showing START or STOP. As
    // the ride button it seats you in the front of the train instead, and only
    // shows while the train is parked.
    [RequireComponent(typeof(TrackEndButton))]
    public class TestRunButton : MonoBehaviour
    {
        public TrackTrain train;

        [Tooltip("Makes this the ride button: it seats you in the front of the train and starts the run. It only shows while the train is parked.")]
        public FirstPersonRide ride;

        [Tooltip("Shown while the train is parked.")]
        public GameObject startShape;
        [Tooltip("Shown while the train is running.")]
        public GameObject stopShape;

        [Tooltip("Optional renderer recolored to show what the button will do.")]
        public Renderer cap;
        public Material startMaterial;
        public Material stopMaterial;

        [Tooltip("Floating label showing what the button will do.")]
        public TMP_Text label;

        [Tooltip("How far the cap dips when pressed, in meters.")]
        public float pressDepth = 0.0025f;
        [Tooltip("How long the cap stays down after a press, in seconds.")]
        public float pressTime = 0.15f;

        TrackEndButton m_Button;
        /// <summary>
        /// The cap's resting position, recorded in Awake, so the dip is always measured from it
        /// rather than building up frame after frame.
        /// </summary>
        Vector3 m_CapRest;
        float m_PressTimer;

        void Awake()
        {
            m_Button = GetComponent<TrackEndButton>();
            if (cap != null) m_CapRest = cap.transform.localPosition;
        }

        void OnEnable()
        {
            m_Button.Pressed += OnPressed;
            if (train != null)
            {
                // The immediate Refresh brings the button up to date with the current state, since
                // the event only reports later changes.
                train.RunningChanged += Refresh;
                Refresh(train.IsRunning);
            }
        }

        void OnDisable()
        {
            m_Button.Pressed -= OnPressed;
            // Mirrors the subscriptions made in OnEnable, so a disabled button neither reacts to
            // presses nor redraws.
            if (train != null) train.RunningChanged -= Refresh;
        }

        void OnPressed()
        {
            // As the ride button it is the way in: you get in the front seat
            // and the train starts. Otherwise it starts or stops the run.
            if (ride != null) ride.RideFromStation();
            else if (train != null) train.ToggleRun();
            // Starts the visible dip whichever action ran, even if neither ride nor train is set.
            m_PressTimer = pressTime;
        }

        void Update()
        {
            // Once the timer drops to zero or below, the dip is 0 and the cap returns to rest.
            m_PressTimer -= Time.deltaTime;
            float dip = m_PressTimer > 0f ? pressDepth : 0f;

            if (cap != null)
                cap.transform.localPosition = m_CapRest + Vector3.down * dip;
            foreach (var shape in new[] { startShape, stopShape })
                if (shape != null) shape.transform.localPosition = Vector3.forward * dip;
        }

        void Refresh(bool running)
        {
            // As the ride button, it shows only the start shape and label while the train is
            // parked and hides both while the train runs; the stop shape never shows.
            if (ride != null)
            {
                if (startShape != null) startShape.SetActive(!running);
                if (stopShape != null) stopShape.SetActive(false);
                if (label != null) label.gameObject.SetActive(!running);
                return;
            }

            if (startShape != null) startShape.SetActive(!running);
            if (stopShape != null) stopShape.SetActive(running);

            if (cap != null)
            {
                var material = running ? stopMaterial : startMaterial;
                if (material != null) cap.sharedMaterial = material;
            }

            if (label != null)
            {
                label.text = running ? "STOP" : "START";
                label.color = running ? new Color(1f, 0.35f, 0.3f) : new Color(0.4f, 1f, 0.45f);
            }
        }

    }
}
