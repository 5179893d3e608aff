using UnityEngine;
using UnityEngine.XR.Interaction.Toolkit.Interactors;
using UnityEngine.XR.Interaction.Toolkit.Interactors.Casters;

namespace BrameNix.CoasterCreator
{
    // The hand-held terrain brush. In terrain mode, point the controller at the
    // ground and hold the trigger to shape it with the chosen tool.
    public class TerrainBrush : MonoBehaviour
    {
        public CoasterTerrain terrain;
        public HeightAdjuster height;
        public FirstPersonRide ride;

        [Tooltip("The kind of water the water tool fills with.")]
        public WaterType water = WaterType.Clear;

        // The hand that draws: the right controller if there is one.
        NearFarInteractor m_Hand;
        float m_NextSearch;
        /// <summary>
        /// Starts true so a trigger already held when the brush first finds a hand is not taken as
        /// a fresh press.
        /// </summary>
        bool m_WasHeld = true;
        /// <summary>
        /// Compared against terrain.Version in LateUpdate; the rig is re-grounded only on a change.
        /// </summary>
        int m_SeenVersion;

        static readonly int k_BrushId = Shader.PropertyToID("_TerrainBrush");
        static readonly int k_BrushColorId = Shader.PropertyToID("_TerrainBrushColor");

        // The color of a tool's ring on the ground.
        public static Color ToolColor(TerrainTool tool)
        {
            switch (tool)
            {
                case TerrainTool.Push: return new Color(1f, 0.55f, 0.3f);
                case TerrainTool.Pull: return new Color(0.45f, 0.85f, 1f);
                case TerrainTool.FlattenHorizon: return new Color(1f, 0.9f, 0.35f);
                case TerrainTool.FlattenSurface: return new Color(0.85f, 0.6f, 1f);
                case TerrainTool.Smooth: return new Color(0.55f, 1f, 0.6f);
                case TerrainTool.Water: return new Color(0.3f, 0.6f, 1f);
                default: return Color.white;
            }
        }

        // What a tool is called on the panel.
        public static string ToolName(TerrainTool tool)
        {
            switch (tool)
            {
                case TerrainTool.FlattenHorizon: return "Flatten to horizon";
                case TerrainTool.FlattenSurface: return "Flatten to surface";
                default: return tool.ToString();
            }
        }

        public TerrainTool tool = TerrainTool.Pull;

        [Tooltip("The ground type the paint tool lays down.")]
        public GroundType paint = GroundType.Dirt;

        [Tooltip("Brush radius, in meters.")]
        public float radius = 1f;

        public Vector2 radiusRange = new Vector2(0.2f, 5f);
        [Tooltip("How hard the brush works, 0 to 1."), Range(0.05f, 1f)]
        public float strength = 0.5f;

        [Tooltip("How far the controller reaches, in meters at normal size.")]
        public float reach = 80f;

        [Tooltip("Radius of the water tool's ring, in meters.")]
        public float waterRing = 0.25f;

        void OnDisable()
        {
            if (terrain != null) terrain.EndStroke();
            Shader.SetGlobalColor(k_BrushColorId, Color.clear);
        }

        // After the terrain changes, the rig is set onto the ground below it:
        // standing in a carved channel, you go with the ground instead of
        // falling through it.
        void LateUpdate()
        {
            if (terrain == null || terrain.Version == m_SeenVersion) return;
            if (height == null || height.rig == null) return;
            // Recorded before the inside check, so a change seen while the rig stands outside the
            // terrain is not acted on later.
            m_SeenVersion = terrain.Version;
            var t = height.rig.transform;
            if (!terrain.IsInside(t.position)) return;
            float y = terrain.GroundBelow(t.position.x, t.position.y, t.position.z);
            var controller = t.GetComponent<CharacterController>();
            // A CharacterController left enabled would override the direct position write, so it
            // is switched off around the move.
            if (controller != null) controller.enabled = false;
            t.position = new Vector3(t.position.x, y, t.position.z);
            if (controller != null) controller.enabled = true;
        }

