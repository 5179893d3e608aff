/*
 * Builds a pointable sleeve around each curve of a coaster track, keeps which piece or the station
 * is selected, and shows sliders for the selection's settings. Each late update the selector syncs
 * TrackFrames, adds or removes sleeves to match the curve count, and rebuilds a sleeve's mesh and
 * collider when its curve version changes. It then reads every NearFarInteractor's first valid
 * target and activate press to change the selection, raising SelectionChanged. The settings panel
 * reads that selection each frame, lists the matching settings, lets the grab button drag a
 * slider, and writes the value back through CoasterStation setters or the builder's
 * SetSegmentSettings.
 */
using System.Collections.Generic;
using TMPro;
using Unity.XR.CoreUtils;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Splines;
using UnityEngine.XR.Interaction.Toolkit;
using UnityEngine.XR.Interaction.Toolkit.Inputs;
using UnityEngine.XR.Interaction.Toolkit.Interactables;
using UnityEngine.XR.Interaction.Toolkit.Interactables.Visuals;
using UnityEngine.XR.Interaction.Toolkit.Interactors;

namespace BrameNix.CoasterCreator
{
    /// <summary>
    /// Per-anchor data: the selector finds this on the anchor that ends a curve, and the settings
    /// panel reads and writes its segment.
    /// </summary>
    public class TrackPiece : MonoBehaviour
    {
        /// <summary>
        /// Its type picks the rule through SegmentTypes.Get; the panel's sliders edit its speed and
        /// force and pass the result to the builder's SetSegmentSettings.
        /// </summary>
        public SegmentSettings segment;

        /// True while the segment's start anchor has been moved to fit this segment's limits, and savedStart holds where it was before.
        [Tooltip("True while the segment's start anchor has been moved to fit this segment's limits, " + "and savedStart holds where it was before.")]
        public bool hasSavedStart;

        /// World pose of the start anchor before this segment's limits adjusted it.
        [Tooltip("World pose of the start anchor before this segment's limits adjusted it.")]
        public Pose savedStart;
    }

    /// Pointing target around one curve of the track. It can be hovered by a ray but never selected.
    public class TrackSegmentInteractable : XRSimpleInteractable
    {
        /// <summary>
        /// Index of the curve this sleeve wraps, reassigned every frame by RefreshSleeves; 0 marks
        /// the station's sleeve.
        /// </summary>
        public int curve;
        /// <summary>
        /// Null for curve 0 and for any curve whose end anchor has no TrackPiece.
        /// </summary>
        public TrackPiece piece;
        public MeshFilter meshFilter;
        public MeshRenderer meshRenderer;
        public MeshCollider meshCollider;

        /// <summary>
        /// Returning false keeps the toolkit from selecting sleeves; selection comes from the
        /// activate button read in UpdatePointing instead.
        /// </summary>
        public override bool IsSelectableBy(IXRSelectInteractor interactor) => false;
    }

    /// Collider and highlight mesh for each curve of the track: the first curve stands for the station, every other one for the piece it ends in.
    /// A hand's ray hovers a sleeve, and the activate button selects what it points at.
    [RequireComponent(typeof(SplineContainer), typeof(TrackSplineConnector), typeof(TrackFrames))]
    [DefaultExecutionOrder(150)]
    public class TrackSegmentSelector : MonoBehaviour
    {
        /// Track being edited: while it isn't editing, the sleeves are hidden and the selection is cleared.
        [Tooltip("Selection is cleared and pointing is ignored while this builder isn't editing (during a test run).")]
        public TrackBuilder builder;

        /// <summary>
        /// Used for hovered sleeves; selectedMaterial wins when a sleeve is both hovered and
        /// selected.
        /// </summary>
        public Material hoverMaterial;
        public Material selectedMaterial;

        /// <summary>
        /// Indexed by curve: sleeve i wraps curve i, and m_SleeveVersions[i] is the curve version
        /// its mesh was last built from.
        /// </summary>
        readonly List<TrackSegmentInteractable> m_Sleeves = new ();
        readonly List<int> m_SleeveVersions = new ();
        /// <summary>
        /// Reused buffer for GetValidTargets, cleared before each interactor.
        /// </summary>
        readonly List<IXRInteractable> m_Targets = new ();
        readonly HashSet<TrackSegmentInteractable> m_Hovered = new ();
        /// <summary>
        /// Refreshed at most once a second by UpdatePointing.
        /// </summary>
        NearFarInteractor[] m_Interactors = new NearFarInteractor[0];
        TrackSplineConnector m_Connector;
        TrackFrames m_Frames;
        /// <summary>
        /// Set when any ray's first target is the station, either its sleeve or the station object
        /// itself.
        /// </summary>
        bool m_StationHovered;
        /// <summary>
        /// Unscaled time keeps the search running while the time scale is zero.
        /// </summary>
        float m_NextInteractorSearch;

