/*
 * Assembles the complete game scene out of plain GameObjects, placeholder meshes and single-colour
 * materials. Create makes every scene root inactive through Root, in the order the roots must
 * later wake, and then calls Wire, which fills every cross-reference between components. Only
 * after Create has returned does Build switch the roots on, walking m_Roots in list order. The
 * helpers Root, Child, Object3D, MeshObject, Mat and Box are shared by all the creation steps.
 * Every material comes from Mat and uses the one placeholder shader.
 */
using System.Collections.Generic;
using TMPro;
using Unity.XR.CoreUtils;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Splines;
using UnityEngine.XR.Interaction.Toolkit;
using UnityEngine.XR.Interaction.Toolkit.Inputs;
using UnityEngine.XR.Interaction.Toolkit.Interactables;
using UnityEngine.XR.Interaction.Toolkit.Interactors;
using UnityEngine.XR.Interaction.Toolkit.Interactors.Casters;
using UnityEngine.XR.Interaction.Toolkit.Locomotion.Comfort;
using UnityEngine.XR.Interaction.Toolkit.Locomotion.Gravity;
using UnityEngine.XR.Interaction.Toolkit.Locomotion.Teleportation;
using UnityEngine.XR.Interaction.Toolkit.Locomotion.Turning;
using UnityEngine.XR.Interaction.Toolkit.Samples.StarterAssets;

namespace BrameNix.CoasterCreator.Example
{
    /// <summary>
    /// The game's scene, built in code as Unity would load it: every object is made
    /// inactive, given its components and inspector references, and the roots are switched on last in
    /// wake order, so each Awake/OnEnable finds what it needs. The art is blank placeholders.
    /// Tests build the game through <see cref="Build"/> and act as a player through the public fields.
    /// </summary>
    public class CoasterScene
    {
        // Rig and devices.
        public XROrigin rig;
        public Camera head;
        public GameObject leftController, rightController;
        public NearFarInteractor leftNearFar, rightNearFar;
        public XRPokeInteractor leftPoke, rightPoke;
        public Transform leftPokePoint, rightPokePoint;
        public GameObject locomotion;
        public GravityProvider gravity;
        public SnapTurnProvider snapTurn;
        public TunnelingVignetteController vignette;
        public XRInteractionManager interactionManager;
        public InputActionManager inputActions;

        // World.
        public Light sun;
        public Transform spawnPoint;
        public CoasterTerrain terrain;
        public CoasterStation station;
        public TestRunButton testRunButton, rideButton;
        public CoasterTypePanel coasterTypePanel;

        // Track.
        public GameObject track;
        public SplineContainer spline;
        public TrackSplineConnector connector;
        public TrackFrames frames;
        public TrackSegmentSelector selector;
        public TrackSupports supports;
        public TrackMeshBuilder trackMesh;
        public TrackBuilder builder;
        public TrackEndButton addButton, removeButton, linkButton;
        public TrackTrain train;

        // Wrist panels (left hand, poked with the right).
        public TrackSettingsPanel trackSettingsPanel;
        public RideStatsPanel rideStatsPanel;
        public TrackTypePalette trackTypePalette;
        public TerrainToolPanel terrainToolPanel;

        // Player systems and the rest.
        public FirstPersonRide ride;
        public HeightAdjuster height;
        public EditModes editModes;
        public TerrainBrush brush;
        public WalkableCoaster walkable;
        public SettingsApplier settingsApplier;
        public RideVignette rideVignette;
        public PauseMenu pauseMenu;
        public DebugPanel debugPanel;
        public FpsCounter fpsCounter;
        public GroundShadowSnapshot groundShadow;
        public CoasterAudio coasterAudio;
        public WaterSplash waterSplash;
        public MenuMusic menuMusic;
        public FocusPause focusPause;
        public RespawnPlane respawnPlane;
        public SpawnFacing spawnFacing;
        public EntitlementCheck entitlementCheck;

        // Prefab templates (under the inactive "Prefabs" object).
        public GameObject prefabs, anchorPrefab, leadCarPrefab, carPrefab, hangingCarPrefab;

        /// <summary>
        /// Every object made through Root is appended here in creation order, and Build activates
        /// them by walking this list. An object's position in Create therefore decides when it
        /// wakes. Children made with Child are not listed; they wake together with their root.
        /// </summary>
        readonly List<GameObject> m_Roots = new List<GameObject>();
        /// <summary>
        /// Every material built by Mat shares this one shader instance, so materials differ only in
        /// their name and their _BaseColor.
        /// </summary>
        readonly Shader m_Shader = new Shader("Placeholder");

        /// <summary>Builds the whole scene and wakes it.</summary>
        public static CoasterScene Build()
        {
            var scene = new CoasterScene();
            // Create, including Wire, runs to the end before any root is active. No Awake or
            // OnEnable runs until every public reference has been assigned.
            scene.Create();
            // Activated in creation order, which is the order things have to wake in.
            foreach (var root in scene.m_Roots)
                root.SetActive(true);
            return scene;
        }

