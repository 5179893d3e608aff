/*
 * Tests for the player rig, height panel, pausing, respawn, label facing, ownership check and
 * ground shadow. Each test drives a built coaster scene through a Game harness: it presses
 * simulated controller buttons, points rays, pokes menu buttons and steps frames, then checks the
 * outcome. Each Game sits in a using block, so it is disposed at the end of its test. Some tests
 * pass build: false and assign CoasterScene.Build() themselves, after first setting the platform
 * or turning the rig. The static helpers at the bottom find named children such as the slider,
 * knob label, shortcuts and walkable surfaces, and Leave simulates the three ways of leaving the
 * game.
 */
using System.Linq;
using BrameNix.CoasterCreator.Example;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.XR.Interaction.Toolkit.Interactors.Casters;
using UnityEngine.XR.Interaction.Toolkit.Locomotion.Teleportation;
using Xunit;

namespace BrameNix.CoasterCreator.Tests
{
    public class PlayerTests
    {
        // ---------------------------------------------------------------- the player: rig, hands, wrist panels, pause and ownership

        [Fact]
        public void PointingAtThePoleAndPressingXAgainShrinksTheRigOnTheGround()
        {
            using var game = new Game();
            var height = game.Scene.height;
            var caster = game.Scene.rightNearFar.GetComponent<CurveInteractionCaster>();
            // The ray reach is read at full size so the last assertion can expect it halved along
            // with the rig.
            float reach = caster.castDistance;

            // Tapping the left primary button toggles the height panel: this tap opens it, and the
            // later tap closes it and applies the choice.
            game.Tap(Game.LeftHand.primaryButton);
            Assert.True(height.IsOpen);
            // A freshly opened panel reads 1.6, the standing height, and its label says so.
            Assert.Equal(1.6f, height.SelectedHeight, 3);
            Assert.StartsWith("Standing", KnobLabel(height).text);

            var pole = Slider(height).position;
            // The knob is dragged by ray: the trigger is pressed while pointing 1.2 above the
            // pole's origin and released while pointing 0.8 above it. The release point gives the
            // height directly: 0.8 here, and 3.0 in the floating test.
            game.PointAt(true, pole + Vector3.up * 1.2f);
            Game.RightHand.triggerButton.Press();
            game.Step();
            game.PointAt(true, pole + Vector3.up * 0.8f);
            Game.RightHand.triggerButton.Release();
            game.Step();
            Assert.Equal(0.8f, height.SelectedHeight, 3);
            // The full-size figure is sixteen times the chosen height: 0.8 × 16 = 12.8 m here, and
            // 3.0 × 16 = 48.0 m in the floating test.
            Assert.Contains("12.8 m full-size", KnobLabel(height).text);

            game.Tap(Game.LeftHand.primaryButton);
            Assert.False(height.IsOpen);
            var rig = game.Scene.rig.transform;
            // Closing the panel applies the choice. The rig scale is the chosen height over the
            // standing height (0.8 / 1.6 = 0.5), the rig rests on the ground below it, and the
            // head ends 0.8 above the rig.
            Assert.Equal(0.5f, rig.localScale.y, 3);
            Assert.Equal(height.GroundAt(rig.position), rig.position.y, 3);
            Assert.Equal(0.8f, game.Scene.head.transform.position.y - rig.position.y, 3);
            Assert.Equal(reach * 0.5f, caster.castDistance, 3);
        }

        [Fact]
        public void ShrinkingToTenthScaleMakesTrackSupportsAndStationWalkable()
        {
            using var game = new Game();
            var s = game.Scene;
            s.builder.AddSegment();
            game.Tap(Game.LeftHand.primaryButton);
            // The 1:1 scale shortcut jumps straight to HeightAdjuster.RealScale and makes the
            // walkable surfaces solid.
            game.Poke(Shortcut(s.height, "1:1 scale"));
            Assert.Equal(HeightAdjuster.RealScale, s.rig.transform.localScale.y, 3);
            Assert.True(s.walkable.Solid);

            // The track collider reuses the very mesh the track renders, the same reference rather
            // than a copy.
            var track = Walkable(s.trackMesh.transform, "Walkable Track");
            Assert.Same(s.trackMesh.GetComponent<MeshFilter>().sharedMesh, track.sharedMesh);
            Assert.True(track.sharedMesh.vertexCount > 0);
            Assert.Null(Walkable(s.supports.output.transform, "Walkable Supports").sharedMesh); // flat track: no supports
            var station = s.station.transform.Find("Walkable Station");
            Assert.Equal(8, station.gameObject.layer);
            Assert.NotNull(station.GetComponent<TeleportationArea>());

            s.station.SetCarCount(6); // the station is rebuilt longer
            // One second of frames gives the station time to rebuild. Its walkable surface is then
            // a new object whose collider uses the station model's current mesh.
            game.Run(1f);
            var rebuilt = s.station.transform.Find("Walkable Station");
            Assert.NotSame(station, rebuilt);
            Assert.Contains(rebuilt.GetComponentsInChildren<MeshCollider>(), c => c.sharedMesh == s.station.model.sharedMesh);
        }

