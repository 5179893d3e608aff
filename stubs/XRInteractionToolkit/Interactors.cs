// Stand-in for the XR Interaction Toolkit (com.unity.xr.interaction.toolkit 3.x), interactors and their parts:
// XRBaseInteractor, XRBaseInputInteractor, NearFarInteractor, XRPokeInteractor, XRGazeInteractor, XRRayInteractor,
// CurveInteractionCaster, the line visuals, InputActionManager and XRInputButtonReader. Only what the game calls.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.XR.Interaction.Toolkit.Inputs.Readers;
using UnityEngine.XR.Interaction.Toolkit.Interactables;
using UnityEngine.XR.Interaction.Toolkit.Interactors.Casters;

namespace UnityEngine.XR.Interaction.Toolkit.Interactors
{
    /// <summary>Registers with the scene's XRInteractionManager while enabled; disabling it ends its selections and hovers.</summary>
    public abstract class XRBaseInteractor : MonoBehaviour, IXRHoverInteractor, IXRSelectInteractor
    {
        [SerializeField] Transform m_AttachTransform;
        XRInteractionManager m_Manager;
        readonly List<IXRHoverInteractable> m_Hovered = new List<IXRHoverInteractable>();
        readonly List<IXRSelectInteractable> m_Selected = new List<IXRSelectInteractable>();
        /// <summary>This frame's valid targets, nearest first (filled by the manager's Update).</summary>
        internal readonly List<IXRInteractable> validTargets = new List<IXRInteractable>();

        public InteractorHandedness handedness { get; set; }
        public bool allowSelect { get; set; } = true;
        /// <summary>The attach point (grab anchor, poke tip); the interactor's own transform when none is set.</summary>
        public Transform attachTransform { get => m_AttachTransform != null ? m_AttachTransform : transform; set => m_AttachTransform = value; }
        public List<IXRHoverInteractable> interactablesHovered => m_Hovered;
        public List<IXRSelectInteractable> interactablesSelected => m_Selected;
        public bool hasSelection => m_Selected.Count > 0;

        public XRInteractionManager interactionManager
        {
            get => m_Manager;
            set
            {
                if (m_Manager == value) return;
                if (m_Manager != null && isActiveAndEnabled) { CancelAll(); m_Manager.UnregisterInteractor(this); }
                m_Manager = value;
                if (m_Manager != null && isActiveAndEnabled) m_Manager.RegisterInteractor(this);
            }
        }

        public virtual Transform GetAttachTransform(IXRInteractable interactable) => attachTransform;

        /// <summary>The interactables this interactor found this frame, nearest first.</summary>
        public virtual void GetValidTargets(List<IXRInteractable> targets)
        {
            targets.Clear();
            foreach (var target in validTargets)
                if (target is XRBaseInteractable x && x != null && x.isActiveAndEnabled) targets.Add(target);
        }

        protected virtual void OnEnable()
        {
            if (m_Manager == null) m_Manager = XRInteractionManager.FindOrCreate();
            m_Manager.RegisterInteractor(this);
        }

        protected virtual void OnDisable()
        {
            validTargets.Clear();
            if (m_Manager == null) return;
            CancelAll();
            m_Manager.UnregisterInteractor(this);
        }

        void CancelAll()
        {
            m_Manager.CancelInteractorSelection(this);
            m_Manager.CancelInteractorHover(this);
        }

        internal virtual void UpdateValidTargets(List<XRBaseInteractable> interactables) { validTargets.Clear(); }

        internal virtual void ProcessSelectInput(XRInteractionManager manager)
        {
            if (!allowSelect) manager.CancelInteractorSelection(this);
        }

        internal bool IsCandidate(XRBaseInteractable x) =>
            x != null && x.isActiveAndEnabled && (x.IsHoverableBy(this) || x.IsSelectableBy(this));

        /// <summary>Interactables whose colliders lie within radius of point, nearest first, appended to validTargets.</summary>
        internal void AddTouching(List<XRBaseInteractable> interactables, Vector3 point, float radius)
        {
            var hits = new List<KeyValuePair<float, XRBaseInteractable>>();
            foreach (var x in interactables)
            {
                if (!IsCandidate(x) || validTargets.Contains(x)) continue;
                float d = x.PointDistance(point, radius);
                if (d <= radius) hits.Add(new KeyValuePair<float, XRBaseInteractable>(d, x));
            }
            AddSorted(hits);
        }

