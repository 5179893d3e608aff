// Stand-in for the XR Interaction Toolkit (com.unity.xr.interaction.toolkit 3.x) locomotion and comfort parts, and
// the Starter Assets sample's ControllerInputActionManager: they keep what is set (the rig's motion is not simulated).
using System.Collections.Generic;

namespace UnityEngine.XR.Interaction.Toolkit.Locomotion.Teleportation
{
    public enum TeleportTrigger { OnSelectExited, OnSelectEntered, OnActivated, OnDeactivated }

    /// <summary>Teleport target. Kept out of the interaction manager: the hands' rays (not a teleport ray) never target it.</summary>
    public class TeleportationArea : MonoBehaviour
    {
        [SerializeField] List<Collider> m_Colliders = new List<Collider>();
        public List<Collider> colliders => m_Colliders;
        public bool filterSelectionByHitNormal { get; set; }
        public float upNormalToleranceDegrees { get; set; } = 30f;
        public InteractionLayerMask interactionLayers { get; set; } = 1 << 31;
        public TeleportTrigger teleportTrigger { get; set; }
        public bool matchOrientation { get; set; }
        public GameObject customReticle { get; set; }

        protected virtual void Awake()
        {
            if (m_Colliders.Count == 0)
                foreach (var c in GetComponentsInChildren<Collider>())
                    if (c.enabled) m_Colliders.Add(c);
        }
    }
}

namespace UnityEngine.XR.Interaction.Toolkit.Locomotion.Gravity
{
    public class GravityProvider : MonoBehaviour
    {
        public bool useGravity { get; set; } = true;
        /// <summary>How many times the fall speed was reset (the fall itself is not simulated).</summary>
        public int fallForceResets { get; private set; }
        public void ResetFallForce() { fallForceResets++; }
    }
}

namespace UnityEngine.XR.Interaction.Toolkit.Locomotion.Turning
{
    public class SnapTurnProvider : MonoBehaviour
    {
        public float turnAmount { get; set; } = 45f;
    }
}

namespace UnityEngine.XR.Interaction.Toolkit.Locomotion.Comfort
{
    public class VignetteParameters
    {
        public float apertureSize = 0.7f;
        public float featheringEffect = 0.2f;
        public float easeInTime = 0.3f;
        public float easeOutTime = 0.3f;
        public Color vignetteColor = Color.black;
        public Color vignetteColorBlend = Color.black;
    }

    public interface ITunnelingVignetteProvider
    {
        VignetteParameters vignetteParameters { get; }
    }

    /// <summary>A locomotion provider that drives the vignette while it moves the rig, when enabled.</summary>
    public class LocomotionVignetteProvider
    {
        public MonoBehaviour locomotionProvider;
        public bool enabled = true;
    }

    /// <summary>Keeps the providers that asked for the vignette; the strongest (smallest aperture) one shows.</summary>
    public class TunnelingVignetteController : MonoBehaviour, ITunnelingVignetteProvider
    {
        readonly List<ITunnelingVignetteProvider> m_Active = new List<ITunnelingVignetteProvider>();

        public VignetteParameters defaultParameters { get; set; } = new VignetteParameters();
        public VignetteParameters vignetteParameters => defaultParameters;
        public List<LocomotionVignetteProvider> locomotionVignetteProviders { get; set; } = new List<LocomotionVignetteProvider>();
        /// <summary>Providers between their Begin and End calls, in call order.</summary>
        public IReadOnlyList<ITunnelingVignetteProvider> activeProviders => m_Active;
        /// <summary>Aperture of the strongest active provider; 1 (fully open) when none is active.</summary>
        public float currentApertureSize
        {
            get
            {
                float aperture = 1f;
                foreach (var provider in m_Active)
                {
                    var p = provider.vignetteParameters ?? defaultParameters;
                    aperture = Mathf.Min(aperture, p.apertureSize);
                }
                return aperture;
            }
        }

        public void BeginTunnelingVignette(ITunnelingVignetteProvider provider)
        {
            if (provider != null && !m_Active.Contains(provider)) m_Active.Add(provider);
        }

        public void EndTunnelingVignette(ITunnelingVignetteProvider provider) { m_Active.Remove(provider); }
    }
}

namespace UnityEngine.XR.Interaction.Toolkit.Samples.StarterAssets
{
    public class ControllerInputActionManager : MonoBehaviour
    {
        public bool smoothTurnEnabled { get; set; }
    }
}

// Imported by the game but unused: the namespace needs a type to exist in the assembly.
namespace UnityEngine.XR.Interaction.Toolkit.UI { static class Placeholder { } }