        [Theory]
        [InlineData("focus")]
        [InlineData("pause")]
        [InlineData("headset")]
        public void LeavingTheGameFreezesItAndComingBackRestoresIt(string how)
        {
            using var game = new Game();
            var s = game.Scene;
            // The maps are read once, so the same map objects are checked while paused and again
            // after resuming.
            var maps = s.inputActions.actionAssets[0].actionMaps;
            Leave(game, how, true);
            Assert.True(FocusPause.IsPaused);
            Assert.Equal(0f, Time.timeScale);
            Assert.True(AudioListener.pause);
            // While paused, only the XRI Head map stays enabled, every other map is off, and both
            // controllers are deactivated.
            Assert.All(maps, m => Assert.Equal(m.name == "XRI Head", m.enabled));
            Assert.False(s.leftController.activeSelf);
            Assert.False(s.rightController.activeSelf);

            // Coming back must undo all of it, including time returning to 1, the PlayTimeScale
            // value the slow-motion test restores.
            Leave(game, how, false);
            Assert.False(FocusPause.IsPaused);
            Assert.Equal(1f, Time.timeScale);
            Assert.False(AudioListener.pause);
            Assert.All(maps, m => Assert.True(m.enabled));
            Assert.True(s.leftController.activeSelf && s.rightController.activeSelf);
        }

        [Fact]
        public void FallingBelowTheRespawnPlanePutsTheRigBackAtTheSpawnPoint()
        {
            using var game = new Game();
            var rig = game.Scene.rig.transform;
            // The rig is dropped to y −10.5 and turned 77°, so both position and rotation have to
            // be reset. The respawn gets only one Step to happen.
            rig.SetPositionAndRotation(new Vector3(3f, -10.5f, 2f), Quaternion.Euler(0f, 77f, 0f));
            game.Step();
            Assert.Equal(game.Scene.spawnPoint.position, rig.position);
            Assert.Equal(game.Scene.spawnPoint.rotation, rig.rotation);
        }

        [Fact]
        public void AtStartTheRigTurnsToFaceTheStation()
        {
            // With build: false, the rig can be turned away from the station before the scene's
            // first frames run, so the turn towards the station is observable.
            using var game = new Game(build: false);
            game.Scene = CoasterScene.Build();
            game.Scene.rig.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
            game.Run(0.2f);
            var head = game.Scene.head.transform;
            // The station centre comes from the union of all its renderer bounds. Aggregate throws
            // if the station has no renderers.
            var bounds = game.Scene.station.GetComponentsInChildren<Renderer>()
                .Select(r => r.bounds).Aggregate((a, b) => { a.Encapsulate(b); return a; });
            // Flat drops the vertical part, so only yaw is compared, within one degree.
            Assert.True(Vector3.Angle(Flat(head.forward), Flat(bounds.center - head.position)) < 1f);
        }

        [Fact]
        public void LabelsTurnToThePlayerAndTheFpsReadoutFollowsTheHead()
        {
            using var game = new Game();
            var s = game.Scene;
            var label = s.testRunButton.label.transform;
            // Moving the rig sideways forces the label to turn: its forward must point along the
            // line from the head to the label.
            s.rig.transform.position = new Vector3(2f, 0f, 3f);
            game.Step();
            Assert.True(Vector3.Angle(Flat(label.forward), Flat(label.position - s.head.transform.position)) < 1f);

            OpenDebugPage(game);
            // The FPS counter is switched on from the debug page, and Escape is tapped again
            // before the head is turned.
            game.Poke(MenuButton("FPS counter"));
            Assert.True(s.fpsCounter.Visible);
            game.Tap(Keyboard.current["escape"]);
            s.head.transform.localRotation = Quaternion.Euler(0f, 90f, 0f);
            // Three seconds let the readout catch up with a head turned 90°. It must end within 1
            // cm of the offset carried into head space and show an fps value.
            game.Run(3f);
            var readout = s.fpsCounter.transform.Find("FPS Readout");
            Assert.True(Vector3.Distance(s.head.transform.TransformPoint(s.fpsCounter.offset), readout.position) < 0.01f);
            Assert.Contains("fps", readout.GetComponent<TextMeshPro>().text);
        }

