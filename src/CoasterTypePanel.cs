/*
 * Builds a row of poke buttons in Awake, one per coaster type, each with its name underneath, plus
 * a message line above the row, all as children of this object. A press goes to OnPressed, which
 * drops unavailable types, refuses while the builder is not editing, and otherwise asks the
 * builder to switch, showing either a confirmation or the builder's problem and selecting the
 * piece it returns. Update counts down the message and, every frame, gives the builder's current
 * type the active tile and dims icons of unavailable types. Update indexes the arrays filled in
 * Awake, so it relies on Awake having run first.
 */
using UnityEngine;
using TMPro;

namespace BrameNix.CoasterCreator {
    /// <summary>
    /// The coaster picker up by the screen: one button per coaster type, plus a line above the
    /// buttons for warnings.
    ///
    /// It is a direct-touch panel like the segment panels, but it is stuck on the screen instead
    /// of following the track ends, so it does not inherit ControllerPanel.
    /// </summary>
    public class CoasterTypePanel : MonoBehaviour {
        public TrackBuilder          builder;
        public TrackSegmentSelector  selector;

        [Header("Layout (meters)")]
        public float buttonSize  = 0.06f;
        public float buttonGap   = 0.015f;
        public float labelHeight = 0.011f;
        [Tooltip("How long a warning stays up, in seconds.")]
        public float messageTime = 6;
        [Tooltip("Layer for the buttons, so the hands can poke them without grabbing.")]
        public int   buttonLayer = 7;

        [Header("Materials")]
        [Tooltip("See-through tile behind each icon.")]
        public Material tileMaterial;
        [Tooltip("Tile behind the current coaster type.")]
        public Material activeTileMaterial;
        [Tooltip("One icon per coaster type, in the order Steel, Wooden, Hanging, Flying, Hybrid, Water.")]
        public Material[] iconMaterials = new Material[0];

        /// <summary>
        /// Font sizes are the wanted height in meters divided by this, so a 0.011 m label gets a
        /// font size of 0.11.
        /// </summary>
        private const float k_MetersPerPoint = 0.1f;

        private Renderer[]               m_Faces;
        private Renderer[]               m_Icons;
        private TextMeshPro              m_Message;
        private float                    m_MessageTimer;
        private MaterialPropertyBlock    m_DimBlock;

        private void Awake() {
            var all = CoasterTypes.All;
            // With six types and the defaults: 6 × 0.06 + 5 × 0.015 = 0.435 m wide, and height =
            // 0.06 + 0.0198 = 0.0798 m.
            float width  = all.Length * buttonSize + (all.Length - 1) * buttonGap;
            float labels = labelHeight * 1.8f;
            float height = buttonSize + labels;

            // Unavailable coasters: the icon faded to a fifth of its opacity.
            m_DimBlock = new MaterialPropertyBlock();
            m_DimBlock.SetColor("_BaseColor", new Color(1, 1, 1, 0.2f));

            m_Faces = new Renderer[all.Length];
            m_Icons = new Renderer[all.Length];

            // The panel is centered on its origin with the buttons at the top: 0.0399 − 0.03 =
            // 0.0099 m.
            float buttonCenterY = height * 0.5f - buttonSize * 0.5f;

            for (int i = 0; i < all.Length; i++) {
                var type = all[i];
                // The first button lands at −0.2175 + 0.03 = −0.1875 and each next one is 0.075
                // further, so the last sits at +0.1875 and the row stays centered.
                float x = -width * 0.5f + buttonSize * 0.5f + i * (buttonSize + buttonGap);

                CreateButton(type, new Vector2(x, buttonCenterY), i);

                // Each label is one button plus one gap wide, so neighboring labels meet without
                // overlapping.
                var label = CreateText($"Label {type}",
                                       new Vector2(x, buttonCenterY - buttonSize * 0.5f - labels * 0.5f),
                                       new Vector2(buttonSize + buttonGap, labels), labelHeight);
                label.text = CoasterTypes.Get(type).name;
            }

            // The message sits 0.035 m above the panel's top edge and is 0.1 m wider than the row.
            m_Message = CreateText("Message",
                                   new Vector2(0, height * 0.5f + 0.035f),
                                   new Vector2(width + k_MetersPerPoint, 0.05f), labelHeight * 1.3f);
            // Unlike the labels this wraps, and bottom alignment makes extra lines grow upward,
            // away from the buttons.
            m_Message.textWrappingMode = TextWrappingModes.Normal;
            m_Message.alignment = TextAlignmentOptions.Bottom;
            m_Message.text = "";
        }

