using TMPro;
using Unity.XR.CoreUtils;
using UnityEngine;
using UnityEngine.XR;

namespace BrameNix.CoasterCreator
{
    /// Floating debug window with a handful of switches, plus a stats readout above the buttons.
    ///
    /// The buttons load a steel or wooden test track, clear the current track, put the player back at the
    /// spawn point, and toggle slow motion, supports, ground shadows, real-time shadows and the render
    /// scale. The readout shows the version, frame rate, track size, triangle counts, how often the ground
    /// shadow redraws, the play speed and the render scale. Buttons are built through
    /// <see cref="HologramUI"/>; the Back button raises <see cref="BackPressed"/>.
    public class DebugPanel : MonoBehaviour
    {
        public TrackBuilder builder;
        public TrackSupports supports;
        public GroundShadowSnapshot groundShadow;
        public FpsCounter fpsCounter;
        public Light sun;
        [Tooltip("Where Return to spawn puts the player.")]
        public Transform spawnPoint;

        [Header("Layout (meters)")]
        public float buttonWidth = 0.26f;
        public float buttonHeight = 0.065f;
        public float gap = 0.015f;
        public float textHeight = 0.018f;
        [Tooltip("Layer for the buttons, so the hands can poke them without grabbing.")]
        public int buttonLayer = 7;

        [Header("Materials")]
        [Tooltip("Dark board behind everything, so the text stays readable against the sky.")]
        public Material backgroundMaterial;
        public Material tileMaterial;
        public Material activeTileMaterial;

        /// Fired when the Back button is pressed.
        public event System.Action BackPressed;

        /// <summary>
        /// One switch on the panel. Label and active are re-read on every refresh, so the text can
        /// follow state changed elsewhere.
        /// </summary>
        class Button
        {
            public string name;
            public System.Func<string> label;    // evaluated at refresh time, so the text can show a state
            public System.Func<bool> active;
            public System.Action press;
            public HologramUI.Button view;
        }

        readonly System.Collections.Generic.List<Button> m_Buttons = new System.Collections.Generic.List<Button>();
        TextMeshPro m_Stats;
        float m_NextStats;
        bool m_SlowMotion;
        /// <summary>
        /// The render scale choices, in the order the button steps through them; the index wraps
        /// back to the first after the last.
        /// </summary>
        readonly float[] m_RenderScales = { 0.7f, 0.85f, 1f, 1.2f };
        /// <summary>
        /// Index 2 is 1.0, so the label starts at 100% without reading the current XR setting.
        /// </summary>
        int m_RenderScaleIndex = 2;   // start at 100%
        LightShadows m_SunShadows = LightShadows.Soft;

        void Awake()
        {
            // Remember which shadows the sun had, to restore them after "Real-time shadows" turns them off
            // (soft shadows if the sun started without any).
            if (sun != null)
                m_SunShadows = sun.shadows == LightShadows.None ? LightShadows.Soft : sun.shadows;

            // Button order sets the layout: entries fill two columns left to right, then top to
            // bottom.
            AddButton("FPS counter", () => "FPS counter: " + OnOff(fpsCounter != null && fpsCounter.Visible),
                () => fpsCounter != null && fpsCounter.Visible,
                () => { if (fpsCounter != null) fpsCounter.Visible = !fpsCounter.Visible; });
            AddButton("Slow motion", () => "Slow motion: " + OnOff(m_SlowMotion), () => m_SlowMotion,
                ToggleSlowMotion);
            AddButton("Steel test", () => "Load steel test track", null, () => LoadTest(CoasterType.Steel));
            AddButton("Wooden test", () => "Load wooden test track", null, () => LoadTest(CoasterType.Wooden));
            AddButton("Clear", () => "Clear track", null, ClearTrack);
            AddButton("Spawn", () => "Return to spawn", null, ReturnToSpawn);
            AddButton("Supports", () => "Supports: " + OnOff(SupportsVisible), () => SupportsVisible,
                ToggleSupports);
            AddButton("Ground shadows", () => "Ground shadows: " + OnOff(GroundShadowsOn),
                () => GroundShadowsOn, ToggleGroundShadows);
            // Uses the sun's current shadows rather than a stored flag, so changes made elsewhere
            // show up.
            AddButton("Realtime shadows", () => "Real-time shadows: " + OnOff(sun != null && sun.shadows != LightShadows.None),
                () => sun != null && sun.shadows != LightShadows.None, ToggleRealtimeShadows);
            AddButton("Render scale", () => "Render scale: "
                + (m_RenderScales[m_RenderScaleIndex] * 100f).ToString("0") + "%", null, CycleRenderScale);
            AddButton("Back", () => "Back", null, () => BackPressed?.Invoke());

            Layout();
        }