        [Fact]
        public void OnTheHeadsetAnUnownedGameSaysSoAndQuitsAfterTheDelay()
        {
            using var game = new Game(build: false);
            // The platform is set to Android before the scene is built, so the scene starts as it
            // would on the headset.
            Application.platform = RuntimePlatform.Android;
            game.Scene = CoasterScene.Build();
            game.Step();
            var message = game.Scene.head.transform.Find("Entitlement Message");
            Assert.Contains("couldn't confirm you own it", message.GetComponent<TextMeshPro>().text);
            Assert.Equal(new Vector3(0f, 0f, 1.2f), message.localPosition);
            Assert.False(EntitlementCheck.Verified);
            // Stopping 0.5 s short of quitDelay shows nothing quits early. One more second passes
            // the delay and must request the quit.
            game.Run(game.Scene.entitlementCheck.quitDelay - 0.5f);
            Assert.False(EngineLoop.QuitRequested);
            game.Run(1f);
            Assert.True(EngineLoop.QuitRequested);
        }

        // ---------------------------------------------------------------- the ground shadow

        [Fact]
        public void TheGroundShadowIsDrawnOnceAtStartWithItsOverlay()
        {
            using var game = new Game();
            var shadow = game.Scene.groundShadow;
            game.Run(1f);
            Assert.Equal(1, shadow.Renders);
            Assert.True(Overlay(shadow).enabled);
            Assert.NotNull(shadow.ShadowTexture);
        }

        [Theory]
        [InlineData("segment")]
        [InlineData("station")]
        [InlineData("sun")]
        public void AChangeRedrawsTheShadowOnceAndAQuietFrameDrawsNothing(string change)
        {
            using var game = new Game();
            var s = game.Scene;
            game.Run(1f);
            // The count after a settled second is the baseline. Each kind of change must add
            // exactly one render, and a further quiet second must add none.
            int before = s.groundShadow.Renders;
            if (change == "segment") s.builder.AddSegment();
            if (change == "station") s.station.transform.position += new Vector3(0.3f, 0f, 0f);
            if (change == "sun") s.sun.transform.rotation = Quaternion.Euler(60f, 20f, 0f);
            game.Run(1f);
            Assert.Equal(before + 1, s.groundShadow.Renders);
            game.Run(1f);
            Assert.Equal(before + 1, s.groundShadow.Renders);
        }

        [Fact]
        public void SwitchingGroundShadowsOffOnTheDebugPageStopsThemAndOnDrawsAgain()
        {
            using var game = new Game();
            var s = game.Scene;
            game.Run(0.5f);
            var overlay = Overlay(s.groundShadow);
            OpenDebugPage(game);
            game.Poke(MenuButton("Ground shadows"));
            // Switching off disables the snapshot, hides or removes its overlay, and leaves every
            // caster casting ordinary shadows.
            Assert.False(s.groundShadow.enabled);
            Assert.True(overlay == null || !overlay.enabled);
            Assert.All(s.groundShadow.casters, r => Assert.Equal(UnityEngine.Rendering.ShadowCastingMode.On, r.shadowCastingMode));
            int renders = s.groundShadow.Renders;
            // A sun turn while switched off must not render.
            s.sun.transform.rotation = Quaternion.Euler(70f, 0f, 0f);
            game.Run(0.5f);
            Assert.Equal(renders, s.groundShadow.Renders);

            game.Poke(MenuButton("Ground shadows"));
            game.Run(0.5f);
            Assert.Equal(renders + 1, s.groundShadow.Renders);
            Assert.True(Overlay(s.groundShadow).enabled);
        }

        // ---------------------------------------------------------------- rules and branches

