/*
 * Asks the Meta Platform store, on Android builds only, whether the signed-in user owns the app,
 * and closes the game if not. Start begins an asynchronous SDK initialization whose callback then
 * requests the entitlement; that second callback either sets the static Verified flag or hands off
 * to Fail. Every failure path logs, shows a floating message in front of the camera, and schedules
 * the quit after quitDelay seconds.
 */
using UnityEngine;
using TMPro;
using Oculus.Platform;
using Oculus.Platform.Models;

namespace BrameNix.CoasterCreator
{
    /// If someone's loaded the APK without owning the app, the game shouldn't be theirs to use.
    /// This asks the store, and if the answer is no, it says so, waits, and closes.
    public class EntitlementCheck : MonoBehaviour
    {
        /// The game's app ID in the Meta developer dashboard.
        [Tooltip("The game's app ID in the Meta developer dashboard.")]
        public string appId = "YOUR_META_APP_ID";

        /// Seconds the message stays up before the game quits.
        [Tooltip("Seconds the message stays up before the game quits.")]
        public float quitDelay = 10f;

        /// Set once the store confirms ownership.
        public static bool Verified { get; private set; }

        public Camera head;

        private void Start()
        {
            // In the editor or on other platforms nothing is checked, so Verified stays false
            // there.
            if (Application.isEditor || Application.platform != RuntimePlatform.Android)
                return;

            // A synchronous throw while starting the SDK is handled the same way as a failed
            // answer.
            try
            {
                Core.AsyncInitialize(appId).OnComplete(OnInitialized);
            }
            catch (System.Exception e)
            {
                Fail("Platform SDK failed to start: " + e.Message);
            }
        }

        private void OnInitialized(Message<PlatformInitialize> message)
        {
            if (message.IsError)
            {
                Fail("Platform SDK failed to initialize: " + message.GetError()?.Message);
                return;
            }

            // Entitlement is asked only after initialization succeeds; the answer arrives in
            // OnEntitlement.
            Entitlements.IsUserEntitledToApplication().OnComplete(OnEntitlement);
        }

        private void OnEntitlement(Message message)
        {
            if (message.IsError)
            {
                Fail("Not entitled: " + message.GetError()?.Message);
                return;
            }

            Verified = true;
            Debug.Log("Entitlement check passed");
        }

        private void Fail(string reason)
        {
            Debug.LogError("Entitlement check failed. " + reason);
            ShowMessage();
            // Invoke finds Quit by its name, so renaming that method stops the game from closing;
            // the quit is scheduled even when no message could be shown.
            Invoke("Quit", quitDelay);
        }

        private void ShowMessage()
        {
            if (head == null)
                head = Camera.main;
            if (head == null)
                return;

            var go = new GameObject("Entitlement Message");
            go.transform.SetParent(head.transform, false);
            // Parented to the camera, so the message sits 1.2 units ahead of the eyes and moves
            // with the head.
            go.transform.localPosition = new Vector3(0, 0, 1.2f);
            var note = go.AddComponent<TextMeshPro>();
            note.rectTransform.sizeDelta = new Vector2(1.1f, 0.5f);
            note.fontSize = 0.6f;
            note.alignment = TextAlignmentOptions.Center;
            note.textWrappingMode = TextWrappingModes.Normal;
            note.text =
                "<b>Coaster Creator VR couldn't confirm you own it.</b>\n\n" +
                "Make sure you're signed in to the Meta account you got it with, then try again.\n\n" +
                "<size=80%>Closing in a few seconds.</size>";
        }

        private void Quit()
        {
            Application.Quit();
        }
    }
}
