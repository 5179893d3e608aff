using System.Collections.Generic;
using TMPro;
using Unity.XR.CoreUtils;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.XR.Interaction.Toolkit.Interactors;

namespace BrameNix.CoasterCreator
{
    /// At human size, a player can get onto the ride and come off again.
    ///
    /// On - either way: walking into the space in a car, or RideFromStation being called to
    /// start the ride from the station.
    /// Off - any button, the run ending, the train coming back to the station, or the train
    /// standing still too long.
    ///
    /// While you're on, the train's seat is where your head is: the ride carries you, so
    /// locomotion stays off, and you ride at real human size.
    ///
    /// Getting back off puts you back where you were before getting on.
    [DefaultExecutionOrder(210)]
    public class FirstPersonRide : MonoBehaviour
    {
        /// <summary>
        /// Read by EditModes to block mode switching while on the ride.
        /// </summary>
        public bool IsRiding => m_Riding;

        /// Any button gets you off.
        [Tooltip("Gets you off the ride.")]
        public InputActionProperty leaveAction = new InputActionProperty(CreateLeaveAction());

        public TrackTrain train;
        public HeightAdjuster height;
        public XROrigin rig;

        /// Switched off while riding, so the sticks can't move, turn or teleport you.
        [Tooltip("Switched off while riding, so the sticks can't move, turn or teleport you.")]
        public GameObject locomotion;

        [Header("Getting on by walking in")]
        [Tooltip("Half the width and half the length of the space in each car that counts as getting in, in meters.")]
        public Vector2 carHalfSize = new Vector2(0.06f, 0.085f);

        [Tooltip("How far above the track the space in each car reaches, in meters.")]
        public float carHeight = 0.2f;

        [Tooltip("Gets you off if the train has been standing still this long, in seconds.")]
        public float stallTime = 3f;

        [Header("Hint")]
        [Tooltip("How long the \"press any button to get off\" hint shows, in seconds.")]
        public float hintTime = 4f;

        private readonly List<GameObject> m_Disabled = new List<GameObject>();

        private bool m_Riding;
        private bool m_Armed;
        private Transform m_Car;
        private Vector3 m_Seat;
        private Vector3 m_HeadOffset;
        private float m_HeadYaw;
        private HeightAdjuster.RigPose m_Before;
        private HeightAdjuster.RigPose m_LastOutside;
        private bool m_HasOutside;
        private float m_NearClip;
        private float m_HintTimer;
        private float m_StillTime;
        private TextMeshPro m_Hint;

        private static InputAction CreateLeaveAction()
        {
            var action = new InputAction("Leave Ride", InputActionType.Button);
            foreach (string button in new[] { "PrimaryButton", "SecondaryButton", "TriggerButton", "GripButton",
                         "Primary2DAxisClick", "MenuButton" })
                action.AddBinding($"<XRController>/{{{button}}}");
            return action;
        }

        private void OnEnable()
        {
            leaveAction.action?.Enable();
        }

        private void OnDisable()
        {
            leaveAction.action?.Disable();
            // A ride can't outlast this component: disabling it gets you off and restores
            // everything.
            if (m_Riding)
                Leave();
        }

        /// Puts the player in the first seat of the first car and starts the train.
        public void RideFromStation()
        {
            // Won't board with the train already running or with no cars.
            if (m_Riding || train == null || train.IsRunning || train.cars.Count == 0)
                return;
            Board(0, 0, height.CurrentPose);
        }

        private void LateUpdate()
        {
            if (rig == null || height == null || train == null)
                return;
            // Disarmed while paused, so the button that wakes the game can't also take you off the
            // ride.
            if (FocusPause.IsPaused)
            {
                m_Armed = false;
                return;
            }

            if (m_Riding)
            {
                FollowSeat();
                UpdateHint();
                CheckLeave();
                return;
            }

            // Walking in only counts at walking size, and only while the train is standing.
            if (train.IsRunning || height.Scale > height.collisionScale)
            {
                m_HasOutside = false;
                return;
            }

            Vector3 head = rig.Camera.transform.position;
            // Tests the head's position at floor level, so leaning over a car counts the same as
            // standing in it.
            var point = new Vector3(head.x, rig.transform.position.y, head.z);
            if (FindSeatAt(point, out int car, out int seat))
            {
                // Only when walking in from outside: standing in a car already doesn't board.
                if (m_HasOutside)
                    Board(car, seat, m_LastOutside);
            }
            else
            {
                m_LastOutside = height.CurrentPose;
                m_HasOutside = true;
            }
        }

