using System;
using UnityEngine;
using UnityEngine.InputSystem;
using TMPro;

namespace BrameNix.CoasterCreator
{
    /// Two ways of editing in the same game (like Planet Coaster): building the coaster, or
    /// shaping the ground. There's no menu for it - B switches between the two, since that's a
    /// button that's there whenever you're in the game anyway.
    public class EditModes : MonoBehaviour
    {
        /// <summary>
        /// Static so other scripts can read the mode without a reference; Awake resets it, since
        /// statics survive scene reloads.
        /// </summary>
        public static EditMode Current { get; private set; } = EditMode.Coaster;

        public FirstPersonRide ride;
        public Camera head;
        public HeightAdjuster height;

        /// Too small to edit with: below this size editing is switched off.
        [Tooltip("Smallest size editing works at, relative to normal (1:1 with the coaster is 1/16).")]
        public float minEditScale = 0.2f;

        public static bool CanEdit { get; private set; } = true;

        public static event Action<EditMode> Changed;

        /// <summary>
        /// Right-hand secondary button on the headset, Tab on the keyboard for testing without one.
        /// </summary>
        public InputActionProperty switchAction = new InputActionProperty(CreateSwitchAction());

        [Header("Note")]
        [Tooltip("How long the note naming the new mode shows, in seconds.")]
        public float noteTime = 2.5f;

        [Tooltip("How far in front of the eyes the note shows, in meters at normal size.")]
        public float noteDistance = 0.7f;

        private TextMeshPro m_Note;
        private float m_NoteTimer;

        /// <summary>
        /// The last EditModes to wake; ShowMessage does nothing until one has.
        /// </summary>
        private static EditModes s_Instance;

        private const string k_TooSmallNote =
            "Editing is off at this size\n<size=55%>Grow bigger with the height slider to edit again.</size>";

        /// <summary>Shows any text in the same note the modes use.</summary>
        public static void ShowMessage(string text)
        {
            // Messages sent before any EditModes exists are dropped, not queued.
            if (s_Instance != null)
                s_Instance.ShowNote(text);
        }

        private static InputAction CreateSwitchAction()
        {
            var action = new InputAction("Switch Edit Mode", InputActionType.Button);
            action.AddBinding("<XRController>{RightHand}/{SecondaryButton}");
            action.AddBinding("<Keyboard>/tab");
            return action;
        }

        private void Awake()
        {
            // Back to the coaster every run: this is the safe one to be in.
            Current = EditMode.Coaster;
            CanEdit = true;
            s_Instance = this;
            m_Note = CreateNote();
            m_Note.gameObject.SetActive(false);
        }

        private void OnEnable()
        {
            switchAction.action?.Enable();
        }

        private void OnDisable()
        {
            switchAction.action?.Disable();
        }

        private void Update()
        {
            // No switching while the pause menu is open or while riding; with no ride assigned,
            // switching is always allowed.
            if (switchAction.action != null && switchAction.action.WasPressedThisFrame()
                && !PauseMenu.IsOpen && (ride == null || !ride.IsRiding))
                Set(Current == EditMode.Coaster ? EditMode.Terrain : EditMode.Coaster);

            // The small slack keeps a slider that lands just under the limit through float
            // rounding from switching editing off.
            bool canEdit = height == null || height.Scale >= minEditScale - 0.0001f;
            // Only on a change, so the note appears once when crossing the limit and not every
            // frame.
            if (canEdit != CanEdit)
            {
                CanEdit = canEdit;
                // Don't announce it while riding.
                if (ride == null || !ride.IsRiding)
                    ShowNote(canEdit ? ModeNote(Current) : k_TooSmallNote);
            }

            UpdateNote();
        }

        public void Set(EditMode mode)
        {
            if (mode != Current)
            {
                Current = mode;
                // Raised only on a real change, while the note below shows on every call.
                Changed?.Invoke(mode);
            }
            // Say which mode you're in every time, not just when it changes: that's also the
            // answer to "am I about to move the coaster or the ground?", and the shortcut is worth
            // repeating instead of hiding it. Over the note for being too small, though - that's
            // the thing that needs reading when you're at pocket size.
            ShowNote(CanEdit ? ModeNote(mode) : k_TooSmallNote);
        }

        private static string ModeNote(EditMode mode)
        {
            return mode == EditMode.Coaster
                ? "Coaster editing\n<size=55%>B to shape the terrain.</size>"
                : "Terrain editing\n<size=55%>Point and hold the trigger to shape the ground. B to go back to the coaster.</size>";
        }

        private void ShowNote(string text)
        {
            m_Note.text = text;
            m_NoteTimer = noteTime;
            m_Note.gameObject.SetActive(true);
            UpdateNote();
        }

        private void UpdateNote()
        {
            if (!m_Note.gameObject.activeSelf)
                return;

            // Unscaled time, so the note still fades out while time scale is zero.
            m_NoteTimer -= Time.unscaledDeltaTime;
            if (m_NoteTimer <= 0f || head == null)
            {
                m_Note.gameObject.SetActive(false);
                return;
            }

            // In front of the eyes, a little below, scaled with the player.
            Transform t = head.transform;
            // The head's world scale tracks the player's size, so distance, drop and text size
            // stay the same to the eye at any size.
            float scale = t.lossyScale.y;
            Vector3 forward = t.forward;
            m_Note.transform.SetPositionAndRotation(
                t.position + forward * (noteDistance * scale) - t.up * (0.08f * scale),
                Quaternion.LookRotation(forward, t.up));
            m_Note.transform.localScale = Vector3.one * scale;
            // Fades over the last 0.4 seconds: at 0.2 seconds left, alpha is 0.5.
            m_Note.alpha = Mathf.Clamp01(m_NoteTimer / 0.4f);
        }

        private TextMeshPro CreateNote()
        {
            var go = new GameObject("Mode Note");
            // Parented without keeping world position; UpdateNote places it in world space every
            // frame anyway.
            go.transform.SetParent(transform, false);

            var tmp = go.AddComponent<TextMeshPro>();
            tmp.rectTransform.sizeDelta = new Vector2(0.7f, 0.2f);
            tmp.fontSize = 0.45f;
            tmp.alignment = TextAlignmentOptions.Center;
            tmp.textWrappingMode = TextWrappingModes.NoWrap;
            tmp.color = Color.white;
            tmp.outlineWidth = 0.25f;
            tmp.outlineColor = new Color32(20, 22, 26, 255);
            return tmp;
        }
    }
}
