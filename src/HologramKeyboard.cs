/*
 * Builds a ten-column grid of hologram buttons and keeps the typed text, capped at a maximum
 * length. Every button calls Press, which either runs the key's special action (Shift, Delete,
 * Clear) or appends its character. RefreshLabels then updates letter case and the Shift highlight,
 * and Changed fires whenever the text is set or edited. Letters are capitalised automatically at
 * the start and after a space. Shift inverts that rule for one key.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrameNix.CoasterCreator
{
    /// <summary>A flat keyboard of hologram buttons for typing a name.</summary>
    public class HologramKeyboard
    {
        public const float KeyGap = 0.006f;

        static readonly string[] k_Rows = { "1234567890", "qwertyuiop", "asdfghjkl", "zxcvbnm" };

        readonly List<Key> m_Keys = new List<Key>();
        readonly int m_MaxLength;
        string m_Text = "";
        bool m_Shift;

        public event Action Changed;

        public string Text
        {
            get { return m_Text; }
            set
            {
                // Null becomes empty and long text is truncated. Shift is cleared and Changed
                // fires even when the value is the same.
                m_Text = value ?? "";
                if (m_Text.Length > m_MaxLength)
                    m_Text = m_Text.Substring(0, m_MaxLength);
                m_Shift = false;
                RefreshLabels();
                Changed?.Invoke();
            }
        }

        public float Height { get; }

        public HologramKeyboard(Transform parent, float top, float width, float textHeight,
            int layer, Material tileMaterial, Material activeTileMaterial, int maxLength)
        {
            m_MaxLength = maxLength;
            // For example, a width of 0.6 gives a unit of 0.0606 and a key height of 0.0546. Five
            // rows make Height 0.297.
            float unit = (width + KeyGap) / 10f;     // a letter key is one tenth of the width
            float keyHeight = unit - KeyGap;
            Height = 5f * unit - KeyGap;

            void AddKey(string label, string value, Action special, float x, float row, float units)
            {
                var key = new Key { value = value, special = special };
                // Centers are measured from the left edge and rows go down from the top. The 3 mm
                // shift offsets the half gap added to the width.
                var center = new Vector2(-width * 0.5f + (x + units * 0.5f) * unit - 0.003f,
                    top - row * unit - keyHeight * 0.5f);
                key.view = HologramUI.CreateButton(parent, "Key " + label, center,
                    new Vector2(units * unit - KeyGap, keyHeight), textHeight, layer,
                    tileMaterial, activeTileMaterial, () => Press(key));
                key.view.Label = label;
                m_Keys.Add(key);
            }

            // The first three rows are centered.
            for (int row = 0; row < 3; row++)
            {
                string keys = k_Rows[row];
                // A row of 9 keys starts half a unit in and a row of 7 starts 1.5 units in, so
                // they sit centered.
                float start = (10f - keys.Length) * 0.5f;
                for (int i = 0; i < keys.Length; i++)
                    AddKey(keys[i].ToString(), keys[i].ToString(), null, start + i, row, 1f);
            }

            // The bottom rows put their special keys at the ends.
            AddKey("Shift", null, () =>
            {
                m_Shift = !m_Shift;
                RefreshLabels();
            }, 0f, 3f, 1.5f);
            for (int i = 0; i < k_Rows[3].Length; i++)
                AddKey(k_Rows[3][i].ToString(), k_Rows[3][i].ToString(), null, 1.5f + i, 3f, 1f);
            AddKey("Delete", null, Backspace, 8.5f, 3f, 1.5f);
            // The bottom row fills all ten units: dash 1, space 7, Clear 2.
            AddKey("-", "-", null, 0f, 4f, 1f);
            AddKey("Space", " ", null, 1f, 4f, 7f);
            AddKey("Clear", null, () => Text = "", 8f, 4f, 2f);

            RefreshLabels();
        }

        /// <summary>
        /// An XOR: letters are capitals at the start or after a space unless Shift is on, and
        /// anywhere else only when Shift is on.
        /// </summary>
        bool Capital => (m_Text.Length == 0 || m_Text[m_Text.Length - 1] == ' ') != m_Shift;

        void Press(Key key)
        {
            if (key.special != null)
            {
                key.special();
                return;
            }
            // Key presses are ignored once the text is full. Space is refused at the start or
            // after another space, which blocks leading and doubled spaces.
            if (m_Text.Length >= m_MaxLength || key.value == " " && (m_Text.Length == 0 || m_Text.EndsWith(" ")))
                return;
            string value = Capital ? key.value.ToUpperInvariant() : key.value;
            m_Text += value;
            // Shift lasts for one character.
            m_Shift = false;
            RefreshLabels();
            Changed?.Invoke();
        }

        void Backspace()
        {
            if (m_Text.Length == 0) return;
            m_Text = m_Text.Substring(0, m_Text.Length - 1);
            m_Shift = false;
            RefreshLabels();
            Changed?.Invoke();
        }

        void RefreshLabels()
        {
            bool capital = Capital;
            foreach (var key in m_Keys)
            {
                // Only single-letter keys are relabelled. The Shift key is found by its label
                // text.
                if (key.value != null && key.value.Length == 1 && char.IsLetter(key.value[0]))
                    key.view.Label = capital ? key.value.ToUpperInvariant() : key.value;
                else if (key.special != null && key.view.text.text == "Shift")
                    key.view.Active = m_Shift;
            }
        }

        class Key
        {
            public string value; // null for the keys that aren't text
            public Action special;
            public HologramUI.Button view;
        }
    }
}