        [Fact]
        public void TheKnobIgnoresRaysBesideThePoleAndStaysOnItWhenGrabbed()
        {
            using var game = new Game();
            var height = game.Scene.height;
            game.Tap(Game.LeftHand.primaryButton);
            var slider = Slider(height);
            var knob = slider.Find("Knob");
            // A ray 0.3 to the side of the pole, 0.8 up, is ignored: the tap leaves the height at
            // 1.6.
            game.PointAt(true, slider.position + slider.right * 0.3f + Vector3.up * 0.8f);
            game.Tap(Game.RightHand.triggerButton);
            Assert.Equal(1.6f, height.SelectedHeight, 3);

            var hand = game.Scene.rightController.transform;
            // The hand moves by the gap between the knob and the near-far interactor, so the
            // interactor lands on the knob for a direct grip.
            hand.position += knob.position - game.Scene.rightNearFar.transform.position;
            game.Step();
            Game.RightHand.gripButton.Press();
            game.Step();
            // While gripped, the hand moves (0.4, −0.6, 0.2). Only the drop counts (1.6 − 0.6 =
            // 1.0), and the knob keeps the pole's x and z.
            hand.position += new Vector3(0.4f, -0.6f, 0.2f);
            game.Step();
            Game.RightHand.gripButton.Release();
            game.Step();
            Assert.Equal(slider.position.x, knob.position.x, 3);
            Assert.Equal(slider.position.z, knob.position.z, 3);
            Assert.Equal(1.0f, height.SelectedHeight, 3);
        }

        [Fact]
        public void AHeightAboveStandingFloatsTheFullSizeRigAndDefaultSizeLandsIt()
        {
            using var game = new Game();
            var s = game.Scene;
            var rig = s.rig.transform;
            game.Tap(Game.LeftHand.primaryButton);
            var pole = Slider(s.height).position;
            game.PointAt(true, pole + Vector3.up * 1.2f);
            Game.RightHand.triggerButton.Press();
            game.Step();
            game.PointAt(true, pole + Vector3.up * 3f);
            Game.RightHand.triggerButton.Release();
            Assert.Contains("48.0 m full-size, float", KnobLabel(s.height).text);
            game.Tap(Game.LeftHand.primaryButton);
            // Above standing height the rig stays full size and is lifted by the excess (3.0 − 1.6
            // = 1.4), with gravity off so it floats.
            Assert.Equal(1f, rig.localScale.y);
            Assert.Equal(1.4f, rig.position.y - s.height.GroundAt(rig.position), 3);
            Assert.False(s.gravity.useGravity);

            game.Tap(Game.LeftHand.primaryButton);
            // Default size lands the rig on the ground again with gravity back on.
            game.Poke(Shortcut(s.height, "Default size"));
            Assert.Equal(s.height.GroundAt(rig.position), rig.position.y, 3);
            Assert.True(s.gravity.useGravity);
        }

        [Fact]
        public void GrowingBackAboveTenthScaleSwitchesTheWalkableCollidersOff()
        {
            using var game = new Game();
            var s = game.Scene;
            game.Tap(Game.LeftHand.primaryButton);
            game.Poke(Shortcut(s.height, "1:1 scale"));
            game.Tap(Game.LeftHand.primaryButton);
            game.Poke(Shortcut(s.height, "Default size"));
            // Going to 1:1 and back to default leaves the walkable objects in place but inactive,
            // since Find still returns them.
            Assert.False(s.walkable.Solid);
            Assert.False(s.trackMesh.transform.Find("Walkable Track").gameObject.activeSelf);
            Assert.False(s.supports.output.transform.Find("Walkable Supports").gameObject.activeSelf);
            Assert.False(s.station.transform.Find("Walkable Station").gameObject.activeSelf);
        }

        [Fact]
        public void AResumedGameGetsItsOwnSpeedBackAndANeverWornHeadsetDoesNotPause()
        {
            using var game = new Game();
            // PlayTimeScale is static and outlives this test. So the resumed speed is copied out
            // and the static is reset before asserting, so a failure can't leave 0.25 behind.
            PauseMenu.PlayTimeScale = 0.25f; // slow motion
            Leave(game, "focus", true);
            Leave(game, "focus", false);
            float resumed = Time.timeScale;
            PauseMenu.PlayTimeScale = 1f; // a static: back before asserting
            Assert.Equal(0.25f, resumed);

            // Presence goes false with no earlier true, so the headset was never worn and must not
            // pause.
            UnityEngine.XR.InputDevices.SetHeadUserPresence(false);
            game.Step();
            Assert.False(FocusPause.IsPaused);
        }