        /// The selected piece, or the station; at most one of the two is selected.
        public TrackPiece Selected { get; private set; }
        public bool StationSelected { get; private set; }
        /// <summary>
        /// Receives the new piece, or null when the station is selected, the selection is cleared,
        /// or a destroyed piece is dropped.
        /// </summary>
        public event System.Action<TrackPiece> SelectionChanged;

        /// Sleeve sections per meter.
        [Tooltip("Sleeve sections per meter.")]
        [Min(1f)]
        public float sectionsPerMeter = 16f;

        /// Sleeve width, in meters.
        [Tooltip("Sleeve width, in meters.")]
        public float sleeveWidth = 0.1f;

        /// How far the sleeve reaches above the rails, in meters.
        [Tooltip("How far the sleeve reaches above the rails, in meters.")]
        public float sleeveTop = 0.016f;

        /// How far the sleeve reaches below the rails, in meters.
        [Tooltip("How far the sleeve reaches below the rails, in meters.")]
        public float sleeveBottom = 0.064f;

        void Awake()
        {
            m_Connector = GetComponent<TrackSplineConnector>();
            m_Frames = GetComponent<TrackFrames>();
        }

        /// Keeps the sleeves in step with the track, shows them only while editing, and handles pointing and highlighting.
        void LateUpdate()
        {
            RefreshSleeves();
            // The reference is set but Unity's == reports the piece destroyed; Select(null) would
            // treat destroyed and null as equal and return early, so the selection is cleared
            // directly.
            if (Selected is not null && Selected == null)
            {
                Selected = null;
                SelectionChanged?.Invoke(null);
            }
            // Without a builder the track counts as always editing.
            var editing = builder == null || builder.Editing;
            foreach (var sleeve in m_Sleeves)
            {
                // Comparing activeSelf first avoids a SetActive call on every sleeve every frame.
                if (sleeve.gameObject.activeSelf != editing)
                    sleeve.gameObject.SetActive(editing);
            }
            if (!editing)
            {
                // Select(null) also clears a station selection, since its early return requires
                // the station not to be selected.
                Select(null);
                return;
            }
            // Pointing runs before highlighting so this frame's hover and clicks show at once.
            UpdatePointing();
            RefreshHighlights();
        }

        public void Select(TrackPiece piece)
        {
            // Select(null) still runs while the station is selected, which clears it.
            if (piece == Selected && !StationSelected) return;
            Selected = piece;
            StationSelected = false;
            SelectionChanged?.Invoke(piece);
        }

        public void SelectStation()
        {
            if (StationSelected) return;
            Selected = null;
            StationSelected = true;
            SelectionChanged?.Invoke(null);
        }

        bool IsStation(IXRInteractable target, TrackSegmentInteractable sleeve)
        {
            // A sleeve answers by its curve; otherwise the target is the station only when its own
            // transform is the builder's station transform.
            if (sleeve != null) return sleeve.curve == 0;
            return target != null
                && builder != null && builder.station != null
                && target.transform == builder.station;
        }

