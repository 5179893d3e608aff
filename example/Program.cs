using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace BrameNix.CoasterCreator.Example
{
    /// <summary>
    /// Builds the scene and runs the frame loop at 72 frames a second in real time. The console
    /// keyboard feeds the stand-in keyboard (Esc, Tab); a number of seconds on the command line
    /// stops the run after that much game time.
    /// </summary>
    public static class Program
    {
        const int k_FrameRate = 72;

        static int Main(string[] args)
        {
            float limit = -1f;
            if (args.Length > 0 && !float.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out limit))
            {
                Console.Error.WriteLine("Usage: CoasterCreator.Example [seconds]");
                return 2;
            }

            CoasterScene.Build();
            Console.WriteLine("The coaster builder is running; Esc: pause menu, Tab: edit mode");
            // Ctrl+C ends the run like a quit, after the current frame.
            bool interrupted = false;
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                interrupted = true;
            };

            var clock = Stopwatch.StartNew();
            double next = 0.0;
            long frames = 0;
            ButtonControl held = null;
            while (!interrupted && !EngineLoop.QuitRequested && (limit < 0f || Time.unscaledTime < limit))
            {
                // A key is pressed for one frame and released before the next.
                if (held != null)
                {
                    held.Release();
                    held = null;
                }
                held = ReadKey();
                if (held != null)
                    held.Press();

                EngineLoop.Step();
                frames++;

                // Paced to real time; a loop that falls far behind catches up by skipping the wait
                // rather than running frames back to back.
                next += 1.0 / k_FrameRate;
                double wait = next - clock.Elapsed.TotalSeconds;
                if (wait > 0)
                    Thread.Sleep(TimeSpan.FromSeconds(wait));
                else if (wait < -0.25)
                    next = clock.Elapsed.TotalSeconds;
            }

            Console.WriteLine($"The coaster builder stopped after {frames} frames");
            return 0;
        }

        // The key read from an interactive console, as a stand-in keyboard key, or null.
        static ButtonControl ReadKey()
        {
            try
            {
                if (Console.IsInputRedirected || !Console.KeyAvailable)
                    return null;
                switch (Console.ReadKey(true).Key)
                {
                    case ConsoleKey.Escape: return Keyboard.current["escape"];
                    case ConsoleKey.Tab: return Keyboard.current["tab"];
                    default: return null;
                }
            }
            catch (InvalidOperationException)
            {
                // No console to read from.
                return null;
            }
        }
    }
}
