/*
 * Lets the player pick an eye height on a pole built in code, then applies it by scaling or
 * raising the XR rig. A press of the toggle action calls Open, which records the standing eye
 * height and places the pole on the ground ahead. Each frame after that, UpdatePointing lets a
 * near-far interactor's ray drag the knob along the pole. A second press passes the snapped knob
 * height to ApplyHeight, which either floats the rig at full size or shrinks it on the ground, and
 * then goes through MoveRig and ApplyScale. m_Base, the pole foot's world height, is set only by
 * Open and is subtracted in every height reading.
 */
using System;
using System.Collections.Generic;
using TMPro;
using Unity.XR.CoreUtils;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.XR.Interaction.Toolkit;
using UnityEngine.XR.Interaction.Toolkit.Attachment;
using UnityEngine.XR.Interaction.Toolkit.Interactables;
using UnityEngine.XR.Interaction.Toolkit.Interactors;
using UnityEngine.XR.Interaction.Toolkit.Interactors.Casters;
using UnityEngine.XR.Interaction.Toolkit.Locomotion.Gravity;

namespace BrameNix.CoasterCreator
{
    /// <summary>
    /// Resizes the player. A slider appears in front of you with its knob at your eye height.
    /// Point at the pole and hold the trigger to move the knob, then press the toggle again to
    /// apply. Above your standing height, the rig floats at that height. Below it, the rig
    /// shrinks on the ground under you.
    /// </summary>
    public class HeightAdjuster : MonoBehaviour
    {
        [Tooltip("Opens the slider, then confirms the new height.")]
        public InputActionProperty toggleAction = new InputActionProperty(new InputAction(
            "Height Slider", type: InputActionType.Button,
            binding: "<XRController>{LeftHand}/{PrimaryButton}"));

        [Tooltip("Highest eye height the slider reaches, in meters.")]
        public float maxHeight = 5f;
        [Tooltip("Lowest eye height, in meters.")]
        public float minHeight = 0.04f;
        [Tooltip("At or below this size, the station and coaster are solid.")]
        public float collisionScale = 0.1f;
        [Tooltip("Within this fraction of your standing eye height, the knob snaps to Standing.")]
        public float standingSnap = 0.05f;
        [Tooltip("How far in front of you the slider appears, in meters at normal size.")]
        public float distance = 0.8f;

        public XROrigin rig;
        public GravityProvider gravity;
        [Tooltip("Makes the station and coaster solid when you're small enough to walk on them.")]
        public WalkableCoaster walkable;
        [Tooltip("World height of the ground.")]
        public float groundHeight = 0f;

        [Header("Materials")]
        public Material barMaterial;
        public Material knobMaterial;
        public Material markerMaterial;
        public Material buttonMaterial;

        Transform m_Slider;
        Transform m_Pole;
        Transform m_Knob;
        TextMeshPro m_KnobLabel;
        Transform m_StandingMarker;
        Transform m_RealScaleMarker;
        Transform m_Shortcuts;
        XRGrabInteractable m_KnobGrab;

        // Everything that should stay a constant physical size regardless of scale.
        readonly List<Transform> m_ScaledDecor = new List<Transform>();
        /// <summary>
        /// Eye height above the rig's origin at scale 1. The 1.6 default holds until the first
        /// Open, and snapping, ApplyHeight, the markers and the label all measure against it.
        /// </summary>
        float m_StandingEyeHeight = 1.6f;

        // The character controller's tuning at normal size, scaled along with the rig.
        float m_BaseStepOffset, m_BaseSkinWidth, m_BaseMinMove;

        // Created the first time a scale is applied.
        RigScaledInteraction m_Interaction;

        /// <summary>
        /// True while the rig is held above the ground with gravity off. Update clears it once the
        /// rig comes back within 1 cm (scaled) of the ground.
        /// </summary>
        bool m_Floating;
        /// <summary>
        /// Unscaled time at which UpdatePointing next refreshes the interactor list, so the scene
        /// search runs at most once a second.
        /// </summary>
        float m_NextInteractorSearch;
        NearFarInteractor[] m_Interactors = new NearFarInteractor[0];
        /// <summary>
        /// The interactor whose ray currently drives the knob, or null. Open, Close and the end of
        /// a drag all clear it.
        /// </summary>
        NearFarInteractor m_Dragging;

