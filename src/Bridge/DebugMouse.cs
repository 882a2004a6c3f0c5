/*
 * Plays a script of mouse steps through the Input System's current mouse device. Routine keeps its
 * own position and three button flags. Each step changes them, and Send packs all of them into one
 * queued MouseState. Every sending step then yields a frame. Target and Arg turn the step
 * arguments into Unity screen coordinates. The job ends with the final position in screenshot
 * space, the frame count and the left and right button states. It fails instead if there is no
 * mouse or a step is unknown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;

namespace LorviNex.Bridge
{
    /// Test harness: moves and clicks the REAL mouse of the game by queueing
    /// ordinary Input System mouse state events on the current device, so the
    /// game reads them exactly like hardware input.
    ///
    /// A script is a list of steps separated by ';', each 'name' or
    /// 'name:arg,arg,…' (move, glide, down, up, click, rdown, rup, rclick,
    /// mdown, mup, scroll, wait).
    /// </summary>
    internal sealed class DebugMouse : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake, so it stays null until a DebugMouse component exists; callers reach Run
        /// through it because a coroutine needs a live component.
        /// </summary>
        internal static DebugMouse Instance { get; private set; }

        private void Awake() => Instance = this;

        /// Starts a script as a coroutine; the Bridge job completes at its
        /// end (or fails on an unknown step).
        internal void Run(string script, EditorBridge.Job job)
            => StartCoroutine(Routine(script ?? "", job));

        private static IEnumerator Routine(string script, EditorBridge.Job job)
        {
            var mouse = Mouse.current;
            if (mouse == null) { job.Fail("Keine Maus im Input System."); yield break; }
            // Starting from the device's current pointer means a move with missing or unreadable
            // coordinates leaves the cursor where it is.
            var pos = mouse.position.ReadValue();
            // The flags persist across steps and every Send carries all three, so "down; glide:…;
            // up" produces a drag with the left button held throughout.
            bool left = false, right = false, middle = false;
            // Previous sent position, used by Send for delta; equal to pos at first, so a button
            // step before any move reports zero delta.
            var last = pos;
            int frames = 0;
            // Empty segments, for example after a trailing ';', are skipped below.
            var steps = script.Split(';');
            for (int s = 0; s < steps.Length; s++)
            {
                var step = steps[s].Trim();
                if (step.Length == 0) continue;
                int colon = step.IndexOf(':');
                // Names are case-insensitive: "Glide: 400,300,20" gives name "glide" and args ["
                // 400","300","20"]; Arg trims each argument.
                var name = (colon < 0 ? step : step.Substring(0, colon)).Trim().ToLowerInvariant();
                var args = colon < 0 ? new string[0] : step.Substring(colon + 1).Split(',');
                switch (name)
                {
                    case "move":
                        pos = Target(args, pos);
                        Send(mouse, pos, ref last, left, right, middle);
                        frames++;
                        yield return null;
                        break;
                    case "glide":
                    {
                        var from = pos;
                        var to = Target(args, pos);
                        // The third argument is the frame count, default 12, clamped to 1..600.
                        // With count 4 the positions are 25%, 50%, 75% and 100% of the way,
                        // because i starts at 1, so the last event lands exactly on the target.
                        int count = Mathf.Clamp(Mathf.RoundToInt(Arg(2, 12f, args)), 1, 600);
                        for (int i = 1; i <= count; i++)
                        {
                            pos = Vector2.Lerp(from, to, i / (float)count);
                            Send(mouse, pos, ref last, left, right, middle);
                            frames++;
                            yield return null;
                        }
                        break;
                    }
                    case "down":
                        left = true;
                        Send(mouse, pos, ref last, left, right, middle);
                        frames++;
                        yield return null;
                        break;
                    case "up":
                        left = false;
                        Send(mouse, pos, ref last, left, right, middle);
                        frames++;
                        yield return null;
                        break;
                    case "rdown":
                        right = true;
                        Send(mouse, pos, ref last, left, right, middle);
                        frames++;
                        yield return null;
                        break;
                    case "rup":
                        right = false;
                        Send(mouse, pos, ref last, left, right, middle);
                        frames++;
                        yield return null;
                        break;
                    case "click":
                        // press and release in two consecutive frames
                        left = true;
                        Send(mouse, pos, ref last, left, right, middle);
                        yield return null;
                        left = false;
                        Send(mouse, pos, ref last, left, right, middle);
                        frames += 2;
                        yield return null;
                        break;
                    case "rclick":
                        right = true;
                        Send(mouse, pos, ref last, left, right, middle);
                        yield return null;
                        right = false;
                        Send(mouse, pos, ref last, left, right, middle);
                        frames += 2;
                        yield return null;
                        break;
                    case "mdown":
                        middle = true;
                        Send(mouse, pos, ref last, left, right, middle);
                        frames++;
                        yield return null;
                        break;
                    case "mup":
                        middle = false;
                        Send(mouse, pos, ref last, left, right, middle);
                        frames++;
                        yield return null;
                        break;
                    case "scroll":
                        // Vertical only, argument times 120, default 1: "scroll" sends 120 and
                        // "scroll:-2" sends -240.
                        Send(mouse, pos, ref last, left, right, middle, Arg(0, 1f, args) * 120f);
                        frames++;
                        yield return null;
                        break;
                    case "wait":
                    {
                        // Waits the given number of frames, default 1, clamped to 1..3000, and
                        // queues no event, so the buttons keep whatever state the last Send gave
                        // them.
                        int count = Mathf.Clamp(Mathf.RoundToInt(Arg(0, 1f, args)), 1, 3000);
                        for (int i = 0; i < count; i++)
                        {
                            frames++;
                            yield return null;
                        }
                        break;
                    }
                    default:
                        // Steps before the unknown one have already been queued, and any button
                        // still pressed is not released here.
                        job.Fail($"debug.mouse: unbekannter Schritt „{name}“ (move, glide, down, up, click, rdown, rup, rclick, mdown, mup, scroll, wait).");
                        yield break;
                }
            }
            // One more frame so the last queued event has been processed before the result is
            // reported.
            yield return null;
            // position reported in screenshot space (y downward)
            var res = new JObject { ["pos"] = new JArray(Mathf.Round(pos.x), Mathf.Round(Screen.height - pos.y)), ["frames"] = frames, ["left"] = left, ["right"] = right };
            job.Complete(res);
        }

        /// <summary>
        /// Returns the fallback when the index is past the end or the text does not parse;
        /// invariant culture keeps '.' as the decimal point. Target uses it with y flipped: at
        /// Screen.height 1080, "move:200,100" becomes Unity (200, 980).
        /// </summary>
        private static float Arg(int i, float fallback, string[] args)
            => i < args.Length && float.TryParse(args[i].Trim(), NumberStyles.Float,
                                                 CultureInfo.InvariantCulture, out float value)
               ? value : fallback;

        /// Two coordinates in screenshot space (pixels, y downward); a missing
        /// or unreadable one keeps the current position. The result is Unity
        /// screen space (y up).
        private static Vector2 Target(string[] args, Vector2 fallback)
            => new Vector2(Arg(0, fallback.x, args), Screen.height - Arg(1, Screen.height - fallback.y, args));

        /// <summary>
        /// Builds a complete state each time, so any button not passed as pressed is reported
        /// released in that event.
        /// </summary>
        private static void Send(Mouse mouse, Vector2 pos, ref Vector2 last,
                                 bool left, bool right, bool middle, float scroll = 0f)
        {
            var state = new MouseState
            {
                position = pos,
                delta = pos - last,
                scroll = new Vector2(0f, scroll),
            }.WithButton(MouseButton.Left, left)
             .WithButton(MouseButton.Right, right)
             .WithButton(MouseButton.Middle, middle);
            // Keeps deltas relative to the previous event; during a glide each delta is one
            // interpolation step.
            last = pos;
            // Queued events reach the device on the Input System's next update, which is why every
            // sending step yields afterwards.
            InputSystem.QueueStateEvent(mouse, state);
        }
    }
}
