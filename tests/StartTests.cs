/*
 * Boots a game, runs two simulated seconds, and checks that the main camera is the rig head,
 * coaster editing is on and no errors were logged.
 */
using UnityEngine;
using Xunit;

namespace BrameNix.CoasterCreator.Tests
{
    public class StartTests
    {
        [Fact]
        public void TheStartBuildsTheSceneAndRunsItWithoutErrors()
        {
            using var game = new Game();
            game.Run(2f);
            Assert.Same(game.Scene.head, Camera.main);
            Assert.Equal(EditMode.Coaster, EditModes.Current);
            Assert.True(game.Scene.builder.Editing);
            Assert.Empty(EngineLoop.Errors);
        }
    }
}