        void UpdatePointing()
        {
            if (Time.unscaledTime >= m_NextInteractorSearch)
            {
                // Scanning the scene is costly, so the interactor list is renewed only once a
                // second.
                m_Interactors = FindObjectsByType<NearFarInteractor>();
                m_NextInteractorSearch = Time.unscaledTime + 1f;
            }
            m_Hovered.Clear();
            m_StationHovered = false;
            foreach (var interactor in m_Interactors)
            {
                if (interactor == null || !interactor.isActiveAndEnabled) continue;
                m_Targets.Clear();
                interactor.GetValidTargets(m_Targets);
                // Only the first entry of each interactor's valid targets counts as what it points
                // at.
                var target = m_Targets.Count > 0 ? m_Targets[0] : null;
                var sleeve = target as TrackSegmentInteractable;
                var station = IsStation(target, sleeve);
                if (sleeve != null) m_Hovered.Add(sleeve);
                m_StationHovered |= station;
                // Interactors are handled in turn, so presses from both hands in one frame apply
                // one after the other.
                if (interactor.activateInput != null && interactor.activateInput.ReadWasPerformedThisFrame())
                {
                    // The station toggles; a sleeve toggles its piece, so pressing on the selected
                    // piece clears it; pressing at nothing clears; pressing at any other
                    // interactable leaves the selection alone.
                    if (station)
                    {
                        if (StationSelected) Select(null);
                        else SelectStation();
                    }
                    else if (sleeve != null) Select(sleeve.piece == Selected ? null : sleeve.piece);
                    else if (target == null) Select(null);
                }
            }
        }

        void RefreshHighlights()
        {
            foreach (var sleeve in m_Sleeves)
            {
                var station = sleeve.curve == 0;
                // The station's sleeve follows StationSelected; every other sleeve is selected
                // when its piece is the Selected one.
                var selected = station ? StationSelected : sleeve.piece != null && sleeve.piece == Selected;
                var hovered = m_Hovered.Contains(sleeve) || (station && m_StationHovered);
                // Sleeves stay invisible unless hovered or selected, so only the collider remains
                // for the rays.
                sleeve.meshRenderer.enabled = selected || hovered;
                var material = selected ? selectedMaterial : hoverMaterial;
                if (sleeve.meshRenderer.sharedMaterial != material)
                    sleeve.meshRenderer.sharedMaterial = material;
            }
        }

        void RefreshSleeves()
        {
            // Sync first so CurveCount and CurveVersion describe the current track.
            m_Frames.Sync();
            var sleeveCount = m_Frames.CurveCount;
            while (m_Sleeves.Count > sleeveCount)
            {
                // The mesh is a separate object made in CreateSleeve, so it is destroyed along
                // with the sleeve's GameObject.
                Destroy(m_Sleeves[m_Sleeves.Count - 1].meshFilter.sharedMesh);
                Destroy(m_Sleeves[m_Sleeves.Count - 1].gameObject);
                m_Sleeves.RemoveAt(m_Sleeves.Count - 1);
                m_SleeveVersions.RemoveAt(m_SleeveVersions.Count - 1);
            }
            while (m_Sleeves.Count < sleeveCount)
            {
                m_Sleeves.Add(CreateSleeve(m_Sleeves.Count));
                // A recorded version of -1 makes the comparison below mismatch, so a new sleeve
                // gets its mesh on the first pass.
                m_SleeveVersions.Add(-1);
            }
            for (var i = 0; i < m_Sleeves.Count; i++)
            {
                var sleeve = m_Sleeves[i];
                sleeve.curve = i;
                // Curve i ends at anchor i + 1, wrapping so the last curve ends at anchor 0; with
                // 4 anchors, curve 3 ends at anchors[0]. Curve 0 gets no piece, since it stands
                // for the station.
                var end = i > 0 ? m_Connector.anchors[(i + 1) % m_Connector.anchors.Length] : null;
                sleeve.piece = end != null ? end.GetComponent<TrackPiece>() : null;
                var version = m_Frames.CurveVersion(i);
                if (m_SleeveVersions[i] != version)
                {
                    m_SleeveVersions[i] = version;
                    BuildSleeveMesh(i, sleeve.meshFilter.sharedMesh);
                    // Setting null before reassigning the same mesh makes the MeshCollider rebuild
                    // from the changed vertices.
                    sleeve.meshCollider.sharedMesh = null;
                    sleeve.meshCollider.sharedMesh = sleeve.meshFilter.sharedMesh;
                }
            }
        }

        TrackSegmentInteractable CreateSleeve(int curve)
        {
            // The sleeve takes the selector's layer, so raycast layer masks treat it as the track.
            var go = new GameObject($"Segment {curve}") { layer = gameObject.layer };
            go.transform.SetParent(transform, false);
            var mesh = new Mesh { name = "Segment Sleeve" };
            // Marked dynamic because the mesh is rewritten whenever its curve changes.
            mesh.MarkDynamic();
            var filter = go.AddComponent<MeshFilter>();
            filter.sharedMesh = mesh;
            var sleeveRenderer = go.AddComponent<MeshRenderer>();
            // Hidden until RefreshHighlights finds it hovered or selected; shadows are off since
            // it is only a highlight.
            sleeveRenderer.enabled = false;
            sleeveRenderer.shadowCastingMode = ShadowCastingMode.Off;
            sleeveRenderer.receiveShadows = false;
            var sleeveCollider = go.AddComponent<MeshCollider>();
            var component = go.AddComponent<TrackSegmentInteractable>();
            component.meshFilter = filter;
            component.meshRenderer = sleeveRenderer;
            component.meshCollider = sleeveCollider;
            return component;
        }