        private void CreateButton(CoasterType type, Vector2 center, int index) {
            var go = new GameObject(CoasterTypes.Get(type).name);
            go.layer = buttonLayer;
            go.transform.SetParent(transform, false);
            go.transform.localPosition = new Vector3(center.x, center.y, 0);

            var box = go.AddComponent<BoxCollider>();
            // Shifting the 6 mm box forward by half its depth puts its back face on the panel
            // plane, so it sticks out only toward the front.
            box.center = new Vector3(0, 0, -0.003f);
            box.size   = new Vector3(buttonSize, buttonSize, 0.006f);

            var press = go.AddComponent<TrackEndButton>();
            press.pressOnTouch = true;
            press.hoverScale   = 1;
            // The lambda captures this call's type, so each button reports its own coaster type.
            press.Pressed      += () => OnPressed(type);

            m_Faces[index] = CreateQuad(go.transform, "Tile", buttonSize, 0, tileMaterial);

            // Icons are optional; a short or gappy material list leaves a null entry, which Update
            // skips.
            if (index < iconMaterials.Length && iconMaterials[index] != null) {
                m_Icons[index] = CreateQuad(go.transform, "Icon", buttonSize * 0.8f, 0.002f, iconMaterials[index]);
            }
        }

        private static Renderer CreateQuad(Transform parent, string name, float size, float lift,
                                           Material material) {
            var go = GameObject.CreatePrimitive(PrimitiveType.Quad);
            // The primitive's own collider is removed so only the button's box takes touches.
            Destroy(go.GetComponent<Collider>());
            go.name = name;
            go.layer = parent.gameObject.layer;
            go.transform.SetParent(parent, false);
            // Lift moves the quad toward the front: tiles sit at 0 and icons 0.002 m ahead, so
            // icons draw over tiles.
            go.transform.localPosition = new Vector3(0, 0, -lift);
            go.transform.localScale    = new Vector3(size, size, 1);

            var r = go.GetComponent<Renderer>();
            r.sharedMaterial = material;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            return r;
        }

        private TextMeshPro CreateText(string name, Vector2 center, Vector2 size, float height) {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);

            var text = go.AddComponent<TextMeshPro>();
            text.rectTransform.sizeDelta     = size;
            // Text is lifted 0.002 m in front of the panel plane, level with the icons.
            text.rectTransform.localPosition = new Vector3(center.x, center.y, -0.002f);
            text.fontSize = height / k_MetersPerPoint;
            text.alignment = TextAlignmentOptions.Center;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.color = Color.white;
            return text;
        }

        private void OnPressed(CoasterType type) {
            // Unavailable types are ignored without any message.
            if (builder == null || !CoasterTypes.Get(type).available) return;

            // The type can only change while editing; the message tells the player how to get back
            // there from terrain mode or a test run.
            if (!builder.Editing) {
                ShowMessage(EditModes.Current == EditMode.Terrain
                                ? "Press B to go back to coaster editing first."
                                : "Stop the test run before changing the coaster type.", false);
                return;
            }

            // On failure the builder fills problem and may name a piece in selected.
            if (builder.SetCoasterType(type, out string problem, out TrackPiece selected)) {
                ShowMessage($"Switched to {CoasterTypes.Get(type).name}.", true);
                return;
            }

            ShowMessage(problem, false);

            // The track named the piece that stands in the way, so select it.
            if (selector != null && selected != null) {
                selector.Select(selected);
            }
        }

        private void ShowMessage(string text, bool good) {
            m_Message.text  = text;
            m_Message.color = good ? new Color(0.45f, 1, 0.5f) : new Color(1, 0.45f, 0.35f);
            // Confirmations clear after 2.5 s, warnings after messageTime.
            m_MessageTimer  = good ? 2.5f : messageTime;
        }

        private void Update() {
            if (m_MessageTimer > 0) {
                m_MessageTimer -= Time.deltaTime;
                // The text is cleared once, when the timer crosses zero; it then stays at or below
                // zero until the next message.
                if (m_MessageTimer <= 0) m_Message.text = "";
            }

            // With no builder, Steel is shown as the current type.
            var current = builder != null ? builder.coasterType : CoasterType.Steel;

            for (int i = 0; i < m_Faces.Length; i++) {
                var  type      = CoasterTypes.All[i];
                bool available = CoasterTypes.Get(type).available;

                var face = type == current ? activeTileMaterial : tileMaterial;
                // The material is assigned only when it changes, not every frame.
                if (m_Faces[i].sharedMaterial != face) m_Faces[i].sharedMaterial = face;

                // A null block restores the icon's own material color; the dim block forces its
                // alpha to 0.2.
                if (m_Icons[i] != null) m_Icons[i].SetPropertyBlock(available ? null : m_DimBlock);
            }
        }
    }
}