        float m_Base; // world height of the pole's foot

        public float Scale
        {
            get
            {
                // Only the y component is read. That is enough because ApplyScale and MoveRig
                // always set a uniform scale.
                return rig == null ? 1f : rig.transform.localScale.y;
            }
        }

        public bool IsOpen
        {
            get { return m_Slider != null && m_Slider.gameObject.activeSelf; }
        }

        public float SelectedHeight
        {
            // Knob height above the pole foot, passed through SnapHeight. Returns 0 before
            // BuildSlider has made the knob.
            get { return m_Knob == null ? 0f : SnapHeight(m_Knob.position.y - m_Base); }
        }

        /// <summary>The ground under a point, searched from 2cm (scaled) above it so a point
        /// sitting on the ground still finds that ground.</summary>
        public float GroundAt(Vector3 point)
        {
            // At scale 0.1 the search starts 2 mm above the point.
            return CoasterTerrain.GroundBelowOr(groundHeight, point.x, point.y + 0.02f * Scale, point.z);
        }

        void Awake()
        {
            if (rig == null)
                rig = FindAnyObjectByType<XROrigin>();
            // The controller's tuning is recorded once at normal size so ApplyScale can multiply
            // it by each new scale. Without a controller these stay 0, and ApplyScale skips the
            // controller anyway.
            if (rig.TryGetComponent<CharacterController>(out var controller))
            {
                m_BaseStepOffset = controller.stepOffset;
                m_BaseSkinWidth = controller.skinWidth;
                m_BaseMinMove = controller.minMoveDistance;
            }
            BuildSlider();
            // The slider starts hidden, so IsOpen is false until the first toggle press.
            m_Slider.gameObject.SetActive(false);
        }

        void OnEnable() { toggleAction.action?.Enable(); }
        void OnDisable() { toggleAction.action?.Disable(); }

        void Update()
        {
            // Created by the first ApplyScale, it is ticked every frame whether or not the slider
            // is open.
            m_Interaction?.Update();

            // Landing ends floating: once the rig is within 1 cm (scaled) of the ground, gravity
            // comes back on.
            if (m_Floating && Mathf.Abs(rig.transform.position.y - GroundAt(rig.transform.position)) < 0.01f * Scale)
                SetFloating(false);

            // While the pause menu is up, an open slider is dismissed without applying its height
            // and the toggle is ignored.
            if (PauseMenu.IsOpen)
            {
                if (IsOpen) Close();
                return;
            }
            var action = toggleAction.action;
            if (action != null && action.WasPressedThisFrame())
            {
                // The second press applies the knob's snapped height. ApplyHeight also closes the
                // slider.
                if (IsOpen) ApplyHeight(SelectedHeight);
                else Open();
            }
            if (!IsOpen) return;

            // The drag runs before the label so the text matches this frame's knob position.
            UpdatePointing();
            UpdateKnobLabel();
        }

