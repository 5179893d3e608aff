/*
 * Builds a row of pressable buttons in Awake, one per entry of SegmentTypes.All, with a title
 * above them, and each LateUpdate tests a tip position against them and refreshes their look. A
 * press counts only while armed, inside a button and at the surface; it then disarms until the tip
 * pulls back past releaseDistance or leaves an enlarged panel area, so holding still fires once. A
 * press sets the type of the selected piece if there is one, or else the builder's next segment.
 * The button arrays are indexed in parallel with SegmentTypes.All.
 */
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;

namespace BrameNix.CoasterCreator
{
    // A shelf of buttons, one per segment type, above the track: touching one picks the type
    // for the next segment the builder draws, and - with a selection - that piece's own type.
    // Types the coaster type doesn't allow are dimmed and ignored.
    public class TrackTypePalette : ControllerPanel
    {
        [Tooltip("One icon per type, in the order Track, Chain lift, Brakes, Friction wheels, Launch.")]
        public Material[] iconMaterials = new Material[0];
        [Tooltip("Button size, in meters.")]
        public float buttonSize = 0.03f;
        public float buttonGap = 0.006f;
        public float margin = 0.008f;
        public float titleHeight = 0.011f;
        [Tooltip("How far a button sinks when pressed, in meters.")]
        public float pressDepth = 0.002f;

        Transform[] m_Buttons;
        Renderer[] m_ButtonRenderers;
        Renderer[] m_IconRenderers;
        MaterialPropertyBlock m_DimBlock;
        Vector2[] m_Centers;
        float[] m_PressTimers;
        TextMeshPro m_Title;
        Vector2 m_PanelSize;
        /// <summary>
        /// Starts armed so the first touch registers.
        /// </summary>
        bool m_Armed = true;

        protected override void Awake()
        {
            base.Awake();
            int count = SegmentTypes.All.Length;
            // For example, five types with the defaults give 5 × 0.03 + 4 × 0.006 + 2 × 0.008 =
            // 0.19 m.
            float width = count * buttonSize + (count - 1) * buttonGap + margin * 2.0f;
            float titleRow = titleHeight * 1.6f;
            m_PanelSize = new Vector2(width, buttonSize + margin * 2.0f + titleRow);

            CreateQuad(Content, "Background", Vector2.zero, m_PanelSize, 0.0f, panelMaterial);
            float top = m_PanelSize.y * 0.5f;
            m_Title = CreateText(Content, "Title",
                new Vector2(0.0f, top - margin * 0.6f - titleRow * 0.5f),
                new Vector2(width - margin * 2.0f, titleRow), titleHeight, TextAlignmentOptions.Center);

            m_Buttons = new Transform[count];
            m_ButtonRenderers = new Renderer[count];
            m_IconRenderers = new Renderer[count];
            m_DimBlock = new MaterialPropertyBlock();
            // Fades disallowed icons to 20% alpha through a property block, leaving the shared
            // icon materials untouched.
            m_DimBlock.SetColor("_BaseColor", new Color(1.0f, 1.0f, 1.0f, 0.2f));
            m_Centers = new Vector2[count];
            m_PressTimers = new float[count];

            // All buttons share one row at the bottom, leaving the top strip for the title.
            float y = -m_PanelSize.y * 0.5f + margin + buttonSize * 0.5f;
            for (int i = 0; i < count; i++)
            {
                float x = -width * 0.5f + margin + buttonSize * 0.5f + i * (buttonSize + buttonGap);
                m_Centers[i] = new Vector2(x, y);

                var holder = new GameObject(SegmentTypes.Get(SegmentTypes.All[i]).name).transform;
                holder.gameObject.layer = gameObject.layer;
                holder.SetParent(Content, false);
                holder.localPosition = new Vector3(x, y, 0.0f);
                m_Buttons[i] = holder;

                m_ButtonRenderers[i] = CreateQuad(holder, "Face", Vector2.zero, Vector2.one * buttonSize,
                    0.001f, buttonMaterial)
                    .GetComponent<Renderer>();

                if (i < iconMaterials.Length && iconMaterials[i] != null)
                    m_IconRenderers[i] = CreateQuad(holder, "Icon", Vector2.zero,
                        Vector2.one * buttonSize * 0.85f, 0.0015f, iconMaterials[i])
                        .GetComponent<Renderer>();
            }
        }

        bool Allowed(SegmentType type)
        {
            // With no builder, every type counts as allowed.
            return builder == null || CoasterTypes.Get(builder.coasterType).Allows(type);
        }

        // What the buttons should show as current: the selected segment's type, or failing
        // that the builder's next segment.
        SegmentType ActiveType
        {
            get
            {
                if (selector != null && selector.Selected != null)
                    return selector.Selected.segment.type;
                return builder != null ? builder.nextSegment.type : SegmentType.Track;
            }
        }

        protected override void LateUpdate()
        {
            base.LateUpdate();
            // Hiding the panel re-arms it, so it doesn't open in a disarmed state.
            if (!Content.gameObject.activeSelf)
            {
                m_Armed = true;
                return;
            }
            CheckTouch();

            var active = ActiveType;
            bool hasSelection = selector != null && selector.Selected != null;
            m_Title.text = (hasSelection ? "Selected: " : "Next piece: ") + SegmentTypes.Get(active).name;
            for (int i = 0; i < m_Buttons.Length; i++)
            {
                bool allowed = Allowed(SegmentTypes.All[i]);
                // The active type gets the accent material even if it is disallowed; other buttons
                // use the button material, or the panel material when disallowed.
                var material = SegmentTypes.All[i] == active ? accentMaterial : allowed ? buttonMaterial : panelMaterial;
                // Assigned only on change, which avoids reassigning the material every frame.
                if (m_ButtonRenderers[i].sharedMaterial != material)
                    m_ButtonRenderers[i].sharedMaterial = material;
                if (m_IconRenderers[i] != null)
                    m_IconRenderers[i].SetPropertyBlock(allowed ? null : m_DimBlock);
                // A press sets 0.15 s; the button stays sunk until the timer runs out.
                m_PressTimers[i] -= Time.deltaTime;
                float sink = m_PressTimers[i] > 0.0f ? pressDepth : 0.0f;
                m_Buttons[i].localPosition = new Vector3(m_Centers[i].x, m_Centers[i].y, sink);
            }
        }

        void CheckTouch()
        {
            if (!TryGetTip(out var tip))
                return;

            int hit = -1;
            for (int i = 0; i < m_Centers.Length; i++)
                if (Inside(tip, m_Centers[i], Vector2.one * buttonSize))
                    hit = i;

            if (m_Armed && hit >= 0 && AtSurface(tip))
            {
                m_Armed = false;
                Press(hit);
            }
            else if (!m_Armed && (tip.z < -releaseDistance || !Inside(tip, Vector2.zero, m_PanelSize * 1.2f)))
            {
                m_Armed = true;
            }
        }

        void Press(int index)
        {
            var type = SegmentTypes.All[index];
            // Disallowed types and a missing builder are ignored, with no sink animation.
            if (builder == null || !Allowed(type))
                return;
            m_PressTimers[index] = 0.15f;

            if (selector != null && selector.Selected != null)
                builder.SetSegmentType(selector.Selected, type);
            else
                builder.SetNextSegmentType(type);
        }
    }
}
