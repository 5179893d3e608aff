/*
 * Builds a flat terrain-tool panel in code and keeps it in step with a TerrainBrush every frame.
 * Awake lays out the rows top to bottom: a title, seven tool buttons, size and strength sliders,
 * ground and water swatch rows sharing one spot, then Undo and Reset. Each button and slider is
 * stored so LateUpdate can restyle it from the brush's current tool, paint, water, radius and
 * strength. CheckTouch turns a fingertip on the panel into slider values or a single button press,
 * and writes the result back onto the brush.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace BrameNix.CoasterCreator
{
    // The terrain tools' panel: which tool, its size and its strength, the
    // ground type it paints or the water type it fills with, Undo, and Reset.
    public class TerrainToolPanel : ControllerPanel
    {
        /// <summary>
        /// Swatch i is used for the ground type cast from i, so this order has to match that enum;
        /// missing or null entries keep the plain button material.
        /// </summary>
        [Tooltip("One swatch per ground type, in the order Grass, Dirt, Sand, Rock, Snow.")]
        public Material[] groundMaterials = new Material[0];
        [Tooltip("One swatch per water type, in the order Clear, Smooth, Choppy, Tropical, Dirty.")]
        public Material[] waterSwatches = new Material[0];

        public TerrainBrush brush;

        public float width = 0.2f;
        public float margin = 0.01f;
        public float gap = 0.004f;
        public float titleHeight = 0.011f;
        public float labelHeight = 0.0072f;
        public float toolHeight = 0.024f;
        public float sliderRow = 0.026f;
        public float swatchSize = 0.03f;
        [Tooltip("How far a button sinks when pressed, in meters.")]
        public float pressDepth = 0.002f;
        [Tooltip("How long Reset waits for the second press, in seconds.")]
        public float confirmTime = 3f;

        /// <summary>
        /// One touchable rectangle on the panel: center and size are in panel-local meters and
        /// drive both placement and hit testing, and pressTimer makes it sink briefly after a
        /// press.
        /// </summary>
        class Button
        {
            public Transform root;
            public Vector2 center;
            public Vector2 size;
            public Renderer face;
            public TextMeshPro label;
            public System.Action press;
            public float pressTimer;
        }

        /// <summary>
        /// A horizontal track from left to right at height y; the knob is placed by lerping along
        /// it.
        /// </summary>
        class Slider
        {
            public Transform knob;
            public TextMeshPro value;
            public float left;
            public float right;
            public float y;
        }

        readonly List<Button> m_Buttons = new List<Button>();
        /// <summary>
        /// Entry i selects the tool cast from i, so k_ToolLabels has to follow the enum's order.
        /// </summary>
        readonly Button[] m_ToolButtons = new Button[k_ToolLabels.Length];
        readonly Button[] m_GroundButtons = new Button[5];
        readonly Button[] m_WaterButtons = new Button[5];
        Transform[] m_GroundFrames;
        Transform[] m_WaterFrames;
        /// <summary>
        /// The ground and water rows occupy the same spot, and these lists let LateUpdate show one
        /// row and hide the other.
        /// </summary>
        readonly List<GameObject> m_GroundRow = new List<GameObject>();
        readonly List<GameObject> m_WaterRow = new List<GameObject>();
        Button m_Undo;
        Button m_Reset;
        Slider m_Size;
        Slider m_Strength;
        TextMeshPro m_Title;

        static readonly string[] k_ToolLabels = { "Push", "Pull", "Flatten\nhorizon", "Flatten\nsurface",
                                                   "Smooth", "Paint", "Water" };
        Vector2 m_PanelSize;
        /// <summary>
        /// Allows one press per touch: it is cleared when a button fires and set again only once
        /// the fingertip has moved away from the panel.
        /// </summary>
        bool m_Armed = true;
        /// <summary>
        /// Seconds left in which a second Reset press takes effect; zero means the next press only
        /// asks for confirmation.
        /// </summary>
        float m_ConfirmTimer;

        // Only in terrain mode, while editing is allowed and nobody is riding.
        protected override bool ShowContent => brush != null
            && EditModes.Current == EditMode.Terrain && EditModes.CanEdit
            && (brush.ride == null || !brush.ride.IsRiding);

        protected override void Awake()
        {
            base.Awake();

            // With the defaults: inner = 0.2 - 0.02 = 0.18 m of usable width.
            float inner = width - margin * 2f;
            float titleRow = titleHeight * 1.7f;
            float brushRow = swatchSize + labelHeight * 1.6f;
            float resetRow = toolHeight * 0.85f;

            // Seven tools in two rows of four.
            float height = margin * 2f + titleRow + toolHeight * 2f + gap + sliderRow * 2f
                         + brushRow + gap * 2f + resetRow;
            // The defaults add up to about 0.213 m tall, so the panel is slightly taller than it
            // is wide.
            m_PanelSize = new Vector2(width, height);
            CreateQuad(Content, "Background", Vector2.zero, m_PanelSize, 0f, panelMaterial);

            float left = -width * 0.5f + margin;
            float y = height * 0.5f - margin;
            m_Title = CreateText(Content, "Title", new Vector2(0f, y - titleRow * 0.5f),
                new Vector2(inner, titleRow), titleHeight, TextAlignmentOptions.Left);
            y -= titleRow;

            // Four cells and three gaps fill the inner width: (0.18 - 0.012) / 4 = 0.042 m per
            // cell.
            float cell = (inner - gap * 3f) / 4f;
            for (int i = 0; i < m_ToolButtons.Length; i++)
            {
                int column = i % 4;
                int row = i / 4;
                // For example, i = 5 gives column 1 and row 1, so Paint sits second from the left
                // in the lower row.
                var center = new Vector2(left + cell * (column + 0.5f) + gap * column,
                    y - toolHeight * 0.5f - row * (toolHeight + gap));
                // A fresh local on each iteration, so every lambda keeps its own tool and does not
                // share the loop variable.
                TerrainTool tool = (TerrainTool)i;
                m_ToolButtons[i] = AddButton(TerrainBrush.ToolName(tool), center, new Vector2(cell, toolHeight), k_ToolLabels[i],
                    () => brush.tool = tool);
            }

            y -= toolHeight * 2f + gap;
            m_Size = AddSlider("Size", y - sliderRow * 0.5f);
            y -= sliderRow;
            m_Strength = AddSlider("Strength", y - sliderRow * 0.5f);
            y -= sliderRow + gap;

            // The ground row, with the swatch name under each.
            int count = m_GroundButtons.Length;
            // Spreads five swatches edge to edge: (0.18 - 5 * 0.03) / 4 = 0.0075 m between them.
            // The division needs at least two swatches.
            float swatchGap = (inner - count * swatchSize) / (count - 1);
            m_GroundFrames = new Transform[count];
            for (int i = 0; i < count; i++)
            {
                GroundType type = (GroundType)i;
                var center = new Vector2(left + swatchSize * 0.5f + i * (swatchSize + swatchGap), y - swatchSize * 0.5f);
                // The frame is 4 mm larger than the swatch and sits just behind it, so it shows as
                // a border when LateUpdate turns it on.
                m_GroundFrames[i] = CreateQuad(Content, type + " Frame", center,
                    Vector2.one * (swatchSize + 0.004f), 0.0005f, accentMaterial);
                var button = AddButton(type.ToString(), center, Vector2.one * swatchSize, "", () =>
                {
                    // Choosing a ground type also switches to the paint tool, so one tap both
                    // selects the type and starts painting.
                    brush.paint = type;
                    brush.tool = TerrainTool.Paint;
                });
                if (i < groundMaterials.Length && groundMaterials[i] != null)
                    button.face.sharedMaterial = groundMaterials[i];
                m_GroundButtons[i] = button;

                var label = CreateText(Content, type + " Label",
                    new Vector2(center.x, y - swatchSize - labelHeight * 0.75f),
                    new Vector2(swatchSize + swatchGap, labelHeight * 1.5f),
                    labelHeight * 0.9f, TextAlignmentOptions.Center);
                label.text = type.ToString();
                m_GroundRow.Add(button.root.gameObject);
                m_GroundRow.Add(label.gameObject);
            }

            // The water swatches in the same place, shown while the water tool is held.
            int waterCount = m_WaterButtons.Length;
            m_WaterFrames = new Transform[waterCount];
            for (int i = 0; i < waterCount; i++)
            {
                WaterType type = (WaterType)i;
                // Uses the same centers as the ground row; only one row is active at a time, and
                // CheckTouch skips inactive buttons.
                var center = new Vector2(left + swatchSize * 0.5f + i * (swatchSize + swatchGap), y - swatchSize * 0.5f);
                m_WaterFrames[i] = CreateQuad(Content, type + " Water Frame", center,
                    Vector2.one * (swatchSize + 0.004f), 0.0005f, accentMaterial);
                var button = AddButton(type + " Water", center, Vector2.one * swatchSize, "", () => brush.water = type);
                if (i < waterSwatches.Length && waterSwatches[i] != null)
                    button.face.sharedMaterial = waterSwatches[i];
                m_WaterButtons[i] = button;

                var label = CreateText(Content, type + " Water Label",
                    new Vector2(center.x, y - swatchSize - labelHeight * 0.75f),
                    new Vector2(swatchSize + swatchGap, labelHeight * 1.5f),
                    labelHeight * 0.9f, TextAlignmentOptions.Center);
                label.text = type.ToString();
                m_WaterRow.Add(button.root.gameObject);
                m_WaterRow.Add(label.gameObject);
            }

            y -= brushRow + gap;
            // Undo and Reset each get half of the inner width, minus one gap between them.
            float half = (inner - gap) * 0.5f;
            m_Undo = AddButton("Undo", new Vector2(left + half * 0.5f, y - resetRow * 0.5f),
                new Vector2(half, resetRow), "Undo", () => brush.terrain.Undo());
            m_Reset = AddButton("Reset", new Vector2(-left - half * 0.5f, y - resetRow * 0.5f),
                new Vector2(half, resetRow), "Reset all", PressReset);
        }

        Button AddButton(string name, Vector2 center, Vector2 size, string label, System.Action press)
        {
            var button = new Button { center = center, size = size, press = press };
            button.root = new GameObject(name).transform;
            button.root.gameObject.layer = gameObject.layer;
            button.root.SetParent(Content, false);
            button.root.localPosition = new Vector3(center.x, center.y, 0f);

            button.face = CreateQuad(button.root, "Face", Vector2.zero, size, 0.001f, buttonMaterial)
                .GetComponent<Renderer>();
            // The swatches pass an empty label, so they get no text, only their material.
            if (label.Length > 0)
            {
                button.label = CreateText(button.root, "Label", Vector2.zero, size, labelHeight, TextAlignmentOptions.Center);
                button.label.text = label;
                // Pulled 2 mm toward the viewer so the text renders in front of the face quad.
                button.label.rectTransform.localPosition = new Vector3(0f, 0f, -0.002f);
            }

            m_Buttons.Add(button);
            return button;
        }

        Slider AddSlider(string label, float y)
        {
            float left = -width * 0.5f + margin;
            // 4.5 cm on the left is kept for the name, and 5 cm on the right for the value text.
            float valueWidth = 0.05f;
            var slider = new Slider
            {
                y = y,
                left = left + 0.045f,
                right = width * 0.5f - margin - valueWidth
            };

            CreateText(Content, label + " Label", new Vector2(left + 0.02f, y),
                new Vector2(0.04f, labelHeight * 1.5f), labelHeight, TextAlignmentOptions.Left).text = label;
            CreateQuad(Content, label + " Bar", new Vector2((slider.left + slider.right) * 0.5f, y),
                new Vector2(slider.right - slider.left, 0.003f), 0.001f, buttonMaterial);
            slider.knob = CreateDot(Content, label + " Knob", 0.011f, 0.003f, accentMaterial);
            slider.value = CreateText(Content, label + " Value",
                new Vector2(slider.right + valueWidth * 0.5f + 0.003f, y),
                new Vector2(valueWidth, labelHeight * 1.5f), labelHeight, TextAlignmentOptions.Right);
            return slider;
        }

        /// <summary>
        /// Works in two steps: the first press only starts the confirm window, and ResetAll runs
        /// only on a second press before confirmTime runs out.
        /// </summary>
        void PressReset()
        {
            if (m_ConfirmTimer > 0f)
            {
                m_ConfirmTimer = 0f;
                brush.terrain.ResetAll();
            }
            else m_ConfirmTimer = confirmTime;
        }

        protected override void LateUpdate()
        {
            base.LateUpdate();

            // While hidden, the panel re-arms and drops any pending Reset confirmation, so when it
            // reappears nothing is already half pressed.
            if (!Content.gameObject.activeSelf || brush == null)
            {
                m_Armed = true;
                m_ConfirmTimer = 0f;
                return;
            }

            CheckTouch();

            m_ConfirmTimer = Mathf.Max(0f, m_ConfirmTimer - Time.unscaledDeltaTime);
            m_Reset.label.text = m_ConfirmTimer > 0f ? "Sure? Press again" : "Reset all";
            // Builds the title from the held tool, for example "Paint: Sand", or the water type
            // with a reminder that pointing at water drains it.
            var held = TerrainBrush.ToolName(brush.tool);
            if (brush.tool == TerrainTool.Paint) held += ": " + brush.paint;
            else if (brush.tool == TerrainTool.Water) held += ": " + brush.water + " <size=70%>(on water: drain)</size>";
            m_Title.text = "Terrain  <color=#BFE6FF>" + held + "</color>  <size=70%><color=#9AA3AD>B: coaster</color></size>";

            for (int i = 0; i < m_ToolButtons.Length; i++)
                SetFace(m_ToolButtons[i], (int)brush.tool == i ? accentMaterial : buttonMaterial);
            bool water = brush.tool == TerrainTool.Water;
            foreach (var g in m_GroundRow) g.SetActive(!water);
            foreach (var w in m_WaterRow) w.SetActive(water);
            for (int i = 0; i < m_GroundFrames.Length; i++)
                m_GroundFrames[i].gameObject.SetActive((int)brush.paint == i && brush.tool == TerrainTool.Paint);
            for (int i = 0; i < m_WaterFrames.Length; i++)
                m_WaterFrames[i].gameObject.SetActive((int)brush.water == i && water);
            // The Undo face drops back to the panel's own material when there is nothing to undo,
            // so it looks inactive.
            SetFace(m_Undo, brush.terrain != null && brush.terrain.CanUndo ? buttonMaterial : panelMaterial);
            SetFace(m_Reset, m_ConfirmTimer > 0f ? accentMaterial : buttonMaterial);

            // The size slider reads in meters across, at 16x, with finer steps
            // at the small end.
            float meters = brush.radius * 2f * SegmentTypes.ModelScale;
            ShowSlider(m_Size,
                Mathf.Sqrt(Mathf.InverseLerp(brush.radiusRange.x, brush.radiusRange.y, brush.radius)),
                meters.ToString("0") + " m");
            // Strength 0.5 gives a knob at 0.45 / 0.95 ≈ 0.47 and the label "50%".
            ShowSlider(m_Strength, Mathf.InverseLerp(0.05f, 1f, brush.strength),
                Mathf.RoundToInt(brush.strength * 100f) + "%");

            foreach (var button in m_Buttons)
            {
                // The timer keeps counting below zero; only its sign matters, pushing the button
                // back by pressDepth for 0.15 s after a press.
                button.pressTimer -= Time.unscaledDeltaTime;
                button.root.localPosition = new Vector3(button.center.x, button.center.y,
                    button.pressTimer > 0f ? pressDepth : 0f);
            }
        }

        static void SetFace(Button button, Material material)
        {
            // Assigns the material only when it differs, which avoids redundant writes every
            // frame.
            if (button.face.sharedMaterial != material) button.face.sharedMaterial = material;
        }

        void ShowSlider(Slider slider, float t, string value)
        {
            slider.knob.localPosition = new Vector3(Mathf.Lerp(slider.left, slider.right, t), slider.y, -0.003f);
            slider.value.text = value;
        }

        void CheckTouch()
        {
            if (!TryGetTip(out Vector3 tip)) return;

            if (AtSurface(tip))
            {
                // The quadratic mapping gives the small end of the size slider more travel: t =
                // 0.5 gives 0.2 + 4.8 * 0.25 = 1.4 m.
                if (OnSlider(m_Size, tip, out float t))
                    brush.radius = Mathf.Lerp(brush.radiusRange.x, brush.radiusRange.y, t * t);
                if (OnSlider(m_Strength, tip, out t)) brush.strength = Mathf.Lerp(0.05f, 1f, t);
            }

            Button pressed = null;
            // When rectangles overlap, the last matching button in creation order wins.
            foreach (var button in m_Buttons)
                if (button.root.gameObject.activeSelf && Inside(tip, button.center, button.size)) pressed = button;

            if (m_Armed && pressed != null && AtSurface(tip))
            {
                m_Armed = false;
                pressed.pressTimer = 0.15f;
                pressed.press?.Invoke();
            }
            else if (!m_Armed)
            {
                // Re-arms once the tip is pulled back past releaseDistance or leaves a box 1.2
                // times the panel's size.
                bool lifted = tip.z < -releaseDistance
                    || !Inside(tip, Vector2.zero, m_PanelSize * 1.2f);
                if (lifted) m_Armed = true;
            }
        }

        static bool OnSlider(Slider slider, Vector3 tip, out float t)
        {
            t = 0f;
            // A touch counts within 1 cm above or below the track and up to 1 cm past either end;
            // overshooting clamps the value to 0 or 1.
            if (Mathf.Abs(tip.y - slider.y) > 0.01f) return false;
            if (tip.x < slider.left - 0.01f || tip.x > slider.right + 0.01f) return false;
            t = Mathf.Clamp01(Mathf.InverseLerp(slider.left, slider.right, tip.x));
            return true;
        }
    }
}