        /// <summary>Shows the slider in front of you, its knob at your current eye height.</summary>
        public void Open()
        {
            Transform head = rig.Camera.transform;
            float scale = Scale;
            // Measured against the rig rather than the ground and divided by scale, so floating
            // doesn't inflate it. For example, a head 0.16 m above the rig at scale 0.1 gives 1.6.
            m_StandingEyeHeight = (head.position.y - rig.transform.position.y) / scale;

            Vector3 forward = head.forward;
            forward.y = 0f;
            // A flattened forward vanishes when looking straight up or down, so the rig's forward
            // is used instead.
            forward = forward.sqrMagnitude > 0.0001f ? forward.normalized : rig.transform.forward;
            // The distance is scaled so the slider stays within reach at any size.
            Vector3 place = head.position + forward * (distance * scale);

            // The pole foot sits on the ground under the head. Knob heights are therefore eye
            // heights above the ground even when the rig floats.
            m_Base = GroundAt(head.position);
            m_Slider.position = new Vector3(place.x, m_Base, place.z);
            m_Slider.rotation = Quaternion.LookRotation(forward, Vector3.up);
            // A Unity cylinder is two units tall, so a y scale of maxHeight / 2 gives a pole of
            // maxHeight meters. Only its thickness follows the player's scale.
            m_Pole.localScale = new Vector3(0.02f * scale, maxHeight * 0.5f, 0.02f * scale);

            // Marks, labels, shortcuts and knob are scaled with the player so they keep the same
            // apparent size. Their heights stay in slider space, in meters.
            foreach (var decor in m_ScaledDecor)
                decor.localScale = Vector3.one * scale;

            // The knob starts at the current eye height above the ground. For example, floating
            // with the eyes 3 m up shows 3, clamped to the slider's range.
            float eyeHeight = Mathf.Clamp(head.position.y - m_Base, minHeight, maxHeight);
            m_StandingMarker.localPosition = new Vector3(0f, m_StandingEyeHeight, 0f);
            m_RealScaleMarker.localPosition = new Vector3(0f, RealScaleEyeHeight, 0f);
            m_Shortcuts.localPosition = new Vector3(0f, eyeHeight, 0f);
            m_Knob.position = m_Slider.position + Vector3.up * eyeHeight;
            m_Dragging = null;
            m_Slider.gameObject.SetActive(true);
        }

        /// <summary>Hides the slider without changing the height.</summary>
        public void Close()
        {
            // An active grab is cancelled so the interactor doesn't keep holding a hidden knob.
            if (m_KnobGrab.isSelected)
                m_KnobGrab.interactionManager.CancelInteractableSelection(m_KnobGrab);
            m_Dragging = null;
            m_Slider.gameObject.SetActive(false);
        }

        /// <summary>The rig's current scale, position, rotation and floating state.</summary>
        public RigPose CurrentPose
        {
            // A snapshot for RestorePose. RestorePose reapplies it without a ground lookup.
            get { return new RigPose { scale = Scale, position = rig.transform.position, rotation = rig.transform.rotation, floating = m_Floating }; }
        }

        public void SetRealScale()
        {
            ApplyHeight(RealScaleEyeHeight);
        }

        public void ResetToDefault()
        {
            // The standing height gives scale 1 with no rise, so the rig returns to normal size on
            // the ground and stops floating.
            ApplyHeight(m_StandingEyeHeight);
        }

        /// <summary>Puts the rig back into a pose recorded by <see cref="CurrentPose"/>.</summary>
        public void RestorePose(RigPose pose)
        {
            Close();
            // The controller is disabled so setting the transform directly isn't undone by it.
            // ApplyScale enables it again.
            if (rig.TryGetComponent<CharacterController>(out var controller))
                controller.enabled = false;
            rig.transform.SetPositionAndRotation(pose.position, pose.rotation);
            ApplyScale(pose.scale);
            SetFloating(pose.floating);
        }

        public float SnapHeight(float height)
        {
            // The standing snap is checked first. With standing 1.6 and standingSnap 0.05,
            // anything from 1.52 to 1.68 becomes exactly 1.6, so the Approximately checks in the
            // label match.
            if (Mathf.Abs(height - m_StandingEyeHeight) <= m_StandingEyeHeight * standingSnap)
                return m_StandingEyeHeight;
            // The 1:1 height has a wider 15% band.
            if (Mathf.Abs(height - RealScaleEyeHeight) <= RealScaleEyeHeight * 0.15f)
                return RealScaleEyeHeight;
            // Finer steps at small sizes: 5 mm below 0.15 m, 1 cm below 0.6 m, 5 cm above. For
            // example, 0.4237 rounds to 0.42 and 2.33 to 2.35.
            float step = height < 0.15f ? 0.005f : height < 0.6f ? 0.01f : 0.05f;
            height = Mathf.Round(height / step) * step;
            return Mathf.Clamp(height, minHeight, maxHeight);
        }

