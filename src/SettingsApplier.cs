/*
 * Pushes the stored settings into scene components once when enabled, and again each time
 * GameSettings raises Changed, unsubscribing when disabled.
 */
using UnityEngine.XR.Interaction.Toolkit.Locomotion.Comfort;
using UnityEngine.XR.Interaction.Toolkit.Locomotion.Turning;
using UnityEngine.XR.Interaction.Toolkit.Samples.StarterAssets;
using UnityEngine;

namespace BrameNix.CoasterCreator
{
    /// <summary>Keeps the scene in step with the settings: vignette, comfort providers, turning, volume.</summary>
    public class SettingsApplier : MonoBehaviour
    {
        public TunnelingVignetteController vignette;

        [Tooltip("The controller whose stick turns you; switching it to smooth turning swaps snap turns " +
                 "for a steady turn.")]
        public ControllerInputActionManager turnController;
        public SnapTurnProvider snapTurn;

        void OnEnable()
        {
            GameSettings.Changed += Apply;
            // Applying right after subscribing makes the scene match saved settings without
            // waiting for a change.
            Apply();
        }

        void OnDisable()
        {
            GameSettings.Changed -= Apply;
        }

        void Apply()
        {
            // The vignette object stays on while either moving with the stick or riding uses it.
            if (vignette)
            {
                var moveVignette = GameSettings.MoveVignette;
                // Each locomotion provider is enabled or disabled together with MoveVignette.
                foreach (var provider in vignette.locomotionVignetteProviders)
                    provider.enabled = moveVignette;

                var anyVignette = moveVignette || GameSettings.RideVignette > 0;
                if (vignette.gameObject.activeSelf != anyVignette)
                    vignette.gameObject.SetActive(anyVignette);
            }

            var turn = GameSettings.Turn;
            if (turnController)
                turnController.smoothTurnEnabled = turn == TurnStyle.Smooth;

            if (snapTurn)
                snapTurn.turnAmount = turn switch
                {
                    TurnStyle.Snap90 => 90f,
                    TurnStyle.Snap30 => 30f,
                    _ => 45f,
                };

            // Scales the setting onto the listener's 0 to 1 range, so a setting of 7 gives 0.7.
            AudioListener.volume = GameSettings.SfxVolume / (float)GameSettings.MaxVolume;
        }
    }
}