        void OnDestroy()
        {
            foreach (var sleeve in m_Sleeves)
            {
                // The sleeves' GameObjects are children and go with this one; their meshes are
                // destroyed here.
                if (sleeve != null) Destroy(sleeve.meshFilter.sharedMesh);
            }
        }

        /// Builds one curve's sleeve: a closed rectangular tube around the rails with flat end caps.
        void BuildSleeveMesh(int curve, Mesh mesh)
        {
            var length = m_Frames.CurveLength(curve);
            var meshBuilder = new MeshBuilder();
            // At least one section; a 2.5 m curve at 16 per meter gives 40 sections, sampled at 41
            // rings of four corners.
            var sections = Mathf.Max(1, Mathf.CeilToInt(length * sectionsPerMeter));
            var half = sleeveWidth * 0.5f;
            // Corner offsets across the frame: sideways by x, up by y, going bottom-left,
            // bottom-right, top-right, top-left.
            var corners = new[]
            {
                new Vector2(-half, -sleeveBottom),
                new Vector2(half, -sleeveBottom),
                new Vector2(half, sleeveTop),
                new Vector2(-half, sleeveTop),
            };
            var points = new Vector3[sections + 1, 4];
            var tangents = new Vector3[sections + 1];
            for (var section = 0; section <= sections; section++)
            {
                // Rings are spaced evenly by distance along the curve, from 0 to its full length.
                var frame = m_Frames.FrameOnCurve(curve, length * section / sections);
                tangents[section] = frame.forward;
                for (var corner = 0; corner < 4; corner++)
                    points[section, corner] = frame.Offset(corners[corner].x, corners[corner].y);
            }
            for (var side = 0; side < 4; side++)
            {
                var nextSide = (side + 1) % 4;
                for (var section = 0; section < sections; section++)
                {
                    // Corners 0 and 2 are diagonal, so their midpoint is the ring's center; the
                    // side's midpoint minus the center points outward, e.g. side 0 (bottom) gives
                    // a downward normal.
                    var center = (points[section, 0] + points[section, 2]) * 0.5f;
                    var middle = (points[section, side] + points[section, nextSide]) * 0.5f;
                    var sideNormal = (middle - center).normalized;
                    // Each side gets its own flat quads, so normals don't blend across the tube's
                    // corners.
                    meshBuilder.AddFlatQuad(points[section, side], points[section, nextSide],
                        points[section + 1, nextSide], points[section + 1, side], sideNormal);
                }
            }
            // End caps close the tube, so the collider covers the whole width and height at both ends.
            meshBuilder.AddFlatQuad(points[0, 0], points[0, 1], points[0, 2], points[0, 3], -tangents[0]);
            // The far cap faces along the curve's end tangent, the near cap against its start
            // tangent.
            meshBuilder.AddFlatQuad(points[sections, 0], points[sections, 1], points[sections, 2], points[sections, 3], tangents[sections]);
            meshBuilder.WriteTo(mesh);
        }


    }

    /// Sliders for the selected segment's speed and force limits, or for the station's entry speed, exit speed and car count.
    /// Each slider is dragged with the hand's grab (select) button, and the readout on its right shows its value.
    public class TrackSettingsPanel : ControllerPanel
    {
        /// Interactor on the hand that drags the sliders. Its grab (select) button holds a slider.
        [Tooltip("Interactor on the hand that drags the sliders. Its grab (select) button holds a slider.")]
        public XRBaseInputInteractor grabInteractor;

        /// How close the poke point must be to a slider for the grab button to take hold of it, in meters.
        [Tooltip("How close the poke point must be to a slider for the grab button to take hold of it, in meters.")]
        public float grabReach = 0.02f;

