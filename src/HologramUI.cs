using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.XR.Interaction.Toolkit.Interactables;

namespace BrameNix.CoasterCreator
{
    /// <summary>
    /// Builders for the hologram's flat UI: backdrop quads, TextMeshPro text lines and pressable buttons.
    /// Sizes and positions are local to the parent transform.
    /// </summary>
    public static class HologramUI
    {
        /// <summary>Local units per font point.</summary>
        const float k_MetersPerPoint = 0.1f;

        /// <summary>
        /// Text colours are class-wide, so every line and button shares them; disabled text keeps
        /// white but drops to 30% alpha.
        /// </summary>
        static readonly Color k_TextColor = Color.white;
        static readonly Color k_DisabledTextColor = new Color(1f, 1f, 1f, 0.3f);

        /// <summary>A panel backdrop quad, centred on <paramref name="center"/> in the parent's local space.</summary>
        public static void CreateBoard(Transform parent, Vector2 center, Vector2 size, Material material)
        {
            // A missing material means no backdrop at all rather than a quad with Unity's default
            // material.
            if (material == null)
                return;

            GameObject board = GameObject.CreatePrimitive(PrimitiveType.Quad);
            // Destroy is deferred to the end of the frame, so the collider still exists during
            // this call; removing it keeps the backdrop from catching touches meant for buttons.
            Object.Destroy(board.GetComponent<Collider>());
            board.name = "Board";
            // Inheriting the parent's layer keeps the board in the same camera and raycast masks
            // as the rest of the panel.
            board.layer = parent.gameObject.layer;
            board.transform.SetParent(parent, false);
            // The quad faces -Z; it sits slightly behind the text, which is placed at negative Z.
            board.transform.localPosition = new Vector3(center.x, center.y, 0.004f);
            board.transform.localScale = new Vector3(size.x, size.y, 1f);

            Renderer renderer = board.GetComponent<Renderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        /// <summary>
        /// A line of text anchored at its top-left corner, slightly in front of the panel.
        /// <paramref name="height"/> is the text height in local units.
        /// </summary>
        public static TextMeshPro CreateText(Transform parent, string name, Vector2 topLeft, Vector2 size,
            float height, TextAlignmentOptions alignment)
        {
            TextMeshPro text = CreateText(parent, name, size, height, alignment);
            // Pivot (0, 1) makes localPosition name the top-left corner, so a size change grows
            // the text right and down.
            text.rectTransform.pivot = new Vector2(0f, 1f);
            text.rectTransform.localPosition = new Vector3(topLeft.x, topLeft.y, -0.002f);
            return text;
        }

        static TextMeshPro CreateText(Transform parent, string name, Vector2 size, float height,
            TextAlignmentOptions alignment)
        {
            GameObject go = new GameObject(name) { layer = parent.gameObject.layer };
            go.transform.SetParent(parent, false);

            TextMeshPro text = go.AddComponent<TextMeshPro>();
            text.rectTransform.sizeDelta = size;
            // Font size is derived from the wanted height: 0.05 local units at 0.1 per point gives
            // a font size of 0.5.
            text.fontSize = height / k_MetersPerPoint;
            text.alignment = alignment;
            // Without wrapping, text longer than the rect runs past it instead of breaking onto a
            // second line.
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.color = k_TextColor;
            return text;
        }

        /// <summary>
        /// A tile (a tinted quad) with centred text and a pressable collider. Input is routed
        /// through <see cref="TrackEndButton"/>, which presses on touch.
        /// </summary>
        public static Button CreateButton(Transform parent, string name, Vector2 center, Vector2 size,
            float textHeight, int layer, Material tileMaterial, Material activeTileMaterial, System.Action pressed)
        {
            var gameObject = new GameObject(name);
            gameObject.layer = layer;
            gameObject.transform.SetParent(parent, false);
            gameObject.transform.localPosition = new Vector3(center.x, center.y, 0f);

            // A thin collider in front of the tile face.
            var collider = gameObject.AddComponent<BoxCollider>();
            // The collider is centred at -0.003 with depth 0.006, so it spans from the tile face
            // at Z 0 to -0.006, the side a finger reaches first.
            collider.center = new Vector3(0f, 0f, -0.003f);
            collider.size = new Vector3(size.x, size.y, 0.006f);

            var press = gameObject.AddComponent<TrackEndButton>();
            // Hover scaling is turned off (scale 1) so the tile does not grow while a finger rests
            // on it.
            press.pressOnTouch = true;
            press.hoverScale = 1f;

            var button = new Button
            {
                gameObject = gameObject,
                press = press,
                tileMaterial = tileMaterial,
                activeTileMaterial = activeTileMaterial
            };

            // Only fires while the button is interactable.
            press.Pressed += () => { if (button.Interactable) pressed?.Invoke(); };

            GameObject tile = GameObject.CreatePrimitive(PrimitiveType.Quad);
            // The tile's own collider goes so only the thin BoxCollider on the parent takes input.
            Object.Destroy(tile.GetComponent<Collider>());
            tile.name = "Tile";
            tile.layer = layer;
            tile.transform.SetParent(gameObject.transform, false);
            tile.transform.localScale = new Vector3(size.x, size.y, 1f);
            button.tile = tile.GetComponent<Renderer>();
            button.tile.sharedMaterial = tileMaterial;
            button.tile.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            // The label is 0.02 narrower than the tile, leaving 0.01 of margin on each side.
            button.text = CreateText(gameObject.transform, "Label", new Vector2(size.x - 0.02f, size.y),
                textHeight, TextAlignmentOptions.Center);
            button.text.rectTransform.localPosition = new Vector3(0f, 0f, -0.002f);

            return button;
        }

        /// <summary>
        /// Scales the touch and release distances of every button under <paramref name="root"/> by
        /// <paramref name="scale"/>.
        /// </summary>
        public static void ScaleTouch(Transform root, float scale)
        {
            foreach (TrackEndButton button in root.GetComponentsInChildren<TrackEndButton>(true))
            {
                // Distances are absolute rather than multiplied onto current values, so calling
                // this twice with the same scale gives the same result.
                button.touchDistance = 0.003f * scale;
                button.releaseDistance = 0.02f * scale;
            }
        }

        public class Button
        {
            public GameObject gameObject;
            public TrackEndButton press;
            public TextMeshPro text;
            public Renderer tile;
            public Material tileMaterial;
            public Material activeTileMaterial;

            bool m_Interactable = true;

            /// <summary>Caption text.</summary>
            public string Label
            {
                set
                {
                    // The comparison skips reassigning unchanged text, avoiding a TextMeshPro mesh
                    // rebuild each time.
                    if (text.text != value)
                        text.text = value;
                }
            }

            /// <summary>Switches the tile between the off and on states.</summary>
            public bool Active
            {
                set
                {
                    // With no active material, the active state falls back to the normal tile
                    // look.
                    Material material = value && activeTileMaterial != null ? activeTileMaterial : tileMaterial;
                    if (tile.sharedMaterial != material)
                        tile.sharedMaterial = material;
                }
            }

            /// <summary>A button whose action is not (or no longer) valid stays visible but can't be activated.</summary>
            public bool Interactable
            {
                get { return m_Interactable; }
                set
                {
                    // Unchanged values return early, so the components below are only toggled on a
                    // real change.
                    if (m_Interactable == value)
                        return;

                    m_Interactable = value;
                    text.color = value ? k_TextColor : k_DisabledTextColor;
                    // Disabling the press script, its interactable and its collider together stops
                    // both touch and ray input reaching it.
                    press.enabled = value;
                    if (press.TryGetComponent(out XRSimpleInteractable interactable))
                        interactable.enabled = value;
                    if (press.TryGetComponent(out Collider collider))
                        collider.enabled = value;
                }
            }
        }
    }
}
