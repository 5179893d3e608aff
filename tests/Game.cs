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

        /// Touches a collider-backed button with the right poke tip (see the other Poke).
        public void Poke(Component button)
        {
            var col = button.GetComponentInChildren<Collider>();
            Poke(col != null ? col.bounds.center : button.transform.position);
        }

        /// Rests the right poke tip on a point for 0.1 s, as a fingertip does, then pulls it back toward
        /// the head and waits out the 0.4 s in which a button can't press again.
        public void Poke(Vector3 point)
        {
            var tip = Scene.rightPokePoint;
            tip.position = point;
            Run(0.1f);
            tip.position = point + (Scene.head.transform.position - point).normalized * 0.3f;
            Run(0.32f);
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
