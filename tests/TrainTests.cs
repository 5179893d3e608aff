/*
 * Tests the train, its test runs and the first-person ride in a simulated scene. Most tests load
 * the closed test loop with Loop or build open track out of the station with Open, poke the
 * test-run or ride button, and step frames through Until while sampling the train, rig, vignette,
 * audio voices or particles. Speeds set in m/s on the station and pieces are compared with
 * train.Velocity after dividing by k_Scale. Until is the shared clock: it steps, adds
 * EngineLoop.FrameTime, runs an optional per-frame probe and returns the elapsed time. Ear and
 * ColorNear measure sound sharpness and compare particle colours within a tolerance.
 */
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace BrameNix.CoasterCreator.Tests
{
    public class TrainTests
    {
        /// <summary>
        /// Ratio between m/s values in station and piece settings and the train's Velocity: a
        /// setting of 8 m/s is expected as 8 / 16 = 0.5. The stats panel multiplies by it again
        /// before converting to km/h, and the 0.0625 ride scale used below is 1 / 16.
        /// </summary>
        const float k_Scale = 16f;

        // ---------------------------------------------------------------- test runs and the first-person ride

        [Fact]
        public void PokingStartRunsTheTrainRoundTheLoopBackIntoTheStationAndStopParksIt()
        {
            using var game = new Game();
            var s = game.Scene;
            var train = s.train;
            Loop(game);
            // Lead car parked in the station, used to show that the run moves it forward along +x.
            var parked = train.cars[0].position;

            // Starting a run swaps the button to STOP with its stop shape and hides the first
            // arrow and the add button.
            game.Poke(s.testRunButton);
            Assert.True(train.IsRunning);
            Assert.Equal("STOP", s.testRunButton.label.text);
            Assert.True(s.testRunButton.stopShape.activeSelf);
            Assert.False(s.testRunButton.startShape.activeSelf);
            Assert.False(s.builder.anchors[0].gameObject.activeSelf);
            Assert.False(s.addButton.gameObject.activeSelf);

            game.Run(2f);
            // Two seconds in, the lead car is more than 0.2 m further along x and runs at the
            // station's exit speed, scaled down by k_Scale.
            Assert.True(train.cars[0].position.x > parked.x + 0.2f);
            Assert.Equal(s.station.exitSpeed / k_Scale, train.Velocity, 2);

            // Round the loop: back over the station it slows to the entry speed, then parks.
            float cameIn = 0f, last = float.MaxValue;
            bool sped = false;
            Until(game, () => train.BackInStation, 45f, () =>
            {
                // Frames before the train has traveled the loop length less its start distance are
                // skipped. From there, cameIn keeps the first speed seen, and sped records any
                // frame faster than the one before by more than 1e-5.
                if (train.Traveled < s.frames.Length - train.StartDistance) return;
                if (cameIn == 0f) cameIn = train.Velocity;
                sped |= train.Velocity > last + 1e-5f;
                last = train.Velocity;
            });
            // It must arrive faster than the entry speed yet never speed up, so the station only
            // slows it; it then stops dead at its start distance.
            Assert.True(cameIn > s.station.entrySpeed / k_Scale, $"came in at {cameIn}");
            Assert.False(sped);
            Assert.Equal(train.StartDistance, train.Distance, 4);
            Assert.Equal(0f, train.Velocity);

            // A parked train waits: it is still back after 2.5 s more, and gone again with speed
            // after another 1 s, so the next dispatch falls between 2.5 and 3.5 s after arrival.
            game.Run(2.5f);
            Assert.True(train.BackInStation);
            game.Run(1f);
            Assert.False(train.BackInStation);
            Assert.True(train.Velocity > 0f);

            game.Poke(s.testRunButton);
            Assert.False(train.IsRunning);
            Assert.Equal("START", s.testRunButton.label.text);
            Assert.Equal(train.StartDistance, train.Distance, 4);
            Assert.True(s.builder.anchors[0].gameObject.activeSelf);
        }

        [Fact]
        public void BrakesChainLiftFrictionWheelsAndLaunchEachWorkOnTheTrain()
        {
            using var game = new Game();
            var s = game.Scene;
            var train = s.train;
            // The station exit's x is the origin for telling which piece the lead car is on.
            float exit = s.builder.stationExit.position.x;
            Open(game, SegmentType.Track, SegmentType.Brakes, SegmentType.ChainLift, SegmentType.FrictionWheels, SegmentType.Launch);
            // The lift climbs 0.2 m, far more than the braked train could coast up.
            for (int i = 2; i < 5; i++)
                s.builder.anchors[i].position += Vector3.up * 0.2f;
            s.builder.SyncConnector();
            var wheels = s.builder.anchors[3].GetComponent<TrackPiece>();
            // Wheels on piece 3 get speed 8 and force 6, and the segments are read back so the
            // asserts use each piece's own set speed.
            s.builder.SetSegmentSettings(wheels, new SegmentSettings { speed = 8f, force = 6f });
            var pieces = s.builder.anchors.Select(a => a.GetComponent<TrackPiece>().segment).ToArray();

            game.Poke(s.testRunButton);
            float[] last = new float[5], low = Enumerable.Repeat(float.MaxValue, 5).ToArray();
            bool braked = false, launched = false;
            float brakedTo = 0f;
            Until(game, () => !train.IsRunning, 30f, () =>
            {
                // Each piece is taken as 0.8 m along x from the exit: a lead car 1.7 m past it
                // floors 1.7 / 0.8 = 2.125 to piece 2. Frames off pieces 0 to 4 are skipped.
                int piece = Mathf.FloorToInt((train.cars[0].position.x - exit) / 0.8f);
                if (piece < 0 || piece > 4) return;
                last[piece] = train.Velocity;
                low[piece] = Mathf.Min(low[piece], train.Velocity);
                // brakedTo keeps the speed on the first frame on piece 1 after braking has acted
                // and the brake share has fallen back to zero.
                if (piece == 1 && braked && train.BrakeShare == 0f && brakedTo == 0f) brakedTo = train.Velocity;
                braked |= train.BrakeShare > 0f;
                launched |= train.LaunchShare > 0f;
            });
            Assert.Equal(s.station.exitSpeed / k_Scale, last[0], 2);                       // the station sent it off
            // The braked speed must sit within 1e-3 below the brakes' scaled speed. The lift must
            // never let the train fall more than 1e-4 below its own speed, and the wheels and
            // launch must each add more than 0.05.
            Assert.InRange(brakedTo, pieces[1].speed / k_Scale - 1e-3f, pieces[1].speed / k_Scale);                          // braked to their speed
            Assert.True(low[2] >= pieces[2].speed / k_Scale - 1e-4f, $"lift {low[2]}");     // held up the lift
            Assert.True(last[3] > last[2] + 0.05f, $"wheels {last[2]} -> {last[3]}");       // pushed on
            Assert.True(launched);
            Assert.True(last[4] > last[3] + 0.05f, $"launch {last[3]} -> {last[4]}");
        }

        [Fact]
        public void PokingTheRideButtonSeatsTheShrunkPlayerInTheFrontSeatAndCarriesThem()
        {
            using var game = new Game();
            var s = game.Scene;
            Loop(game);

            game.Poke(s.rideButton);
            Assert.True(s.ride.IsRiding);
            Assert.True(s.train.IsRunning);
            Assert.Equal(HeightAdjuster.RealScale, s.rig.transform.localScale.y, 4);
            // The head must sit on seat 0 of car 0 to within 1 mm.
            Assert.True(Vector3.Distance(s.head.transform.position, Seat(s, 0, 0)) < 1e-3f);
            Assert.False(s.rightNearFar.gameObject.activeInHierarchy);
            Assert.False(s.leftPoke.gameObject.activeInHierarchy);
            Assert.False(s.locomotion.activeSelf);
            Assert.False(s.rideButton.label.gameObject.activeSelf);
            var hint = UnityEngine.Object.FindObjectsByType<TextMeshPro>(FindObjectsSortMode.None).Single(t => t.name == "Ride Hint");
            Assert.True(hint.gameObject.activeInHierarchy);
            Assert.Equal("Press any button to get off", hint.text);

            // Two seconds on, the head has moved more than 0.2 m yet is still on the same seat, so
            // the rig rides along with the car.
            var before = s.head.transform.position;
            game.Run(2f);
            Assert.True(Vector3.Distance(s.head.transform.position, before) > 0.2f);
            Assert.True(Vector3.Distance(s.head.transform.position, Seat(s, 0, 0)) < 1e-3f);
        }

        [Fact]
        public void WalkingIntoAParkedCarAtSmallScaleBoardsItsNearestSeat()
        {
            using var game = new Game();
            var s = game.Scene;
            Loop(game);
            // Boarding by walking is tried at RealScale. Standing 0.3 m ahead of car 1 does not
            // board; stepping to 0.02 m right of the car's centre boards seat 1 of car 1 and
            // starts the train.
            s.height.ApplyScale(HeightAdjuster.RealScale);
            var car = s.train.cars[1];
            var rig = s.rig.transform;

            rig.position = car.position + car.forward * 0.3f;
            game.Step();
            Assert.False(s.ride.IsRiding);
            rig.position = car.position + car.right * 0.02f;
            game.Step();
            Assert.True(s.ride.IsRiding);
            Assert.True(s.train.IsRunning);
            Assert.True(Vector3.Distance(s.head.transform.position, Seat(s, 1, 1)) < 1e-3f);
        }

        [Fact]
        public void PressingAControllerButtonTakesTheRiderOffBackWhereAndHowBigTheyWere()
        {
            using var game = new Game();
            var s = game.Scene;
            Loop(game);
            var rig = s.rig.transform;
            // Rig position before boarding. Getting off must restore it to within 1 mm, along with
            // scale 1, the controls and a 0.01 near clip plane.
            var start = rig.position;

            game.Poke(s.rideButton);
            game.Run(1f);
            game.Tap(Game.RightHand.primaryButton);
            Assert.False(s.ride.IsRiding);
            Assert.False(s.train.IsRunning);
            Assert.Equal(1f, rig.localScale.y, 4);
            Assert.True(Vector3.Distance(start, rig.position) < 1e-3f);
            Assert.True(s.rightNearFar.gameObject.activeInHierarchy);
            Assert.True(s.locomotion.activeSelf);
            Assert.Equal(0.01f, s.head.nearClipPlane, 4);
            Assert.True(s.rideButton.label.gameObject.activeSelf);
        }

        [Fact]
        public void TheWristPanelShowsLiveRideStatsThenTheLastRide()
        {
            using var game = new Game();
            var s = game.Scene;
            var panel = s.rideStatsPanel;
            panel.maxForward = 0.2f;        // a low limit, so the station's push reads as too much
            Loop(game);
            Assert.False(panel.IsShowing);

            game.Poke(s.testRunButton);
            // After 2.5 s of running the panel shows live stats, in cells named by row and column.
            // The speed cell turns Velocity back into km/h: 0.3 × 16 = 4.8 m/s, × 3.6 = 17.28,
            // shown as 17.
            game.Run(2.5f);
            Assert.True(panel.IsShowing);
            Assert.StartsWith("Ride stats", Cell(panel, "Title"));
            Assert.Equal("Speed", Cell(panel, "Cell 1,0"));
            Assert.Equal($"{s.train.Velocity * k_Scale * 3.6f:0} <size=70%>km/h</size>", Cell(panel, "Cell 1,1"));
            Assert.Equal("-1.5 to 5.0", Cell(panel, "Cell 3,4"));
            Assert.Equal("±1.5", Cell(panel, "Cell 4,4"));
            Assert.Equal(Color.white, Text(panel, "Cell 3,3").color);          // vertical G within limits
            Assert.NotEqual(Color.white, Text(panel, "Cell 5,3").color);       // forward G over its limit

            // Stopping the run keeps the panel up, now showing the last ride's averages and a
            // footer with airtime and ride time.
            game.Poke(s.testRunButton);
            game.Step();
            Assert.True(panel.IsShowing);
            Assert.Equal("Last ride", Cell(panel, "Title"));
            Assert.Equal("Avg", Cell(panel, "Cell 0,1"));
            Assert.Equal("Airtime 0.0 s    Ride time 3 s", Cell(panel, "Footer"));
        }

        [Fact]
        public void RidingWithTheRideVignetteOnNarrowsTheViewMostInTheLoop()
        {
            using var game = new Game();
            var s = game.Scene;
            // Level 3 turns the ride vignette on. After 1 s of riding, the aperture must already
            // be below 1, and somewhere in the first 7 m it must narrow by more than 0.1 further.
            GameSettings.RideVignette = 3;
            Loop(game);

            game.Poke(s.rideButton);
            game.Run(1f);
            Assert.Contains(s.rideVignette, s.vignette.activeProviders);
            float calm = s.vignette.currentApertureSize;
            Assert.True(calm < 1f);
            float narrowest = 1f;
            Until(game, () => s.train.Distance > 7f, 20f, () => narrowest = Mathf.Min(narrowest, s.vignette.currentApertureSize));
            Assert.True(narrowest < calm - 0.1f, $"calm {calm}, narrowest {narrowest}");
        }

        [Fact]
        public void TheTrainAndWindVoicesSoundLouderWithSpeedAndTheLaunchAndBrakesAreHeard()
        {
            using var game = new Game();
            var s = game.Scene;
            Open(game, SegmentType.Track, SegmentType.Track, SegmentType.Launch, SegmentType.Brakes, SegmentType.Track);
            var audio = s.coasterAudio;
            game.Step();
            // Train voice level while parked, the baseline for the moving level.
            float parked = audio.TrainVoice.Rms;

            game.Poke(s.rideButton);
            game.Run(2f);
            // The train voice is averaged over 1 s, and the wind over just 0.01 s.
            float slow = Level(game, audio.TrainVoice, 1f), slowWind = Level(game, audio.WindVoice, 0.01f);
            Assert.True(slow > parked, $"parked {parked}, slow {slow}");
            Assert.True(slowWind > 0f);

            float launch = 0f, brakes = 0f;
            // Until the ride ends, the loudest train voice is kept separately for launching and
            // for braking; each must beat twice the slow level.
            Until(game, () => !s.ride.IsRiding, 20f, () =>
            {
                if (s.train.LaunchShare > 0f) launch = Mathf.Max(launch, audio.TrainVoice.Rms);
                if (s.train.BrakeShare > 0f) brakes = Mathf.Max(brakes, audio.TrainVoice.Rms);
            });
            Assert.True(launch > slow * 2f, $"slow {slow}, launch {launch}");
            Assert.True(brakes > slow * 2f, $"slow {slow}, brakes {brakes}");
        }

        [Theory]
        [InlineData(WaterType.Clear, 1f, 1f, 1f)]
        [InlineData(WaterType.Tropical, 0.88f, 1f, 0.98f)]
        public void ACarRunningIntoWaterSplashesTintedByTheWaterAndPlaysTheSplashVoice(WaterType type, float r, float g, float b)
        {
            using var game = new Game();
            var s = game.Scene;
            // The pit is dug and filled before the loop loads.
            Lake(s, type);
            Loop(game);
            var splash = s.waterSplash.transform;
            var drops = splash.Find("Water Splash").GetComponent<ParticleSystem>();
            var mist = splash.Find("Water Mist").GetComponent<ParticleSystem>();
            var voice = splash.Find("Splash sound").GetComponent<SynthVoice>();

            game.Poke(s.testRunButton);
            float loudest = 0f;
            // Waits up to 5 s for the first drops, then samples the splash voice for 0.3 s; a done
            // that is always false makes Until run the full time.
            Until(game, () => drops.particleCount > 0, 5f);
            Until(game, () => false, 0.3f, () => loudest = Mathf.Max(loudest, voice.Rms));
            Assert.True(drops.particleCount > 0);
            Assert.True(mist.particleCount > 0);
            Assert.True(loudest > 0.01f, $"splash {loudest}");
            // The first drop's colour, without alpha, is compared with the water's tint through
            // ColorNear.
            var particles = new ParticleSystem.Particle[drops.particleCount];
            drops.GetParticles(particles);
            Color color = particles[0].startColor;
            Assert.Equal(new Color(r, g, b), new Color(color.r, color.g, color.b), new ColorNear());
        }

        [Fact]
        public void MenuMusicFadesInAtTheMusicVolumeWhileThePauseMenuIsOpen()
        {
            using var game = new Game();
            var music = game.Scene.menuMusic.GetComponent<AudioSource>();
            // A music volume of 4 is expected to give a full level of 0.6 × 0.4 = 0.24. After 0.75
            // s the fade is audible but under half of that (0.12), and 1 s later it is full.
            GameSettings.MusicVolume = 4;
            Assert.False(music.isPlaying);

            game.Tap(Keyboard.current["escape"]);
            Assert.True(PauseMenu.IsOpen);
            game.Run(0.75f);
            Assert.True(music.isPlaying);
            Assert.InRange(music.volume, 0.01f, 0.6f * 0.4f * 0.5f);
            game.Run(1f);
            Assert.Equal(0.6f * 0.4f, music.volume, 3);

            // Closing the menu fades the music to 0 within 1 s and stops it.
            game.Tap(Keyboard.current["escape"]);
            game.Run(1f);
            Assert.Equal(0f, music.volume);
            Assert.False(music.isPlaying);
        }

        // ---------------------------------------------------------------- rules and branches

        [Theory]
        [InlineData(0f)]        // reaches the end of the track
        [InlineData(0.5f)]      // can't climb the hill and rolls back
        public void OnAnOpenTrackTheRunEndsAtTheEndOrWhenTheTrainRollsBack(float climb)
        {
            using var game = new Game();
            var s = game.Scene;
            Open(game, SegmentType.Track);
            // Raising arrow 0 by 0.5 m makes a hill the train can't crest; at 0 the track stays
            // level.
            s.builder.anchors[0].position += Vector3.up * climb;
            s.builder.SyncConnector();

            game.Poke(s.testRunButton);
            float farthest = 0f;
            // farthest keeps the most distance traveled, since Traveled falls again when the train
            // rolls back.
            Until(game, () => !s.train.IsRunning, 20f, () => farthest = Mathf.Max(farthest, s.train.Traveled));
            Assert.False(s.train.IsRunning);
            Assert.Equal("START", s.testRunButton.label.text);
            Assert.Equal(s.train.StartDistance, s.train.Distance, 4);
            // How far the train can travel before its nose reaches the track end: track length
            // less nose length less start distance.
            float toEnd = s.frames.Length - s.train.noseLength - s.train.StartDistance;
            // Level track reaches that to within 0.01. The hill stops the train more than 0.1
            // short, and it rolls back more than 0.1 before the run ends.
            if (climb == 0f) Assert.True(farthest >= toEnd - 0.01f);
            else Assert.True(farthest < toEnd - 0.1f && s.train.Traveled < farthest - 0.1f);
        }

        [Theory]
        [InlineData("end")]
        [InlineData("station")]
        [InlineData("stall")]
        public void TheRideEndsByItselfWhenTheRunEndsTheTrainIsBackOrItStandsStill(string why)
        {
            using var game = new Game();
            var s = game.Scene;
            // Each case ends the ride a different way: a full lap of the loop, the end of open
            // track, or brakes with speed 0 and force 20 on piece 2.
            if (why == "station") Loop(game);
            else if (why == "end") Open(game, SegmentType.Track);
            else
            {
                // Brakes that stop the train dead, clear of the station.
                Open(game, SegmentType.Track, SegmentType.Track, SegmentType.Brakes);
                var piece = s.builder.anchors[2].GetComponent<TrackPiece>();
                s.builder.SetSegmentSettings(piece, new SegmentSettings { speed = 0f, force = 20f });
            }

            game.Poke(s.rideButton);
            float left = Until(game, () => !s.ride.IsRiding, 40f);
            Assert.False(s.ride.IsRiding);
            Assert.Equal(1f, s.rig.transform.localScale.y, 4);
            Assert.False(s.train.IsRunning);
            // A lap ends at the full track length, the open end at the nose-to-end distance, and
            // the stall more than 0.1 short of it.
            if (why == "station") Assert.Equal(s.frames.Length, s.train.Traveled, 1);
            else if (why == "end") Assert.Equal(s.frames.Length - s.train.noseLength - s.train.StartDistance, s.train.Traveled, 1);
            else Assert.True(s.train.Traveled < s.frames.Length - s.train.noseLength - s.train.StartDistance - 0.1f);
        }

        [Theory]
        [InlineData(1f, true)]                  // at full size walking in does nothing
        [InlineData(0.0625f, false)]            // already standing in the car doesn't board
        public void WalkingIntoACarOnlyBoardsSmallAndFromOutside(float scale, bool fromOutside)
        {
            using var game = new Game();
            var s = game.Scene;
            Loop(game);
            // At full size, walking into car 0 does not board. At 1/16 scale, placing the rig
            // straight inside the car without first standing outside does not board either.
            s.height.ApplyScale(scale);
            var car = s.train.cars[0];
            var rig = s.rig.transform;
            if (fromOutside)
            {
                rig.position = car.position + car.forward * 0.3f;
                game.Step();
            }
            rig.position = car.position;
            game.Run(0.2f);
            Assert.False(s.ride.IsRiding);
            Assert.False(s.train.IsRunning);
        }

        [Fact]
        public void TheRideButtonDoesNothingWhileATestRunIsGoing()
        {
            using var game = new Game();
            var s = game.Scene;
            Loop(game);
            // The ride button is poked half a second into a test run and changes nothing.
            game.Poke(s.testRunButton);
            game.Run(0.5f);
            game.Poke(s.rideButton);
            Assert.False(s.ride.IsRiding);
            Assert.Equal(1f, s.rig.transform.localScale.y, 4);
        }

        [Fact]
        public void AWoodenCoasterRollsWithItsOwnSoundAtTheSameSpeed()
        {
            // The two sounds must differ in brightness by more than 20% of the steel value.
            float steel = Brightness(CoasterType.Steel), wooden = Brightness(CoasterType.Wooden);
            Assert.True(Mathf.Abs(wooden - steel) > 0.2f * steel, $"steel {steel}, wooden {wooden}");
        }

        /// How sharp the train voice sounds at exit speed: the mean sample-to-sample change over the mean sample size.
        static float Brightness(CoasterType type)
        {
            using var game = new Game();
            var s = game.Scene;
            // The type is set before the track is built, so both runs use the same two plain
            // pieces.
            Assert.True(s.builder.SetCoasterType(type, out _, out _));
            Open(game, SegmentType.Track, SegmentType.Track);
            var ear = s.coasterAudio.TrainVoice.gameObject.AddComponent<Ear>();
            game.Poke(s.testRunButton);
            // Two seconds brings the train to exit speed; the Ear is then cleared and fed for one
            // more second.
            game.Run(2f);
            ear.Reset();
            game.Run(1f);
            return ear.Change / ear.Size;
        }

        /// Listens after the voice on its object, as the audio mixer would.
        class Ear : MonoBehaviour
        {
            /// <summary>
            /// Summed over every frame of the first channel: Change adds the step from the previous
            /// sample and Size adds the sample's magnitude. From m_Last 0, samples 0.5, −0.5, 0.5
            /// give Change 0.5 + 1 + 1 = 2.5 and Size 1.5.
            /// </summary>
            public float Change, Size;
            float m_Last;
            /// <summary>
            /// Clears the sums but keeps m_Last, so the first sample afterwards is measured against
            /// the last one before.
            /// </summary>
            public void Reset() => Change = Size = 0f;
            /// <summary>
            /// Unity passes the interleaved buffer of the audio on this object; stepping by
            /// channels reads only the first channel.
            /// </summary>
            void OnAudioFilterRead(float[] data, int channels)
            {
                for (int i = 0; i < data.Length; i += channels)
                {
                    Change += Mathf.Abs(data[i] - m_Last);
                    Size += Mathf.Abs(data[i]);
                    m_Last = data[i];
                }
            }
        }

        [Fact]
        public void WithTheRideVignetteOffRidingLeavesTheViewOpen()
        {
            using var game = new Game();
            var s = game.Scene;
            Loop(game);
            game.Poke(s.rideButton);
            game.Run(1f);
            Assert.True(s.ride.IsRiding);
            // Without raising RideVignette, the ride vignette is not among the active providers
            // and the aperture stays fully open at 1.
            Assert.DoesNotContain(s.rideVignette, s.vignette.activeProviders);
            Assert.Equal(1f, s.vignette.currentApertureSize);
        }

        // ---------------------------------------------------------------- helpers

        /// Loads the debug page's test loop for a coaster type.
        static void Loop(Game game, CoasterType type = CoasterType.Steel)
        {
            DebugTracks.Load(game.Scene.builder, type);
            game.Step();
        }

        /// Builds an open track of these pieces straight out of the station.
        static void Open(Game game, params SegmentType[] types)
        {
            var builder = game.Scene.builder;
            foreach (var type in types)
            {
                builder.SetNextSegmentType(type);
                builder.AddSegment();
            }
            // The next type goes back to Track, so pieces added later are plain track.
            builder.SetNextSegmentType(SegmentType.Track);
            game.Step();
        }

        /// Ground at 0.75 m with one 0.5 m wide pit where the track leaves the station, filled by the Water tool.
        static void Lake(Example.CoasterScene s, WaterType type)
        {
            // The function returns the surface height minus p.y, clamped to ±1. The height is −1
            // inside |x| < 0.1, |z − 1| < 0.1 and 0.75 elsewhere, so at p.y = 0.5 it gives 0.25
            // outside the pit and −1 inside. Water is added at 0.6 m in the pit, below the 0.75 m
            // ground, and must report Filled.
            s.terrain.Generate(p => Mathf.Clamp((Mathf.Abs(p.x) < 0.1f && Mathf.Abs(p.z - 1f) < 0.1f ? -1f : 0.75f) - p.y, -1f, 1f), null);
            Assert.Equal(WaterResult.Filled, s.terrain.AddWater(new Vector3(0f, 0.6f, 1f), type));
        }

        /// <summary>
        /// Seats holds offsets in a car's local space, so TransformPoint places them in the world.
        /// </summary>
        static Vector3 Seat(Example.CoasterScene s, int car, int seat) => s.train.cars[car].TransformPoint(s.train.Seats[seat]);

        /// Steps until the condition holds (or the time runs out), calling each after every frame; returns the time taken.
        static float Until(Game game, Func<bool> done, float seconds, Action each = null)
        {
            // done is checked before each step, so a condition that is already true returns 0
            // without a frame. Otherwise the time can pass seconds by less than one frame, and
            // each runs after every step.
            float t = 0f;
            while (t < seconds && !done())
            {
                game.Step();
                t += EngineLoop.FrameTime;
                each?.Invoke();
            }
            return t;
        }

        /// The voice's mean level over a stretch of frames.
        static float Level(Game game, SynthVoice voice, float seconds)
        {
            // Mean RMS over the frames that Until runs; with seconds at 0 no frame runs, and 0 / 0
            // gives NaN.
            float sum = 0f;
            int n = 0;
            Until(game, () => false, seconds, () => { sum += voice.Rms; n++; });
            return sum / n;
        }

        class ColorNear : System.Collections.Generic.IEqualityComparer<Color>
        {
            /// <summary>
            /// Sums the absolute RGB differences and ignores alpha: 0.89 against 0.88 in red and
            /// 0.975 against 0.98 in blue make 0.015, which passes.
            /// </summary>
            public bool Equals(Color a, Color b) => Mathf.Abs(a.r - b.r) + Mathf.Abs(a.g - b.g) + Mathf.Abs(a.b - b.b) < 0.02f;
            /// <summary>
            /// A constant hash leaves every comparison to Equals.
            /// </summary>
            public int GetHashCode(Color c) => 0;
        }

        static TextMeshPro Text(RideStatsPanel panel, string name) =>
            panel.GetComponentsInChildren<TextMeshPro>(true).Single(t => t.name == name);

        static string Cell(RideStatsPanel panel, string name) => Text(panel, name).text;
    }
}