        internal void AddSorted(List<KeyValuePair<float, XRBaseInteractable>> hits)
        {
            // Stable by distance: ties keep registration order.
            for (int i = 1; i < hits.Count; i++)
                for (int j = i; j > 0 && hits[j - 1].Key > hits[j].Key; j--)
                    (hits[j - 1], hits[j]) = (hits[j], hits[j - 1]);
            foreach (var hit in hits) validTargets.Add(hit.Value);
        }
    }

    /// <summary>An interactor with buttons: activate = the hand controller's trigger, select = its grip (by handedness).</summary>
    public abstract class XRBaseInputInteractor : XRBaseInteractor
    {
        XRInputButtonReader m_Activate, m_Select;

        public XRInputButtonReader activateInput
        {
            get => m_Activate ?? (m_Activate = new XRInputButtonReader(() => Hand()?.triggerButton));
            set => m_Activate = value;
        }

        public XRInputButtonReader selectInput
        {
            get => m_Select ?? (m_Select = new XRInputButtonReader(() => Hand()?.gripButton));
            set => m_Select = value;
        }

        global::UnityEngine.InputSystem.XR.XRController Hand() =>
            handedness == InteractorHandedness.Left ? global::UnityEngine.InputSystem.XR.XRController.leftHand
            : handedness == InteractorHandedness.Right ? global::UnityEngine.InputSystem.XR.XRController.rightHand : null;

        /// <summary>Select on a fresh press: the first selectable valid target; let go when the button is released.</summary>
        internal override void ProcessSelectInput(XRInteractionManager manager)
        {
            var input = selectInput;
            bool held = input != null && input.ReadIsPerformed();
            if (hasSelection)
            {
                if (!allowSelect || !held)
                    foreach (var x in interactablesSelected.ToArray()) manager.SelectExit(this, x);
                return;
            }
            if (!allowSelect || input == null || !input.ReadWasPerformedThisFrame()) return;
            foreach (var target in validTargets)
                if (target is XRBaseInteractable x && x != null && x.isActiveAndEnabled && x.IsSelectableBy(this))
                {
                    manager.SelectEnter(this, x);
                    return;
                }
        }
    }

    /// <summary>
    /// XRI 3 hand interactor. Near: interactables whose colliders are within k_NearCastRadius of the attach point come
    /// first; far: those hit by the ray from farInteractionCaster.effectiveCastOrigin along its forward, castDistance long.
    /// </summary>
    public class NearFarInteractor : XRBaseInputInteractor
    {
        /// <summary>Touch radius around the attach point (XRI's near SphereInteractionCaster radius).</summary>
        const float k_NearCastRadius = 0.1f;
        IInteractionCaster m_FarCaster;

        /// <summary>The ray caster: the one set, else the first CurveInteractionCaster on this object or its children.</summary>
        public IInteractionCaster farInteractionCaster
        {
            get
            {
                if (m_FarCaster == null || (m_FarCaster is Object o && o == null))
                {
                    var found = GetComponentsInChildren<CurveInteractionCaster>(true);
                    m_FarCaster = found.Length > 0 ? found[0] : null;
                }
                return m_FarCaster;
            }
            set => m_FarCaster = value;
        }

        internal override void UpdateValidTargets(List<XRBaseInteractable> interactables)
        {
            validTargets.Clear();
            AddTouching(interactables, attachTransform.position, k_NearCastRadius);
            var caster = farInteractionCaster;
            var origin = caster != null ? caster.effectiveCastOrigin : null;
            if (origin == null) origin = transform;
            float distance = caster is CurveInteractionCaster curve ? curve.castDistance : 10f;
            Vector3 start = origin.position, direction = origin.forward;
            var hits = new List<KeyValuePair<float, XRBaseInteractable>>();
            foreach (var x in interactables)
            {
                if (!IsCandidate(x) || validTargets.Contains(x)) continue;
                float d = x.RayDistance(start, direction, distance);
                if (d <= distance) hits.Add(new KeyValuePair<float, XRBaseInteractable>(d, x));
            }
            AddSorted(hits);
        }
    }