        /// <summary>
        /// Panel sizes in meters; Layout derives the background height from these and the row
        /// count.
        /// </summary>
        public float width = 0.2f;
        public float margin = 0.01f;
        public float titleHeight = 0.012f;
        public float labelHeight = 0.009f;
        public float rowHeight = 0.032f;
        /// Width of the value readout to the right of each slider, in meters.
        [Tooltip("Width of the value readout to the right of each slider, in meters.")]
        public float valueWidth = 0.045f;

        /// <summary>
        /// Three rows are built once; m_Settings is rebuilt each frame, and row i shows setting i.
        /// </summary>
        readonly List<Row> m_Rows = new ();
        readonly List<Setting> m_Settings = new ();
        Transform m_Background;
        TextMeshPro m_Title;
        /// <summary>
        /// Row held by the grab button, or null when none is held.
        /// </summary>
        Row m_Dragging;
        /// <summary>
        /// True only while this panel has turned allowSelect off, so it restores only what it
        /// changed.
        /// </summary>
        bool m_BlockingGrab;
        CoasterStation m_Station;

        protected override void Awake()
        {
            base.Awake();
            // A unit quad that Layout scales to the panel's size.
            m_Background = CreateQuad(Content, "Background", Vector2.zero, Vector2.one, 0, panelMaterial);
            m_Title = CreateText(Content, "Title", Vector2.zero, new Vector2(width - margin * 2, titleHeight * 1.5f), titleHeight, TextAlignmentOptions.Left);
            // Three rows cover the most settings Gather adds, the station's three.
            for (var i = 0; i < 3; i++) m_Rows.Add(CreateRow($"Row {i}"));
            Content.gameObject.SetActive(false);
        }

        /// <summary>
        /// With the defaults: left = -0.09, the bar runs from -0.084 to 0.045 at y = -0.0064, and
        /// the readout centers at 0.0715.
        /// </summary>
        Row CreateRow(string name)
        {
            var row = new Row { root = new GameObject(name).transform };
            row.root.gameObject.layer = gameObject.layer;
            row.root.SetParent(Content, false);
            var left = -width * 0.5f + margin;
            row.barLeft = left + 0.006f;
            row.barRight = width * 0.5f - margin - valueWidth;
            row.barY = -rowHeight * 0.2f;
            row.label = CreateText(row.root, "Label", new Vector2(left + 0.05f, rowHeight * 0.22f), new Vector2(k_MetersPerPoint, labelHeight * 1.5f), labelHeight, TextAlignmentOptions.Left);
            CreateQuad(row.root, "Bar", new Vector2((row.barLeft + row.barRight) * 0.5f, row.barY), new Vector2(row.barRight - row.barLeft, 0.003f), 0.001f, buttonMaterial);
            row.knob = CreateDot(row.root, "Knob", 0.012f, 0.003f, accentMaterial);
            row.value = CreateText(row.root, "Value", new Vector2(row.barRight + valueWidth * 0.5f + 0.004f, row.barY),
                new Vector2(valueWidth, labelHeight * 1.5f), labelHeight, TextAlignmentOptions.Right);
            return row;
        }

        CoasterStation Station
        {
            get
            {
                // Looked up lazily; while the station has no CoasterStation the lookup repeats on
                // each access.
                if (m_Station == null && builder != null && builder.station != null)
                    builder.station.TryGetComponent(out m_Station);
                return m_Station;
            }
        }

        bool StationSelected => selector != null && selector.StationSelected && Station != null;

        /// The selected segment's behavior, or null when nothing is selected.
        SegmentTypeInfo SelectedRule => selector != null && selector.Selected != null ? SegmentTypes.Get(selector.Selected.segment.type) : null;

        /// <summary>
        /// The panel shows for the station, or for a piece whose rule has settings.
        /// </summary>
        protected override bool ShowContent => base.ShowContent && (StationSelected || SelectedRule is { HasSettings: true });

