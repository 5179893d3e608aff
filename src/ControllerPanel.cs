using UnityEngine;
using TMPro;

namespace BrameNix.CoasterCreator {
    /// <summary>
    /// A panel taped to the controller wrist, pressed with a finger poking in from above.
    ///
    /// The poke point counts as touching when it is at or a little behind the surface, and
    /// "released" only once it has come back out by a bigger margin, so finger wobble cannot
    /// press a button over and over.
    ///
    /// Every panel is made out of quads and text when the game starts, under a child called
    /// Content, so there is nothing to set up in the scene but this link to the builder, the
    /// selector and the poke tip.
    /// </summary>
    public abstract class ControllerPanel : MonoBehaviour {
        public TrackBuilder          builder;
        public TrackSegmentSelector  selector;

        [Tooltip("Where the panel sits, in the controller's local space (meters). " +
                 "Negative Z is back toward the wrist.")]
        public Vector3   offset   = new Vector3(0, 0.025f, -0.11f);

        [Tooltip("Panel rotation in the controller's local space. (90, 0, 0) lies flat on top " +
                 "of the wrist; smaller X tilts it back toward the face.")]
        public Vector3   rotation = new Vector3(60, 0, 0);

        [Tooltip("Poke point of the other controller, which presses this panel.")]
        public Transform pokeTip;

        [Header("Touch")]
        [Tooltip("The poke point counts as touching within this distance in front of the surface, in meters.")]
        public float     touchDistance   = 0.006f;

        [Tooltip("After a press, the poke point must pull back this far before the next press, in meters.")]
        public float     releaseDistance = 0.02f;

        [Header("Materials")]
        public Material  panelMaterial;
        public Material  buttonMaterial;
        public Material  accentMaterial;

        protected const float k_MetersPerPoint = 0.1f;

        protected Transform Content { get; private set; }

        public bool IsShowing => Content != null && Content.gameObject.activeSelf;

        /// <summary>
        /// With no builder, the panel always shows.
        /// </summary>
        protected virtual bool ShowContent => builder == null || builder.Editing;

        protected virtual void Awake() {
            Content = new GameObject("Content").transform;
            // Content takes the panel's layer, and every quad, dot and text made under it copies
            // its parent's layer in turn.
            Content.gameObject.layer = gameObject.layer;
            Content.SetParent(transform, false);
        }

        protected virtual void LateUpdate() {
            // Position and rotation are put back every frame, so Inspector edits show up live and
            // nothing else can move the panel.
            transform.localPosition = offset;
            transform.localRotation = Quaternion.Euler(rotation);

            bool show = ShowContent;
            // Only the content is hidden, not this object, so LateUpdate keeps running and can
            // show it again.
            if (Content.gameObject.activeSelf != show) Content.gameObject.SetActive(show);
        }

        // -----------------------------------------------------------------

        /// <summary>
        /// The poke point in the panel's own space, in meters, or false if there is no tip to be
        /// had (none assigned, or its object is inactive).
        /// </summary>
        protected bool TryGetTip(out Vector3 tip) {
            tip = default;
            // An inactive poke tip counts as no tip, so a hidden controller cannot press anything.
            if (pokeTip == null || !pokeTip.gameObject.activeInHierarchy) return false;

            // In panel space z is the distance along the panel's normal, which makes the touch
            // test a simple range check on z.
            tip = transform.InverseTransformPoint(pokeTip.position);
            return true;
        }

        /// <summary>
        /// Touching spans from touchDistance behind the surface to 0.03 m in front of it; further
        /// forward, the tip counts as away.
        /// </summary>
        protected bool AtSurface(Vector3 tip) => tip.z > -touchDistance && tip.z < 0.03f;

        /// <summary>
        /// Edges count as inside; the test uses x and y only, so depth has to be checked separately
        /// with AtSurface.
        /// </summary>
        protected static bool Inside(Vector3 tip, Vector2 center, Vector2 size) {
            return Mathf.Abs(tip.x - center.x) <= size.x * 0.5f &&
                   Mathf.Abs(tip.y - center.y) <= size.y * 0.5f;
        }

        // -----------------------------------------------------------------

        protected static Transform CreateQuad(Transform parent, string name, Vector2 center,
                                              Vector2 size, float lift, Material material) {
            var go = GameObject.CreatePrimitive(PrimitiveType.Quad);
            // Collider removed so the pieces never block or catch touches; pressing is worked out
            // from the tip position alone.
            Destroy(go.GetComponent<Collider>());
            go.name = name;

            var tr = go.transform;
            tr.SetParent(parent, false);
            // Lift moves the piece toward the viewer along negative z, so higher lifts draw in
            // front.
            tr.localPosition = new Vector3(center.x, center.y, -lift);
            tr.localScale    = new Vector3(size.x, size.y, 1);

            SetupRenderer(go, material);
            return tr;
        }

        protected static Transform CreateDot(Transform parent, string name, float diameter,
                                             float lift, Material material) {
            var go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            Destroy(go.GetComponent<Collider>());
            go.name = name;

            var tr = go.transform;
            tr.SetParent(parent, false);
            tr.localPosition = new Vector3(0, 0, -lift);
            // The sphere is flattened to 0.4 of its diameter in depth, making a disc-like dot.
            tr.localScale    = new Vector3(diameter, diameter, diameter * 0.4f);

            SetupRenderer(go, material);
            return tr;
        }

        private static void SetupRenderer(GameObject go, Material material) {
            // Needs a parent, so it must be called after SetParent.
            go.layer = go.transform.parent.gameObject.layer;
            var r = go.GetComponent<MeshRenderer>();
            r.sharedMaterial = material;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows   = false;
        }

        protected static TextMeshPro CreateText(Transform parent, string name, Vector2 center,
                                                Vector2 size, float height, TextAlignmentOptions alignment) {
            var go = new GameObject(name) { layer = parent.gameObject.layer };
            go.transform.SetParent(parent, false);

            var text = go.AddComponent<TextMeshPro>();
            text.rectTransform.sizeDelta     = size;
            text.rectTransform.localPosition = new Vector3(center.x, center.y, -0.002f);

            // Font size is in points; work out how many points make the height asked for.
            text.fontSize         = height / k_MetersPerPoint;
            text.alignment        = alignment;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            // With no wrap and overflow on, long text runs past its box rather than being cut.
            text.overflowMode     = TextOverflowModes.Overflow;
            text.color            = Color.white;
            return text;
        }
    }
}