    /// <summary>Poke: the game measures contact with attachTransform itself; this only hovers what the tip touches.</summary>
    public class XRPokeInteractor : XRBaseInteractor
    {
        const float k_PokeHoverRadius = 0.005f;

        internal override void UpdateValidTargets(List<XRBaseInteractable> interactables)
        {
            validTargets.Clear();
            AddTouching(interactables, attachTransform.position, k_PokeHoverRadius);
        }
    }

    /// <summary>Ray interactor (teleport ray); keeps its settings, finds no targets here.</summary>
    public class XRRayInteractor : XRBaseInputInteractor
    {
        public float maxRaycastDistance { get; set; } = 30f;
        public float velocity { get; set; } = 16f;
        public float acceleration { get; set; } = 9.8f;
        public float additionalGroundHeight { get; set; } = 0.1f;
        public float sphereCastRadius { get; set; } = 0.1f;
    }

    /// <summary>Head gaze interactor; finds no targets here.</summary>
    public class XRGazeInteractor : XRRayInteractor { }
}

namespace UnityEngine.XR.Interaction.Toolkit.Interactors.Casters
{
    public interface IInteractionCaster
    {
        Transform effectiveCastOrigin { get; }
    }

    /// <summary>Far caster of a NearFarInteractor: the ray starts at effectiveCastOrigin (castOrigin, else this transform).</summary>
    public class CurveInteractionCaster : MonoBehaviour, IInteractionCaster
    {
        [SerializeField] Transform m_CastOrigin;
        public Transform effectiveCastOrigin => m_CastOrigin != null ? m_CastOrigin : transform;
        public float castDistance { get; set; } = 10f;
    }
}

namespace UnityEngine.XR.Interaction.Toolkit.Interactors.Visuals
{
    public class LineProperties
    {
        public float startWidth = 0.004f;
        public float endWidth = 0.004f;
    }

    public class CurveVisualController : MonoBehaviour
    {
        public float maxVisualCurveDistance { get; set; } = 10f;
        public float restingVisualLineLength { get; set; } = 0.15f;
        public LineProperties noValidHitProperties { get; set; } = new LineProperties();
        public LineProperties uiHitProperties { get; set; } = new LineProperties();
        public LineProperties uiPressHitProperties { get; set; } = new LineProperties();
        public LineProperties selectHitProperties { get; set; } = new LineProperties();
        public LineProperties hoverHitProperties { get; set; } = new LineProperties();
    }

    public class XRInteractorLineVisual : MonoBehaviour
    {
        public float lineWidth { get; set; } = 0.02f;
        public GameObject reticle { get; set; }
        public GameObject blockedReticle { get; set; }
    }
}

namespace UnityEngine.XR.Interaction.Toolkit.Inputs
{
    /// <summary>Enables the action maps of its assets while enabled, and disables them when disabled.</summary>
    public class InputActionManager : MonoBehaviour
    {
        [SerializeField] List<InputActionAsset> m_ActionAssets = new List<InputActionAsset>();
        public List<InputActionAsset> actionAssets { get => m_ActionAssets; set => m_ActionAssets = value; }

        protected virtual void OnEnable() { SetEnabled(true); }
        protected virtual void OnDisable() { SetEnabled(false); }

        void SetEnabled(bool enable)
        {
            if (m_ActionAssets == null) return;
            foreach (var asset in m_ActionAssets)
            {
                if (asset == null) continue;
                foreach (var map in asset.actionMaps)
                    if (enable) map.Enable(); else map.Disable();
            }
        }
    }
}

namespace UnityEngine.XR.Interaction.Toolkit.Inputs.Readers
{
    /// <summary>Reads a device button (the interactors bind their hand controller's trigger or grip).</summary>
    public class XRInputButtonReader
    {
        readonly Func<ButtonControl> m_Control;

        public XRInputButtonReader(Func<ButtonControl> control) { m_Control = control; }

        // The bound button is null without a hand (no device).
        public bool ReadIsPerformed() { var c = m_Control(); return c != null && c.isPressed; }
        public bool ReadWasPerformedThisFrame() { var c = m_Control(); return c != null && c.wasPressedThisFrame; }
    }
}
