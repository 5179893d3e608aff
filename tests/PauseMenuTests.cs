/*
 * Drives the pause menu end to end through a fresh Game per test. Fingertip pokes, key taps and
 * controller buttons open the menu, switch its pages, type names on its keyboard, save, load and
 * change settings, and the tests then check the scene, the files in CoasterFiles.Folder and
 * PlayerPrefs. The helpers at the top find pages and buttons by path, label or object name, and
 * fail the test with a message when a button is missing. The later tests call CoasterFiles
 * directly, several without building a scene, to cover bad files, file naming and out-of-range
 * stored settings.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.XR;
using Xunit;

namespace BrameNix.CoasterCreator.Tests
{
    /// <summary>
    /// Each test builds its own Game inside a using, so it starts from a new scene and a new, empty
    /// data folder that is deleted afterwards.
    /// </summary>
    public class PauseMenuTests
    {
        // ---------- helpers ----------

        static Transform Page(Game game, string name) => game.Scene.pauseMenu.transform.Find("Menu/" + name);

        /// <summary>
        /// Find returns null for a wrong path, so the GetComponent call then throws and fails the
        /// test.
        /// </summary>
        static string Text(Transform root, string path) => root.Find(path).GetComponent<TextMeshPro>().text;

        /// A shown button under root, by its label text or its object name.
        static TrackEndButton Button(Transform root, string label)
        {
            // The object name is checked first, so a button matched by name needs no Label child;
            // any other shown button must have a Label child with a TextMeshPro. Only active
            // objects count, so a button on a hidden page is never returned.
            var found = root.GetComponentsInChildren<TrackEndButton>().FirstOrDefault(b =>
                b.gameObject.activeInHierarchy && (b.name == label || b.transform.Find("Label").GetComponent<TextMeshPro>().text == label));
            // Fails with the label and the root's name, instead of a null reference in the caller.
            Assert.True(found != null, "no button \"" + label + "\" under " + root.name);
            return found;
        }

        /// <summary>
        /// Pokes one key per character on the Save page: a space becomes Key Space and a letter its
        /// lower-case key, so "my rid" pokes Key m, Key y, Key Space, Key r, Key i, Key d. The case
        /// of the text passed never matters, and each poke takes about 0.42 s of frames.
        /// </summary>
        static void Type(Game game, string text)
        {
            foreach (char c in text)
                game.Poke(Button(Page(game, "Save"), c == ' ' ? "Key Space" : "Key " + char.ToLowerInvariant(c)));
        }

        /// <summary>
        /// Waits one second of frames, then taps Escape (held for one frame, released on the next);
        /// the assert fails the test at once if the menu didn't open.
        /// </summary>
        static void OpenMenu(Game game)
        {
            // Let the rig turn to face the station first, so the menu opens in front of the head at rest.
            game.Run(1f);
            game.Tap(Keyboard.current["escape"]);
            Assert.True(PauseMenu.IsOpen);
        }

        /// The name box without its blinking caret.
        static string Typed(Transform save) => Text(save, "Name/Label").Replace("<color=#0000>|</color>", "").TrimEnd('|');

        /// <summary>
        /// Samples the terrain on a 5 by 5 grid, 8 apart from -16 to 16 on both axes, row by row:
        /// index 7 gives x = 2·8−16 = 0 and z = 1·8−16 = −8. Comparing these 25 heights is how the
        /// tests compare whole terrains.
        /// </summary>
        static float[] Heights(CoasterTerrain terrain) =>
            Enumerable.Range(0, 25).Select(i => terrain.HeightAt(i % 5 * 8f - 16f, i / 5 * 8f - 16f)).ToArray();

        static string Saved(string file) => Path.Combine(CoasterFiles.Folder, file);

        // ---------- pause, save, load, settings, credits and debug ----------

        [Fact]
        public void EscapeOrLeftYPausesInFrontOfTheHeadAndResumeOrTheKeyAgainResumesAtItsSpeed()
        {
            using var game = new Game();
            var s = game.Scene;
            // A play speed other than 1 lets the resume check tell the restored speed from a
            // default one.
            PauseMenu.PlayTimeScale = 0.5f;

            OpenMenu(game);
            // The expected spot is 0.75 ahead of the head along its forward direction flattened
            // onto the ground plane, and 0.12 below it, so a tilted head still gets the menu level
            // in front of it; the check allows 1 mm.
            Vector3 ahead = s.head.transform.forward; ahead.y = 0; ahead.Normalize();
            Vector3 expected = s.head.transform.position + ahead * 0.75f + Vector3.down * 0.12f;
            Assert.True(Vector3.Distance(expected, s.pauseMenu.transform.position) < 0.001f);
            // Opening stops time completely and switches locomotion off; Resume gives back the 0.5
            // set above, not 1.
            Assert.Equal(0f, Time.timeScale);
            Assert.False(s.locomotion.activeSelf);
            Assert.True(Page(game, "Main").gameObject.activeInHierarchy);

            game.Poke(Button(Page(game, "Main"), "Resume"));
            Assert.False(PauseMenu.IsOpen);
            Assert.Equal(0.5f, Time.timeScale);
            Assert.True(s.locomotion.activeSelf);

            game.Tap(Game.LeftHand.secondaryButton);
            Assert.True(PauseMenu.IsOpen);
            game.Tap(Game.LeftHand.secondaryButton);
            Assert.False(PauseMenu.IsOpen);

            // Not while the focus pause holds, nor while riding.
            EngineLoop.SetFocus(false);
            // One frame lets the game see the focus loss before the key is tried; the step after
            // focus returns does the same before the ride check.
            game.Step();
            game.Tap(Keyboard.current["escape"]);
            Assert.False(PauseMenu.IsOpen);
            EngineLoop.SetFocus(true);
            game.Step();

            // A ride needs a track, so the debug steel track is loaded first; Escape during the
            // ride must leave the menu shut.
            DebugTracks.Load(s.builder, CoasterType.Steel);
            s.ride.RideFromStation();
            game.Step();
            Assert.True(s.ride.IsRiding);
            game.Tap(Keyboard.current["escape"]);
            Assert.False(PauseMenu.IsOpen);
        }

        [Fact]
        public void TheHologramKeyboardTypesANameAndTheHintSaysWhatSavingWouldDo()
        {
            using var game = new Game();
            // A coaster saved as "My Ride" beforehand gives the hint a save to match once the
            // typed name reaches it.
            CoasterFiles.Write(CoasterSave.Capture(game.Scene.builder, "My Ride"));
            OpenMenu(game);
            game.Poke(Button(Page(game, "Main"), "Save"));
            var save = Page(game, "Save");

            Type(game, "my rid");
            // The keys are lower case yet the box shows "My Rid", so the box capitalises the first
            // letter of each word; a name that matches no save reads as a new coaster.
            Assert.Equal("My Rid", Typed(save));
            Assert.Equal("Saves as a new coaster", Text(save, "Hint"));
            Type(game, "e");
            Assert.Equal("Replaces your saved coaster \"My Ride\"", Text(save, "Hint"));

            // Delete removes the last letter and Shift makes the next one a capital, so "My Ride"
            // becomes "My Rid" and then "My RidE".
            game.Poke(Button(save, "Delete"));
            game.Poke(Button(save, "Shift"));
            Type(game, "e");
            Assert.Equal("My RidE", Typed(save));

            game.Poke(Button(save, "Clear"));
            Assert.Equal("Type a name for your coaster", Text(save, "Hint"));
            // All 26 letters are typed but the box keeps 24: qwertyuiop (10), asdfghjkl (9) and
            // zxcvb (5), so n and m are dropped.
            Type(game, "qwertyuiopasdfghjklzxcvbnm");
            Assert.Equal("Qwertyuiopasdfghjklzxcvb", Typed(save));

            // A terrain can't take the name of one that comes with the game.
            game.Poke(Button(save, "Clear"));
            game.Poke(Button(save, "Terrain\nonly"));
            Type(game, "meadow");
            Assert.Contains("comes with the game", Text(save, "Hint"));
            // With the name refused, the Save button's collider is switched off, so it can't be
            // poked.
            Assert.False(Button(save, "Save").GetComponent<Collider>().enabled);
        }

        [Fact]
        public void SavingWritesAWorldACoasterOrATerrainAndRefusesAnUntouchedTerrain()
        {
            using var game = new Game();
            var s = game.Scene;
            s.builder.AddSegment();
            OpenMenu(game);

            // Clear comes before typing because the name box starts from an earlier name (the load
            // test shows it keeps the one loaded), and typed letters would be added to that name.
            void SaveAs(string what, string name)
            {
                game.Poke(Button(Page(game, "Main"), "Save"));
                var save = Page(game, "Save");
                game.Poke(Button(save, what));
                game.Poke(Button(save, "Clear"));
                Type(game, name);
                game.Poke(Button(save, "Save"));
            }

            // The coaster-and-terrain kind writes one ZIP, Park.cca, holding Park.ccc and
            // Park.ccs; the entry names are sorted, so their order in the archive doesn't matter.
            SaveAs("Coaster\n+ terrain", "park");
            Assert.Equal("Saved \"Park\"", Text(Page(game, "Main"), "Status"));
            using (var zip = ZipFile.OpenRead(Saved("Park.cca")))
                Assert.Equal(new[] { "Park.ccc", "Park.ccs" }, zip.Entries.Select(e => e.Name).OrderBy(n => n));
            SaveAs("Coaster\nonly", "loop");
            Assert.True(File.Exists(Saved("Loop.ccc")));
            // Coaster only writes a bare .ccc and terrain only a bare .ccs, each under the
            // capitalised name.
            SaveAs("Terrain\nonly", "land");
            Assert.True(File.Exists(Saved("Land.ccs")));
            Assert.Equal("Saved \"Land\"", Text(Page(game, "Main"), "Status"));

            // A cleared terrain counts as untouched: the hint says so, and Save leaves the Save
            // page shown.
            s.terrain.Clear();
            game.Poke(Button(Page(game, "Main"), "Save"));
            var page = Page(game, "Save");
            game.Poke(Button(page, "Terrain\nonly"));
            Assert.Equal("The terrain is untouched, so there's nothing to save", Text(page, "Hint"));
            game.Poke(Button(page, "Save"));
            Assert.True(page.gameObject.activeSelf);
        }

        [Fact]
        public void LoadListsNewestFirstSixToAPageAndRestoresTheCoasterAndTerrainOfAWorld()
        {
            using var game = new Game();
            var s = game.Scene;
            var b = s.builder;
            // A wooden coaster of three segments on a shifted station makes each restored value
            // differ from the steel, trackless, zero-station state set up below before loading.
            b.SetCoasterType(CoasterType.Wooden, out _, out _);
            for (int i = 0; i < 3; i++) b.AddSegment();
            b.station.position += new Vector3(1f, 0f, 0.5f);
            Vector3 station = b.station.position;
            float[] ground = Heights(s.terrain);
            // Saves are written in this order: World (coaster and terrain), the old-style
            // Old.coaster, then Two, Three, Four and Five.
            CoasterFiles.Write(CoasterSave.Capture(b, "World"), ScenerySave.Capture(s.terrain));
            // A save from before coasters had their own extension.
            File.WriteAllText(Saved("Old.coaster"), JsonUtility.ToJson(CoasterSave.Capture(b, "Old")));
            foreach (var name in new[] { "Two", "Three", "Four", "Five" })
                CoasterFiles.Write(CoasterSave.Capture(b, name));

            while (b.anchors.Count > 0) b.RemoveSegment();
            b.SetCoasterType(CoasterType.Steel, out _, out _);
            b.station.position = Vector3.zero;
            s.terrain.Clear();
            // Proves the clear changed the ground, so equal heights after loading must come from
            // the save.
            Assert.NotEqual(ground, Heights(s.terrain));

            OpenMenu(game);
            game.Poke(Button(Page(game, "Main"), "Load"));
            var load = Page(game, "Load");
            // Opening the Load page has turned Old.coaster into Old.ccc.
            Assert.True(File.Exists(Saved("Old.ccc")));
            // Newest first gives Five, Four, Three, Two, Old, World in the first page's six rows;
            // each label starts with the save's name in bold.
            string[] rows = Enumerable.Range(1, 6).Select(i => Text(load, "Save " + i + "/Label")).ToArray();
            Assert.StartsWith("<b>Five</b>", rows[0]);
            Assert.StartsWith("<b>Old</b>", rows[4]);
            Assert.StartsWith("<b>World</b>", rows[5]);
            // The second page holds only the bundled Meadow terrain, in row 1 with row 2 hidden,
            // and < goes back to the first page.
            game.Poke(Button(load, ">"));
            Assert.StartsWith("<b>Meadow</b>", Text(load, "Save 1/Label"));
            Assert.Contains("comes with the game", Text(load, "Save 1/Label"));
            Assert.False(load.Find("Save 2").gameObject.activeSelf);
            game.Poke(Button(load, "<"));

            // Row 6 is World; picking a row shows what loading it replaces, and Load closes the
            // menu.
            game.Poke(Button(load, "Save 6"));
            Assert.Equal("Load \"World\"? Replaces your coaster and the terrain.", Text(load, "Info"));
            game.Poke(Button(load, "Load"));
            Assert.False(PauseMenu.IsOpen);
            Assert.Equal(3, b.anchors.Count);
            Assert.Equal(CoasterType.Wooden, b.coasterType);
            Assert.True(Vector3.Distance(station, b.station.position) < 0.001f);
            Assert.Equal(ground, Heights(s.terrain));

            // Saving again starts from the name loaded, so it updates that save.
            OpenMenu(game);
            // The name box starts from "World", so saving without retyping writes over that save.
            game.Poke(Button(Page(game, "Main"), "Save"));
            Assert.Equal("World", Typed(Page(game, "Save")));
        }

        [Fact]
        public void SettingsAreKeptAcrossARestartAndAppliedToTheRigTheSoundAndTheTrack()
        {
            using var game = new Game();
            var s = game.Scene;
            OpenMenu(game);
            game.Poke(Button(Page(game, "Main"), "Settings"));
            var page = Page(game, "Settings");

            // Each settings tab is opened before its buttons are poked, because Button only finds
            // buttons on shown objects.
            game.Poke(Button(page, "Accessibility"));
            game.Poke(Button(page, "Ride vignette High"));
            game.Poke(Button(page, "Moving vignette On"));
            game.Poke(Button(page, "Controls"));
            game.Poke(Button(page, "Turning Smooth"));
            game.Poke(Button(page, "Audio"));
            game.Poke(Button(page, "Music Down"));
            game.Poke(Button(page, "Sound effects Down"));
            // One step down from the default music volume reads 60% and is stored as 6, which is
            // checked after the restart.
            Assert.Equal("60%", page.GetComponentsInChildren<TextMeshPro>().First(t => t.name == "Music Value").text);
            game.Poke(Button(page, "Advanced"));
            game.Poke(Button(page, "Track limits Off"));
            game.Poke(Button(page, "Track smoothing Off"));
            Assert.False(s.builder.Smoothing);
            // Turning track limits off drops the constraint on wooden track at once, before any
            // restart.
            Assert.False(CoasterTypes.Rule(CoasterType.Wooden, SegmentType.Track).Constrained);

            // Restart builds a new scene in the same data folder, so every check below reads the
            // values back from storage; s must be taken again from the new scene.
            game.Restart();
            s = game.Scene;
            Assert.Equal(3, PlayerPrefs.GetInt("Settings.RideVignette"));
            Assert.Equal(6, PlayerPrefs.GetInt("Settings.MusicVolume"));
            Assert.True(s.vignette.gameObject.activeSelf);
            Assert.True(s.vignette.locomotionVignetteProviders[0].enabled);
            Assert.Equal(TurnStyle.Smooth, GameSettings.Turn);
            Assert.True(s.settingsApplier.turnController.smoothTurnEnabled);
            // The step down in sound effects shows in AudioListener.volume as 0.9, compared to
            // three decimal places.
            Assert.Equal(0.9f, AudioListener.volume, 3);
            Assert.False(CoasterTypes.Rule(CoasterType.Wooden, SegmentType.Track).Constrained);

            OpenMenu(game);
            game.Poke(Button(Page(game, "Main"), "Settings"));
            page = Page(game, "Settings");
            game.Poke(Button(page, "Controls"));
            // Snap 45° turns smooth turning off; Snap 90° then sets the snap provider's turn
            // amount.
            game.Poke(Button(page, "Turning Snap 45°"));
            Assert.Equal(TurnStyle.Snap45, GameSettings.Turn);
            Assert.False(s.settingsApplier.turnController.smoothTurnEnabled);
            game.Poke(Button(page, "Turning Snap 90°"));
            Assert.Equal(90f, s.snapTurn.turnAmount);

            game.Poke(Button(page, "Advanced"));
            // Reset deletes the stored turn key instead of writing a default, and puts the turn
            // amount, the vignette, the volume and the track rules back.
            game.Poke(Button(page, "Reset to defaults"));
            Assert.False(PlayerPrefs.HasKey("Settings.Turn"));
            Assert.Equal(45f, s.snapTurn.turnAmount);
            Assert.False(s.vignette.locomotionVignetteProviders[0].enabled);
            Assert.Equal(1f, AudioListener.volume);
            Assert.True(CoasterTypes.Rule(CoasterType.Wooden, SegmentType.Track).Constrained);
        }

        [Fact]
        public void APokeThatChangesThePagePressesNothingOnTheNewPage()
        {
            using var game = new Game();
            // A stored music volume of 6, set before the menu opens, reveals whether an Audio
            // button got pressed by mistake.
            PlayerPrefs.SetInt("Settings.MusicVolume", 6);
            OpenMenu(game);
            game.Poke(Button(Page(game, "Main"), "Settings"));
            var page = Page(game, "Settings");
            // Advanced then Back brings the main page back; after the next Settings poke, the
            // Settings page must be shown and the volume must still be 6, so the poke that
            // switched pages pressed nothing on the new page.
            game.Poke(Button(page, "Advanced"));
            game.Poke(Button(page, "Back"));
            game.Poke(Button(Page(game, "Main"), "Settings"));
            Assert.True(page.gameObject.activeSelf);
            Assert.Equal(6, PlayerPrefs.GetInt("Settings.MusicVolume"));
        }

        [Fact]
        public void CreditsOpenFromTheMainPageAndBackReturns()
        {
            using var game = new Game();
            OpenMenu(game);
            // Credits replaces the main page instead of showing over it, and Back swaps them
            // again.
            game.Poke(Button(Page(game, "Main"), "Credits"));
            var credits = Page(game, "Credits");
            Assert.True(credits.gameObject.activeSelf);
            Assert.False(Page(game, "Main").gameObject.activeSelf);
            game.Poke(Button(credits, "Back"));
            Assert.True(Page(game, "Main").gameObject.activeSelf);
            Assert.False(credits.gameObject.activeSelf);
        }

        [Fact]
        public void TheDebugPageSwitchesItsToolsAndLoadsAClosedTestTrack()
        {
            using var game = new Game();
            var s = game.Scene;
            OpenMenu(game);
            game.Poke(Button(Page(game, "Main"), "Debug"));
            var debug = s.debugPanel.transform;
            Assert.True(debug.gameObject.activeInHierarchy);

            // Slow motion leaves Time.timeScale at 0 while the menu is open; its 0.25 shows in the
            // stats line and takes effect on resume, which the last assert checks.
            game.Poke(Button(debug, "Slow motion"));
            Assert.Equal(0f, Time.timeScale);

            game.Poke(Button(debug, "Load steel test track"));
            Assert.True(s.builder.closed);
            Assert.Equal(CoasterType.Steel, s.builder.coasterType);
            // The stats line counts the loaded pieces and must not report zero track triangles.
            Assert.Contains("Track: " + s.builder.anchors.Count + " pieces", Text(debug, "Stats"));
            Assert.Contains("play speed 0.25", Text(debug, "Stats"));
            Assert.DoesNotContain("Triangles: track 0.0k", Text(debug, "Stats"));
            game.Poke(Button(debug, "Load wooden test track"));
            Assert.True(s.builder.closed);
            Assert.Equal(CoasterType.Wooden, s.builder.coasterType);
            game.Poke(Button(debug, "Clear track"));
            Assert.Empty(s.builder.anchors);
            Assert.False(s.builder.closed);

            // Moving the rig sideways gives Return to spawn something to undo; only the head's
            // horizontal distance to the spawn point is checked, within 0.01.
            s.rig.transform.position += new Vector3(3f, 0f, 2f);
            game.Poke(Button(debug, "Return to spawn"));
            Vector3 head = s.head.transform.position;
            Assert.True(new Vector2(head.x - s.spawnPoint.position.x, head.z - s.spawnPoint.position.z).magnitude < 0.01f);

            game.Poke(Button(debug, "Supports"));
            Assert.False(s.supports.enabled);
            game.Poke(Button(debug, "Realtime shadows"));
            Assert.Equal(LightShadows.None, s.sun.shadows);
            game.Poke(Button(debug, "Render scale"));
            Assert.Equal(1.2f, XRSettings.eyeTextureResolutionScale);

            game.Poke(Button(debug, "Back"));
            Assert.True(Page(game, "Main").gameObject.activeSelf);
            // Escape from the main page resumes at the slow-motion speed set above.
            game.Tap(Keyboard.current["escape"]);
            Assert.Equal(0.25f, Time.timeScale);
        }

        // ---------- rules and error paths ----------

        static void LoadRow(Game game, string name)
        {
            // Opens the menu, picks a save on the Load page by its name and loads it, leaving the
            // outcome for the caller to check.
            OpenMenu(game);
            game.Poke(Button(Page(game, "Main"), "Load"));
            var load = Page(game, "Load");
            // Rows are named Save 1 to Save 6 by position, so the row is found by its bold name
            // among the shown rows; First throws if no shown row has that name.
            var row = load.GetComponentsInChildren<TrackEndButton>().First(b => b.name.StartsWith("Save ")
                && b.transform.Find("Label").GetComponent<TextMeshPro>().text.StartsWith("<b>" + name + "</b>"));
            game.Poke(Button(load, row.name));
            game.Poke(Button(load, "Load"));
        }

        [Fact]
        public void LoadingATerrainReplacesTheGroundAndKeepsTheCoaster()
        {
            using var game = new Game();
            var s = game.Scene;
            float[] ground = Heights(s.terrain);
            // The ground is saved as a terrain named Hills before the clear, so loading Hills
            // should bring these heights back.
            CoasterFiles.WriteScenery(ScenerySave.Capture(s.terrain, "Hills"));
            s.terrain.Clear();
            Assert.NotEqual(ground, Heights(s.terrain));
            // Two segments added after the save show that a terrain load leaves the coaster as it
            // is.
            s.builder.AddSegment();
            s.builder.AddSegment();

            LoadRow(game, "Hills");
            Assert.False(PauseMenu.IsOpen);
            Assert.Equal(ground, Heights(s.terrain));
            Assert.Equal(2, s.builder.anchors.Count);
        }

        [Fact]
        public void AWorldWhoseTerrainCantBeReadSaysWhyAndLeavesTheWorldAlone()
        {
            using var game = new Game();
            var s = game.Scene;
            Directory.CreateDirectory(CoasterFiles.Folder);
            // Builds a world archive by hand: a readable coaster entry and a scenery entry whose
            // format 99 the game refuses as newer.
            using (var zip = ZipFile.Open(Saved("Future.cca"), ZipArchiveMode.Create))
            {
                using (var w = new StreamWriter(zip.CreateEntry("Future.ccc").Open())) w.Write(JsonUtility.ToJson(CoasterSave.Capture(s.builder, "Future")));
                using (var w = new StreamWriter(zip.CreateEntry("Future.ccs").Open())) w.Write("{\"format\":99}");
            }
            // The segment added after the capture makes a partial load visible: a single anchor
            // afterwards means the coaster wasn't replaced either.
            s.builder.AddSegment();
            float[] ground = Heights(s.terrain);

            LoadRow(game, "Future");
            Assert.True(PauseMenu.IsOpen);
            Assert.Equal("Couldn't load \"Future\": its scenery was saved by a newer version of the game", Text(Page(game, "Main"), "Status"));
            Assert.Single(s.builder.anchors);
            Assert.Equal(ground, Heights(s.terrain));
        }

        /// <summary>
        /// Each case writes one bad file: text that isn't a ZIP under .cca, a ZIP holding only a
        /// .ccs entry, and a coaster whose format 9 is newer than the game reads. Read must return
        /// null with a reason, and List must leave the file out.
        /// </summary>
        [Theory]
        [InlineData("Bad.cca", null, null)]                                   // not a ZIP at all
        [InlineData("Empty.cca", "Empty.ccs", "has no coaster in it")]
        [InlineData("Newer.ccc", "{\"format\":9,\"station\":{},\"track\":{}}", "was saved by a newer version of the game")]
        public void AFileThatIsNotACoasterIsLeftOutOfTheListAndReadSaysWhy(string file, string content, string why)
        {
            using var game = new Game(build: false);
            Directory.CreateDirectory(CoasterFiles.Folder);
            if (file == "Empty.cca")
                using (var zip = ZipFile.Open(Saved(file), ZipArchiveMode.Create)) zip.CreateEntry(content);
            else
                File.WriteAllText(Saved(file), content ?? "not a zip");

            Assert.Null(CoasterFiles.Read(Saved(file), out string error));
            // The not-a-ZIP case passes no expected text, so it requires only a non-empty error.
            if (why != null) Assert.Equal(why, error);
            else Assert.False(string.IsNullOrEmpty(error));
            Assert.DoesNotContain(CoasterFiles.List(), e => e.path == Saved(file));
        }

        [Fact]
        public void ASaveKeepsItsFileStemAcrossCaseAndKindWhileANewNameTakesAFreeOne()
        {
            using var game = new Game(build: false);
            var loop = new CoasterSave { name = "Loop", saved = System.DateTime.UtcNow.ToString("o") };
            // A first save takes its name as its stem, giving Loop.ccc.
            Assert.Equal(Saved("Loop.ccc"), CoasterFiles.Write(loop));
            loop.name = "LOOP";
            // Renaming to LOOP and adding scenery keeps the stem Loop, and the .cca file replaces
            // Loop.ccc, which is deleted.
            Assert.Equal(Saved("Loop.cca"), CoasterFiles.Write(loop, new ScenerySave()));
            Assert.False(File.Exists(Saved("Loop.ccc")));
            // Terrains have names of their own; unsafe characters become "_", and a taken stem gets a number.
            Assert.Equal(Saved("Loop.ccs"), CoasterFiles.WriteScenery(new ScenerySave { name = "Loop" }));
            // Both / and ? become _, so "a/b?" and "a?b/" share the stem a_b_ and the second one
            // gets " (2)".
            Assert.Equal(Saved("a_b_.ccc"), CoasterFiles.Write(new CoasterSave { name = "a/b?" }));
            Assert.Equal(Saved("a_b_ (2).ccc"), CoasterFiles.Write(new CoasterSave { name = "a?b/" }));
            // The four user files are Loop.cca, Loop.ccs, a_b_.ccc and a_b_ (2).ccc; bundled
            // entries are left out of the count.
            Assert.Equal(4, CoasterFiles.List().Count(e => !e.bundled));
        }

        [Fact]
        public void ABundledTerrainNameIsRefusedForATerrainUnderAnyCaseOrSpacing()
        {
            using var game = new Game(build: false);
            // Case and the spaces around the name are ignored when matching the bundled name, and
            // the refusal throws before any file is made.
            Assert.Throws<System.InvalidOperationException>(() => CoasterFiles.WriteScenery(new ScenerySave { name = " meadow " }));
            Assert.False(Directory.Exists(CoasterFiles.Folder) && Directory.GetFiles(CoasterFiles.Folder).Length > 0);
        }

        [Fact]
        public void AnOldCoasterFileWhoseNameIsTakenIsRenamedWithANumber()
        {
            using var game = new Game(build: false);
            CoasterFiles.Write(new CoasterSave { name = "Loop" });
            // An old .coaster file whose stem Loop is taken by Loop.ccc is converted during
            // listing into Loop (2).ccc, keeping its own name, and the .coaster file is removed.
            File.WriteAllText(Saved("Loop.coaster"), JsonUtility.ToJson(new CoasterSave { name = "Old loop" }));
            Assert.Contains(CoasterFiles.List(), e => e.Name == "Old loop" && e.path == Saved("Loop (2).ccc"));
            Assert.False(File.Exists(Saved("Loop.coaster")));
        }

        [Fact]
        public void StoredSettingsOutOfRangeOrFromAnOlderVersionStartTheGameSafely()
        {
            using var game = new Game(build: false);
            // Turn 9 and RideVignette 7 are out of range, and Settings.Volume is the single-volume
            // key from before music had its own; Save writes them before Restart reads them.
            PlayerPrefs.SetInt("Settings.Turn", 9);
            PlayerPrefs.SetInt("Settings.RideVignette", 7);
            PlayerPrefs.SetInt("Settings.Volume", 4);   // the one volume before music had its own
            PlayerPrefs.Save();
            game.Restart();
            // The out-of-range turn ends with smooth turning on, the vignette comes back as 3, and
            // the old volume 4 becomes 0.4.
            Assert.True(game.Scene.settingsApplier.turnController.smoothTurnEnabled);
            Assert.Equal(3, GameSettings.RideVignette);
            Assert.Equal(0.4f, AudioListener.volume, 3);
        }
    }
}