        [Fact]
        public void OffTheHeadsetTheOwnershipCheckIsSkipped()
        {
            using var game = new Game();
            game.Run(game.Scene.entitlementCheck.quitDelay + 1f);
            Assert.Null(game.Scene.head.transform.Find("Entitlement Message"));
            Assert.False(EngineLoop.QuitRequested);
            Assert.Empty(EngineLoop.Errors);
        }

        [Fact]
        public void ASunThatKeepsTurningRedrawsTheShadowAtMostTenTimesASecond()
        {
            using var game = new Game();
            var s = game.Scene;
            game.Run(0.5f);
            int before = s.groundShadow.Renders;
            // Each of the 72 steps turns the sun another 0.1°, so every frame sees a change.
            // Renders are expected in a 9 to 11 window, far below 72.
            for (int i = 0; i < 72; i++)
            {
                s.sun.transform.rotation = Quaternion.Euler(50f + i * 0.1f, -30f, 0f);
                game.Step();
            }
            Assert.InRange(s.groundShadow.Renders - before, 9, 11);
        }

        [Fact]
        public void ASunAtTheHorizonHidesTheShadowWithoutDrawing()
        {
            using var game = new Game();
            var s = game.Scene;
            game.Run(0.5f);
            int before = s.groundShadow.Renders;
            // One degree of elevation puts the sun at the horizon: the overlay is hidden and
            // nothing is drawn.
            s.sun.transform.rotation = Quaternion.Euler(1f, -30f, 0f);
            game.Run(0.5f);
            Assert.False(Overlay(s.groundShadow).enabled);
            Assert.Equal(before, s.groundShadow.Renders);
        }

        // ---------------------------------------------------------------- helpers

        static Transform Slider(HeightAdjuster height) => height.transform.Find("Height Slider");

        static TextMeshPro KnobLabel(HeightAdjuster height) => Slider(height).Find("Knob/Value").GetComponent<TextMeshPro>();

        /// <summary>
        /// Shortcut buttons live under the slider's Shortcuts child, found by their display name.
        /// </summary>
        static TrackEndButton Shortcut(HeightAdjuster height, string name) =>
            Slider(height).Find("Shortcuts/" + name).GetComponent<TrackEndButton>();

        /// <summary>
        /// Checks that the surface is on layer 8 and has a TeleportationArea before returning its
        /// collider. The parent.Find result is used without a null check, so a missing surface
        /// throws.
        /// </summary>
        static MeshCollider Walkable(Transform parent, string name)
        {
            var surface = parent.Find(name);
            Assert.Equal(8, surface.gameObject.layer);
            Assert.NotNull(surface.GetComponent<TeleportationArea>());
            return surface.GetComponent<MeshCollider>();
        }

        /// <summary>
        /// Zeroes y so angles measure heading only.
        /// </summary>
        static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);

        /// <summary>
        /// away true leaves the game and false comes back. Focus is passed inverted because having
        /// focus means not away, while pause takes away as it is. Every path ends with a Step so
        /// the change is seen.
        /// </summary>
        static void Leave(Game game, string how, bool away)
        {
            if (how == "focus") EngineLoop.SetFocus(!away);
            if (how == "pause") EngineLoop.SetPause(away);
            if (how == "headset")
            {
                // Removing the headset first marks it worn for one frame, because a headset that
                // was never worn does not pause.
                if (away) { UnityEngine.XR.InputDevices.SetHeadUserPresence(true); game.Step(); }
                UnityEngine.XR.InputDevices.SetHeadUserPresence(!away);
            }
            game.Step();
        }

        static void OpenDebugPage(Game game)
        {
            game.Tap(Keyboard.current["escape"]);
            Assert.True(PauseMenu.IsOpen);
            game.Poke(MenuButton("Debug"));
        }

        /// <summary>
        /// Single throws unless exactly one active button has the name, so inactive buttons sharing
        /// it are ignored.
        /// </summary>
        static TrackEndButton MenuButton(string name) =>
            Object.FindObjectsByType<TrackEndButton>().Single(b => b.name == name && b.gameObject.activeInHierarchy);

        /// <summary>
        /// The null-conditional returns null when the overlay child is missing, which the
        /// switch-off test accepts.
        /// </summary>
        static MeshRenderer Overlay(GroundShadowSnapshot shadow) =>
            shadow.transform.Find("Ground Shadow Overlay")?.GetComponent<MeshRenderer>();
    }
}
