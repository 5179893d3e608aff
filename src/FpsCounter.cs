using TMPro;
using UnityEngine;

namespace BrameNix.CoasterCreator
{
    /// Little FPS readout floating in front of the player's eyes. Hidden by default; the debug panel's
    /// button toggles <see cref="Visible"/>.
    ///
    /// The readout is its own object rather than part of the debug board. It follows a fixed offset from
    /// the camera with some smoothing and turns to face the viewer every frame. It has no collider.
    public class FpsCounter : MonoBehaviour
    {
        [Tooltip("Where the readout sits relative to the head: right, up, forward (meters).")]
        public Vector3 offset = new Vector3(-0.25f, -0.20f, 0.9f);
        [Tooltip("How quickly the readout catches up with head movement.")]
        public float followSpeed = 4f;
        public float textHeight = 0.025f;
        [Tooltip("Card behind the text, so it stays readable against anything.")]
        public Material backgroundMaterial;

        TextMeshPro m_Text;
        Camera m_Camera;
        int m_Frames;
        float m_Elapsed;
        float m_Worst;

        /// The latest measured rate and worst frame of the last 0.5 s window.
        public float Fps { get; private set; }
        public float WorstFrameMs { get; private set; }

        public bool Visible
        {
            get { return m_Text != null && m_Text.gameObject.activeSelf; }
            set { if (m_Text != null) m_Text.gameObject.SetActive(value); }
        }

        void Awake()
        {
            var go = new GameObject("FPS Readout");
            go.transform.SetParent(transform, false);
            // Two lines: fps, then frame time and worst frame.
            m_Text = go.AddComponent<TextMeshPro>();
            // Font size is set from the wanted height with 10 size units per meter, so 0.025 m
            // gives 0.25.
            m_Text.fontSize = textHeight / 0.1f;
            m_Text.rectTransform.sizeDelta = new Vector2(0.3f, 0.05f);
            m_Text.alignment = TextAlignmentOptions.Left;
            m_Text.textWrappingMode = TextWrappingModes.NoWrap;
            m_Text.color = new Color(0.6f, 1f, 0.6f);
            // Small left margin so the text clears the card's edge.
            m_Text.margin = new Vector4(0.012f, 0f, 0f, 0f);

            if (backgroundMaterial != null)
            {
                // A card slightly behind the text.
                var card = GameObject.CreatePrimitive(PrimitiveType.Quad);
                // The quad's collider is removed so the readout never blocks hands or rays.
                Destroy(card.GetComponent<Collider>());
                card.name = "Background";
                card.transform.SetParent(go.transform, false);
                // Pushed 2 mm back so the card never fights the text for depth.
                card.transform.localPosition = new Vector3(-0.03f, 0f, 0.002f);
                card.transform.localScale = new Vector3(0.24f, 0.07f, 1f);
                var renderer = card.GetComponent<Renderer>();
                renderer.sharedMaterial = backgroundMaterial;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            // Hidden from the start; Visible reads this active flag.
            go.SetActive(false);
        }

        // Measured with unscaled time, so slow motion doesn't change the reading.
        void Update()
        {
            float delta = Time.unscaledDeltaTime;
            m_Frames++;
            m_Elapsed += delta;
            m_Worst = Mathf.Max(m_Worst, delta);
            // Results are only published every half second, so Fps stays 0 until the first window
            // closes.
            if (m_Elapsed >= 0.5f)
            {
                Fps = m_Frames / m_Elapsed;
                WorstFrameMs = m_Worst * 1000f;
                m_Frames = 0;
                m_Elapsed = 0f;
                m_Worst = 0f;
                // The text is refreshed only while shown, but the figures are still measured for
                // the debug panel.
                if (Visible)
                {
                    m_Text.text = Fps.ToString("0") + " fps\n"
                        + (1000f / Mathf.Max(Fps, 1f)).ToString("0.0") + " ms (worst "
                        + WorstFrameMs.ToString("0.0") + ")";
                }
            }

            if (!Visible)
                return;
            // Looked up again while missing, so a camera that appears later is still picked up.
            if (m_Camera == null)
                m_Camera = Camera.main;
            if (m_Camera == null)
                return;

            var eye = m_Camera.transform;
            var target = eye.TransformPoint(offset);
            var rt = m_Text.transform;
            // A smoothing factor tied to frame time, so catch-up speed is the same at any frame
            // rate; at speed 4 it closes about 98% of the gap per second.
            rt.position = Vector3.Lerp(rt.position, target, 1f - Mathf.Exp(-followSpeed * Time.unscaledDeltaTime));
            // Face away from the eyes, keeping the text's up along the head's up.
            rt.rotation = Quaternion.LookRotation(rt.position - eye.position, eye.up);
        }
    }
}