        protected override void LateUpdate()
        {
            base.LateUpdate();
            // Once Content is hidden no drag can continue, so the hold and any grab block are
            // released.
            if (!Content.gameObject.activeSelf)
            {
                m_Dragging = null;
                BlockGrabbing(false);
                return;
            }
            // Rebuild each frame while showing, so the title always names the selection and any other setting that may
            // have changed meanwhile reads correctly.
            m_Title.text = Gather();
            Layout();
            // Drag uses the settings from Gather and the row positions just set by Layout.
            if (Drag(out var index, out var value))
                Apply(m_Settings[index], value);
            var near = false;
            // The tip is compared in the rows' parent space, as NearBar subtracts each row's local
            // position.
            if (TryGetTip(out var tip))
            {
                for (var i = 0; i < m_Settings.Count; i++)
                    near |= NearBar(m_Rows[i], tip);
            }
            BlockGrabbing(m_Dragging != null || near);
            // Gathered again so the readouts show a value applied this frame; the title it returns
            // is not needed here.
            Gather();
            for (var i = 0; i < m_Settings.Count; i++)
                ShowValue(m_Rows[i], m_Settings[i]);
        }

        string Gather()
        {
            m_Settings.Clear();
            // The station takes precedence; otherwise ShowContent has already ensured a selected
            // piece with a rule.
            if (StationSelected)
            {
                var station = Station;
                m_Settings.Add(new Setting(SettingId.EntrySpeed, "Entry speed", CoasterStation.EntrySpeedRange, station.entrySpeed, "m/s"));
                m_Settings.Add(new Setting(SettingId.ExitSpeed, "Exit speed", CoasterStation.ExitSpeedRange, station.exitSpeed, "m/s"));
                // Format "0" shows the car count as a whole number; the others default to one
                // decimal.
                m_Settings.Add(new Setting(SettingId.Cars, "Cars", CoasterStation.CarCountRange, station.carCount, "", "0"));
                return "Station";
            }
            var rule = SelectedRule;
            var segment = selector.Selected.segment;
            if (rule.speed.Exists) m_Settings.Add(new Setting(SettingId.Speed, "Speed", rule.speed, segment.speed, "m/s"));
            if (rule.force.Exists) m_Settings.Add(new Setting(SettingId.Force, "Force", rule.force, segment.force, "m/s<sup>2</sup>"));
            return rule.name;
        }

        void Apply(Setting setting, float value)
        {
            // Station settings go through the station's setters, with the car count rounded to a
            // whole number.
            if (setting.id is SettingId.EntrySpeed or SettingId.ExitSpeed or SettingId.Cars)
            {
                var station = Station;
                if (setting.id == SettingId.EntrySpeed) station.SetEntrySpeed(value);
                else if (setting.id == SettingId.ExitSpeed) station.SetExitSpeed(value);
                else station.SetCarCount(Mathf.RoundToInt(value));
                return;
            }
            var piece = selector.Selected;
            var segment = piece.segment;
            // Any segment setting other than Speed is written to force.
            if (setting.id == SettingId.Speed) segment.speed = value; else segment.force = value;
            builder.SetSegmentSettings(piece, segment);
        }

        void Layout()
        {
            var rows = m_Settings.Count;
            var titleBlock = titleHeight * 1.5f;
            // With the defaults and two rows: titleBlock = 0.018, height = 0.02 + 0.018 + 0.064 =
            // 0.102.
            var height = margin * 2 + titleBlock + rows * rowHeight;
            m_Background.localScale = new Vector3(width, height, 1);
            // Title center sits margin below the top: 0.051 - 0.01 - 0.009 = 0.032; the first row
            // then centers at 0.007, the next at -0.025.
            var y = height * 0.5f - margin - titleBlock * 0.5f;
            m_Title.rectTransform.localPosition = new Vector3(0, y, -0.002f);
            y -= titleBlock * 0.5f + rowHeight * 0.5f;
            for (var i = 0; i < m_Rows.Count; i++)
            {
                var active = i < rows;
                m_Rows[i].root.gameObject.SetActive(active);
                if (!active) continue;
                m_Rows[i].root.localPosition = new Vector3(0, y, 0);
                m_Rows[i].label.text = m_Settings[i].label;
                y -= rowHeight;
            }
            // A hold on a row no longer shown is dropped, e.g. when the selection switches from
            // the station's three rows to a piece with one.
            if (m_Dragging != null && m_Rows.IndexOf(m_Dragging) >= rows) m_Dragging = null;
        }