        void Create()
        {
            // The template holder is made with new GameObject rather than Root, so it is not in
            // m_Roots. Its place at the head of Create has no effect on wake order.
            CreatePrefabs();

            // FocusPause runs first (order -1000), then the engine-side objects.
            focusPause = Root("Focus Pause").AddComponent<FocusPause>();
            // A directional light pitched 50° down and turned -30° about Y, casting soft shadows.
            sun = Root("Sun").AddComponent<Light>();
            sun.type = LightType.Directional;
            sun.shadows = LightShadows.Soft;
            sun.transform.rotation = Quaternion.Euler(50f, -30f, 0f);
            // CreateRig copies this position and rotation onto the XR Origin, so the spawn point
            // must exist before CreateRig runs.
            spawnPoint = Root("Spawn Point").transform;
            spawnPoint.position = new Vector3(0f, 0f, -1f);
            interactionManager = Root("XR Interaction Manager").AddComponent<XRInteractionManager>();
            inputActions = Root("Input Action Manager").AddComponent<InputActionManager>();
            // The asset holds three named action maps and no actions. It is only there to give the
            // InputActionManager a non-empty asset list.
            var asset = new InputActionAsset();
            foreach (var map in new[] { "XRI Head", "XRI Left", "XRI Right" })
                asset.AddActionMap(map);
            inputActions.actionAssets = new List<InputActionAsset> { asset };

            // The world: terrain and station (order -50), train, track, then the builder (-10).
            CreateTerrain();
            // The train is a root of its own, created after the terrain and before the station, so
            // it wakes between them.
            train = Root("Train").AddComponent<TrackTrain>();
            CreateStation();
            CreateTrack();
            // Each end button is a root with a visual child; the Link button's visual comes from a
            // generated mesh rather than a primitive.
            addButton = EndButton("Add Button", Object3D(PrimitiveType.Cube, new Vector3(0.03f, 0.03f, 0.01f), Mat("Add", 0.3f, 0.9f, 0.4f)));
            removeButton = EndButton("Remove Button", Object3D(PrimitiveType.Cube, new Vector3(0.03f, 0.01f, 0.01f), Mat("Remove", 0.95f, 0.35f, 0.3f)));
            linkButton = EndButton("Link Button", MeshObject("Icon", LinkIconMesh.Create(), Mat("Link", 0.4f, 0.7f, 1f)));
            // The builder root is created after the track and the three end buttons, so it wakes
            // after all of them.
            builder = Root("Track Builder").AddComponent<TrackBuilder>();

            // The player: rig with hands and wrist panels, then the systems working on it.
            CreateRig();
            ride = Root("First Person Ride").AddComponent<FirstPersonRide>();
            height = Root("Height Adjuster").AddComponent<HeightAdjuster>();
            editModes = Root("Edit Modes").AddComponent<EditModes>();
            brush = Root("Terrain Brush").AddComponent<TerrainBrush>();
            walkable = Root("Walkable Coaster").AddComponent<WalkableCoaster>();
            settingsApplier = Root("Settings Applier").AddComponent<SettingsApplier>();
            rideVignette = Root("Ride Vignette").AddComponent<RideVignette>();
            debugPanel = Root("Debug Panel").AddComponent<DebugPanel>();
            pauseMenu = Root("Pause Menu").AddComponent<PauseMenu>();
            fpsCounter = Root("FPS Counter").AddComponent<FpsCounter>();
            groundShadow = Root("Ground Shadow").AddComponent<GroundShadowSnapshot>();
            coasterAudio = Root("Coaster Audio").AddComponent<CoasterAudio>();
            waterSplash = Root("Water Splash").AddComponent<WaterSplash>();
            menuMusic = Root("Menu Music").AddComponent<MenuMusic>();
            respawnPlane = Root("Respawn Plane").AddComponent<RespawnPlane>();
            // The respawn plane sits 10 m below the world origin.
            respawnPlane.transform.position = new Vector3(0f, -10f, 0f);
            spawnFacing = Root("Spawn Facing").AddComponent<SpawnFacing>();
            entitlementCheck = Root("Entitlement").AddComponent<EntitlementCheck>();

            // Wire comes last because it links objects from every step above, for example
            // rightPokePoint from CreateRig to the panels.
            Wire();
        }

        // ------------------------------------------------------------------ prefabs

