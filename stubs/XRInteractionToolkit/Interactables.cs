// Stand-in for the XR Interaction Toolkit (com.unity.xr.interaction.toolkit 3.x), interactables and grab
// transformers: XRBaseInteractable, XRSimpleInteractable, XRGrabInteractable, XRBaseGrabTransformer,
// XRGeneralGrabTransformer, InteractableFarAttachMode. Only what the game calls.
using System.Collections.Generic;
using UnityEngine.XR.Interaction.Toolkit.Attachment;
using UnityEngine.XR.Interaction.Toolkit.Interactors;
using UnityEngine.XR.Interaction.Toolkit.Transformers;

namespace UnityEngine.XR.Interaction.Toolkit.Interactables
{
    /// <summary>Registers with the scene's XRInteractionManager while enabled; the manager drives hover and select.</summary>
    public abstract class XRBaseInteractable : MonoBehaviour, IXRHoverInteractable, IXRSelectInteractable
    {
        public enum MovementType { VelocityTracking, Kinematic, Instantaneous }

        [SerializeField] List<Collider> m_Colliders = new List<Collider>();
        XRInteractionManager m_Manager;
        readonly List<IXRHoverInteractor> m_Hovering = new List<IXRHoverInteractor>();
        readonly List<IXRSelectInteractor> m_Selecting = new List<IXRSelectInteractor>();

        public HoverEnterEvent hoverEntered { get; } = new HoverEnterEvent();
        public HoverExitEvent hoverExited { get; } = new HoverExitEvent();
        public SelectEnterEvent selectEntered { get; } = new SelectEnterEvent();
        public SelectExitEvent selectExited { get; } = new SelectExitEvent();

        /// <summary>Colliders the interactors' casts look for (filled from the children's colliders at Awake when empty).</summary>
        public List<Collider> colliders => m_Colliders;
        public List<IXRHoverInteractor> interactorsHovering => m_Hovering;
        public List<IXRSelectInteractor> interactorsSelecting => m_Selecting;
        public bool isHovered => m_Hovering.Count > 0;
        public bool isSelected => m_Selecting.Count > 0;

        public XRInteractionManager interactionManager
        {
            get => m_Manager;
            set
            {
                if (m_Manager == value) return;
                if (m_Manager != null && isActiveAndEnabled) { CancelAll(); m_Manager.UnregisterInteractable(this); }
                m_Manager = value;
                if (m_Manager != null && isActiveAndEnabled) m_Manager.RegisterInteractable(this);
            }
        }

        public virtual bool IsHoverableBy(IXRHoverInteractor interactor) => true;
        public virtual bool IsSelectableBy(IXRSelectInteractor interactor) => true;

        protected virtual void Awake()
        {
            // Keeps listed colliders of this hierarchy (an Instantiate copy may list the original's); else takes the
            // enabled colliders of the children, as XRI does.
            var own = new List<Collider>();
            if (m_Colliders != null)
                foreach (var c in m_Colliders)
                    if (c != null && InHierarchy(c.transform)) own.Add(c);
            if (own.Count == 0)
                foreach (var c in GetComponentsInChildren<Collider>())
                    if (c.enabled) own.Add(c);
            m_Colliders = own;
        }

        protected virtual void OnEnable()
        {
            if (m_Manager == null) m_Manager = XRInteractionManager.FindOrCreate();
            m_Manager.RegisterInteractable(this);
        }

        protected virtual void OnDisable()
        {
            if (m_Manager == null) return;
            CancelAll();
            m_Manager.UnregisterInteractable(this);
        }

        void CancelAll()
        {
            m_Manager.CancelInteractableSelection(this);
            m_Manager.CancelInteractableHover(this);
        }

        /// <summary>Called by the manager as a selection starts, before the select events.</summary>
        protected internal virtual void OnSelectEntering(SelectEnterEventArgs args) { }

        /// <summary>Distance along the ray to the nearest of this interactable's enabled colliders, or infinity.</summary>
        internal float RayDistance(Vector3 origin, Vector3 direction, float maxDistance)
        {
            float best = float.PositiveInfinity;
            var ray = new Ray(origin, direction);
            foreach (var c in m_Colliders)
            {
                if (!Usable(c) || !RayMayHit(c.bounds, origin, direction, maxDistance)) continue;
                if (c.Raycast(ray, out RaycastHit hit, maxDistance) && hit.distance < best) best = hit.distance;
            }
            return best;
        }