        static string OnOff(bool on) { return on ? "on" : "off"; }

        bool SupportsVisible { get { return supports != null && supports.enabled; } }
        bool GroundShadowsOn { get { return groundShadow != null && groundShadow.enabled; } }

        void AddButton(string name, System.Func<string> label, System.Func<bool> active, System.Action press)
        {
            m_Buttons.Add(new Button { name = name, label = label, active = active, press = press });
        }

        void Layout()
        {
            // Two columns; the stats strip and the title bar sit outside the column flow.
            int rows = (m_Buttons.Count + 2 - 1) / 2;
            // Two button columns plus one gap between them; the board adds 0.06 m on top of this
            // for a 0.03 m border each side.
            float width = 2f * buttonWidth + gap;
            float statsHeight = textHeight * 6.5f;   // stats strip
            // Centers the whole block on the panel's origin: half the button rows plus half the
            // stats strip lie above zero. With 11 buttons, rows is 6.
            float y0 = rows * (buttonHeight + gap) * 0.5f + statsHeight * 0.5f;  // top edge of the stats strip
            float boardTop = y0 + textHeight * 2.2f + 0.03f;             // title bar sticks out above it
            // Runs down through the stats strip and every row, then 0.03 m of border; the gap is
            // added back because the last row has no gap after it.
            float boardBottom = y0 - statsHeight - rows * (buttonHeight + gap) - 0.03f + gap;

            // Background board.
            HologramUI.CreateBoard(transform, new Vector2(0f, (boardTop + boardBottom) * 0.5f),
                new Vector2(width + 0.06f, boardTop - boardBottom), backgroundMaterial);

            var title = HologramUI.CreateText(transform, "Title",
                new Vector2(-width * 0.5f, y0 + textHeight * 2.1f), new Vector2(width, textHeight * 2f),
                textHeight * 1.5f, TextAlignmentOptions.BottomLeft);
            title.text = "Debug";

            m_Stats = HologramUI.CreateText(transform, "Stats", new Vector2(-width * 0.5f, y0),
                new Vector2(width, statsHeight), textHeight, TextAlignmentOptions.TopLeft);
            m_Stats.color = new Color(0.75f, 0.9f, 1f);

            for (int i = 0; i < m_Buttons.Count; i++)
            {
                int row = i / 2, column = i % 2;
                float x = -width * 0.5f + buttonWidth * 0.5f + column * (buttonWidth + gap);
                // Rows start below the stats strip and step down by one button height plus one
                // gap.
                float center = y0 - statsHeight - buttonHeight * 0.5f - row * (buttonHeight + gap);
                var entry = m_Buttons[i];
                // The callback captures entry, declared inside the loop, so each button presses
                // its own action; a refresh follows so the label and highlight change at once.
                entry.view = HologramUI.CreateButton(transform, entry.name, new Vector2(x, center),
                    new Vector2(buttonWidth, buttonHeight), textHeight, buttonLayer,
                    tileMaterial, activeTileMaterial,
                    () => { entry.press(); Refresh(); });
            }
        }

        void OnEnable()
        {
            Refresh();
        }

        void Update()
        {
            // The stats and any changed labels keep up without anyone pressing anything.
            if (Time.unscaledTime < m_NextStats)
                return;
            m_NextStats = Time.unscaledTime + 0.5f;
            Refresh();
        }

        void Refresh()
        {
            foreach (var entry in m_Buttons)
            {
                // Entries stay unbuilt until Layout has run, so a refresh before that skips them.
                if (entry.view == null)
                    continue;
                entry.view.Label = entry.label();
                // A button with no active test is never highlighted.
                entry.view.Active = entry.active != null && entry.active();
            }
            UpdateStats();
        }

