using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.XR;
using UnityEngine.XR.Interaction.Toolkit.Inputs;

namespace BrameNix.CoasterCreator
{
    /// Freezes the game while the headset is off your head, the app has lost focus, or it's
    /// backgrounded.
    ///
    /// Freezing is time-scale (physics, train, animations), sound paused, the input action maps
    /// switched off except the ones kept for head tracking, and the controllers hidden so their
    /// last pose doesn't hang there while you're away. In the editor it only happens with
    /// pauseInEditor on.
    [DefaultExecutionOrder(-1000)]
    public class FocusPause : MonoBehaviour
    {
        public static bool IsPaused { get; private set; }

        /// Hidden while paused. Switching them off also drops anything they're holding and stops
        /// their input.
        [Tooltip("Hidden while paused. Switching them off also drops anything they're holding and stops their input.")]
        public GameObject[] controllers;

        [Tooltip("Action maps that stay on while paused. The camera follows the head through these; switching them off froze the view to the player's face.")]
        public string[] keepMaps = new[] { "XRI Head" };

        /// Its action maps are switched off while paused (moving, turning, ...), except head tracking.
        [Tooltip("Its action maps are switched off while paused (moving, turning, ...), except head tracking.")]
        public InputActionManager inputActions;

        /// Pause in the editor too. Off by default, since clicking away from the Game view loses focus.
        [Tooltip("Pause in the editor too. Off by default, since clicking away from the Game view loses focus.")]
        public bool pauseInEditor;

        private bool m_Unfocused;
        private bool m_Suspended;
        private bool m_HeadsetOff;
        private bool m_SeenPresence;
        private float m_TimeScale = 1f;

        private readonly List<InputActionMap> m_PausedMaps = new List<InputActionMap>();
        private readonly List<GameObject> m_Hidden = new List<GameObject>();

        private void OnApplicationFocus(bool focus)
        {
            m_Unfocused = !focus;
            Refresh();
        }

        private void OnApplicationPause(bool pause)
        {
            m_Suspended = pause;
            Refresh();
        }

        private void Update()
        {
            // The headset's sensor says whether it's on your head. It only counts as off once it
            // has read "on" at least once, since it can read false while starting up.
            var device = InputDevices.GetDeviceAtXRNode(XRNode.Head);
            if (device.isValid && device.TryGetFeatureValue(UnityEngine.XR.CommonUsages.userPresence, out bool presence))
            {
                // Latches once any read is true; after that, a false read means the headset is
                // off.
                m_SeenPresence |= presence;
                m_HeadsetOff = m_SeenPresence && !presence;
            }
            // Refreshed every frame, so toggling pauseInEditor or the sensor takes effect without
            // a focus event.
            Refresh();
        }

        private void OnDisable()
        {
            // Clearing the reasons and refreshing lifts a pause still in place when this is
            // switched off.
            m_Unfocused = m_Suspended = m_HeadsetOff = false;
            Refresh();
        }

        private void Refresh()
        {
            bool want = (m_Unfocused || m_Suspended || m_HeadsetOff)
                && (pauseInEditor || !Application.isEditor) && isActiveAndEnabled;
            // Only acts on a change, so a second pause can't overwrite the saved time scale with
            // zero.
            if (want == IsPaused)
                return;
            IsPaused = want;

            if (want)
            {
                // The time scale from before the pause comes back afterwards, not a fixed 1.
                m_TimeScale = Time.timeScale;
                Time.timeScale = 0f;
                // Sound stops too.
                AudioListener.pause = true;
                m_PausedMaps.Clear();
                if (inputActions != null)
                    foreach (var asset in inputActions.actionAssets)
                    {
                        if (asset == null)
                            continue;
                        foreach (var map in asset.actionMaps)
                            if (map.enabled && System.Array.IndexOf(keepMaps, map.name) < 0)
                            {
                                map.Disable();
                                m_PausedMaps.Add(map);
                            }
                    }
                m_Hidden.Clear();
                foreach (var h in controllers)
                    if (h != null && h.activeSelf)
                    {
                        h.SetActive(false);
                        m_Hidden.Add(h);
                    }
            }
            else
            {
                Time.timeScale = m_TimeScale;
                AudioListener.pause = false;
                foreach (var map in m_PausedMaps)
                    map.Enable();
                m_PausedMaps.Clear();
                foreach (var h in m_Hidden)
                    if (h != null)
                        h.SetActive(true);
                m_Hidden.Clear();
            }
        }
    }
}