        // Templates live under an inactive parent, so they never run; Instantiate copies are live.
        void CreatePrefabs()
        {
            prefabs = new GameObject("Prefabs");
            // Deactivating the holder keeps every template below it inert, even though each
            // template object is itself active.
            prefabs.SetActive(false);

            // The arrow the player drags: grabbed, highlighted through its renderer's _BaseColor.
            anchorPrefab = Child("Anchor", prefabs.transform);
            // A kinematic body without gravity, so physics never moves the arrow; only the grab
            // moves it.
            var body = anchorPrefab.AddComponent<Rigidbody>();
            body.isKinematic = true;
            body.useGravity = false;
            var box = anchorPrefab.AddComponent<BoxCollider>();
            // The collider runs 0.3 m along z centred at z = 0.1, so it spans from z = -0.05 to
            // 0.25 ahead of the pivot.
            box.center = new Vector3(0f, 0f, 0.1f);
            box.size = new Vector3(0.08f, 0.04f, 0.3f);
            var grab = anchorPrefab.AddComponent<XRGrabInteractable>();
            // Instantaneous movement and no throw on detach mean a released arrow gets no velocity
            // from the grab.
            grab.movementType = XRBaseInteractable.MovementType.Instantaneous;
            grab.throwOnDetach = false;
            // With false, the arrow keeps its local placement relative to the anchor instead of
            // its world placement.
            MeshObject("Arrow", ArrowMesh.Create(), Mat("Anchor", 1f, 0.8f, 0.2f)).transform.SetParent(anchorPrefab.transform, false);
            anchorPrefab.AddComponent<AnchorHighlight>();
            // Holds a dragged arrow to its segments' rules.
            anchorPrefab.AddComponent<AnchorGrabTransformer>();

            // Cars: a body box (and a nose on the lead car); hanging cars sit below the rail.
            var paint = Mat("Car", 0.9f, 0.2f, 0.2f);
            // The two upright cars put their body 5 cm above the pivot, while the hanging car puts
            // it 12 cm below.
            leadCarPrefab = Car("Lead Car", 0.05f, paint, true);
            carPrefab = Car("Car", 0.05f, paint, false);
            hangingCarPrefab = Car("Hanging Car", -0.12f, Mat("Hanging Car", 0.2f, 0.4f, 0.9f), false);
        }

        /// <summary>
        /// Makes one car template under the prefab holder. The body is a 10 × 6 × 14 cm box centred
        /// at bodyHeight.
        /// </summary>
        GameObject Car(string name, float bodyHeight, Material paint, bool nose)
        {
            var car = Child(name, prefabs.transform);
            Object3D(PrimitiveType.Cube, new Vector3(0.1f, 0.06f, 0.14f), paint, car.transform, new Vector3(0f, bodyHeight, 0f));
            if (nose)
                Object3D(PrimitiveType.Cube, new Vector3(0.08f, 0.04f, 0.05f), paint, car.transform, new Vector3(0f, bodyHeight - 0.01f, 0.09f));
            return car;
        }

        // ------------------------------------------------------------------ world

        void CreateTerrain()
        {
            terrain = Root("Terrain").AddComponent<CoasterTerrain>();
            // A coarser grid than the game's 200 cells keeps start-up quick (0.5 m voxels).
            terrain.cells = 100;
            terrain.chunkCells = 25;
            terrain.material = Mat("Ground", 0.45f, 0.6f, 0.3f);
            // Water() builds a fresh set of five materials on each call, so the terrain and the
            // terrain tool panel do not share instances.
            terrain.waterMaterials = Water();
            // This teleport area is also handed to WalkableCoaster as its teleportTemplate in
            // Wire.
            terrain.gameObject.AddComponent<TeleportationArea>();
            // The terrain that comes with the game, if one is bundled.
            var bundled = Resources.LoadAll<TextAsset>("Terrains");
            if (bundled != null && bundled.Length > 0)
                terrain.startTerrain = bundled[0];
        }

