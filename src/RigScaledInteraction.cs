using System.Collections.Generic;
using UnityEngine;
using UnityEngine.XR.Interaction.Toolkit.Interactors.Casters;
using UnityEngine.XR.Interaction.Toolkit.Interactors.Visuals;

namespace BrameNix.CoasterCreator
{
    /// <summary>
    /// Keeps distances to scaled content comfortable, by scaling the rig's own ray
    /// and visual settings together with the content.
    ///
    /// Those are authored in real-world metres, and shortening the content does not
    /// touch them: the selection beam would still reach as far as on the full-size
    /// track, and the curve visual would still be cut off at its authored
    /// maxVisualCurveDistance. Scaling them with the content keeps every ratio
    /// intact, and restoring the scale restores them exactly.
    /// </summary>
    public class RigScaledInteraction
    {
        readonly Transform m_Rig;
        /// <summary>
        /// Capture happens lazily on the first Apply, so the values recorded are whatever is set by
        /// then.
        /// </summary>
        bool m_Captured;

        // The scale last applied, so reticles found later can be given it too.
        float m_Scale = 1f;

        // Values as authored, captured the first time, so every change of scale is
        // computed from the same starting point and ratios stay exact.
        readonly List<(CurveInteractionCaster caster, float distance)> m_Casters =
            new List<(CurveInteractionCaster, float)>();
        readonly List<(LineProperties line, float start, float end)> m_Lines =
            new List<(LineProperties, float, float)>();
        readonly List<(CurveVisualController visual, float maxCurve, float resting)> m_Visuals =
            new List<(CurveVisualController, float, float)>();
        readonly List<(UnityEngine.XR.Interaction.Toolkit.Interactors.XRRayInteractor ray, float max, float velocity,
            float acceleration, float ground, float sphere)> m_Rays =
            new List<(UnityEngine.XR.Interaction.Toolkit.Interactors.XRRayInteractor, float, float, float, float, float)>();
        readonly List<(XRInteractorLineVisual visual, float width)> m_LineVisuals =
            new List<(XRInteractorLineVisual, float)>();
        readonly List<(Transform reticle, Vector3 scale)> m_Reticles = new List<(Transform, Vector3)>();

        public RigScaledInteraction(Transform rig)
        {
            m_Rig = rig;
        }

        /// <summary>
        /// Called once; components added under the rig afterwards are never picked up, except
        /// reticles via Update.
        /// </summary>
        void Capture()
        {
            m_Captured = true;

            // Inactive components count as well, so the selection beam is known
            // about before anything switches it on.
            foreach (CurveInteractionCaster caster in m_Rig.GetComponentsInChildren<CurveInteractionCaster>(true))
                m_Casters.Add((caster, caster.castDistance));

            foreach (CurveVisualController visual in m_Rig.GetComponentsInChildren<CurveVisualController>(true))
            {
                m_Visuals.Add((visual, visual.maxVisualCurveDistance, visual.restingVisualLineLength));

                // Each hit state carries its own line widths.
                foreach (LineProperties line in new[] {
                    visual.noValidHitProperties, visual.uiHitProperties,
                    visual.uiPressHitProperties, visual.selectHitProperties,
                    visual.hoverHitProperties })
                {
                    if (line != null)
                        m_Lines.Add((line, line.startWidth, line.endWidth));
                }
            }

            foreach (UnityEngine.XR.Interaction.Toolkit.Interactors.XRRayInteractor ray in
                m_Rig.GetComponentsInChildren<UnityEngine.XR.Interaction.Toolkit.Interactors.XRRayInteractor>(true))
            {
                m_Rays.Add((ray,
                    ray.maxRaycastDistance, ray.velocity, ray.acceleration,
                    ray.additionalGroundHeight, ray.sphereCastRadius));
            }

            foreach (XRInteractorLineVisual line in m_Rig.GetComponentsInChildren<XRInteractorLineVisual>(true))
                m_LineVisuals.Add((line, line.lineWidth));
        }

        /// <summary>
        /// Records a reticle's authored scale the first time it is seen, and gives
        /// it the current scale. Reticles that are not scene objects are skipped.
        /// </summary>
        void TrackReticle(GameObject reticle)
        {
            // Prefab assets have no valid scene; scaling them would alter the asset rather than an
            // instance.
            if (reticle == null || !reticle.scene.IsValid()) return;

            // A reticle already known keeps its first recorded scale, so repeated passes cannot
            // compound scaling.
            foreach ((Transform t, Vector3 s) in m_Reticles)
            {
                if (t == reticle.transform) return;
            }

            Vector3 authored = reticle.transform.localScale;
            m_Reticles.Add((reticle.transform, authored));
            // A reticle found after a change of scale is brought to that scale at once.
            reticle.transform.localScale = authored * m_Scale;
        }

        /// <summary>
        /// Picks up any reticles the line visuals have been given since the last
        /// pass; ones already tracked are left as they are.
        /// </summary>
        public void Update()
        {
            // Nothing is tracked before the first Apply, since there are no line visuals to look
            // through yet.
            if (!m_Captured) return;
            foreach ((XRInteractorLineVisual line, _) in m_LineVisuals)
            {
                if (line == null) continue;
                TrackReticle(line.reticle);
                TrackReticle(line.blockedReticle);
            }
        }

        /// <summary>
        /// Every value is set from its authored value times scale, so Apply(0.5) then Apply(1)
        /// restores the originals exactly.
        /// </summary>
        public void Apply(float scale)
        {
            if (!m_Captured) Capture();
            m_Scale = scale;
            // Runs before the reticle loop so newly found reticles are not left out, and they are
            // scaled only once.
            Update();

            foreach ((CurveInteractionCaster caster, float d) in m_Casters)
                if (caster != null) caster.castDistance = d * scale;

            foreach ((CurveVisualController visual, float max, float resting) in m_Visuals)
            {
                if (visual == null) continue;
                visual.maxVisualCurveDistance = max * scale;
                visual.restingVisualLineLength = resting * scale;
            }

            foreach ((LineProperties line, float start, float end) in m_Lines)
            {
                // No null check: these entries were non-null when captured.
                line.startWidth = start * scale;
                line.endWidth = end * scale;
            }

            foreach ((UnityEngine.XR.Interaction.Toolkit.Interactors.XRRayInteractor ray,
                float max, float velocity, float acceleration, float ground, float sphere) in m_Rays)
            {
                if (ray == null) continue;
                ray.maxRaycastDistance = max * scale;
                ray.velocity = velocity * scale;
                // Projectile velocity and acceleration are both scaled, so the arc keeps its shape
                // at the new size.
                ray.acceleration = acceleration * scale;
                ray.additionalGroundHeight = ground * scale;
                ray.sphereCastRadius = sphere * scale;
            }

            foreach ((XRInteractorLineVisual line, float width) in m_LineVisuals)
            {
                if (line != null) line.lineWidth = width * scale;
            }

            foreach ((Transform reticle, Vector3 authored) in m_Reticles)
            {
                if (reticle != null) reticle.localScale = authored * scale;
            }
        }
    }
}