        /// <summary>Distance from a point to the nearest of this interactable's enabled colliders (0 inside), or infinity.</summary>
        internal float PointDistance(Vector3 point, float maxDistance)
        {
            float best = float.PositiveInfinity;
            foreach (var c in m_Colliders)
            {
                if (!Usable(c)) continue;
                var b = c.bounds;
                if (!Empty(b) && SqrDistance(b, point) > maxDistance * maxDistance + 1e-6f) continue;
                best = Mathf.Min(best, Vector3.Distance(c.ClosestPoint(point), point));
            }
            return best;
        }

        bool InHierarchy(Transform t)
        {
            for (; t != null; t = t.parent) if (t == transform) return true;
            return false;
        }

        static bool Usable(Collider c) => c != null && c.enabled && c.gameObject.activeInHierarchy;

        static float SqrDistance(Bounds b, Vector3 p)
        {
            Vector3 min = b.min, max = b.max;
            float dx = Mathf.Max(0f, Mathf.Max(min.x - p.x, p.x - max.x));
            float dy = Mathf.Max(0f, Mathf.Max(min.y - p.y, p.y - max.y));
            float dz = Mathf.Max(0f, Mathf.Max(min.z - p.z, p.z - max.z));
            return dx * dx + dy * dy + dz * dz;
        }

        static bool Empty(Bounds b) { var s = b.max - b.min; return s.x == 0f && s.y == 0f && s.z == 0f; }

        // Slab test against the (slightly padded) world bounds; an empty bounds is not trusted and always passes.
        static bool RayMayHit(Bounds b, Vector3 o, Vector3 d, float maxDistance)
        {
            if (Empty(b)) return true;
            float enter = 0f, exit = maxDistance;
            return Slab(b.min.x, b.max.x, o.x, d.x, ref enter, ref exit) && Slab(b.min.y, b.max.y, o.y, d.y, ref enter, ref exit)
                && Slab(b.min.z, b.max.z, o.z, d.z, ref enter, ref exit);
        }

        static bool Slab(float lo, float hi, float o, float d, ref float enter, ref float exit)
        {
            lo -= 1e-3f; hi += 1e-3f;
            if (Mathf.Abs(d) < 1e-9f) return o >= lo && o <= hi;
            float t0 = (lo - o) / d, t1 = (hi - o) / d;
            if (t0 > t1) { float t = t0; t0 = t1; t1 = t; }
            enter = Mathf.Max(enter, t0);
            exit = Mathf.Min(exit, t1);
            return enter <= exit;
        }
    }

    public class XRSimpleInteractable : XRBaseInteractable { }

    /// <summary>
    /// While selected, follows the selecting interactor's attach point with the offset it had when grabbed, passed
    /// through the registered grab transformers in order (an XRGeneralGrabTransformer is added at Awake if none).
    /// </summary>
    [RequireComponent(typeof(Rigidbody))]
    public class XRGrabInteractable : XRBaseInteractable
    {
        public MovementType movementType { get; set; } = MovementType.Instantaneous;
        public bool trackRotation { get; set; } = true;
        public bool throwOnDetach { get; set; } = true;
        public InteractableFarAttachMode farAttachMode { get; set; } = InteractableFarAttachMode.DeferToInteractor;

        List<XRBaseGrabTransformer> m_Single = new List<XRBaseGrabTransformer>();
        List<XRBaseGrabTransformer> m_Multiple = new List<XRBaseGrabTransformer>();
        Vector3 m_OffsetPosition;
        Quaternion m_OffsetRotation = Quaternion.identity;

        public void AddSingleGrabTransformer(XRBaseGrabTransformer transformer) { if (transformer != null && !m_Single.Contains(transformer)) m_Single.Add(transformer); }
        public void AddMultipleGrabTransformer(XRBaseGrabTransformer transformer) { if (transformer != null && !m_Multiple.Contains(transformer)) m_Multiple.Add(transformer); }
        public bool RemoveSingleGrabTransformer(XRBaseGrabTransformer transformer) => m_Single.Remove(transformer);
        public bool RemoveMultipleGrabTransformer(XRBaseGrabTransformer transformer) => m_Multiple.Remove(transformer);

