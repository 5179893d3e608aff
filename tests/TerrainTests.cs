/*
 * Drives terrain mode through simulated controller and keyboard input, then checks the terrain,
 * brush, tool panel and mode note. Each test gets its Game from Start, which runs a tenth of a
 * second so the scene is ready. Most tests then turn terrain mode on with the right hand's
 * secondary button or Tab before acting. A stroke holds the trigger while pointing at a ground
 * point, and a single action taps it. Panel buttons are reached by poking world points worked out
 * from each item's local position. Heights, the hill and the hollow all assume the start ground
 * described above k_Flat.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace BrameNix.CoasterCreator.Tests
{
    /// Terrain mode: switching edit modes, sculpting, paint, water, undo, reset and the ground the game starts on.
    public class TerrainTests
    {
        // Meadow.json: a hill near (12, 14), a hollow near (-13, 6), flat ground at 0 elsewhere.
        static readonly Vector3 k_Flat = new Vector3(2f, 0f, 5f);

        [Fact]
        public void BOrTabSwitchesTheEditModeAndNamesItButNotWhilePausedOrRiding()
        {
            using var game = Start();
            game.Tap(Game.RightHand.secondaryButton);
            Assert.Equal(EditMode.Terrain, EditModes.Current);
            Assert.StartsWith("Terrain editing", Note(game).text);
            Assert.True(Note(game).gameObject.activeSelf);
            // Tab does the same toggle from the keyboard, here going back from terrain to coaster.
            game.Tap(Keyboard.current["tab"]);
            Assert.Equal(EditMode.Coaster, EditModes.Current);
            Assert.StartsWith("Coaster editing", Note(game).text);

            // Escape opens the pause menu. A Tab while it is open must leave the mode unchanged,
            // and a second Escape closes the menu.
            game.Tap(Keyboard.current["escape"]);
            Assert.True(PauseMenu.IsOpen);
            game.Tap(Keyboard.current["tab"]);
            Assert.Equal(EditMode.Coaster, EditModes.Current);
            game.Tap(Keyboard.current["escape"]);
            Assert.False(PauseMenu.IsOpen);

            // The ride needs one step before IsRiding reports true. While riding, the secondary
            // button must not switch modes.
            game.Scene.ride.RideFromStation();
            game.Step();
            Assert.True(game.Scene.ride.IsRiding);
            game.Tap(Game.RightHand.secondaryButton);
            Assert.Equal(EditMode.Coaster, EditModes.Current);
        }

        [Fact]
        public void BelowAFifthOfNormalSizeEditingIsOffEverywhereUntilGrownBack()
        {
            using var game = Start();
            game.Tap(Game.RightHand.secondaryButton);
            // Shrinks the player to 0.15 of normal size. Two steps let EditModes, the note and the
            // panel react before they are checked.
            game.Scene.height.ApplyScale(0.15f);
            game.Step(2);
            Assert.False(EditModes.CanEdit);
            Assert.StartsWith("Editing is off at this size", Note(game).text);
            Assert.False(game.Scene.terrainToolPanel.IsShowing);
            // Pressing the mode switch while small must not turn coaster editing on, and the note
            // keeps explaining why.
            game.Tap(Game.RightHand.secondaryButton);
            Assert.False(game.Scene.builder.Editing);
            Assert.StartsWith("Editing is off at this size", Note(game).text);

            // Growing back to 1 restores editing, and the note and builder show that coaster
            // editing is what comes back.
            game.Scene.height.ApplyScale(1f);
            game.Step(2);
            Assert.True(EditModes.CanEdit);
            Assert.StartsWith("Coaster editing", Note(game).text);
            Assert.True(game.Scene.builder.Editing);
        }

        /// <summary>
        /// Push, pull and smooth act on flat ground at (2, 5). The flatten tools act on the hill's
        /// slope at (12, 11), where uneven ground gives them something to level.
        /// </summary>
        [Theory]
        [InlineData(TerrainTool.Push, 2f, 5f)]
        [InlineData(TerrainTool.Pull, 2f, 5f)]
        [InlineData(TerrainTool.FlattenHorizon, 12f, 11f)]
        [InlineData(TerrainTool.FlattenSurface, 12f, 11f)]
        [InlineData(TerrainTool.Smooth, 2f, 5f)]
        public void HoldingTheTriggerOnTheGroundShapesItWithEachTool(TerrainTool tool, float x, float z)
        {
            using var game = Start();
            var terrain = game.Scene.terrain;
            game.Tap(Game.RightHand.secondaryButton);
            game.Scene.brush.tool = tool;
            // Smooth has nothing to do on flat ground, so a one-second pull first raises a steep
            // bump. EndStroke closes that stroke before the baseline version is read.
            if (tool == TerrainTool.Smooth)
            {
                // A steep little bump to smooth away.
                terrain.Apply(TerrainTool.Pull, new Vector3(x, 0f, z), 1f, 1f, GroundType.Grass, 1f);
                terrain.EndStroke();
            }
            // The aim point lies on the current surface at (x, z).
            var start = new Vector3(x, terrain.HeightAt(x, z), z);
            // The normal, sampled over half the brush radius, defines the plane that
            // FlattenSurface should level onto.
            var normal = terrain.NormalAt(start, game.Scene.brush.radius * 0.5f);
            // How far the ground under the brush is from where the tool takes it.
            float Off(float px, float pz) => terrain.HeightAt(px, pz) - (tool switch
            {
                TerrainTool.FlattenHorizon => start.y,
                TerrainTool.FlattenSurface => start.y - (normal.x * (px - x) + normal.z * (pz - z)) / normal.y,
                _ => 0f,
            });
            // Push, pull and smooth are judged by the height at the centre. The flatten tools are
            // judged by the summed distance from their target at three points 0.6 m around it,
            // which should shrink. For FlattenSurface the target is the plane through start: y =
            // start.y − (nx·dx + nz·dz)/ny. For example, a normal of (0.1, 0.99, 0) with dx = 1
            // puts the target about 0.101 below start.y.
            float Measure() => tool == TerrainTool.Push || tool == TerrainTool.Pull || tool == TerrainTool.Smooth
                ? terrain.HeightAt(x, z)
                : Mathf.Abs(Off(x, z - 0.6f)) + Mathf.Abs(Off(x, z + 0.6f)) + Mathf.Abs(Off(x - 0.6f, z));
            float before = Measure();
            // Sum of the vertex heights of the chunk mesh under the point, to show later that the
            // mesh was rebuilt.
            var chunk = ChunkMesh(game, x, z).vertices.Sum(v => v.y);
            // One held stroke, however many frames it spans, must add exactly one terrain version
            // and must refresh the supports.
            int version = terrain.Version, supports = game.Scene.supports.Version;

            // The ray grazes the bump's top from the hand, so it is aimed at its near side.
            Stroke(game, tool == TerrainTool.Smooth ? start + Vector3.down * 0.1f : start, 1f);
            float after = Measure();
            // Pull must raise the centre by more than 0.1. Every other tool must lower its measure
            // by more than 0.05.
            if (tool == TerrainTool.Pull) Assert.True(after > before + 0.1f, $"{before} -> {after}");
            else Assert.True(after < before - 0.05f, $"{before} -> {after}");
            Assert.NotEqual(chunk, ChunkMesh(game, x, z).vertices.Sum(v => v.y));
            Assert.Equal(version + 1, terrain.Version);
            Assert.True(terrain.CanUndo);
            Assert.True(game.Scene.supports.Version > supports);
        }

        [Fact]
        public void PaintingWithAGroundSwatchColoursTheVoxelsAndTheChunkMesh()
        {
            using var game = Start();
            game.Tap(Game.RightHand.secondaryButton);
            // Poking a ground swatch also switches the brush tool to Paint.
            game.Poke(Spot(game, "Sand"));
            Assert.Equal(TerrainTool.Paint, game.Scene.brush.tool);
            // Before painting, no vertex colour in the chunk has any green, which is where sand
            // shows later.
            Assert.DoesNotContain(ChunkMesh(game, k_Flat.x, k_Flat.z).colors32, c => c.g > 0);

            Stroke(game, k_Flat, 1f);
            // Sand is paint channel 1 of the voxel just under the surface at the brush's centre.
            var t = game.Scene.terrain;
            // Index of the painted voxel. The row index from z is multiplied by Resolution and the
            // column index from x is added; that sum is multiplied by Layers, and the layer one
            // Spacing below 0 is added. The +25 moves world coordinates onto grid indices. For
            // example, with Spacing 0.5 and heightLimits.x of −3, the point (2, 5) gives column
            // 54, row 60 and layer round((−0.5 + 3) / 0.5) = 5.
            int voxel = ((Mathf.RoundToInt((k_Flat.z + 25f) / t.Spacing) * t.Resolution + Mathf.RoundToInt((k_Flat.x + 25f) / t.Spacing)) * t.Layers)
                        + Mathf.RoundToInt((-t.Spacing - t.heightLimits.x) / t.Spacing);
            // Capture's voxelPaint is base64 gzip text. Unpacked, it has four bytes per voxel, one
            // for each paint channel.
            var paint = Unpack(t.Capture().voxelPaint);
            // Channel 1 must be strongly set, and channel 2 must stay zero.
            Assert.True(paint[voxel * 4 + 1] > 200, $"sand {paint[voxel * 4 + 1]}");
            Assert.Equal(0, paint[voxel * 4 + 2]);
            Assert.Contains(ChunkMesh(game, k_Flat.x, k_Flat.z).colors32, c => c.g > 200);
            // Painting leaves the height at 0 to two decimals.
            Assert.Equal(0f, t.HeightAt(k_Flat.x, k_Flat.z), 2);
        }

        [Fact]
        public void PokingTheToolPanelSetsTheBrushAndThePanelShowsIt()
        {
            using var game = Start();
            var brush = game.Scene.brush;
            var panel = game.Scene.terrainToolPanel;
            // The panel stays hidden in coaster mode and shows once terrain mode is on.
            Assert.False(panel.IsShowing);
            game.Tap(Game.RightHand.secondaryButton);
            Assert.True(panel.IsShowing);

            game.Poke(Spot(game, "Push"));
            Assert.Equal(TerrainTool.Push, brush.tool);
            // The selected tool's name is wrapped in markup tags in the title, hence the '>Push<'
            // match.
            Assert.Contains(">Push<", Text(panel, "Title"));
            // The selected button's face gets the accent material, and the other buttons keep the
            // plain button material.
            Assert.Same(panel.accentMaterial, Item(panel, "Push").Find("Face").GetComponent<Renderer>().sharedMaterial);
            Assert.Same(panel.buttonMaterial, Item(panel, "Pull").Find("Face").GetComponent<Renderer>().sharedMaterial);
            game.Poke(Spot(game, "Flatten to surface"));
            Assert.Equal(TerrainTool.FlattenSurface, brush.tool);
            Assert.Contains("Flatten to surface", Text(panel, "Title"));

            // A bar poked at t = 1 sets its maximum. Radius 5 is labelled '160 m', so the label is
            // not the raw radius.
            game.Poke(Spot(game, "Size Bar", 1f));
            Assert.Equal(5f, brush.radius, 3);
            Assert.Equal("160 m", Text(panel, "Size Value"));
            // The far-left end of the strength bar gives 0.05, shown as 5%.
            game.Poke(Spot(game, "Strength Bar", 0f));
            Assert.Equal(0.05f, brush.strength, 3);
            Assert.Equal("5%", Text(panel, "Strength Value"));

            game.Poke(Spot(game, "Rock"));
            Assert.Equal(GroundType.Rock, brush.paint);
            Assert.Equal(TerrainTool.Paint, brush.tool);
            Assert.Contains("Paint: Rock", Text(panel, "Title"));

            // The Water button swaps the ground swatches for water swatches: Rock hides and
            // Tropical Water appears.
            game.Poke(Spot(game, "Water"));
            Assert.False(Item(panel, "Rock").gameObject.activeSelf);
            Assert.True(Item(panel, "Tropical Water").gameObject.activeSelf);
            game.Poke(Spot(game, "Tropical Water"));
            Assert.Equal(WaterType.Tropical, brush.water);
            Assert.Contains("Water: Tropical", Text(panel, "Title"));
        }

        [Fact]
        public void TheWaterToolFillsAHollowToWhereItPointsDrainsALakeAndSaysWhyItCannot()
        {
            using var game = Start();
            var terrain = game.Scene.terrain;
            game.Tap(Game.RightHand.secondaryButton);
            game.Scene.brush.tool = TerrainTool.Water;
            // Moves the rig onto the hollow's floor so the controller points at the hollow from
            // close by.
            StandAt(game, -13f, 5.7f);

            // A point on the hollow's wall at about −0.4. Pulling the trigger there fills the
            // hollow up to that point's height.
            var side = HollowSide(terrain, -0.4f);
            PullTrigger(game, side);
            // The water lies at the height of the point pulled on, to one decimal, and has the
            // Clear type.
            Assert.True(terrain.TryGetWater(new Vector3(-13f, -1f, 6f), out float level, out var type));
            Assert.Equal(side.y, level, 1);
            Assert.Equal(WaterType.Clear, type);
            Assert.True(WaterMesh(game).GetIndexCount(0) > 0);

            // Pointing at the ground under the lake drains it and empties the water mesh.
            PullTrigger(game, new Vector3(-13f, terrain.HeightAt(-13f, 6f), 6f));
            Assert.False(terrain.HasWater);
            Assert.Equal(0u, WaterMesh(game).GetIndexCount(0));

            // From flat ground there is nothing to fill. On the hill's slope the water would
            // spread over the whole world. Both are refused with a note and leave no water.
            StandAt(game, 0f, -1f);
            PullTrigger(game, k_Flat);
            Assert.StartsWith("Nothing to fill here", Note(game).text);
            PullTrigger(game, new Vector3(12f, terrain.HeightAt(12f, 11f), 11f));
            Assert.StartsWith("The water would flood the world", Note(game).text);
            Assert.False(terrain.HasWater);
        }

        [Fact]
        public void TheUndoButtonTakesBackTheLastLakeThenTheLastStrokeAndIsGreyWithNothingLeft()
        {
            using var game = Start();
            var terrain = game.Scene.terrain;
            var panel = game.Scene.terrainToolPanel;
            game.Tap(Game.RightHand.secondaryButton);
            // The Undo face uses the panel material while there is nothing to undo, and the button
            // material once there is.
            var undoFace = Item(panel, "Undo").Find("Face").GetComponent<Renderer>();
            Assert.Same(panel.panelMaterial, undoFace.sharedMaterial);

            Stroke(game, k_Flat, 1f);
            float raised = terrain.HeightAt(k_Flat.x, k_Flat.z);
            Assert.True(raised > 0.1f);
            // The lake is added after the stroke, so the first undo must take the lake back first.
            Assert.Equal(WaterResult.Filled, terrain.AddWater(HollowSide(terrain, -0.4f)));
            // One step lets the panel restyle the Undo button.
            game.Step();
            Assert.Same(panel.buttonMaterial, undoFace.sharedMaterial);

            int version = terrain.Version;
            game.Poke(Spot(game, "Undo"));
            Assert.False(terrain.HasWater);
            // The first undo removes only the lake, and the raised height stays to four decimals.
            Assert.Equal(raised, terrain.HeightAt(k_Flat.x, k_Flat.z), 4);
            game.Poke(Spot(game, "Undo"));
            Assert.Equal(0f, terrain.HeightAt(k_Flat.x, k_Flat.z), 2);
            // Undo advances Version rather than restoring the older number.
            Assert.True(terrain.Version > version);
            Assert.Same(panel.panelMaterial, undoFace.sharedMaterial);
        }

        [Fact]
        public void ResetAllPressedTwiceFlattensAndDriesTheGroundAndCanBeUndone()
        {
            using var game = Start();
            var terrain = game.Scene.terrain;
            var panel = game.Scene.terrainToolPanel;
            game.Tap(Game.RightHand.secondaryButton);
            // Water is added so the test can see the reset drain it as well.
            terrain.AddWater(HollowSide(terrain, -0.4f));

            // The first press only arms the reset: the label asks for confirmation, and the hill
            // at (12, 14) is still higher than 3.
            game.Poke(Spot(game, "Reset"));
            Assert.Equal("Sure? Press again", Text(panel, "Reset/Label"));
            Assert.True(terrain.HeightAt(12f, 14f) > 3f);
            // One second is shorter than the 3.2 s after which the lapse test finds the
            // confirmation gone, so the second press goes through.
            game.Run(1f);
            game.Poke(Spot(game, "Reset"));
            Assert.Equal("Reset all", Text(panel, "Reset/Label"));
            Assert.True(terrain.IsDefault);
            Assert.False(terrain.HasWater);
            Assert.Equal(0f, terrain.HeightAt(12f, 14f), 3);
            Assert.Equal(0f, terrain.HeightAt(-13f, 6f), 3);

            // The whole reset is a single undo step, so one undo brings back both the hill and the
            // lake.
            game.Poke(Spot(game, "Undo"));
            Assert.True(terrain.HeightAt(12f, 14f) > 3f);
            Assert.True(terrain.HasWater);
        }

        [Fact]
        public void TheGameStartsOnTheGroundThatComesWithItDrawnWithItsHillsAndHollows()
        {
            using var game = Start();
            var terrain = game.Scene.terrain;
            // The start ground is loaded, so the terrain is not default and its chunk meshes have
            // vertices above 1 and below −1.
            Assert.False(terrain.IsDefault);
            var ground = terrain.GetComponentsInChildren<MeshFilter>().SelectMany(f => f.sharedMesh.vertices).ToList();
            Assert.Contains(ground, v => v.y > 1f);
            Assert.Contains(ground, v => v.y < -1f);
            // Loading the start ground does not create an undo step.
            Assert.False(terrain.CanUndo);
            Assert.Empty(EngineLoop.Errors);
        }

        // --- Rules and branches ---

        [Theory]
        [InlineData("{\"terrain\": {\"size\": 50, \"resolution\": ")]
        [InlineData("{\"terrain\": {\"size\": 50, \"resolution\": 11, \"layers\": 19, \"minHeight\": -3, \"maxHeight\": 6, \"density\": \"H4sIALpHH2sC/2NggAAAad8iZQgAAAA=\"}}")]
        public void ABrokenStartTerrainIsLoggedAndTheGroundStartsFlat(string json)
        {
            // The first case cuts the JSON off mid-field, and the second is complete JSON. Each
            // must raise exactly one exception and leave flat ground.
            using var game = Start();
            // The holder starts inactive so that size, cells, chunkCells and startTerrain are all
            // set before the component runs. The start data is read when SetActive(true) is
            // called.
            var holder = new GameObject("Broken Terrain");
            holder.SetActive(false);
            var terrain = holder.AddComponent<CoasterTerrain>();
            terrain.size = 10f;
            terrain.cells = 20;
            terrain.chunkCells = 10;
            terrain.startTerrain = new TextAsset(json);
            holder.SetActive(true);
            // The expected exception is cleared so it does not fail later checks that expect the
            // list to be empty.
            Assert.Single(EngineLoop.Exceptions);
            EngineLoop.Exceptions.Clear();
            Assert.True(terrain.IsDefault);
            Assert.Equal(0f, terrain.HeightAt(0f, 0f), 3);
        }

        [Fact]
        public void OnlyTheLastUndoStepsAreKeptAndFlatGroundAddsNoResetStep()
        {
            using var game = Start();
            var terrain = game.Scene.terrain;
            // Only two undo steps are kept. The first ResetAll on the hilly ground adds one step,
            // and the second ResetAll on ground that is already flat must add none.
            terrain.undoSteps = 2;
            terrain.ResetAll();
            terrain.ResetAll();
            for (int i = 0; i < 3; i++)
            {
                // Pulls at x = 0, 5 and 10. Each is closed with EndStroke, so each is its own undo
                // step.
                terrain.Apply(TerrainTool.Pull, new Vector3(i * 5f, 0f, 5f), 1f, 1f, GroundType.Grass, 0.5f);
                terrain.EndStroke();
            }
            // Trace: reset, then pull 0, leaves [reset, pull 0]. Pull 5 drops the reset, leaving
            // [pull 0, pull 5]. Pull 10 leaves [pull 5, pull 10]. Two undos remove pull 10 and
            // pull 5. This leaves nothing to undo, a bump at x = 0, flat ground at x = 5, and the
            // hill still reset.
            terrain.Undo();
            terrain.Undo();
            Assert.False(terrain.CanUndo);
            Assert.True(terrain.HeightAt(0f, 5f) > 0.1f);
            Assert.Equal(0f, terrain.HeightAt(5f, 5f), 3);
            Assert.True(terrain.HeightAt(12f, 14f) < 0.1f);
        }

        [Fact]
        public void TheTerrainRaycastMissesOffTheGridFromInsideTheGroundAndBeyondReach()
        {
            using var game = Start();
            var terrain = game.Scene.terrain;
            // A ray straight down from 2 m above flat ground hits at height 0.
            Assert.True(terrain.Raycast(new Ray(new Vector3(3f, 2f, 3f), Vector3.down), 10f, out var hit));
            Assert.Equal(0f, hit.y, 2);
            // At x = 30 the ray is past the grid and hits nothing.
            Assert.False(terrain.Raycast(new Ray(new Vector3(30f, 2f, 3f), Vector3.down), 10f, out _));
            // A ray that starts at −1, below the surface, misses.
            Assert.False(terrain.Raycast(new Ray(new Vector3(3f, -1f, 3f), Vector3.down), 10f, out _));
            // A reach of 1.5 stops short of the ground 2 m below.
            Assert.False(terrain.Raycast(new Ray(new Vector3(3f, 2f, 3f), Vector3.down), 1.5f, out _));
        }

        [Fact]
        public void TheResetConfirmationLapsesAfterThreeSeconds()
        {
            using var game = Start();
            var panel = game.Scene.terrainToolPanel;
            game.Tap(Game.RightHand.secondaryButton);
            game.Poke(Spot(game, "Reset"));
            // After 3.2 s the confirmation has lapsed, so the next press only arms the reset again
            // and the hill remains.
            game.Run(3.2f);
            Assert.Equal("Reset all", Text(panel, "Reset/Label"));
            game.Poke(Spot(game, "Reset"));
            Assert.True(game.Scene.terrain.HeightAt(12f, 14f) > 3f);
            Assert.Equal("Sure? Press again", Text(panel, "Reset/Label"));
        }

        [Fact]
        public void ATriggerAlreadyHeldWhenTerrainModeStartsDoesNotPour()
        {
            using var game = Start();
            var terrain = game.Scene.terrain;
            // The water tool is chosen while still in coaster mode.
            game.Scene.brush.tool = TerrainTool.Water;
            StandAt(game, -13f, 5.7f);
            game.PointAt(true, HollowSide(terrain, -0.4f));
            // The trigger is held before terrain mode starts. That held trigger must not pour,
            // even over three steps.
            Game.RightHand.triggerButton.Press();
            game.Step();
            game.Tap(Game.RightHand.secondaryButton);
            game.Step(3);
            Assert.False(terrain.HasWater);
            Game.RightHand.triggerButton.Release();
            game.Step();
            // Only a fresh press after the release pours.
            PullTrigger(game, HollowSide(terrain, -0.4f));
            Assert.True(terrain.HasWater);
        }

        // --- Helpers ---

        // The start's scene once SpawnFacing has turned the player towards the station.
        static Game Start()
        {
            var game = new Game();
            game.Run(0.1f);
            return game;
        }

        /// <summary>
        /// The mode note is a TextMeshPro child named Mode Note under the edit modes object.
        /// </summary>
        static TextMeshPro Note(Game game) => game.Scene.editModes.transform.Find("Mode Note").GetComponent<TextMeshPro>();

        static Mesh ChunkMesh(Game game, float x, float z)
        {
            var t = game.Scene.terrain;
            float chunk = t.chunkCells * t.Spacing;
            // Chunks are named by column and row. World x and z are shifted by half the size,
            // divided by the chunk width (chunkCells × Spacing) and truncated. For example, with
            // size 50 and 5 m chunks, x = 2 gives (2 + 25) / 5 = 5.4, which is column 5.
            var name = "Terrain Chunk " + (int)((x + t.size / 2) / chunk) + "," + (int)((z + t.size / 2) / chunk);
            return t.transform.Find(name).GetComponent<MeshFilter>().sharedMesh;
        }

        static void StandAt(Game game, float x, float z)
        {
            // Moves the rig straight onto the ground at (x, z); one step lets the scene follow.
            game.Scene.rig.transform.position = new Vector3(x, game.Scene.terrain.HeightAt(x, z), z);
            game.Step();
        }

        static Mesh WaterMesh(Game game) => game.Scene.terrain.transform.Find("Water").GetComponent<MeshFilter>().sharedMesh;

        // A point on the hollow's side at about this height, walking out from its bottom.
        static Vector3 HollowSide(CoasterTerrain terrain, float y)
        {
            // Walks +x from x = −13 along z = 6 in 0.05 steps to the first height at or above y.
            // It throws if no such point is found before x = −8.
            for (float x = -13f; x < -8f; x += 0.05f)
                if (terrain.HeightAt(x, 6f) >= y) return new Vector3(x, terrain.HeightAt(x, 6f), 6f);
            throw new InvalidOperationException("no hollow");
        }

        static void Stroke(Game game, Vector3 at, float seconds)
        {
            // Holds the trigger for the given seconds while pointing. The two steps after release
            // let the game handle the release before the caller measures.
            game.PointAt(true, at);
            Game.RightHand.triggerButton.Press();
            game.Run(seconds);
            Game.RightHand.triggerButton.Release();
            game.Step(2);
        }

        static void PullTrigger(Game game, Vector3 at)
        {
            game.PointAt(true, at);
            // A tap presses and releases the trigger, which fires one-off actions such as the
            // water tool.
            game.Tap(Game.RightHand.triggerButton);
        }

        /// <summary>
        /// Panel items are looked up by name under the panel's Content child.
        /// </summary>
        static Transform Item(TerrainToolPanel panel, string name) => panel.transform.Find("Content/" + name);

        static string Text(TerrainToolPanel panel, string name) => Item(panel, name).GetComponent<TextMeshPro>().text;

        // Touches a panel button (or a slider bar at t of its length) with the right poke tip, then lifts it off.
        /// A spot on a terrain tool: a button's centre, or a bar at fraction t of its length.
        static Vector3 Spot(Game game, string name, float t = 0.5f)
        {
            var item = Item(game.Scene.terrainToolPanel, name);
            // Bars are stretched along local x, so fraction t maps to localPosition.x + (t − 0.5)
            // × localScale.x. For example, t = 1 with a scale of 0.4 lands 0.2 right of centre.
            // Other items use their centre, and z is 0 so the point lies on the panel's plane.
            var local = new Vector3(item.localPosition.x + (name.EndsWith(" Bar") ? (t - 0.5f) * item.localScale.x : 0f), item.localPosition.y, 0f);
            return game.Scene.terrainToolPanel.transform.TransformPoint(local);
        }

        static byte[] Unpack(string text)
        {
            // Reverses the base64-then-gzip packing of captured terrain data.
            using var zip = new GZipStream(new MemoryStream(Convert.FromBase64String(text)), CompressionMode.Decompress);
            using var output = new MemoryStream();
            zip.CopyTo(output);
            return output.ToArray();
        }
    }
}