        void Update()
        {
            bool active = terrain != null && EditModes.Current == EditMode.Terrain
                        && EditModes.CanEdit && !PauseMenu.IsOpen
                        && (ride == null || !ride.IsRiding)
                        && (height == null || !height.IsOpen);

            // Searching for interactors scans the whole scene, so it runs at most once a second,
            // and only in terrain mode.
            if (active && Time.unscaledTime >= m_NextSearch)
            {
                m_Hand = FindRightHand();
                m_NextSearch = Time.unscaledTime + 1f;
            }

            // Leaving the mode ends any stroke, hides the ring and marks the trigger as held, so
            // coming back needs a fresh press.
            if (!active || m_Hand == null || !m_Hand.isActiveAndEnabled)
            {
                if (terrain != null) terrain.EndStroke();
                Shader.SetGlobalColor(k_BrushColorId, Color.clear);
                m_WasHeld = true;
                return;
            }

            // The hand's own ray, forward from the far caster's origin.
            var caster = m_Hand.farInteractionCaster as CurveInteractionCaster;
            var origin = caster != null && caster.effectiveCastOrigin != null
                ? caster.effectiveCastOrigin : m_Hand.transform;
            float scale = height != null ? height.Scale : 1f;
            var ray = new Ray(origin.position, origin.forward);
            // Reach grows with the rig's scale; the floor of 0.1 keeps a tiny or zero scale from
            // shrinking reach to nothing. At scale 0.05 the reach is 80 x 0.1 = 8 m.
            bool hit = terrain.Raycast(ray, reach * Mathf.Max(scale, 0.1f), out var point);

            var trigger = m_Hand.activateInput;
            bool pull = trigger != null && trigger.ReadIsPerformed();
            // Presses count from being let go, so a Find that came late cannot
            // start a stroke from a trigger that was already down.
            bool pressed = pull && !m_WasHeld;
            m_WasHeld = pull;

            var color = ToolColor(tool);
            float ring = radius;
            if (tool == TerrainTool.Water)
            {
                // The water tool never strokes; it acts once per press, so any open stroke is
                // closed first.
                terrain.EndStroke();
                // Pointing at a hole's water drains it; anywhere else tries to fill.
                bool drain = hit && terrain.IsUnderWater(point);
                if (pressed && hit)
                {
                    if (drain) terrain.RemoveWater(point);
                    else ShowWaterResult(terrain.AddWater(point, water));
                }

                if (drain) color = k_DrainColor;
                ring = waterRing;
            }
            else if (!pull)
            {
                terrain.EndStroke();
            }
            else if (hit)
            {
                // The frame time is capped at 0.05 s so a long hitch does not apply a large step
                // of the tool in one frame.
                terrain.Apply(tool, point, radius, strength, paint,
                    Mathf.Min(Time.unscaledDeltaTime, 0.05f));
            }

            if (tool == TerrainTool.Paint) color = Color.white;
            // Solid while the trigger is held, fainter while only aiming, and invisible when the
            // ray misses the ground.
            color.a = hit ? (pull ? 1f : 0.75f) : 0f;
            // The w component carries the ring radius; the water tool shows the fixed waterRing
            // instead of the brush radius.
            Shader.SetGlobalVector(k_BrushId, new Vector4(point.x, point.y, point.z, ring));
            Shader.SetGlobalColor(k_BrushColorId, color);
        }

        // The water tool's two refusals, said out loud instead of doing nothing.
        static void ShowWaterResult(WaterResult result)
        {
            switch (result)
            {
                case WaterResult.NoHole:
                    // The text uses TextMeshPro rich-text tags for a smaller second line.
                    EditModes.ShowMessage("Nothing to fill here\n<size=55%>Point at the side of a hole, as high as the water should come.</size>");
                    break;
                case WaterResult.Overflows:
                    EditModes.ShowMessage("The water would flood the world\n<size=55%>Point lower down, or build up the sides of the hole.</size>");
                    break;
            }
        }

        // Right hand first, else any active near-far interactor.
        static NearFarInteractor FindRightHand()
        {
            NearFarInteractor fallback = null;
            // Ends with the first active interactor found when no right hand is active, or null
            // when none is active.
            foreach (var i in FindObjectsByType<NearFarInteractor>())
            {
                if (!i.isActiveAndEnabled) continue;
                if (i.handedness == InteractorHandedness.Right) return i;
                if (fallback == null) fallback = i;
            }

            return fallback;
        }

        static readonly Color k_DrainColor = new Color(1f, 0.35f, 0.3f);
    }
}