        // Applies an eye height to the rig. At or above standing height the rig keeps its size
        // and is raised, floating; below it the rig shrinks and stays on the ground.
        public void ApplyHeight(float eyeHeight)
        {
            Close();

            float scale;
            float rigHeight;
            // The small tolerance lets a height snapped to standing count as standing rather than
            // as a tiny shrink.
            if (eyeHeight >= m_StandingEyeHeight - 0.0001f)
            {
                scale = 1f;
                // With standing 1.6 and eye height 3.0, the rig keeps scale 1 and rises 1.4 m.
                rigHeight = eyeHeight - m_StandingEyeHeight;
            }
            else
            {
                // With eye height 0.4 and standing 1.6, the scale is 0.25. The minHeight floor
                // keeps the scale above zero: at the default it is 0.04 / 1.6 = 0.025.
                scale = Mathf.Max(eyeHeight, minHeight) / m_StandingEyeHeight;
                rigHeight = 0f;
            }
            MoveRig(scale, rigHeight);
            // The rig floats only when raised more than 5 mm, so a standing-height apply lands it
            // with gravity on.
            SetFloating(rigHeight > 0.005f);
        }

        public float StandingEyeHeight => m_StandingEyeHeight;

        /// <summary>
        /// Standing eye height divided by SegmentTypes.ModelScale. The 1:1 marker, the snap target
        /// and the SetRealScale shortcut all use it.
        /// </summary>
        float RealScaleEyeHeight => m_StandingEyeHeight / SegmentTypes.ModelScale;

        public static float RealScale => 0.0625f;

        public struct RigPose
        {
            public float scale;
            public Vector3 position;
            public Quaternion rotation;
            public bool floating;
        }

        void MoveRig(float scale, float rigHeight)
        {
            Transform head = rig.Camera.transform;
            // The head position is captured before rescaling because scaling about the rig's
            // origin pulls the head horizontally toward that origin.
            Vector3 headBefore = head.position;

            // Rescale first, then shift the rig so the head keeps its place horizontally, and
            // set it on the ground below plus the requested height.
            if (rig.TryGetComponent<CharacterController>(out var controller))
                controller.enabled = false;
            // The scale is set here so headAfter reflects it. ApplyScale sets the same value
            // again.
            rig.transform.localScale = Vector3.one * scale;

            Vector3 headAfter = head.position;
            // Shifting by the horizontal head drift keeps the head over the same spot. For
            // example, a head 0.3 m from the origin that shrinks by 0.25 ends 0.075 m out, so the
            // rig moves 0.225 m.
            Vector3 rigPosition = rig.transform.position + new Vector3(
                headBefore.x - headAfter.x, 0f, headBefore.z - headAfter.z);
            // The height comes from the ground under the rig's new position plus the requested
            // rise. Any previous floating height is dropped.
            rigPosition.y = GroundAt(rigPosition) + rigHeight;
            rig.transform.position = rigPosition;
            ApplyScale(scale);
        }

        /// <summary>
        /// Sets the rig's scale along with the character controller's tuning, the scaled
        /// interaction, and whether the station and coaster are solid.
        /// </summary>
        public void ApplyScale(float scale)
        {
            // The controller stays disabled while scale and tuning change, and is enabled again
            // once both agree. Without a controller, `controller` is null and that block is
            // skipped.
            if (rig.TryGetComponent<CharacterController>(out var controller))
                controller.enabled = false;

            rig.transform.localScale = Vector3.one * scale;

            if (controller != null)
            {
                // Tuning scales with the player. For example, a 0.3 m step offset becomes 0.03 m
                // at scale 0.1.
                controller.stepOffset = m_BaseStepOffset * scale;
                controller.skinWidth = m_BaseSkinWidth * scale;
                controller.minMoveDistance = m_BaseMinMove * scale;
                controller.enabled = true;
            }

            // Created on first use, after which Update ticks it every frame.
            if (m_Interaction == null)
                m_Interaction = new RigScaledInteraction(rig.transform);
            m_Interaction.Apply(scale);

            if (walkable != null)
                walkable.Solid = scale <= collisionScale;
        }