        void CreateStation()
        {
            station = Root("Station").AddComponent<CoasterStation>();
            // The exit at (-0.45, 0, 0.9) facing +X, where the debug test tracks were laid out.
            station.transform.SetPositionAndRotation(new Vector3(-0.825f, 0f, 0.9f), Quaternion.Euler(0f, 90f, 0f));
            var body = station.gameObject.AddComponent<Rigidbody>();
            body.isKinematic = true;
            body.useGravity = false;
            // The grab box spans y from -0.03 to 0.27 and is 0.75 m long along the station.
            var grabBox = station.gameObject.AddComponent<BoxCollider>();
            grabBox.center = new Vector3(0f, 0.12f, 0f);
            grabBox.size = new Vector3(0.42f, 0.3f, 0.75f);
            var grab = station.gameObject.AddComponent<XRGrabInteractable>();
            // The same box is listed as the grab's collider and handed to the station as its
            // grabColliders.
            grab.colliders.Add(grabBox);
            grab.throwOnDetach = false;
            station.gameObject.AddComponent<LevelGrabTransformer>();
            station.grabColliders = new[] { grabBox };

            station.entry = Child("Entry", station.transform).transform;
            station.exit = Child("Exit", station.transform, new Vector3(0f, 0f, 0.375f)).transform;
            // The model starts with no mesh and no material.
            station.model = MeshObject("Model", null, null, station.transform).GetComponent<MeshFilter>();

            // Kit pieces, modelled at the kit length (0.2 m) along z; deck and roof stretch with the station.
            Material concrete = Mat("Concrete", 0.7f, 0.7f, 0.68f), roof = Mat("Roof", 0.75f, 0.25f, 0.2f), metal = Mat("Metal", 0.5f, 0.5f, 0.55f);
            // The deck is 3 cm thick, centred 1.5 cm below the origin, so its top face is at y =
            // 0.
            station.deck = Kit(new Vector3(0f, -0.015f, 0f), new Vector3(0.4f, 0.03f, 0.2f), concrete);
            station.roof = Kit(new Vector3(0f, 0.3f, 0f), new Vector3(0.42f, 0.015f, 0.2f), roof);
            // Both canopy posts are 0.3 m tall and centred at 0.15, reaching from the deck top at
            // 0 to the roof height at 0.3, one on each side at x = ±0.19.
            station.platformCanopyPost = Kit(new Vector3(0.19f, 0.15f, 0f), new Vector3(0.01f, 0.3f, 0.01f), metal);
            station.walkwayCanopyPost = Kit(new Vector3(-0.19f, 0.15f, 0f), new Vector3(0.01f, 0.3f, 0.01f), metal);
            // The rails run along z at 6 cm height, and the railing posts below them are 6 cm
            // tall, reaching from 0 to 0.06.
            station.platformRail = Kit(new Vector3(0.195f, 0.06f, 0f), new Vector3(0.005f, 0.005f, 0.2f), metal);
            station.walkwayRail = Kit(new Vector3(-0.195f, 0.06f, 0f), new Vector3(0.005f, 0.005f, 0.2f), metal);
            station.platformRailingPost = Kit(new Vector3(0.195f, 0.03f, 0f), new Vector3(0.005f, 0.06f, 0.005f), metal);
            station.walkwayRailingPost = Kit(new Vector3(-0.195f, 0.03f, 0f), new Vector3(0.005f, 0.06f, 0.005f), metal);

            // The two poke buttons on the platform and the coaster type panel beside them.
            testRunButton = RunButton("Test Run Button", new Vector3(0.16f, 0.03f, 0.06f));
            rideButton = RunButton("Ride Button", new Vector3(0.16f, 0.03f, -0.06f));
            // RunButton has already created the label, so it can be set here. Only the ride
            // button's text is set in this method.
            rideButton.label.text = "RIDE";
            coasterTypePanel = Child("Coaster Type Panel", station.transform, new Vector3(0.3f, 0.2f, 0f)).AddComponent<CoasterTypePanel>();
            // The panel stands 0.3 m to the side and 0.2 m up, turned 90° about Y relative to the
            // station.
            coasterTypePanel.transform.localRotation = Quaternion.Euler(0f, 90f, 0f);
            coasterTypePanel.tileMaterial = Mat("Tile", 0.2f, 0.25f, 0.3f);
            coasterTypePanel.activeTileMaterial = Mat("Active Tile", 0.3f, 0.6f, 0.9f);
            // Six colours give six materials, named "Type 0" to "Type 5" in the order given.
            coasterTypePanel.iconMaterials = Mats("Type", new Color(0.7f, 0.7f, 0.75f), new Color(0.6f, 0.4f, 0.2f), new Color(0.3f, 0.5f, 0.9f),
                new Color(0.8f, 0.3f, 0.8f), new Color(0.9f, 0.6f, 0.2f), new Color(0.2f, 0.7f, 0.9f));
        }

        TestRunButton RunButton(string name, Vector3 localPosition)
        {
            var go = Child(name, station.transform, localPosition);
            var box = go.AddComponent<BoxCollider>();
            box.size = new Vector3(0.04f, 0.02f, 0.04f);
            var button = go.AddComponent<TestRunButton>();
            // The press and hover settings go through the TrackEndButton found on the object once
            // TestRunButton has been added.
            go.GetComponent<TrackEndButton>().pressOnTouch = true;
            go.GetComponent<TrackEndButton>().hoverScale = 1f;
            // The cylinder primitive is 2 units tall and 1 unit across. This scale therefore gives
            // a cap 4 cm wide and 1 cm tall, which sits on y 0 to 0.01 because it is centred at
            // 0.005.
            button.cap = Object3D(PrimitiveType.Cylinder, new Vector3(0.04f, 0.005f, 0.04f), null, go.transform, new Vector3(0f, 0.005f, 0f)).GetComponent<Renderer>();
            button.startMaterial = Mat("Start", 0.3f, 0.9f, 0.4f);
            button.stopMaterial = Mat("Stop", 0.95f, 0.3f, 0.25f);
            // The cap starts out showing the start material.
            button.cap.sharedMaterial = button.startMaterial;
            // The shapes sit 2 mm above the cap's top. The 90° turn about X lays shapes that are
            // thin along local z flat, so the stop cube becomes a 1.6 cm square 3 mm thick.
            var shapes = Child("Shapes", go.transform, new Vector3(0f, 0.012f, 0f));
            shapes.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            button.startShape = MeshObject("Start Shape", PlayIconMesh.Create(0.02f, 0.003f), Mat("Icon", 1f, 1f, 1f), shapes.transform);
            button.stopShape = Object3D(PrimitiveType.Cube, new Vector3(0.016f, 0.016f, 0.003f), Mat("Icon", 1f, 1f, 1f), shapes.transform, Vector3.zero);
            // The label floats 2 cm up and 3 cm toward the station's -z side of the button, and it
            // turns toward the camera.
            var label = Child("Label", go.transform, new Vector3(0f, 0.02f, -0.03f)).AddComponent<TextMeshPro>();
            label.fontSize = 0.15f;
            label.alignment = TextAlignmentOptions.Center;
            label.gameObject.AddComponent<FaceCamera>();
            button.label = label;
            return button;
        }

