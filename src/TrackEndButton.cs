/*
 * Turns a world-space button into one Pressed event, fed from three sources: a select on the
 * interactable, an activate input performed while an input interactor hovers, and, optionally, a
 * distance test from each poke interactor's point to the button's colliders. Every source goes
 * through Press, whose shared cooldown makes overlapping sources count once. Hover events set a
 * scale target that Update eases toward each frame, and disabling restores the scale captured in
 * Awake. Awake must run before OnEnable, because the listeners need the cached interactable.
 */
using System;
using UnityEngine;
using UnityEngine.XR.Interaction.Toolkit;
using UnityEngine.XR.Interaction.Toolkit.Interactables;
using UnityEngine.XR.Interaction.Toolkit.Interactors;

namespace BrameNix.CoasterCreator
{
    [RequireComponent(typeof(XRSimpleInteractable))]
    public class TrackEndButton : MonoBehaviour
    {
        [Tooltip("Scale multiplier while a controller is hovering the button. Use 1 for poke buttons, since growing moves the surface toward the finger and can re-trigger the poke.")]
        public float hoverScale = 1.3f;
        [Tooltip("Press when a controller's poke point touches the button. This checks the fingertip directly, so the hand's ray or grab can't claim the button first and block the poke.")]
        [Header("Touch")]
        public bool pressOnTouch;
        [Tooltip("Minimum time between presses, in seconds. Stops one touch from counting twice (poke jitter, or poke and grab firing together).")]
        [Min(0f)]
        public float pressCooldown = 0.4f;
        [Tooltip("The poke point counts as touching within this distance of the button's collider, in meters.")]
        [Min(0f)]
        public float touchDistance = 0.003f;
        [Tooltip("After a touch, the poke point must pull back this far before the button can be touched again, in meters.")]
        [Min(0f)]
        public float releaseDistance = 0.02f;

        private XRSimpleInteractable m_Interactable;
        private Collider[] m_Colliders;
        /// <summary>
        /// Static, so every button shares one list, refreshed by whichever button's CheckTouch runs
        /// first after the deadline passes.
        /// </summary>
        private static XRPokeInteractor[] s_Pokers = new XRPokeInteractor[0];
        // FindObjectsByType is slow, so the poke interactors are re-found about
        // once a second rather than every frame for every button.
        private static float s_NextPokerSearch;
        /// <summary>
        /// Gives touch hysteresis. A press clears it, and only a nearest poke point at least
        /// releaseDistance away sets it again, so a finger hovering between touchDistance and
        /// releaseDistance can't press again.
        /// </summary>
        private bool m_TouchArmed = true;
        /// <summary>
        /// Update overwrites localScale every frame as this base times the animated multiplier.
        /// </summary>
        private Vector3 m_BaseScale;
        private float m_ScaleTarget = 1f;
        private float m_Scale = 1f;
        /// <summary>
        /// Negative infinity lets the first press pass the cooldown check at any time.
        /// </summary>
        private float m_LastPressTime = float.NegativeInfinity;
        public event Action Pressed;

        void Awake()
        {
            m_Interactable = GetComponent<XRSimpleInteractable>();
            m_Colliders = GetComponentsInChildren<Collider>();
            m_BaseScale = transform.localScale;
        }

        void OnEnable()
        {
            // Starts disarmed, so the poke that just showed this button can't press it as well;
            // CheckTouch arms it once the poke point is past releaseDistance.
            m_TouchArmed = false;
            m_Interactable.selectEntered.AddListener(OnSelectEntered);
            m_Interactable.hoverEntered.AddListener(OnHoverEntered);
            m_Interactable.hoverExited.AddListener(OnHoverExited);
        }

        void OnDisable()
        {
            m_Interactable.selectEntered.RemoveListener(OnSelectEntered);
            m_Interactable.hoverEntered.RemoveListener(OnHoverEntered);
            m_Interactable.hoverExited.RemoveListener(OnHoverExited);
            m_ScaleTarget = m_Scale = 1f;
            transform.localScale = m_BaseScale;
        }

        void Update()
        {
            // Moves the multiplier at 4 units per second, so going from 1 to a hoverScale of 1.3
            // takes 0.075 s.
            m_Scale = Mathf.MoveTowards(m_Scale, m_ScaleTarget, Time.deltaTime * 4f);
            transform.localScale = m_BaseScale * m_Scale;

            if (TriggerPulledWhileHovering())
                Press();

            if (pressOnTouch)
                CheckTouch();
        }

        void CheckTouch()
        {
            // The second test also searches again whenever the clock reads more than a second
            // before the deadline, since a normal deadline is never set further ahead than that.
            if (Time.unscaledTime >= s_NextPokerSearch || Time.unscaledTime < s_NextPokerSearch - 1f)
            {
                s_Pokers = FindObjectsByType<XRPokeInteractor>();
                s_NextPokerSearch = Time.unscaledTime + 1f;
            }

            // Holds the smallest distance from any active poke point to any enabled collider. With
            // no pokers or colliders it stays infinite, which counts as pulled back and arms the
            // button.
            float distance = float.PositiveInfinity;
            foreach (var poker in s_Pokers)
            {
                if (poker == null || !poker.isActiveAndEnabled)
                    continue;
                Vector3 point = poker.attachTransform != null ? poker.attachTransform.position : poker.transform.position;
                foreach (var col in m_Colliders)
                {
                    if (col == null || !col.enabled)
                        continue;
                    distance = Mathf.Min(distance, Vector3.Distance(col.ClosestPoint(point), point));
                }
            }

            // With the defaults, the button presses at 3 mm or closer, then stays disarmed until
            // the point is 20 mm or more away.
            if (m_TouchArmed && distance <= touchDistance)
            {
                m_TouchArmed = false;
                Press();
            }
            else if (!m_TouchArmed && distance >= releaseDistance)
                m_TouchArmed = true;
        }

        void Press()
        {
            float now = Time.unscaledTime;
            // Uses unscaled time, so timeScale doesn't stretch the cooldown. A rejected press
            // leaves the timestamp alone: with presses at 10.0, 10.3 and 10.5 under a 0.4 s
            // cooldown, 10.3 is dropped and 10.5 counts.
            if (now - m_LastPressTime < pressCooldown)
                return;
            m_LastPressTime = now;
            Pressed?.Invoke();
        }

        bool TriggerPulledWhileHovering()
        {
            if (!m_Interactable.isHovered)
                return false;
            var hovering = m_Interactable.interactorsHovering;
            for (int i = 0; i < hovering.Count; i++)
            {
                // Reading performed-this-frame makes a held trigger fire once per pull rather than
                // every frame.
                if (hovering[i] is XRBaseInputInteractor inputInteractor
                    && inputInteractor.activateInput != null
                    && inputInteractor.activateInput.ReadWasPerformedThisFrame())
                    return true;
            }
            return false;
        }

        void OnSelectEntered(SelectEnterEventArgs args)
        {
            // Poke selects are skipped when CheckTouch already handles pokes, so the two can't
            // double up; other interactors still press.
            if (pressOnTouch && args.interactorObject is XRPokeInteractor)
                return;
            Press();
        }

        void OnHoverEntered(HoverEnterEventArgs args)
        {
            m_ScaleTarget = hoverScale;
        }

        void OnHoverExited(HoverExitEventArgs args)
        {
            // Another interactor may still be hovering when one leaves, so the enlarged scale is
            // kept.
            m_ScaleTarget = m_Interactable.isHovered ? hoverScale : 1f;
        }
    }
}