        void SetFloating(bool floating)
        {
            m_Floating = floating;
            if (gravity != null)
            {
                gravity.useGravity = !floating;
                // The fall force is reset so speed built up before a change of state doesn't carry
                // over into the next fall.
                gravity.ResetFallForce();
            }
        }

        void UpdateKnobLabel()
        {
            float height = SelectedHeight;
            string label;
            // Exact matches are reliable here because SnapHeight returns these values unchanged.
            if (Mathf.Approximately(height, m_StandingEyeHeight))
                label = "Standing";
            else if (Mathf.Approximately(height, RealScaleEyeHeight))
                label = "1:1 scale";
            else
                label = height.ToString(height < 0.6f ? "0.000" : "0.00") + " m";

            // The chosen eye height multiplied by the model scale, shown as the equivalent
            // full-size height.
            string fullSize = (height * SegmentTypes.ModelScale).ToString("0.0") + " m full-size";

            // With standing 1.6 and height 0.4, the result is "shrink to 1:4.0". The tolerance
            // keeps a snapped standing height from reading as a shrink or a float.
            string quip = height < m_StandingEyeHeight - 0.0001f
                ? "shrink to 1:" + (m_StandingEyeHeight / height).ToString("0.0")
                : height > m_StandingEyeHeight + 0.0001f ? "float" : "normal size";

            m_KnobLabel.text = label + "\n<size=60%>" + fullSize + ", " + quip + "</size>";
        }

        // Pointing at the pole with the trigger pressed starts a drag; the knob follows the ray
        // while the trigger stays held.
        void UpdatePointing()
        {
            if (Time.unscaledTime >= m_NextInteractorSearch)
            {
                // Unscaled time keeps the refresh going when timeScale is zero, so newly enabled
                // controllers are picked up.
                m_Interactors = FindObjectsByType<NearFarInteractor>();
                m_NextInteractorSearch = Time.unscaledTime + 1f;
            }

            if (m_Dragging != null)
            {
                // A drag ends when its interactor is disabled, the trigger is released, or the ray
                // no longer meets the slider's plane in front of it. Infinite reach keeps the drag
                // going however far the ray strays sideways from the pole.
                if (!m_Dragging.isActiveAndEnabled || !TriggerHeld(m_Dragging, false)
                    || !PointedHeight(m_Dragging, out float dragHeight, float.PositiveInfinity))
                {
                    m_Dragging = null;
                    return;
                }
                m_Knob.position = OnPole(new Vector3(0f, m_Base + dragHeight, 0f));
                return;
            }

            // A new drag needs the trigger pressed on this very frame while the ray is within 0.15
            // m (scaled) of the pole. The first interactor that qualifies wins.
            foreach (var interactor in m_Interactors)
            {
                if (interactor != null && interactor.isActiveAndEnabled && TriggerHeld(interactor, true)
                    && PointedHeight(interactor, out float height, 0.15f * Scale))
                {
                    m_Dragging = interactor;
                    m_Knob.position = OnPole(new Vector3(0f, m_Base + height, 0f));
                    return;
                }
            }
        }

        static bool TriggerHeld(NearFarInteractor interactor, bool justPressed)
        {
            var trigger = interactor.activateInput;
            if (trigger == null)
                return false;
            // justPressed selects the one-frame press edge that starts a drag, rather than the
            // continuous hold that keeps one going.
            return justPressed ? trigger.ReadWasPerformedThisFrame() : trigger.ReadIsPerformed();
        }

        bool PointedHeight(NearFarInteractor interactor, out float height, float reach)
        {
            height = 0f;
            // The curve caster's effective origin is preferred when there is one, otherwise the
            // interactor's own transform.
            var caster = interactor.farInteractionCaster as CurveInteractionCaster;
            var origin = caster != null && caster.effectiveCastOrigin != null
                ? caster.effectiveCastOrigin
                : interactor.transform;

            // The plane holds the pole and faces along the slider's forward, which points away
            // from the player.
            var plane = new Plane(m_Slider.forward, m_Slider.position);
            var ray = new Ray(origin.position, origin.forward);
            // Plane.Raycast reports false when the ray is parallel to the plane or meets it behind
            // the origin.
            if (!plane.Raycast(ray, out float enter))
                return false;
            var hit = ray.GetPoint(enter);
            // How far the ray missed the pole sideways, in the slider's plane.
            if (Mathf.Abs(Vector3.Dot(hit - m_Slider.position, m_Slider.right)) > reach)
                return false;
            // The height is left unclamped here; OnPole clamps it.
            height = hit.y - m_Base;
            return true;
        }

