/*
 * Exercises track editing in a simulated scene. Every test starts from Build with some number of
 * pieces, then moves the right hand or poke tip, taps or holds buttons, steps frames, and asserts
 * on the selector, builder, station, train, supports and settings panels. The helpers at the
 * bottom find sleeves, palette and coaster-type buttons, settings rows and the panel message by
 * their child names, so renaming those scene objects breaks the lookups. A pose is always set
 * before a Step, so the scene reads it on the next frame. Each test disposes its Game through
 * using.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace BrameNix.CoasterCreator.Tests
{
    /// Editing built track in coaster mode: selecting, retyping, piece and station settings, coaster type,
    /// supports and sleeves.
    public class TrackEditingTests
    {
        // ---------------------------------------------------------------- editing

        [Fact]
        public void PullingTheTriggerOnASleeveOrTheStationSelectsItAndOnNothingClears()
        {
            // Sleeve 1 belongs to curve 1, and aiming at it selects the piece on arrow 0, so curve
            // indexes run one ahead of arrow indexes here.
            using var game = Build(2);
            var selector = game.Scene.selector;
            var sleeve = Sleeve(game, 1).GetComponent<MeshRenderer>();

            // Aiming alone shows the sleeve with the hover material; the trigger then swaps in the
            // selected material and keeps the sleeve visible.
            Aim(game, CurveMiddle(game, 1));
            Assert.True(sleeve.enabled);
            Assert.Same(selector.hoverMaterial, sleeve.sharedMaterial);
            game.Tap(Game.RightHand.triggerButton);
            Assert.Same(Piece(game, 0), selector.Selected);
            Assert.True(sleeve.enabled);
            Assert.Same(selector.selectedMaterial, sleeve.sharedMaterial);

            Aim(game, game.Scene.station.transform.position);
            game.Tap(Game.RightHand.triggerButton);
            Assert.True(selector.StationSelected);
            Assert.Null(selector.Selected);

            // A point 5 m above the hand meets nothing, so the trigger clears both selections. The
            // sleeve hides only on the frame after, which is why there is an extra Step before
            // checking it.
            Aim(game, game.Scene.rightController.transform.position + new Vector3(0f, 5f, 0.1f));
            game.Tap(Game.RightHand.triggerButton);
            Assert.False(selector.StationSelected);
            Assert.Null(selector.Selected);
            game.Step();
            Assert.False(sleeve.enabled);
        }

        [Fact]
        public void PokingAPaletteButtonRetypesTheNextPieceOrTheSelectedOne()
        {
            using var game = Build(1);
            // With nothing selected, the palette retypes the piece that will be added next. Once
            // piece 0 is selected, the same kind of poke retypes that piece instead and leaves the
            // next type at Brakes.
            game.Poke(PaletteButton(game, "Brakes").position);
            Assert.Equal(SegmentType.Brakes, game.Scene.builder.nextSegment.type);

            game.Scene.selector.Select(Piece(game, 0));
            game.Step();
            game.Poke(PaletteButton(game, "Chain lift").position);
            Assert.Equal(SegmentType.ChainLift, Piece(game, 0).segment.type);
            Assert.Equal(SegmentType.Brakes, game.Scene.builder.nextSegment.type);
        }

        [Fact]
        public void GrippingASliderOfASelectedChainLiftSetsItsSpeedAndReadout()
        {
            using var game = Build(1);
            game.Scene.builder.SetSegmentType(Piece(game, 0), SegmentType.ChainLift);
            game.Scene.selector.Select(Piece(game, 0));
            game.Step();

            // Row 0 maps the bar onto 1 to 10 m/s: at fraction 0.3 the speed is 1 + 9 × 0.3 = 3.7,
            // shown with one decimal. The grip is taken by the slider, so the right near-far
            // interactor ends with no selection.
            DragSlider(game, 0, 0.1f, 0.3f);
            Assert.Equal(1f + 9f * 0.3f, Piece(game, 0).segment.speed, 3);
            Assert.Equal("3.7 m/s", RowValue(game, 0));
            Assert.False(game.Scene.rightNearFar.hasSelection);
        }

        [Fact]
        public void StationSlidersSetItsSpeedsAndCarCountAndTheStationRebuildsToFit()
        {
            using var game = Build(1);
            var station = game.Scene.station;
            game.Scene.selector.SelectStation();
            game.Step();
            float length = station.Length;

            // Entry speed at 0.37 of the bar is expected to land exactly on 4.5 m/s, and the
            // car-count row at 0.3 gives 3 cars.
            DragSlider(game, 0, 0.5f, 0.37f);
            DragSlider(game, 2, 0.5f, 0.3f);

            Assert.Equal(4.5f, station.entrySpeed);
            Assert.Equal("4.5 m/s", RowValue(game, 0));
            Assert.Equal(3, station.carCount);
            Assert.Equal("3", RowValue(game, 2));
            // Dropping to 3 cars shortens the station by exactly one train car spacing, so the
            // count before was 4. The station mesh is rebuilt to the new length, and the train
            // ends with as many cars as the station.
            Assert.Equal(length - game.Scene.train.carSpacing, station.Length, 4);
            Assert.Equal(station.Length, station.model.sharedMesh.bounds.size.z, 3);
            Assert.Equal(3, game.Scene.train.cars.Count);
        }

        [Fact]
        public void PokingHangingHangsTheTrackAndFlipsTheStation()
        {
            using var game = Build(1);
            // Height of arrow 0 before the switch; hanging track is expected to sit higher by the
            // station's invertedTrackHeight.
            float y = game.Scene.builder.anchors[0].position.y;

            game.Poke(TypeButton(game, "Hanging"));

            Assert.Equal(CoasterType.Hanging, game.Scene.builder.coasterType);
            Assert.Equal(TrackStyle.InvertedBM, game.Scene.trackMesh.style);
            Assert.True(game.Scene.station.Inverted);
            Assert.Equal(y + game.Scene.station.invertedTrackHeight, game.Scene.builder.anchors[0].position.y, 4);
            Assert.Equal("Switched to Hanging.", Message(game));
        }

        [Fact]
        public void SupportsStandUnderTheTrackAndWaitWhileAnArrowIsHeld()
        {
            using var game = Build(2);
            // The track is lifted clear of the ground first, so the supports have room to stand.
            // Submesh 0 holds steel columns and submesh 1 concrete footings.
            Lift(game);
            game.Run(0.3f);
            var mesh = game.Scene.supports.output.sharedMesh;
            Assert.True(mesh.GetIndexCount(0) > 0, "steel columns");
            Assert.True(mesh.GetIndexCount(1) > 0, "concrete footings");
            // Triangle and rebuilt-curve counts from before the drag, used to show that holding an
            // arrow hides supports without rebuilding them.
            int triangles = game.Scene.supports.TriangleCount, rebuilt = game.Scene.supports.LastRebuiltCurves;

            var arrow = game.Scene.builder.anchors[1];
            // Aims 0.1 m ahead of arrow 1 along its own forward axis, then presses grip and steps
            // so the grab starts there. The hand is then raised 0.15 m with the grip still held.
            Aim(game, arrow.TransformPoint(new Vector3(0f, 0f, 0.1f)));
            Game.RightHand.gripButton.Press();
            game.Step();
            game.Scene.rightController.transform.position += new Vector3(0f, 0.15f, 0f);
            game.Run(0.3f);
            // While the grip is held the supports wait: curves that changed lose their supports,
            // so the triangle count drops, and LastRebuiltCurves stays as it was.
            Assert.True(game.Scene.supports.Hold);
            Assert.True(game.Scene.supports.TriangleCount < triangles, "changed curves hidden");
            Assert.Equal(rebuilt, game.Scene.supports.LastRebuiltCurves);

            Game.RightHand.gripButton.Release();
            game.Run(0.3f);
            Assert.False(game.Scene.supports.Hold);
            Assert.True(game.Scene.supports.TriangleCount > 0);
            Assert.True(mesh.GetIndexCount(0) > 0);
        }

        [Fact]
        public void WoodenTrackStandsOnWoodenBents()
        {
            using var game = Build(2);
            Lift(game);
            // SetCoasterType reports success through its return value; the wooden style draws into
            // submesh 2.
            Assert.True(game.Scene.builder.SetCoasterType(CoasterType.Wooden, out _, out _));
            game.Run(0.3f);
            Assert.Equal(SupportStyle.WoodenBents, game.Scene.supports.Style);
            Assert.True(game.Scene.supports.output.sharedMesh.GetIndexCount(2) > 0);
        }

        [Fact]
        public void EveryCurveHasASleeveRebuiltWhenItsCurveChanges()
        {
            using var game = Build(2);
            // Each curve has one sleeve under the selector. Sleeve 2's mesh is kept, so the test
            // can see that same object updated.
            Assert.Equal(game.Scene.frames.CurveCount, Sleeves(game).Length);
            var mesh = Sleeve(game, 2).GetComponent<MeshFilter>().sharedMesh;
            float top = mesh.bounds.max.y;

            // Raising arrow 1 by 0.2 m lifts the top of sleeve 2 by the same 0.2 m, to two
            // decimals. The collider still shares the very mesh that changed.
            game.Scene.builder.anchors[1].position += Vector3.up * 0.2f;
            game.Step(2);
            Assert.Equal(top + 0.2f, mesh.bounds.max.y, 2);
            Assert.Same(mesh, Sleeve(game, 2).GetComponent<MeshCollider>().sharedMesh);

            // Removing the last piece leaves two sleeves.
            game.Scene.builder.RemoveSegment();
            game.Step(2);
            Assert.Equal(2, Sleeves(game).Length);
        }

        // ---------------------------------------------------------------- rules and branches

        [Fact]
        public void ATypeTheCoasterForbidsIsDimmedAndIgnored()
        {
            using var game = Build(1);
            // Wooden coasters forbid launches, so the Launch icon is dimmed through a material
            // property block.
            game.Scene.builder.SetCoasterType(CoasterType.Wooden, out _, out _);
            game.Step();
            var launch = PaletteButton(game, "Launch");
            Assert.True(launch.Find("Icon").GetComponent<Renderer>().HasPropertyBlock());

            // The first poke targets the next piece and the second targets the selected piece;
            // neither changes a type.
            game.Poke(launch.position);
            game.Scene.selector.Select(Piece(game, 0));
            game.Step();
            game.Poke(launch.position);
            Assert.Equal(SegmentType.Track, game.Scene.builder.nextSegment.type);
            Assert.Equal(SegmentType.Track, Piece(game, 0).segment.type);
        }

        [Theory]
        [InlineData("launch", "piece 1 is a launch, which wooden coasters don't have.")]
        [InlineData("roll 120", "piece 1 goes upside down. Wooden coasters can't invert.")]
        [InlineData("roll 88", "piece 1 banks 88°, more than the 85° wooden limit.")]
        [InlineData("pitch 88", "piece 1 is 88° steep, more than the 85° wooden limit.")]
        [InlineData("climb", "piece 1 gets")]
        public void TrackThatBreaksWoodenRulesIsRefusedAndTheOffenderSelected(string fault, string message)
        {
            using var game = Build(1);
            // Each case bends arrow 0 away from the station exit in one way: a launch type, a roll
            // about the exit's forward axis, a pitch about its right axis, or a 1.5 m rise over
            // only 0.05 m. The angle is the text after the keyword, so "roll 120"[5..] is "120"
            // and "pitch 88"[6..] is "88". The pitch is negated because a negative turn about
            // Unity's x axis tilts the nose up.
            var arrow = game.Scene.builder.anchors[0];
            var exit = game.Scene.station.exit;
            if (fault == "launch") game.Scene.builder.SetSegmentType(Piece(game, 0), SegmentType.Launch);
            if (fault.StartsWith("roll")) arrow.rotation = exit.rotation * Quaternion.Euler(0f, 0f, float.Parse(fault[5..]));
            if (fault.StartsWith("pitch")) arrow.rotation = exit.rotation * Quaternion.Euler(-float.Parse(fault[6..]), 0f, 0f);
            if (fault == "climb") arrow.position = exit.position + exit.forward * 0.05f + Vector3.up * 1.5f;
            game.Step();

            // The refusal keeps the Steel type, names the offender counting pieces from 1, and
            // selects it. The climb case checks only the start of its message.
            game.Poke(TypeButton(game, "Wooden"));

            Assert.Equal(CoasterType.Steel, game.Scene.builder.coasterType);
            Assert.StartsWith("Can't switch to Wooden: " + message, Message(game));
            Assert.Same(Piece(game, 0), game.Scene.selector.Selected);
        }

        [Theory]
        [InlineData(2, " (and 1 more problem)")]
        [InlineData(3, " (and 2 more problems)")]
        public void ARefusalCountsTheOtherProblems(int launches, string ending)
        {
            // With no other pieces, n launches make n problems: the message names one and counts
            // the other n − 1, using the singular for one.
            using var game = Build(0);
            game.Scene.builder.SetNextSegmentType(SegmentType.Launch);
            for (int i = 0; i < launches; i++) game.Scene.builder.AddSegment();
            game.Step();
            game.Poke(TypeButton(game, "Wooden"));
            Assert.EndsWith(ending, Message(game));
        }

        [Fact]
        public void WithTrackLimitsOffOnlyForbiddenTypesStopASwitch()
        {
            using var game = Build(1);
            // With limits off, a 120° roll, which the wooden-rules test sees refused, no longer
            // stops the switch.
            GameSettings.TrackLimits = false;
            game.Scene.builder.anchors[0].rotation = game.Scene.station.exit.rotation * Quaternion.Euler(0f, 0f, 120f);
            game.Step();
            game.Poke(TypeButton(game, "Wooden"));
            Assert.Equal(CoasterType.Wooden, game.Scene.builder.coasterType);
        }

        [Fact]
        public void AnInvertingHangingTrackCanSwitchToSteel()
        {
            using var game = Build(1);
            // A 150° roll on hanging track does not stop a switch to Steel.
            game.Scene.builder.SetCoasterType(CoasterType.Hanging, out _, out _);
            game.Scene.builder.anchors[0].rotation = game.Scene.station.exit.rotation * Quaternion.Euler(0f, 0f, 150f);
            game.Step();
            game.Poke(TypeButton(game, "Steel"));
            Assert.Equal(CoasterType.Steel, game.Scene.builder.coasterType);
            Assert.Equal("Switched to Steel.", Message(game));
        }

        [Theory]
        [InlineData(true, "Press B to go back to coaster editing first.")]
        [InlineData(false, "Stop the test run before changing the coaster type.")]
        public void OutsideEditingTheTypePanelSaysHowToGetBack(bool terrain, string message)
        {
            using var game = Build(1);
            // Tab leaves coaster editing and the test-run button starts a run. Either way Editing
            // is false, the type stays Steel, and the panel says how to get back.
            if (terrain) game.Tap(Keyboard.current["tab"]);
            else game.Poke(game.Scene.testRunButton);
            Assert.False(game.Scene.builder.Editing);
            game.Poke(TypeButton(game, "Wooden"));
            Assert.Equal(CoasterType.Steel, game.Scene.builder.coasterType);
            Assert.Equal(message, Message(game));
        }

        [Theory]
        [InlineData(0, -0.5f, "1.0 m/s")]
        [InlineData(2, 1.5f, "8")]
        public void StationSlidersPinToTheirRangeEnds(int row, float t, string readout)
        {
            // Dragging past the bar's ends pins the value: row 0 at −0.5 reads the 1.0 m/s floor,
            // and row 2 at 1.5 reads 8 cars.
            using var game = Build(0);
            game.Scene.selector.SelectStation();
            game.Step();
            DragSlider(game, row, 0.5f, t);
            Assert.Equal(readout, RowValue(game, row));
        }

        [Fact]
        public void TheCarCountCannotChangeDuringATestRun()
        {
            using var game = Build(2);
            // Four cars is the count before the request; during a run, SetCarCount(6) leaves both
            // the station and the train at 4.
            game.Poke(game.Scene.testRunButton);
            Assert.True(game.Scene.train.IsRunning);
            game.Scene.station.SetCarCount(6);
            game.Step();
            Assert.Equal(4, game.Scene.station.carCount);
            Assert.Equal(4, game.Scene.train.cars.Count);
        }

        // ---------------------------------------------------------------- helpers

        static Game Build(int pieces)
        {
            // Adds pieces straight through the builder with its current next type, then steps two
            // frames before handing the game over.
            var game = new Game();
            for (int i = 0; i < pieces; i++) game.Scene.builder.AddSegment();
            game.Step(2);
            return game;
        }

        static TrackPiece Piece(Game game, int arrow) => game.Scene.builder.anchors[arrow].GetComponent<TrackPiece>();

        /// <summary>
        /// Sleeves are children of the selector named by curve index; Transform.Find returns null
        /// when there is none.
        /// </summary>
        static Transform Sleeve(Game game, int curve) => game.Scene.selector.transform.Find($"Segment {curve}");

        static TrackSegmentInteractable[] Sleeves(Game game) =>
            game.Scene.selector.GetComponentsInChildren<TrackSegmentInteractable>().Where(s => s != null).ToArray();

        /// The middle of a curve, halfway down its sleeve.
        static Vector3 CurveMiddle(Game game, int curve)
        {
            var frames = game.Scene.frames;
            // The frame is in the frames object's local space, at half the curve's length, so it
            // is carried to world space before use.
            var frame = frames.FrameOnCurve(curve, frames.CurveLength(curve) * 0.5f);
            return frames.transform.TransformPoint(frame.Offset(0f, -0.024f));
        }

        /// Holds the right hand above and behind a point and aims its ray at it.
        static void Aim(Game game, Vector3 point)
        {
            // The hand is placed 0.05 m right, 0.6 m up and 0.2 m back of the point, so the ray
            // comes down on it from above.
            game.Scene.rightController.transform.position = point + new Vector3(0.05f, 0.6f, -0.2f);
            game.PointAt(true, point);
        }

        /// Touches a point with the right poke tip, then pulls it away.
        /// Lifts every arrow 0.3 m, so the track stands clear of the ground.
        static void Lift(Game game)
        {
            foreach (var arrow in game.Scene.builder.anchors) arrow.position += Vector3.up * 0.3f;
            // One Step after the loop lets the track follow the moved arrows.
            game.Step();
        }

        /// <summary>
        /// Palette buttons sit under the palette's Content child, and type buttons directly under
        /// the coaster-type panel. The panel's Message child holds the result of the last switch.
        /// </summary>
        static Transform PaletteButton(Game game, string name) => game.Scene.trackTypePalette.transform.Find("Content/" + name);

        static Component TypeButton(Game game, string name) => game.Scene.coasterTypePanel.transform.Find(name);

        static string Message(Game game) => game.Scene.coasterTypePanel.transform.Find("Message").GetComponent<TMPro.TextMeshPro>().text;

        /// <summary>
        /// Settings rows are Content/Row n, each with Bar and Value children.
        /// </summary>
        static Transform Row(Game game, int row) => game.Scene.trackSettingsPanel.transform.Find($"Content/Row {row}");

        static string RowValue(Game game, int row) => Row(game, row).Find("Value").GetComponent<TMPro.TextMeshPro>().text;

        /// Grips with the poke tip at fraction `from` of a slider's bar, moves it to `to`, and lets go.
        static void DragSlider(Game game, int row, float from, float to)
        {
            var tip = game.Scene.rightPokePoint;
            var bar = Row(game, row).Find("Bar");
            // The bar's local x runs from −0.5 to 0.5, so fraction f maps to f − 0.5. For example,
            // 0.3 lands at −0.2, and values outside 0..1 land past the ends.
            tip.position = bar.TransformPoint(new Vector3(from - 0.5f, 0f, 0f));
            game.Step();
            // Press, move and release each get their own Step, so the scene sees the grab, the
            // drag and the let-go on separate frames.
            Game.RightHand.gripButton.Press();
            game.Step();
            tip.position = bar.TransformPoint(new Vector3(to - 0.5f, 0f, 0f));
            game.Step();
            Game.RightHand.gripButton.Release();
            game.Step();
            tip.position += Vector3.up * 0.5f;
            game.Step();
        }
    }
}