        void CreateTrack()
        {
            track = Root("Track");
            spline = track.AddComponent<SplineContainer>();
            connector = track.AddComponent<TrackSplineConnector>();
            frames = track.AddComponent<TrackFrames>();
            trackMesh = track.AddComponent<TrackMeshBuilder>();
            selector = track.AddComponent<TrackSegmentSelector>();
            supports = track.AddComponent<TrackSupports>();
            var steel = Mat("Steel", 0.35f, 0.45f, 0.9f);
            var wood = Mat("Wood", 0.55f, 0.4f, 0.25f);
            // The rails' slots are steel, wood; the supports' are steel, concrete, wood.
            track.GetComponent<MeshRenderer>().sharedMaterials = new[] { steel, wood };
            // Both overlay materials are translucent, with alpha 0.25 for hover and 0.4 for the
            // selection.
            selector.hoverMaterial = Mat("Hover", 1f, 1f, 1f, 0.25f);
            selector.selectedMaterial = Mat("Selected", 1f, 0.85f, 0.2f, 0.4f);
            // Supports draw through their own child renderer with three material slots, and
            // TrackSupports writes into its MeshFilter.
            var output = MeshObject("Supports", null, null, track.transform);
            output.GetComponent<MeshRenderer>().sharedMaterials = new[] { steel, Mat("Concrete", 0.7f, 0.7f, 0.68f), wood };
            supports.output = output.GetComponent<MeshFilter>();
        }

        TrackEndButton EndButton(string name, GameObject visual)
        {
            var go = Root(name);
            var box = go.AddComponent<BoxCollider>();
            box.size = new Vector3(0.06f, 0.06f, 0.03f);
            // With false, the visual keeps its local position and scale under the button, so the
            // size set by Object3D stays its size within the button.
            visual.transform.SetParent(go.transform, false);
            var button = go.AddComponent<TrackEndButton>();
            button.pressOnTouch = true;
            return button;
        }

        // ------------------------------------------------------------------ rig

        void CreateRig()
        {
            var origin = Root("XR Origin");
            // The rig starts at the spawn point's pose, here (0, 0, -1).
            origin.transform.SetPositionAndRotation(spawnPoint.position, spawnPoint.rotation);
            rig = origin.AddComponent<XROrigin>();
            origin.AddComponent<CharacterController>();
            var offset = Child("Camera Offset", origin.transform);
            rig.CameraFloorOffsetObject = offset;

            var camera = Child("Main Camera", offset.transform, new Vector3(0f, 1.6f, 0f));
            // The MainCamera tag is what lets Camera.main find this camera.
            camera.tag = "MainCamera";
            head = camera.AddComponent<Camera>();
            // A 1 cm near plane keeps close objects, such as the wrist panels, from being clipped.
            head.nearClipPlane = 0.01f;
            camera.AddComponent<AudioListener>();
            rig.Camera = head;
            vignette = Child("Tunneling Vignette", camera.transform).AddComponent<TunnelingVignetteController>();

            // side mirrors the x offset, so the left hand sits at (-0.2, 1.1, 0.3) and the right
            // at (0.2, 1.1, 0.3) under the camera offset.
            leftController = Hand("Left Controller", offset.transform, -1f, InteractorHandedness.Left, out leftNearFar, out leftPoke, out leftPokePoint);
            rightController = Hand("Right Controller", offset.transform, 1f, InteractorHandedness.Right, out rightNearFar, out rightPoke, out rightPokePoint);
            // Only the right hand gets this manager; Wire hands it to SettingsApplier as the turn
            // controller.
            rightController.AddComponent<ControllerInputActionManager>();

            // The wrist panels sit on the left hand, each at its own spot, and are poked with the right.
            trackTypePalette = Panel<TrackTypePalette>("Track Type Palette", new Vector3(0f, 0.025f, -0.1f));
            trackSettingsPanel = Panel<TrackSettingsPanel>("Track Settings Panel", new Vector3(0f, 0.05f, -0.22f));
            rideStatsPanel = Panel<RideStatsPanel>("Ride Stats Panel", new Vector3(-0.15f, 0.05f, -0.16f));
            terrainToolPanel = Panel<TerrainToolPanel>("Terrain Tool Panel", new Vector3(0f, 0.025f, -0.14f));

            locomotion = Child("Locomotion", origin.transform);
            gravity = locomotion.AddComponent<GravityProvider>();
            snapTurn = locomotion.AddComponent<SnapTurnProvider>();
            // Registering snap turn with the vignette makes the tunneling vignette follow snap
            // turns.
            vignette.locomotionVignetteProviders.Add(new LocomotionVignetteProvider { locomotionProvider = snapTurn });
        }