        protected override void Awake()
        {
            base.Awake();
            m_Single = new List<XRBaseGrabTransformer>();
            m_Multiple = new List<XRBaseGrabTransformer>();
            if (GetComponent<XRBaseGrabTransformer>() == null) gameObject.AddComponent<XRGeneralGrabTransformer>();
        }

        static Transform AttachOf(IXRSelectInteractor interactor)
        {
            var attach = interactor.GetAttachTransform(null);
            return attach != null ? attach : interactor.transform;
        }

        protected internal override void OnSelectEntering(SelectEnterEventArgs args)
        {
            var attach = AttachOf(args.interactorObject);
            var inverse = Quaternion.Inverse(attach.rotation);
            m_OffsetPosition = inverse * (transform.position - attach.position);
            m_OffsetRotation = inverse * transform.rotation;
        }

        /// <summary>Moves the object to this frame's grab pose (called by the manager each frame while selected).</summary>
        public void ProcessInteractable(XRInteractionUpdateOrder.UpdatePhase phase)
        {
            if (!isSelected) return;
            var attach = AttachOf(interactorsSelecting[0]);
            var pose = new Pose(attach.position + attach.rotation * m_OffsetPosition, attach.rotation * m_OffsetRotation);
            var scale = transform.localScale;
            foreach (var transformer in (interactorsSelecting.Count > 1 ? m_Multiple : m_Single).ToArray())
                if (transformer != null && transformer.canProcess)
                    transformer.Process(this, phase, ref pose, ref scale);
            if (trackRotation) transform.SetPositionAndRotation(pose.position, pose.rotation);
            else transform.position = pose.position;
            var old = transform.localScale;
            if (scale.x != old.x || scale.y != old.y || scale.z != old.z) transform.localScale = scale;
        }
    }
}

// Imported by the game but unused: the namespace needs a type to exist in the assembly.
namespace UnityEngine.XR.Interaction.Toolkit.Interactables.Visuals { static class Placeholder { } }

namespace UnityEngine.XR.Interaction.Toolkit.Attachment
{
    public enum InteractableFarAttachMode { DeferToInteractor, Near, Far }
}

namespace UnityEngine.XR.Interaction.Toolkit.Transformers
{
    using UnityEngine.XR.Interaction.Toolkit.Interactables;

    /// <summary>A step in a grab's pose pipeline. Start registers it with the XRGrabInteractable on its GameObject
    /// unless registrationMode is None; OnDestroy removes it.</summary>
    public abstract class XRBaseGrabTransformer : MonoBehaviour
    {
        public enum RegistrationMode { None, Single, Multiple, SingleAndMultiple }

        protected virtual RegistrationMode registrationMode => RegistrationMode.SingleAndMultiple;
        public virtual bool canProcess => isActiveAndEnabled;

        protected virtual void Start()
        {
            var mode = registrationMode;
            if (mode == RegistrationMode.None || !TryGetComponent(out XRGrabInteractable interactable)) return;
            if (mode != RegistrationMode.Multiple) interactable.AddSingleGrabTransformer(this);
            if (mode != RegistrationMode.Single) interactable.AddMultipleGrabTransformer(this);
        }

        protected virtual void OnDestroy()
        {
            if (TryGetComponent(out XRGrabInteractable interactable))
            {
                interactable.RemoveSingleGrabTransformer(this);
                interactable.RemoveMultipleGrabTransformer(this);
            }
        }

        public abstract void Process(XRGrabInteractable grabInteractable, XRInteractionUpdateOrder.UpdatePhase updatePhase,
            ref Pose targetPose, ref Vector3 localScale);
    }

    /// <summary>The default first step: the interactable already hands it the pose that follows the hand; it keeps it.</summary>
    public class XRGeneralGrabTransformer : XRBaseGrabTransformer
    {
        public override void Process(XRGrabInteractable grabInteractable, XRInteractionUpdateOrder.UpdatePhase updatePhase,
            ref Pose targetPose, ref Vector3 localScale) { }
    }
}