        /// <summary>
        /// Adds an empty child at a height in slider space and registers it to be rescaled with the
        /// player on each Open.
        /// </summary>
        Transform Decor(string name, float height)
        {
            var mark = new GameObject(name).transform;
            mark.SetParent(m_Slider, false);
            mark.localPosition = new Vector3(0f, height, 0f);
            m_ScaledDecor.Add(mark);
            return mark;
        }

        // The point on the pole at the given height, clamped to the slider's range.
        public Vector3 OnPole(Vector3 position)
        {
            // Only the y of the argument is used. The result always lies on the pole's axis within
            // [minHeight, maxHeight].
            float height = Mathf.Clamp(position.y - m_Base, minHeight, maxHeight);
            return new Vector3(m_Slider.position.x, m_Base + height, m_Slider.position.z);
        }

        // The slider is built in code rather than baked into a prefab.
        void BuildSlider()
        {
            m_Slider = new GameObject("Height Slider").transform;
            m_Slider.SetParent(transform, false);

            m_Pole = Primitive(PrimitiveType.Cylinder, "Pole", m_Slider, barMaterial);
            // Pole length and ticks come from maxHeight at Awake, since BuildSlider runs only
            // there.
            m_Pole.localPosition = new Vector3(0f, maxHeight * 0.5f, 0f);
            m_Pole.gameObject.layer = 6;
            // Primitive strips the default collider, so the pole gets a capsule collider
            // explicitly.
            m_Pole.gameObject.AddComponent<CapsuleCollider>();

            // Ticks every 0.5 m. The 0.001 margin keeps float drift from dropping the top tick;
            // with maxHeight 5 there are ten ticks, 0.5 through 5.0.
            for (float mark = 0.5f; mark <= maxHeight + 0.001f; mark += 0.5f)
            {
                var tick = Decor("Mark " + mark.ToString("0.0"), mark);
                Primitive(PrimitiveType.Cube, "Tick", tick, barMaterial).localScale = new Vector3(0.08f, 0.004f, 0.004f);
                CreateText(tick, "Label", new Vector3(0.1f, 0f, 0f), 0.03f, TextAlignmentOptions.Left).text = mark.ToString("0.0") + " m";
            }

            m_StandingMarker = Decor("Standing", 0f);
            Primitive(PrimitiveType.Cube, "Mark", m_StandingMarker, markerMaterial).localScale = new Vector3(0.14f, 0.006f, 0.006f);
            CreateText(m_StandingMarker, "Label", new Vector3(0.1f, 0f, 0f), 0.03f, TextAlignmentOptions.Left).text = "Standing";

            m_RealScaleMarker = Decor("1:1", 0f);
            Primitive(PrimitiveType.Cube, "Mark", m_RealScaleMarker, markerMaterial).localScale = new Vector3(0.14f, 0.006f, 0.006f);
            CreateText(m_RealScaleMarker, "Label", new Vector3(0.1f, 0f, 0f), 0.03f, TextAlignmentOptions.Left).text = "1:1";

            // The shortcuts read on the same side as the marks, so their relation to the
            // standing height is obvious.
            m_Shortcuts = Decor("Shortcuts", 0f);
            CreateShortcut("Default size", new Vector2(0.48f, 0.05f), ResetToDefault);
            CreateShortcut("1:1 scale", new Vector2(0.48f, -0.05f), SetRealScale);

            var knob = new GameObject("Knob");
            knob.layer = 6;
            knob.transform.SetParent(m_Slider, false);
            var collider = knob.AddComponent<SphereCollider>();
            collider.radius = 0.07f;
            // A kinematic body with gravity off lets the grab interactable move the knob without
            // physics acting on it.
            var body = knob.AddComponent<Rigidbody>();
            body.isKinematic = true;
            body.useGravity = false;

            m_KnobGrab = knob.AddComponent<XRGrabInteractable>();
            // Instantaneous movement with no rotation tracking or throw, so the knob only changes
            // position.
            m_KnobGrab.movementType = XRBaseInteractable.MovementType.Instantaneous;
            m_KnobGrab.trackRotation = false;
            m_KnobGrab.throwOnDetach = false;
            m_KnobGrab.farAttachMode = InteractableFarAttachMode.Far;

            // The grab moves the object along a curved ray; hold the knob on the pole instead.
            knob.AddComponent<PoleGrabTransformer>().slider = this;

            m_Knob = knob.transform;
            m_ScaledDecor.Add(m_Knob);
            var ball = Primitive(PrimitiveType.Sphere, "Ball", m_Knob, knobMaterial);
            ball.gameObject.layer = 6;
            ball.localScale = Vector3.one * 0.09f;
            // The value label sits left of the knob, and its right pivot makes the text grow
            // leftward.
            m_KnobLabel = CreateText(m_Knob, "Value", new Vector3(-0.09f, 0f, 0f), 0.04f, TextAlignmentOptions.Right);
        }