        GameObject Hand(string name, Transform parent, float side, InteractorHandedness handedness,
            out NearFarInteractor nearFar, out XRPokeInteractor poke, out Transform pokePoint)
        {
            var hand = Child(name, parent, new Vector3(0.2f * side, 1.1f, 0.3f));
            var nearFarObject = Child("Near-Far", hand.transform);
            var caster = nearFarObject.AddComponent<CurveInteractionCaster>();
            nearFar = nearFarObject.AddComponent<NearFarInteractor>();
            nearFar.handedness = handedness;
            // The curve caster on the same object serves as this interactor's far caster.
            nearFar.farInteractionCaster = caster;
            var pokeObject = Child("Poke", hand.transform);
            poke = pokeObject.AddComponent<XRPokeInteractor>();
            poke.handedness = handedness;
            // The poke point is 5 cm forward of and 1 cm below the poke object. It is the poke's
            // attach point and, through Wire, every wrist panel's pokeTip.
            pokePoint = Child("Poke Point", pokeObject.transform, new Vector3(0f, -0.01f, 0.05f)).transform;
            poke.attachTransform = pokePoint;
            return hand;
        }

        /// <summary>
        /// Places a wrist panel under the left controller, so leftController must already exist.
        /// The offset is stored on the panel as well as used for its local position.
        /// </summary>
        T Panel<T>(string name, Vector3 offset) where T : ControllerPanel
        {
            var panel = Child(name, leftController.transform, offset).AddComponent<T>();
            panel.offset = offset;
            // Each panel gets its own new materials; the panel backing is translucent, with alpha
            // 0.85.
            panel.panelMaterial = Mat("Panel", 0.1f, 0.12f, 0.16f, 0.85f);
            panel.buttonMaterial = Mat("Button", 0.25f, 0.3f, 0.38f);
            panel.accentMaterial = Mat("Accent", 0.3f, 0.65f, 1f);
            return panel;
        }

        // ------------------------------------------------------------------ references

