// Stand-in for Unity's UnityEngine.XR module (XR input devices and settings): only the headset's
// user-presence sensor, which only the tests set (InputDevices.SetHeadUserPresence; the start leaves
// no head device), and the render-scale setting the game stores.
namespace UnityEngine.XR
{
    public enum XRNode { LeftEye, RightEye, CenterEye, Head, LeftHand, RightHand, GameController, TrackingReference, HardwareTracker }

    public struct InputFeatureUsage<T>
    {
        public InputFeatureUsage(string name) { this.name = name; }
        public string name { get; }
    }

    public static class CommonUsages
    {
        public static readonly InputFeatureUsage<bool> userPresence = new InputFeatureUsage<bool>("UserPresence");
    }

    /// A handle on a device; the head device reads the presence hook live.
    public struct InputDevice
    {
        readonly XRNode m_Node;
        readonly bool m_Valid;
        internal InputDevice(XRNode node) { m_Node = node; m_Valid = true; }

        public bool isValid => m_Valid && m_Node == XRNode.Head && InputDevices.s_HeadPresence.HasValue;

        public bool TryGetFeatureValue(InputFeatureUsage<bool> usage, out bool value)
        {
            value = false;
            if (!isValid || usage.name != CommonUsages.userPresence.name) return false;
            value = InputDevices.s_HeadPresence.Value;
            return true;
        }
    }

    public static class InputDevices
    {
        internal static bool? s_HeadPresence;

        /// Only the head exists, and only while a presence is set; other nodes give an invalid device.
        public static InputDevice GetDeviceAtXRNode(XRNode node) =>
            node == XRNode.Head && s_HeadPresence.HasValue ? new InputDevice(node) : default;

        /// Hook: true = headset on the head, false = taken off, null = no valid head device (the default).
        public static void SetHeadUserPresence(bool? present) { s_HeadPresence = present; }

        /// Back to no head device and default XR settings (EngineLoop.Reset calls it).
        public static void Reset() { s_HeadPresence = null; XRSettings.eyeTextureResolutionScale = 1f; }
    }

    public static class XRSettings
    {
        public static float eyeTextureResolutionScale { get; set; } = 1f;
    }
}
