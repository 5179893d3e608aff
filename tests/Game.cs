using System;
using System.IO;
using BrameNix.CoasterCreator.Example;
using UnityEngine;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.XR;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrameNix.CoasterCreator.Tests
{
    /// <summary>
    /// A fresh game for one test: the start's scene in an empty engine, with saves and settings in a
    /// temporary folder. Every frame fails the test if the game threw.
    /// </summary>
    public sealed class Game : IDisposable
    {
        public readonly string DataPath = Path.Combine(Path.GetTempPath(), "coaster-tests", Guid.NewGuid().ToString("N"));
        public CoasterScene Scene;

        public Game(bool build = true)
        {
            Directory.CreateDirectory(DataPath);
            Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", DataPath);
            EngineLoop.Reset();
            if (build) Restart();
        }

        /// Builds the scene again in the same data folder, as a new session of the game.
        public void Restart()
        {
            EngineLoop.Reset();
            Scene = CoasterScene.Build();
            Step();
        }

        public void Step(int frames = 1)
        {
            for (int i = 0; i < frames; i++)
            {
                EngineLoop.Step();
                if (EngineLoop.Exceptions.Count > 0)
                    throw new Exception("The game threw", EngineLoop.Exceptions[0]);
            }
        }

        public void Run(float seconds) => Step(Mathf.Max(1, Mathf.RoundToInt(seconds / EngineLoop.FrameTime)));

        /// Presses a button for one frame, then lets it go.
        public void Tap(ButtonControl button)
        {
            button.Press();
            Step();
            button.Release();
            Step();
        }

        /// Touches a collider-backed button with the right poke tip, then pulls the tip back toward the head.
        public void Poke(Component button)
        {
            var tip = Scene.rightPokePoint;
            var col = button.GetComponentInChildren<Collider>();
            Vector3 target = col != null ? col.bounds.center : button.transform.position;
            tip.position = target;
            Step(2);
            tip.position = target + (Scene.head.transform.position - target).normalized * 0.3f;
            Step(2);
        }

        /// Aims a hand's ray at a world point.
        public void PointAt(bool right, Vector3 point)
        {
            var hand = (right ? Scene.rightNearFar : Scene.leftNearFar).transform;
            hand.rotation = Quaternion.LookRotation(point - hand.position, Vector3.up);
            Step();
        }

        public static XRController RightHand => XRController.rightHand;
        public static XRController LeftHand => XRController.leftHand;

        public void Dispose()
        {
            EngineLoop.Reset();
            try { Directory.Delete(DataPath, true); } catch (IOException) { }
        }
    }
}