        /// The seat whose car contains the point, with its index.
        private bool FindSeatAt(Vector3 point, out int car, out int seat)
        {
            Vector3[] seats = train.Seats;
            for (car = 0; car < train.cars.Count; car++)
            {
                Transform t = train.cars[car];
                if (t == null)
                    continue;

                Vector3 local = t.InverseTransformPoint(point);
                if (Mathf.Abs(local.x) > carHalfSize.x || Mathf.Abs(local.z) > carHalfSize.y)
                    continue;
                // A little slack below the track catches a floor that sits just under the car.
                if (local.y < -0.03f || local.y > carHeight)
                    continue;

                seat = 0;
                float best = float.PositiveInfinity;
                // Seats are in car-local space; the nearest by floor distance wins, height
                // ignored.
                for (int i = 0; i < seats.Length; i++)
                {
                    float d = new Vector2(seats[i].x - local.x, seats[i].z - local.z).sqrMagnitude;
                    if (d < best)
                    {
                        best = d;
                        seat = i;
                    }
                }
                return true;
            }

            seat = 0;
            return false;
        }

        private void Board(int car, int seat, HeightAdjuster.RigPose returnTo)
        {
            m_Before = returnTo;
            m_Car = train.cars[car];
            Vector3[] seats = train.Seats;
            // Clamped in case the seat index is past the seat list; an empty list would still fail
            // here.
            m_Seat = seats[Mathf.Clamp(seat, 0, seats.Length - 1)];

            // Close before disabling, so the adjuster shuts its own UI while it still runs.
            height.Close();
            height.enabled = false;

            // Drop and switch off the hands while riding: a held object would move about, a
            // teleport ray would take you off the ride.
            m_Disabled.Clear();
            foreach (var interactor in rig.GetComponentsInChildren<XRBaseInteractor>())
            {
                // Gaze is left on, since it comes from the head and not the hands.
                if (interactor is XRGazeInteractor)
                    continue;
                if (interactor.hasSelection)
                    interactor.interactionManager.CancelInteractorSelection(interactor);
                interactor.gameObject.SetActive(false);
                // Only what this switched off is remembered, so Leave doesn't turn on things that
                // were already off.
                m_Disabled.Add(interactor.gameObject);
            }
            if (locomotion != null && locomotion.activeSelf)
            {
                locomotion.SetActive(false);
                m_Disabled.Add(locomotion);
            }

            // Ride at real human size.
            height.ApplyScale(HeightAdjuster.RealScale);

            // On the ride nothing gets in the way of sitting down, and the near clip is taken down.
            if (rig.TryGetComponent(out CharacterController cc))
                cc.enabled = false;

            // Where your head is relative to the rig, and which way you're looking.
            Transform cam = rig.Camera.transform;
            m_HeadOffset = rig.transform.InverseTransformPoint(cam.position);
            Vector3 forward = rig.transform.InverseTransformDirection(cam.forward);
            // Yaw from the look direction in rig space; FollowSeat subtracts it so the look
            // direction lines up with the car.
            m_HeadYaw = Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg;

            Camera c = rig.Camera;
            m_NearClip = c.nearClipPlane;
            // Lowered only, never raised: 0.002 m keeps a close seat back from being cut off.
            c.nearClipPlane = Mathf.Min(m_NearClip, 0.002f);

            m_Riding = true;
            m_Armed = false;
            m_StillTime = 0f;
            // Before StartRun, so the first moving frame already has you in the seat.
            FollowSeat(); // in the seat before the train starts
            ShowHint();
            train.StartRun();
        }