        /// While the grab button is held with the tip near a slider, the value follows the tip across that slider; snapped to its step
        /// and kept in its range, true if the value changed this frame.
        bool Drag(out int index, out float value)
        {
            index = -1;
            value = 0;
            var button = grabInteractor != null ? grabInteractor.selectInput : null;
            // Releasing the button or losing the tip ends any hold.
            if (button == null || !button.ReadIsPerformed() || !TryGetTip(out var tip))
            {
                m_Dragging = null;
                return false;
            }
            if (m_Dragging == null)
            {
                // A hold can only begin on the frame the button is pressed; sliding a held button
                // onto a slider doesn't take it.
                if (!button.ReadWasPerformedThisFrame()) return false;
                // Take hold of the first slider near the tip.
                for (var i = 0; i < m_Settings.Count && m_Dragging == null; i++)
                    if (NearBar(m_Rows[i], tip)) m_Dragging = m_Rows[i];
                if (m_Dragging == null) return false;
            }
            index = m_Rows.IndexOf(m_Dragging);
            var setting = m_Settings[index];
            var range = setting.range;
            // InverseLerp clamps to 0..1, so a tip past either end pins the value to min or max.
            var t = Mathf.InverseLerp(m_Dragging.barLeft, m_Dragging.barRight, tip.x);
            value = Mathf.Lerp(range.min, range.max, t);
            // With range 0 to 10 in steps of 0.5, t = 0.37 gives 3.7, rounds to 7 steps and yields
            // 3.5.
            if (range.step > 0) value = Mathf.Clamp(Mathf.Round(value / range.step) * range.step, range.min, range.max);
            // True only on change, so Apply isn't called every frame of a still hold.
            return !Mathf.Approximately(setting.value, value);
        }

        /// Turns the grab interactor's select off while a slider is dragged or the tip is near one, so the grab button can't also pick
        /// something up; turns it back on as soon as that ends. Never blocks while the interactor already holds something.
        void BlockGrabbing(bool block)
        {
            if (grabInteractor == null) return;
            // Blocking starts only when the interactor holds nothing, so a held object is never
            // forced out.
            if (block && !m_BlockingGrab && !grabInteractor.hasSelection)
            {
                grabInteractor.allowSelect = false;
                m_BlockingGrab = true;
            }
            else if (!block && m_BlockingGrab)
            {
                grabInteractor.allowSelect = true;
                m_BlockingGrab = false;
            }
        }

        /// <summary>
        /// Restores the interactor's select if the panel is disabled while blocking.
        /// </summary>
        void OnDisable() => BlockGrabbing(false);

        bool NearBar(Row row, Vector3 tip)
        {
            // The bar's box, widened by grabReach on every side, is tested in the row's own space;
            // z is distance from the panel plane.
            var local = tip - row.root.localPosition;
            return local.x >= row.barLeft - grabReach && local.x <= row.barRight + grabReach
                && Mathf.Abs(local.y - row.barY) <= grabReach && Mathf.Abs(local.z) <= grabReach;
        }

        static void ShowValue(Row row, Setting setting)
        {
            // The knob sits where the value falls between the range's ends, slightly in front of
            // the bar.
            row.knob.localPosition = new Vector3(Mathf.Lerp(row.barLeft, row.barRight,
                Mathf.InverseLerp(setting.range.min, setting.range.max, setting.value)), row.barY, -0.003f);
            // The unit follows after a space only when it is not empty, as for the car count.
            row.value.text = setting.unit.Length > 0 ? $"{setting.value.ToString(setting.format)} {setting.unit}" : setting.value.ToString(setting.format);
        }

        /// <summary>
        /// Speed and Force map to the selected segment; the other three to the station.
        /// </summary>
        enum SettingId
        {
            Speed,
            Force,
            EntrySpeed,
            ExitSpeed,
            Cars,
        }

        /// <summary>
        /// Snapshot of one slider taken by Gather: its range, current value, unit text and number
        /// format.
        /// </summary>
        struct Setting
        {
            public SettingId id;
            public string label;
            public SettingRange range;
            public float value;
            public string unit;
            public string format;

            public Setting(SettingId id, string label, SettingRange range, float value, string unit, string format = "0.0")
            {
                this.id = id;
                this.label = label;
                this.range = range;
                this.value = value;
                this.unit = unit;
                this.format = format;
            }
        }

        /// <summary>
        /// Parts of one slider row; the bar's ends and height are in the row's local space.
        /// </summary>
        class Row
        {
            public Transform root;
            public TextMeshPro label;
            public TextMeshPro value;
            public Transform knob;
            public float barLeft;
            public float barRight;
            public float barY;
        }
    }
}