        void Wire()
        {
            // One builder, selector, train, ride and height; station entry/exit shared.
            builder.connector = connector;
            builder.station = station.transform;
            builder.stationEntry = station.entry;
            builder.stationExit = station.exit;
            builder.anchorPrefab = anchorPrefab;
            builder.addButton = addButton;
            builder.removeButton = removeButton;
            builder.linkButton = linkButton;
            builder.train = train;
            // New track starts as the steel coaster type.
            builder.coasterType = CoasterType.Steel;
            selector.builder = builder;
            supports.trackMesh = trackMesh;

            station.train = train;
            train.track = spline;
            train.station = station;
            train.leadCarPrefab = leadCarPrefab;
            train.carPrefab = carPrefab;
            // Two seats 5 cm apart, 9.5 cm above an upright car's pivot. The hanging seats sit 8.5
            // cm below the pivot instead.
            var seats = new[] { new Vector3(-0.025f, 0.095f, 0.02f), new Vector3(0.025f, 0.095f, 0.02f) };
            var hanging = new[] { new Vector3(-0.025f, -0.085f, 0.02f), new Vector3(0.025f, -0.085f, 0.02f) };
            // There is one entry per coaster type. Steel and Wooden share the upright templates,
            // while Hanging uses the hanging car for both the lead car and the rest.
            train.models = new List<TrackTrain.CarModels>
            {
                new TrackTrain.CarModels { coasterType = CoasterType.Steel, leadCarPrefab = leadCarPrefab, carPrefab = carPrefab, seats = seats },
                new TrackTrain.CarModels { coasterType = CoasterType.Wooden, leadCarPrefab = leadCarPrefab, carPrefab = carPrefab, seats = seats },
                new TrackTrain.CarModels { coasterType = CoasterType.Hanging, leadCarPrefab = hangingCarPrefab, carPrefab = hangingCarPrefab, seats = hanging },
            };

            testRunButton.train = train;
            rideButton.train = train;
            rideButton.ride = ride;
            coasterTypePanel.builder = builder;
            coasterTypePanel.selector = selector;

            // All four panels share the builder and the selector and take the right poke point as
            // their tip. This is how panels on the left wrist respond to the right hand.
            foreach (ControllerPanel panel in new ControllerPanel[] { trackSettingsPanel, rideStatsPanel, trackTypePalette, terrainToolPanel })
            {
                panel.builder = builder;
                panel.selector = selector;
                panel.pokeTip = rightPokePoint;
            }
            trackSettingsPanel.grabInteractor = rightNearFar;
            rideStatsPanel.train = train;
            rideStatsPanel.settingsPanel = trackSettingsPanel;
            // Five colours give the materials "Segment 0" to "Segment 4".
            trackTypePalette.iconMaterials = Mats("Segment", new Color(0.7f, 0.7f, 0.75f), new Color(0.9f, 0.8f, 0.2f),
                new Color(0.9f, 0.3f, 0.25f), new Color(0.3f, 0.8f, 0.4f), new Color(0.3f, 0.6f, 1f));
            terrainToolPanel.brush = brush;
            terrainToolPanel.groundMaterials = Mats("Ground", new Color(0.45f, 0.6f, 0.3f), new Color(0.5f, 0.38f, 0.25f),
                new Color(0.85f, 0.78f, 0.55f), new Color(0.5f, 0.5f, 0.5f), new Color(0.95f, 0.95f, 1f));
            terrainToolPanel.waterSwatches = Water();

            ride.train = train;
            ride.height = height;
            ride.rig = rig;
            ride.locomotion = locomotion;
            height.rig = rig;
            height.gravity = gravity;
            height.walkable = walkable;
            height.barMaterial = Mat("Bar", 0.3f, 0.35f, 0.4f);
            height.knobMaterial = Mat("Knob", 1f, 0.8f, 0.2f);
            height.markerMaterial = Mat("Marker", 1f, 1f, 1f);
            height.buttonMaterial = Mat("Button", 0.25f, 0.3f, 0.38f);
            editModes.ride = ride;
            editModes.head = head;
            editModes.height = height;
            brush.terrain = terrain;
            brush.height = height;
            brush.ride = ride;
            // The terrain's own teleport area is handed over as a template.
            walkable.teleportTemplate = terrain.GetComponent<TeleportationArea>();
            walkable.trackMesh = trackMesh;
            walkable.supports = supports;
            walkable.station = station.transform;
            settingsApplier.vignette = vignette;
            settingsApplier.turnController = rightController.GetComponent<ControllerInputActionManager>();
            settingsApplier.snapTurn = snapTurn;
            rideVignette.ride = ride;
            rideVignette.train = train;
            rideVignette.vignette = vignette;

            // These three materials are single instances shared by the pause menu, the debug panel
            // and the FPS counter, so a change to one shows in all three.
            Material background = Mat("Background", 0.08f, 0.1f, 0.14f, 0.9f), tile = Mat("Tile", 0.2f, 0.25f, 0.3f),
                activeTile = Mat("Active Tile", 0.3f, 0.6f, 0.9f);
            pauseMenu.builder = builder;
            pauseMenu.ride = ride;
            pauseMenu.head = head;
            pauseMenu.locomotion = locomotion;
            pauseMenu.debugPanel = debugPanel;
            pauseMenu.backgroundMaterial = background;
            pauseMenu.tileMaterial = tile;
            pauseMenu.activeTileMaterial = activeTile;
            debugPanel.builder = builder;
            debugPanel.supports = supports;
            debugPanel.groundShadow = groundShadow;
            debugPanel.fpsCounter = fpsCounter;
            debugPanel.sun = sun;
            debugPanel.spawnPoint = spawnPoint;
            debugPanel.backgroundMaterial = background;
            debugPanel.tileMaterial = tile;
            debugPanel.activeTileMaterial = activeTile;
            fpsCounter.backgroundMaterial = background;

            groundShadow.sun = sun;
            // Exactly three renderers are snapshot as shadow casters: the track, its supports and
            // the station model.
            groundShadow.casters = new Renderer[]
            {
                track.GetComponent<MeshRenderer>(), supports.output.GetComponent<MeshRenderer>(), station.model.GetComponent<MeshRenderer>(),
            };
            groundShadow.trackMesh = trackMesh;
            groundShadow.supports = supports;
            // These two shaders are made by name and are separate from the shared placeholder
            // shader.
            groundShadow.silhouetteShader = new Shader("Ground Shadow Silhouette");
            groundShadow.overlayShader = new Shader("Ground Shadow Overlay");

            coasterAudio.builder = builder;
            coasterAudio.ride = ride;
            waterSplash.train = train;
            waterSplash.material = Mat("Splash", 0.8f, 0.9f, 1f, 0.6f);
            // 96,000 samples per channel at 48,000 Hz, in two channels, gives a 2-second stereo
            // clip.
            menuMusic.clip = AudioClip.Create("Music", 48000 * 2, 2, 48000, false);
            // Both controller objects are given to FocusPause together with the input action
            // manager.
            focusPause.controllers = new[] { leftController, rightController };
            focusPause.inputActions = inputActions;
            respawnPlane.rig = rig;
            respawnPlane.spawnPoint = spawnPoint;
            spawnFacing.rig = rig;
            // SpawnFacing is aimed at the station's transform.
            spawnFacing.target = station.transform;
            entitlementCheck.head = head;
        }

