// Stand-in for TextMeshPro (com.unity.textmeshpro, namespace TMPro): text components that only keep
// what is set; nothing is laid out or drawn.
using UnityEngine;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft, Left, Center, Right, Bottom, BottomLeft }
    public enum TextWrappingModes { NoWrap, Normal }
    public enum TextOverflowModes { Overflow }

    [RequireComponent(typeof(RectTransform))]
    public abstract class TMP_Text : MonoBehaviour
    {
        public string text { get; set; } = "";
        public Color color { get; set; } = Color.white;
        /// The colour's alpha.
        public float alpha
        {
            get => color.a;
            set { var c = color; c.a = value; color = c; }
        }
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; } = TextOverflowModes.Overflow;
        public Vector4 margin { get; set; }
        public bool richText { get; set; } = true;
        public float outlineWidth { get; set; }
        public Color32 outlineColor { get; set; } = new Color32(0, 0, 0, 255);
        /// The GameObject's own transform, a RectTransform because of [RequireComponent].
        public RectTransform rectTransform => transform as RectTransform;
    }

    /// The 3D (world-space) text component the game adds with AddComponent<TextMeshPro>().
    public class TextMeshPro : TMP_Text { }
}
