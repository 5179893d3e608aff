/*
 * Drives coaster editing through simulated pokes, grips and direct builder calls. It checks the
 * anchors (the arrows), the spline knots, the frames, the supports and the track mesh that follow
 * from them. The spline always holds the station's entry and exit as knots 0 and 1, and each arrow
 * adds one knot after them. A gripped arrow or the station is moved by the hand and then pulled
 * back into its limits. Spline, mesh and supports are checked after a Step or Run. The
 * SegmentConstraints tests need no game and check the clamping math directly.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.XR.Interaction.Toolkit.Interactables;
using Xunit;

namespace BrameNix.CoasterCreator.Tests
{
    /// Building the track in coaster mode: add, remove, link, drag arrows, move the station, the rail mesh.
    public class TrackBuildingTests
    {
        // ------------------------------------------------------------------ building

        [Fact]
        public void PokingAddButtonAddsAnArrowPastTheLastPieceAndRebuildsTheTrack()
        {
            using var game = new Game();
            var s = game.Scene;
            game.Run(1f);
            // Baselines taken before the poke: knot count, mesh and supports versions, and vertex
            // count.
            int knots = s.spline.Spline.Count, meshVersion = s.trackMesh.Version, supportsVersion = s.supports.Version;
            int vertices = TrackMesh(game).vertexCount;
            Vector3 exit = s.builder.stationExit.position;

            game.Poke(s.addButton);
            game.Run(0.3f);

            var arrow = Assert.Single(s.builder.anchors);
            Assert.Equal("Anchor 1", arrow.name);
            Assert.Same(s.builder.transform, arrow.parent);
            // The new arrow sits 0.8 ahead of the station exit along the exit's forward.
            Assert.Equal(0.8f, Vector3.Dot(arrow.position - exit, s.builder.stationExit.forward), 2);
            Assert.Equal(knots + 1, s.spline.Spline.Count);
            // Its knot is appended at the old count and matches the arrow's world position within
            // 1 mm.
            Assert.Equal(arrow.position, Knot(game, knots), Near(0.001f));
            Assert.True(TrackMesh(game).vertexCount > vertices);
            Assert.True(s.trackMesh.Version > meshVersion);
            Assert.True(s.supports.Version > supportsVersion);
            // The buttons float past the new end.
            Assert.True(s.removeButton.gameObject.activeSelf);
            // The Add and Remove buttons sit 0.3 ahead of the new arrow along its forward.
            Assert.Equal(0.3f, Vector3.Dot(s.addButton.transform.position - arrow.position, arrow.forward), 2);
            Assert.Equal(0.3f, Vector3.Dot(s.removeButton.transform.position - arrow.position, arrow.forward), 2);
        }

        [Fact]
        public void PokingRemoveButtonTakesOffTheLastArrowAndGivesTheClampedNeighbourItsPoseBack()
        {
            using var game = new Game();
            var b = game.Scene.builder;
            b.AddSegment();
            var first = b.anchors[0];
            // A pitched and banked pose is set directly on the first arrow.
            Quaternion banked = Quaternion.Euler(-20f, 90f, 40f);
            first.rotation = banked;
            game.Step();
            // A chain lift is straight, so the arrow it starts from loses its banking.
            b.SetNextSegmentType(SegmentType.ChainLift);
            b.AddSegment();
            game.Run(1f);
            // The chain lift added after the first arrow has taken its roll to 0.
            Assert.Equal(0f, Roll(first), 1);
            int knots = game.Scene.spline.Spline.Count;
            var second = b.anchors[1];

            // Removing the second arrow gives the first arrow back the banked pose it had before
            // the chain lift clamped it.
            game.Poke(game.Scene.removeButton);

            Assert.Same(first, Assert.Single(b.anchors));
            // Unity's overloaded == reports a destroyed object as null.
            Assert.True(second == null);
            Assert.Equal(knots - 1, game.Scene.spline.Spline.Count);
            Assert.True(Quaternion.Angle(banked, first.rotation) < 0.1f);
        }

        [Fact]
        public void PokingLinkButtonClosesTheLoopAndPokingItAgainOpensIt()
        {
            using var game = new Game();
            var s = game.Scene;
            // BuildLoop ends the last arrow 0.475 behind the station entry, and the test expects
            // the Link button to show there.
            BuildLoop(game);
            game.Run(1f);
            Assert.True(s.linkButton.gameObject.activeSelf);

            game.Poke(s.linkButton);
            game.Run(0.5f);
            Assert.True(s.builder.closed);
            Assert.True(s.spline.Spline.Closed);
            // A closed spline has one curve per knot, the extra one joining the last knot back to
            // the first.
            Assert.Equal(s.spline.Spline.Count, s.frames.CurveCount);
            // While the loop is closed Add and Remove hide, and opening it shows them again.
            Assert.False(s.addButton.gameObject.activeSelf);
            Assert.False(s.removeButton.gameObject.activeSelf);

            game.Poke(s.linkButton);
            game.Step();
            Assert.False(s.builder.closed);
            Assert.False(s.spline.Spline.Closed);
            Assert.True(s.addButton.gameObject.activeSelf);
            Assert.True(s.removeButton.gameObject.activeSelf);
        }

        [Fact]
        public void GrippedArrowFollowsTheHandWithinItsSegmentsLimitsWhileHeld()
        {
            using var game = new Game();
            var b = game.Scene.builder;
            // A chain lift is straight, so its arrow is held in the exit's vertical plane and
            // never banks.
            b.SetNextSegmentType(SegmentType.ChainLift);
            b.AddSegment();
            game.Step();
            var arrow = b.anchors[0];
            Vector3 start = arrow.position;
            var hand = Grab(game, arrow.position);
            Assert.True(arrow.GetComponent<XRGrabInteractable>().isSelected);

            // Up, sideways and twisted: a chain lift keeps its arrow in the exit's vertical plane, unbanked.
            hand.position += new Vector3(0f, 0.1f, 0.2f);
            hand.rotation = Quaternion.AngleAxis(30f, Vector3.right) * hand.rotation;
            game.Step(2);

            Assert.True(arrow.GetComponent<XRGrabInteractable>().isSelected);
            // The arrow follows the hand's 0.1 rise but keeps heading 90, so the 0.2 move along z
            // is dropped and its z stays put.
            Assert.Equal(start.y + 0.1f, arrow.position.y, 2);
            Assert.Equal(start.z, arrow.position.z, 3);
            Assert.Equal(0f, Roll(arrow), 1);
            Assert.Equal(90f, SegmentConstraints.Heading(arrow.rotation), 1);
            // Knot 2, the first knot after the two station knots, follows the arrow.
            Assert.Equal(arrow.position, Knot(game, 2), Near(0.001f));
            Release(game);

            // An arrow destroyed elsewhere leaves the spline once it is gone.
            Object.Destroy(arrow.gameObject);
            game.Step(2);
            // Only the two station knots remain.
            Assert.Equal(2, game.Scene.spline.Spline.Count);
        }

        [Fact]
        public void GrabbedStationMovesAndTurnsLevelWithTheTrackStartButNotInTerrainMode()
        {
            using var game = new Game();
            var s = game.Scene;
            var station = s.station.transform;
            var grab = station.GetComponent<XRGrabInteractable>();
            s.builder.AddSegment();
            // The rig turns to face the station as the session starts; the player grabs after that.
            game.Run(1f);
            Vector3 before = station.position;
            // Grabs a point 0.12 up in the station's local frame.
            var hand = Grab(game, station.TransformPoint(new Vector3(0f, 0.12f, 0f)));
            Assert.True(grab.isSelected);

            // The hand is tilted and turned, but the station should take only the yaw. Its
            // expected forward is therefore the turned forward flattened onto the horizontal
            // plane.
            Quaternion turn = Quaternion.Euler(20f, 45f, 15f);
            Vector3 heading = Vector3.ProjectOnPlane(turn * station.forward, Vector3.up);
            hand.position += new Vector3(0.3f, 0.05f, 0.2f);
            hand.rotation = turn * hand.rotation;
            game.Step(2);
            Release(game);

            Assert.True(Vector3.Distance(before, station.position) > 0.2f);
            Assert.Equal(Vector3.up, station.up, Near(0.0001f));
            Assert.Equal(heading.normalized, station.forward, Near(0.0001f));
            // Knots 0 and 1 follow the station's entry and exit, and curve 1's first frame sits on
            // the exit.
            Assert.Equal(s.builder.stationEntry.position, Knot(game, 0), Near(0.001f));
            Assert.Equal(s.builder.stationExit.position, Knot(game, 1), Near(0.001f));
            Assert.Equal(s.builder.stationExit.position, s.frames.FrameOnCurve(1, 0f).position, Near(0.001f));

            // In terrain mode the station's grab interactable is disabled, so gripping does
            // nothing and the station stays where it was moved.
            game.Tap(Keyboard.current["tab"]);
            Assert.Equal(EditMode.Terrain, EditModes.Current);
            Assert.False(grab.enabled);
            Vector3 moved = station.position;
            hand = Grab(game, station.TransformPoint(new Vector3(0f, 0.12f, 0f)));
            hand.position += new Vector3(0.3f, 0f, 0f);
            game.Step(2);
            Assert.False(grab.isSelected);
            Assert.Equal(moved, station.position);
            Release(game);
        }

        [Fact]
        public void EachCoasterTypeDrawsItsRailsSpineAndTiesWhereTheSupportsExpectThem()
        {
            using var game = new Game();
            var s = game.Scene;
            var mesh = s.trackMesh;
            s.builder.AddSegment();
            game.Run(0.1f);

            // Steel: the spine hangs spineDrop below the rail plane.
            Measure(game, out float low, out float high, out _);
            // The lowest point is the spine's bottom, spineDrop plus half of spineHeight below the
            // rails. For example, a drop of 0.02 and a height of 0.01 give −0.025.
            Assert.Equal(-(mesh.spineDrop + mesh.spineHeight * 0.5f), low, 3);
            Assert.True(high < mesh.railSize);

            // Hanging switches the style to InvertedBM, which puts the spine the same distance
            // above the rails, with nothing lower than one rail size below.
            Assert.True(s.builder.SetCoasterType(CoasterType.Hanging, out _, out _));
            game.Run(0.1f);
            Assert.Equal(TrackStyle.InvertedBM, mesh.style);
            Measure(game, out low, out high, out _);
            Assert.Equal(mesh.spineDrop + mesh.spineHeight * 0.5f, high, 3);
            Assert.True(low > -mesh.railSize);

            // Wooden: the widest point is half the tie length and the lowest is the rail depth.
            // Submesh 1 must also have triangles.
            Assert.True(s.builder.SetCoasterType(CoasterType.Wooden, out _, out _));
            game.Run(0.1f);
            Assert.Equal(TrackStyle.Wooden, mesh.style);
            Measure(game, out low, out _, out float across);
            Assert.Equal(mesh.woodTieLength * 0.5f, across, 3);
            Assert.Equal(-mesh.woodRailDepth, low, 3);
            Assert.True(TrackMesh(game).GetIndexCount(1) > 0);
        }

        // ------------------------------------------------------------------ rules

        [Theory]
        [InlineData(SegmentType.ChainLift, 60f, 0f)]
        [InlineData(SegmentType.Brakes, 45f, 45f)]
        public void ClampingKeepsPitchAndRollInTheTypesLimitsAndStraightTypesNeverBank(SegmentType type, float pitch, float roll)
        {
            // The requested pose is pitch 60, yaw 30 and roll 60. A chain lift keeps pitch 60 but
            // loses all roll; brakes cap both pitch and roll at 45. Yaw stays 30 in both cases.
            var clamped = SegmentConstraints.ClampAngles(Quaternion.Euler(60f, 30f, 60f), SegmentTypes.Get(type));
            SegmentConstraints.Decompose(clamped, out float p, out float yaw, out float r);
            Assert.Equal(pitch, p, 2);
            Assert.Equal(30f, yaw, 2);
            Assert.Equal(roll, r, 2);
        }

        [Fact]
        public void StraightSegmentEndIsPutInItsStartsPlaneAndAheadOfIt()
        {
            var start = new Pose(Vector3.zero, Quaternion.identity);
            var end = new Pose(new Vector3(0.3f, 0.1f, -0.5f), Quaternion.Euler(0f, 40f, 20f));
            // Launch is straight: the end is moved into the start's vertical plane (x becomes 0)
            // and takes the start's rotation. Its requested z of −0.5, behind the start, becomes
            // 0.02.
            var result = SegmentConstraints.ConstrainTo(end, start, SegmentTypes.Get(SegmentType.Launch), true, 0.33f);
            Assert.Equal(0f, result.position.x, 4);
            Assert.Equal(0.02f, result.position.z, 4);
            Assert.Equal(0f, SegmentConstraints.Heading(result.rotation), 2);
            Assert.True(Quaternion.Angle(result.rotation, Quaternion.identity) < 0.01f);
        }

        [Fact]
        public void CurvedSegmentTurnsAndClimbsNoMoreThanItsTypeAllows()
        {
            var start = new Pose(Vector3.zero, Quaternion.identity);
            // Brakes turn no more than 45°, so a requested heading of 90 comes out as 45.
            var turned = SegmentConstraints.ConstrainTo(new Pose(new Vector3(0.4f, 0f, 0.6f), Quaternion.Euler(0f, 90f, 0f)),
                start, SegmentTypes.Get(SegmentType.Brakes), true, 0.33f);
            Assert.Equal(45f, SegmentConstraints.Heading(turned.rotation), 1);

            var wheels = SegmentTypes.Get(SegmentType.FrictionWheels);
            var steep = new Pose(new Vector3(0f, 0.3f, 0.8f), Quaternion.identity);
            // A 0.3 rise over 0.8 is too steep for friction wheels. The end is lowered until the
            // steepest slope is within maxPitch, allowing 0.1 of slack.
            var eased = SegmentConstraints.ConstrainTo(steep, start, wheels, true, 0.33f);
            Assert.True(eased.position.y < 0.3f);
            Assert.True(SegmentConstraints.SteepestSlope(eased, start, true, 0.33f) <= wheels.maxPitch + 0.1f);
        }

        [Fact]
        public void AddAndRemoveLeaveAnEmptyTrackAndAClosedLoopAlone()
        {
            using var game = new Game();
            var s = game.Scene;
            // With no arrows the Remove button is hidden, and calling RemoveSegment anyway leaves
            // the two station knots.
            Assert.False(s.removeButton.gameObject.activeSelf);
            s.builder.RemoveSegment();
            game.Step();
            Assert.Empty(s.builder.anchors);
            Assert.Equal(2, s.spline.Spline.Count);

            BuildLoop(game);
            // Add and then Remove on a closed loop must leave it closed with the same knot count.
            s.builder.ToggleLink();
            game.Step();
            int knots = s.spline.Spline.Count;
            s.builder.AddSegment();
            s.builder.RemoveSegment();
            game.Step();
            Assert.True(s.builder.closed);
            Assert.Equal(knots, s.spline.Spline.Count);
        }

        [Fact]
        public void NewArrowIsKeptAboveTheGroundUnlessTheTrackIsAlreadyLower()
        {
            using var game = new Game();
            var b = game.Scene.builder;
            b.AddSegment();
            var first = b.anchors[0];
            // The first arrow is raised 0.5 and pitched at 80°. The next arrow's height is then
            // set to GroundBelowOr's result plus minHeight.
            first.SetPositionAndRotation(first.position + Vector3.up * 0.5f, Quaternion.Euler(80f, 90f, 0f));
            b.AddSegment();
            Vector3 p = b.anchors[1].position;
            Assert.Equal(CoasterTerrain.GroundBelowOr(0f, p.x, first.position.y, p.z) + b.minHeight, p.y, 3);

            var second = b.anchors[1];
            // The second arrow is placed 0.05 over the ground and pitched 30°. Being already below
            // minHeight, the third arrow must not be lifted above it.
            float low = CoasterTerrain.GroundBelowOr(0f, second.position.x, second.position.y, second.position.z) + 0.05f;
            second.SetPositionAndRotation(new Vector3(second.position.x, low, second.position.z), Quaternion.Euler(30f, 90f, 0f));
            b.AddSegment();
            Assert.True(b.anchors[2].position.y <= low + 0.0001f);
        }

        [Fact]
        public void LinkIsOfferedOnlyWithinLinkDistanceOfTheStationEntry()
        {
            using var game = new Game();
            var b = game.Scene.builder;
            b.AddSegment();
            var arrow = b.anchors[0];
            // 0.05 farther than linkDistance behind the entry: no Link button shows and ToggleLink
            // changes nothing. At 0.05 nearer the button shows.
            arrow.position = b.stationEntry.position - b.stationEntry.forward * (b.linkDistance + 0.05f);
            game.Step();
            Assert.False(game.Scene.linkButton.gameObject.activeSelf);
            b.ToggleLink();
            Assert.False(b.closed);

            arrow.position = b.stationEntry.position - b.stationEntry.forward * (b.linkDistance - 0.05f);
            game.Step();
            Assert.True(game.Scene.linkButton.gameObject.activeSelf);
        }

        [Fact]
        public void UnlinkingGivesTheLastArrowBackThePoseTheClosingPieceClamped()
        {
            using var game = new Game();
            var b = game.Scene.builder;
            BuildLoop(game);
            var last = b.anchors[b.anchors.Count - 1];
            // The last arrow is banked 40° and friction wheels are chosen as the next type.
            // Linking clamps the arrow's roll to 10, and unlinking gives back the 40° pose.
            Quaternion banked = Quaternion.Euler(0f, 90f, 40f);
            last.rotation = banked;
            b.SetNextSegmentType(SegmentType.FrictionWheels);
            game.Step();

            b.ToggleLink();
            game.Step();
            Assert.Equal(10f, Roll(last), 1);
            b.ToggleLink();
            game.Step();
            Assert.True(Quaternion.Angle(banked, last.rotation) < 0.1f);
        }

        [Fact]
        public void HangingArrowDraggedDownStaysItsHangDepthAboveTheGround()
        {
            using var game = new Game();
            var b = game.Scene.builder;
            Assert.True(b.SetCoasterType(CoasterType.Hanging, out _, out _));
            b.AddSegment();
            game.Step();
            var arrow = b.anchors[0];
            var hand = Grab(game, arrow.position);
            // The hand is pulled 2 down. The arrow stops at GroundBelowOr's result plus the
            // hanging type's hangDepth.
            hand.position += Vector3.down * 2f;
            game.Step(2);
            Vector3 p = arrow.position;
            Assert.Equal(CoasterTerrain.GroundBelowOr(0f, p.x, p.y + 1f, p.z) + CoasterTypes.Get(CoasterType.Hanging).hangDepth, p.y, 3);
            Release(game);
        }

        // ------------------------------------------------------------------ helpers

        static Mesh TrackMesh(Game game) => game.Scene.trackMesh.GetComponent<MeshFilter>().sharedMesh;

        /// <summary>
        /// Knot positions are in the spline's local space, so they are turned into world space to
        /// compare with transforms.
        /// </summary>
        static Vector3 Knot(Game game, int k) =>
            game.Scene.spline.transform.TransformPoint((Vector3)game.Scene.spline.Spline[k].Position);

        static float Roll(Transform t)
        {
            SegmentConstraints.Decompose(t.rotation, out _, out _, out float roll);
            return roll;
        }

        /// <summary>
        /// Compares vectors by distance, for use in Assert.Equal.
        /// </summary>
        static System.Collections.Generic.IEqualityComparer<Vector3> Near(float tolerance) =>
            new Tolerance(tolerance);

        sealed class Tolerance : System.Collections.Generic.IEqualityComparer<Vector3>
        {
            readonly float m_Tolerance;
            public Tolerance(float tolerance) => m_Tolerance = tolerance;
            public bool Equals(Vector3 a, Vector3 b) => Vector3.Distance(a, b) <= m_Tolerance;
            /// <summary>
            /// A constant hash stays consistent with tolerance-based equality, because vectors
            /// within tolerance must hash alike.
            /// </summary>
            public int GetHashCode(Vector3 v) => 0;
        }

        /// Three arrows that come round to 0.475 m behind the station entry.
        static void BuildLoop(Game game)
        {
            var b = game.Scene.builder;
            // Three arrows: out to x = 0.35 facing +x, then 1.2 further along z turned back to −x,
            // then 0.475 behind the station entry facing the same way as it, so the track comes
            // round to the start.
            for (int i = 0; i < 3; i++) b.AddSegment();
            float y = b.stationExit.position.y, z = b.stationExit.position.z;
            b.anchors[0].SetPositionAndRotation(new Vector3(0.35f, y, z), Quaternion.Euler(0f, 90f, 0f));
            b.anchors[1].SetPositionAndRotation(new Vector3(0.35f, y, z + 1.2f), Quaternion.Euler(0f, 270f, 0f));
            b.anchors[2].SetPositionAndRotation(b.stationEntry.position - b.stationEntry.forward * 0.475f, b.stationEntry.rotation);
            game.Step();
        }

        /// Puts the right hand at a point and presses its grip; returns the hand.
        static Transform Grab(Game game, Vector3 point)
        {
            // Moves the right controller straight to the point before pressing grip; one step lets
            // the grab register.
            var hand = game.Scene.rightController.transform;
            hand.position = point;
            Game.RightHand.gripButton.Press();
            game.Step();
            return hand;
        }

        static void Release(Game game)
        {
            Game.RightHand.gripButton.Release();
            game.Step();
        }

        /// The track mesh's extent in the frame halfway along curve 1: lowest and highest along up, widest across.
        static void Measure(Game game, out float low, out float high, out float across)
        {
            var frames = game.Scene.frames;
            // The frame halfway along curve 1, the first curve past the station exit.
            var frame = frames.FrameOnCurve(1, frames.CurveLength(1) * 0.5f);
            // Keeps vertices within 0.015 of the frame's cross-section plane and 0.2 of its
            // centre, so only the mesh cross-section at that frame is measured.
            var local = TrackMesh(game).vertices.Select(v => v - frame.position)
                .Where(d => Mathf.Abs(Vector3.Dot(d, frame.forward)) < 0.015f && d.magnitude < 0.2f).ToList();
            low = local.Min(d => Vector3.Dot(d, frame.up));
            high = local.Max(d => Vector3.Dot(d, frame.up));
            across = local.Max(d => Mathf.Abs(Vector3.Dot(d, frame.right)));
        }
    }
}