        /// Keeps the head on the seat, turned the same way relative to the car as when you got on.
        private void FollowSeat()
        {
            if (m_Car == null)
            {
                Leave();
                return;
            }

            // The rig turns by minus your head's yaw, so your gaze points straight along the car.
            Quaternion rigRotation = m_Car.rotation * Quaternion.Euler(0f, -m_HeadYaw, 0f);
            float scale = rig.transform.localScale.y;
            rig.transform.SetPositionAndRotation(
                m_Car.TransformPoint(m_Seat) - rigRotation * (m_HeadOffset * scale),
                rigRotation);
        }

        private void CheckLeave()
        {
            // Re-arm only once every button's up, so the one that got you on doesn't get you off.
            if (leaveAction.action != null)
            {
                if (!m_Armed)
                    m_Armed = !leaveAction.action.IsPressed();
                else if (leaveAction.action.WasPressedThisFrame())
                {
                    Leave();
                    return;
                }
            }

            if (!train.IsRunning)
            {
                Leave(); // the run ended
                return;
            }

            if (train.BackInStation)
            {
                Leave(); // back in the station
                return;
            }

            // Velocity under 0.001 counts as still; a stall over stallTime takes you off.
            m_StillTime = Mathf.Abs(train.Velocity) < 0.001f
                ? m_StillTime + Time.deltaTime
                : 0f;
            if (m_StillTime > stallTime)
                Leave();
        }

        private void Leave()
        {
            if (!m_Riding)
                return;
            m_Riding = false;
            // Cleared before anything else so a second Leave, or FollowSeat, finds nothing to
            // follow.
            m_Car = null;

            if (train != null && train.IsRunning)
                train.StopRun();

            foreach (var g in m_Disabled)
                if (g != null)
                    g.SetActive(true);
            m_Disabled.Clear();
            rig.Camera.nearClipPlane = m_NearClip;

            height.enabled = true;
            // Re-enabled before restoring, so the adjuster applies the saved pose and size.
            height.RestorePose(m_Before);
            HideHint();
        }

        private void ShowHint()
        {
            if (m_Hint == null)
            {
                var go = new GameObject("Ride Hint");
                m_Hint = go.AddComponent<TextMeshPro>();
                m_Hint.rectTransform.sizeDelta = new Vector2(0.6f, 0.1f);
                m_Hint.fontSize = 0.3f;
                m_Hint.alignment = TextAlignmentOptions.Center;
                m_Hint.textWrappingMode = TextWrappingModes.NoWrap;
                m_Hint.color = Color.white;
                m_Hint.outlineWidth = 0.25f;
                m_Hint.outlineColor = new Color32(20, 22, 26, 255);
                m_Hint.text = "Press any button to get off";
            }

            // In the seat's line of sight, a little below eye height, riding along with the car.
            Transform t = m_Hint.transform;
            float scale = rig.transform.localScale.y;
            t.SetParent(m_Car, false);
            // 0.6 m ahead and 0.12 m below the seat at real size, scaled with the player.
            t.position = m_Car.TransformPoint(m_Seat) + (m_Car.rotation * new Vector3(0, -0.12f, 0.6f)) * scale;
            t.rotation = m_Car.rotation;
            // Divided by the car's scale, since it's a child of the car, so it reaches world size
            // scale.
            t.localScale = Vector3.one * (scale / m_Car.lossyScale.y);

            m_Hint.gameObject.SetActive(true);
            m_HintTimer = hintTime;
        }

        private void UpdateHint()
        {
            if (m_Hint == null || !m_Hint.gameObject.activeSelf)
                return;

            m_HintTimer -= Time.unscaledDeltaTime;
            // Alpha is the time left clamped to 0..1, so it fades over the last second.
            m_Hint.alpha = Mathf.Clamp01(m_HintTimer);
            if (m_HintTimer <= 0f)
                HideHint();
        }

        private void HideHint()
        {
            if (m_Hint != null)
                m_Hint.gameObject.SetActive(false);
        }
    }
}