        // ------------------------------------------------------------------ helpers

        // A scene root, inactive until Build switches the roots on in order.
        GameObject Root(string name)
        {
            var go = new GameObject(name);
            // The root is deactivated before any component is added, so no Awake runs until Build
            // activates it.
            go.SetActive(false);
            m_Roots.Add(go);
            return go;
        }

        static GameObject Child(string name, Transform parent, Vector3 localPosition = default)
        {
            var go = new GameObject(name);
            // With false, localPosition is taken relative to the parent. The object is itself
            // active, but it stays inert while any ancestor is inactive.
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPosition;
            return go;
        }

        // A primitive used only as a visual: its collider is removed.
        static GameObject Object3D(PrimitiveType type, Vector3 size, Material material, Transform parent = null, Vector3 localPosition = default)
        {
            // DestroyImmediate removes the collider at once, where Destroy would leave it in place
            // until the end of the frame.
            var go = GameObject.CreatePrimitive(type);
            Object.DestroyImmediate(go.GetComponent<Collider>());
            if (parent != null)
                go.transform.SetParent(parent, false);
            go.transform.localPosition = localPosition;
            // The cube primitive is one unit on each side, so size is its size in metres;
            // cylinders are twice as tall as their scale.
            go.transform.localScale = size;
            // A null material leaves the primitive's default material in place.
            if (material != null)
                go.GetComponent<Renderer>().sharedMaterial = material;
            return go;
        }

        /// <summary>
        /// A null mesh or material is accepted. The station model and the supports output start
        /// empty this way.
        /// </summary>
        static GameObject MeshObject(string name, Mesh mesh, Material material, Transform parent = null)
        {
            var go = new GameObject(name);
            if (parent != null)
                go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = material;
            return go;
        }

        Material Mat(string name, float r, float g, float b, float a = 1f)
        {
            var material = new Material(m_Shader) { name = name };
            // The colour is written to _BaseColor; AnchorHighlight reads the same property.
            material.SetColor("_BaseColor", new Color(r, g, b, a));
            return material;
        }

        Material[] Mats(string name, params Color[] colors)
        {
            // The result has one material per colour, named with an index, for example "Water 0"
            // to "Water 4". No colours gives an empty array.
            var materials = new Material[colors.Length];
            for (int i = 0; i < colors.Length; i++)
                materials[i] = Mat(name + " " + i, colors[i].r, colors[i].g, colors[i].b, colors[i].a);
            return materials;
        }

        // Clear, Smooth, Choppy, Tropical, Dirty.
        Material[] Water() => Mats("Water", new Color(0.6f, 0.8f, 0.95f, 0.5f), new Color(0.3f, 0.55f, 0.85f, 0.7f),
            new Color(0.2f, 0.4f, 0.7f, 0.8f), new Color(0.2f, 0.85f, 0.8f, 0.7f), new Color(0.45f, 0.4f, 0.25f, 0.85f));

        static CoasterStation.KitPiece Kit(Vector3 center, Vector3 size, Material material)
        {
            // Each kit piece gets one mesh and a single material slot.
            return new CoasterStation.KitPiece { mesh = Box(center, size), materials = new[] { material } };
        }

        // A readable box mesh: six flat quads with outward normals.
        static Mesh Box(Vector3 center, Vector3 size)
        {
            var builder = new MeshBuilder();
            var half = size * 0.5f;
            foreach (var n in new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back })
            {
                // Rotating the components of a unit axis gives another axis at right angles to it,
                // and the cross product gives the third. For n = right: u = forward, v = down.
                var u = new Vector3(n.y, n.z, n.x);
                var v = Vector3.Cross(n, u);
                // The corners go +u+v, -u+v, -u-v, +u-v around each face, scaled by half the size.
                // Worked example: the deck's right face, half size (0.2, 0.015, 0.1), starts at
                // center + (0.2, -0.015, 0.1).
                builder.AddFlatQuad(center + Vector3.Scale(n + u + v, half), center + Vector3.Scale(n - u + v, half),
                    center + Vector3.Scale(n - u - v, half), center + Vector3.Scale(n + u - v, half), n);
            }
            var mesh = new Mesh { name = "Box" };
            // The six quads, each with its flat normal n, are written into a new mesh named "Box".
            builder.WriteTo(mesh);
            return mesh;
        }
    }
}