        void CreateShortcut(string label, Vector2 center, Action press)
        {
            var button = new GameObject(label);
            // The collider matches the tile's size and sits 3 mm in front of it, and the label 2
            // mm in front.
            button.layer = 7;
            button.transform.SetParent(m_Shortcuts, false);
            button.transform.localPosition = new Vector3(center.x, center.y, 0f);

            var collider = button.AddComponent<BoxCollider>();
            collider.center = new Vector3(0, 0f, -0.003f);
            collider.size = new Vector3(0.24f, 0.08f, 0.006f);

            var pressButton = button.AddComponent<TrackEndButton>();
            // The button presses on touch and doesn't grow on hover.
            pressButton.pressOnTouch = true;
            pressButton.hoverScale = 1f;
            pressButton.Pressed += press;

            var tile = Primitive(PrimitiveType.Quad, "Tile", button.transform, buttonMaterial);
            tile.gameObject.layer = 7;
            tile.localScale = new Vector3(0.24f, 0.08f, 1f);

            var text = CreateText(button.transform, "Label", Vector3.zero, 0.03f, TextAlignmentOptions.Center);
            text.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            text.rectTransform.sizeDelta = new Vector2(0.24f, 0.08f);
            text.rectTransform.localPosition = new Vector3(0f, 0f, -0.002f);
            text.text = label;
        }

        static Transform Primitive(PrimitiveType type, string name, Transform parent, Material material)
        {
            var part = GameObject.CreatePrimitive(type);
            // Object.Destroy is deferred to the end of the frame. The visual parts end up without
            // colliders, so only the explicitly added ones take hits.
            UnityEngine.Object.Destroy(part.GetComponent<Collider>());
            part.name = name;
            part.transform.SetParent(parent, false);
            var renderer = part.GetComponent<Renderer>();
            if (material != null)
                renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            return part.transform;
        }

        static TextMeshPro CreateText(Transform parent, string name, Vector3 localPosition,
            float height, TextAlignmentOptions alignment)
        {
            var textObject = new GameObject(name);
            textObject.transform.SetParent(parent, false);
            var text = textObject.AddComponent<TextMeshPro>();
            // The box is 0.6 m wide and three times the text height tall. The pivot is on the
            // right edge for right-aligned text and on the left otherwise.
            text.rectTransform.sizeDelta = new Vector2(0.6f, height * 3f);
            text.rectTransform.pivot = new Vector2(alignment == TextAlignmentOptions.Right ? 1f : 0f, 0.5f);
            text.rectTransform.localPosition = localPosition;
            // Font size is ten times the requested height; for example, 0.03 gives 0.3.
            text.fontSize = height / 0.1f;
            text.alignment = alignment;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.color = Color.white;
            text.outlineWidth = 0.25f;
            text.outlineColor = new Color32(20, 22, 26, 255);
            return text;
        }
    }
}
