// Stand-in for Unity's Input System package (com.unity.inputsystem): the actions the game creates, resolved
// against a stand-in keyboard and two XR controllers that the start and the tests press and release.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.XR;

namespace UnityEngine.InputSystem.Controls
{
    /// A button a harness drives. A change made between frames (or during one) shows in the next frame's
    /// wasPressedThisFrame / wasReleasedThisFrame, so a press and release before one Step still count as a tap.
    public class ButtonControl
    {
        internal static readonly List<ButtonControl> s_All = new List<ButtonControl>();
        int m_PressFrame = -1;

        public ButtonControl(string name) { this.name = name; s_All.Add(this); }
        public string name { get; }
        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame => m_PressFrame == Time.frameCount;

        public void Press() { if (isPressed) return; isPressed = true; m_PressFrame = Time.frameCount + 1; }
        public void Release() { if (!isPressed) return; isPressed = false; }
        internal void ResetState() { isPressed = false; m_PressFrame = -1; }
    }
}

namespace UnityEngine.InputSystem.XR
{
    /// The two hand controllers. Buttons are looked up by usage name, case-insensitively ("PrimaryButton", ...).
    public class XRController
    {
        static XRController s_Left, s_Right;
        readonly Dictionary<string, ButtonControl> m_Buttons = new Dictionary<string, ButtonControl>(StringComparer.OrdinalIgnoreCase);

        XRController(string usage) { this.usage = usage; }
        public static XRController leftHand => s_Left ?? (s_Left = new XRController("LeftHand"));
        public static XRController rightHand => s_Right ?? (s_Right = new XRController("RightHand"));
        /// "LeftHand" or "RightHand".
        public string usage { get; }

        public ButtonControl this[string usage]
        {
            get
            {
                if (!m_Buttons.TryGetValue(usage, out var b))
                    m_Buttons[usage] = b = new ButtonControl(this.usage + "/" + usage);
                return b;
            }
        }
        public ButtonControl primaryButton => this["PrimaryButton"];
        public ButtonControl secondaryButton => this["SecondaryButton"];
        public ButtonControl triggerButton => this["TriggerButton"];
        public ButtonControl gripButton => this["GripButton"];
    }
}

namespace UnityEngine.InputSystem
{
    public enum InputActionType { Value, Button, PassThrough }

    /// The keyboard; keys by their Input System name, case-insensitively ("escape", "tab", "space", ...).
    public class Keyboard
    {
        static Keyboard s_Current;
        readonly Dictionary<string, ButtonControl> m_Keys = new Dictionary<string, ButtonControl>(StringComparer.OrdinalIgnoreCase);

        public static Keyboard current => s_Current ?? (s_Current = new Keyboard());
        public ButtonControl this[string keyName]
        {
            get
            {
                if (!m_Keys.TryGetValue(keyName, out var b))
                    m_Keys[keyName] = b = new ButtonControl("Keyboard/" + keyName);
                return b;
            }
        }
    }

    public static class InputSystem
    {
        /// Releases every key and button and forgets their press/release frames (EngineLoop.Reset calls it).
        public static void ResetDevices() { foreach (var b in ButtonControl.s_All) b.ResetState(); }
    }

    /// An action bound to buttons by path: `<Keyboard>/key`, `<XRController>{LeftHand|RightHand}/{Usage}`,
    /// `<XRController>/{Usage}` (either hand). Other devices bind to nothing. A disabled action reports nothing.
    /// Paths are resolved when read, so a copied action still reads the same devices.
    public class InputAction
    {
        static readonly Regex k_Path = new Regex(@"^<(\w+)>(?:\{(\w+)\})?/\{?(\w+)\}?$");
        static readonly Dictionary<string, List<ButtonControl>> s_Resolved = new Dictionary<string, List<ButtonControl>>();
        readonly List<string> m_Bindings = new List<string>();

        public InputAction(string name = null, InputActionType type = default, string binding = null)
        {
            this.name = name;
            this.type = type;
            if (binding != null) AddBinding(binding);
        }

        public string name { get; }
        public InputActionType type { get; }
        public bool enabled { get; private set; }

        /// In Unity an extension returning a binding syntax; the game ignores the result.
        public InputAction AddBinding(string path) { m_Bindings.Add(path); return this; }

        public void Enable() => enabled = true;
        public void Disable() => enabled = false;

        public bool IsPressed() => Any(c => c.isPressed);
        public bool WasPressedThisFrame() => Any(c => c.wasPressedThisFrame);

        bool Any(Predicate<ButtonControl> test)
        {
            if (!enabled) return false;
            foreach (var path in m_Bindings)
                if (Resolve(path).Exists(test)) return true;
            return false;
        }

        static List<ButtonControl> Resolve(string path)
        {
            path = path ?? "";
            if (s_Resolved.TryGetValue(path, out var list)) return list;
            s_Resolved[path] = list = new List<ButtonControl>();
            var m = k_Path.Match(path);
            if (!m.Success) return list;
            string device = m.Groups[1].Value, hand = m.Groups[2].Value, control = m.Groups[3].Value;
            if (device.Equals("Keyboard", StringComparison.OrdinalIgnoreCase))
                list.Add(Keyboard.current[control]);
            else if (device.Equals("XRController", StringComparison.OrdinalIgnoreCase))
            {
                if (hand.Length == 0 || hand.Equals("LeftHand", StringComparison.OrdinalIgnoreCase))
                    list.Add(XRController.leftHand[control]);
                if (hand.Length == 0 || hand.Equals("RightHand", StringComparison.OrdinalIgnoreCase))
                    list.Add(XRController.rightHand[control]);
            }
            return list;
        }
    }

    public struct InputActionProperty
    {
        readonly InputAction m_Action;
        public InputActionProperty(InputAction action) { m_Action = action; }
        public InputAction action => m_Action;
    }

    public class InputActionMap
    {
        bool m_Enabled;

        public InputActionMap(string name = null) { this.name = name; }
        public string name { get; }
        public bool enabled => m_Enabled;

        public void Enable() { m_Enabled = true; }
        public void Disable() { m_Enabled = false; }
    }

    /// Built in code by the start: `new InputActionAsset()` then `AddActionMap("XRI Head")`, ...
    public class InputActionAsset
    {
        readonly List<InputActionMap> m_Maps = new List<InputActionMap>();
        public IReadOnlyList<InputActionMap> actionMaps => m_Maps;
        public InputActionMap AddActionMap(string name) { var m = new InputActionMap(name); m_Maps.Add(m); return m; }
    }
}