        void UpdateStats()
        {
            if (m_Stats == null)
                return;

            // A zero rate means the first half-second window has not closed yet; the check also
            // avoids dividing by zero.
            string fps = fpsCounter != null && fpsCounter.Fps > 0f
                ? fpsCounter.Fps.ToString("0") + " fps, " + (1000f / fpsCounter.Fps).ToString("0.0 ")
                    + "ms (worst " + fpsCounter.WorstFrameMs.ToString("0.0") + " ms)"
                : "measuring...";

            string track = "no track";
            int trackTriangles = 0;
            if (builder != null && builder.connector != null)
            {
                var frames = builder.connector.GetComponent<TrackFrames>();
                // This assumes the connector has a MeshFilter; without one this line throws.
                var mesh = builder.connector.GetComponent<MeshFilter>().sharedMesh;
                if (mesh != null)
                    trackTriangles = TriangleCount(mesh);
                // Each metre of track counts as 16 m at full size, so 10 m shows as "160 m full-size".
                track = builder.anchors.Count + " pieces, "
                    + (frames != null ? (frames.Length * SegmentTypes.ModelScale).ToString("0") + " m full-size" : "?")
                    + ", " + CoasterTypes.Get(builder.coasterType).name.ToLower();
            }
            // Hidden supports count as zero triangles, whatever their last mesh held.
            int supportTriangles = supports != null && supports.enabled ? supports.TriangleCount : 0;

            m_Stats.text = "Version " + Application.version + "\n" + fps + "\nTrack: " + track
                + "\nTriangles: track " + (trackTriangles / 1000f).ToString("0.0") + "k, supports "
                + (supportTriangles / 1000f).ToString("0.0") + "k"
                + "\nGround shadow redraws: "
                + (groundShadow != null ? groundShadow.Renders.ToString() : "-")
                + ", play speed " + PauseMenu.PlayTimeScale.ToString("0.##")
                + ", render scale " + (m_RenderScales[m_RenderScaleIndex] * 100f).ToString("0") + "%";
        }

        static int TriangleCount(Mesh mesh)
        {
            // Sums index counts in a long, as large meshes can overflow int before the division;
            // each three indices make one triangle.
            long total = 0;
            for (int i = 0; i < mesh.subMeshCount; i++)
                total += (long)mesh.GetIndexCount(i) / 3;
            return (int)total;
        }

        void LoadTest(CoasterType type)
        {
            if (builder == null)
                return;
            // The ride is stopped before the track is replaced, so the train is never left on
            // pieces being removed.
            if (builder.train != null)
                builder.train.StopRun();
            DebugTracks.Load(builder, type);
        }

        /// Removes every piece. Stops any ride first, so the train is not left on track that is
        /// being taken away.
        void ClearTrack()
        {
            if (builder == null)
                return;
            if (builder.train != null)
                builder.train.StopRun();
            // The loop is opened before removal, as RemoveSegment is only used here on an open
            // track.
            if (builder.closed)
                builder.ToggleLink();
            while (builder.anchors.Count > 0)
                builder.RemoveSegment();
        }

        void ReturnToSpawn()
        {
            var origin = Object.FindAnyObjectByType<XROrigin>();
            if (origin == null || spawnPoint == null)
                return;
            // The character controller snaps back to where the room is standing otherwise.
            var controller = origin.GetComponent<CharacterController>();
            // Turning the controller off during the move keeps it from pushing the rig back to its
            // old spot.
            if (controller != null)
                controller.enabled = false;
            // The camera goes to eye height above the spawn point, not to the floor.
            origin.MoveCameraToWorldLocation(spawnPoint.position
                + Vector3.up * origin.CameraInOriginSpaceHeight);
            origin.MatchOriginUpCameraForward(spawnPoint.up, spawnPoint.forward);
            if (controller != null)
                controller.enabled = true;
        }

        void ToggleSlowMotion()
        {
            m_SlowMotion = !m_SlowMotion;
            // Quarter speed in slow motion, full speed otherwise; this only sets PauseMenu's play
            // speed.
            PauseMenu.PlayTimeScale = m_SlowMotion ? 0.25f : 1f;
        }

        void ToggleSupports()
        {
            if (supports == null)
                return;
            bool visible = !supports.enabled;
            supports.enabled = visible;
            // The support mesh renderer follows the same switch, so hidden supports stop drawing
            // their last mesh.
            if (supports.output != null && supports.output.TryGetComponent<MeshRenderer>(out var mr))
                mr.enabled = visible;
            // Supports are rebuilt only when shown, since the track may have changed while they
            // were hidden.
            if (visible)
                supports.RebuildAll();
            // The shadow map shows the supports too, so redraw it now or it keeps the old answer.
            if (groundShadow != null && groundShadow.enabled)
                groundShadow.RenderNow();
        }

        void ToggleGroundShadows()
        {
            if (groundShadow != null)
                groundShadow.enabled = !groundShadow.enabled;
        }

        void ToggleRealtimeShadows()
        {
            if (sun != null)
                sun.shadows = sun.shadows == LightShadows.None ? m_SunShadows : LightShadows.None;
        }

        void CycleRenderScale()
        {
            m_RenderScaleIndex = (m_RenderScaleIndex + 1) % m_RenderScales.Length;
            // Changes the XR eye texture size right away; the panel never reads it back.
            XRSettings.eyeTextureResolutionScale = m_RenderScales[m_RenderScaleIndex];
        }
    }
}
