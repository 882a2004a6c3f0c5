/*
 * Keeps the state of one played course in static fields: where the player respawns, the highest
 * numbered checkpoint reached, the start and finish times, and how often the player was reset.
 * EnterStart or BeginRace sets StartTime and CourseZero on the ForgeMotion.Now clock.
 * EnterCheckpoint, EnterFinish and EnterRespawn then read and update those fields and post
 * messages through ForgeHud. ForgeHud reads StartSet, StartTime and FinishTime on every repaint to
 * draw the countdown and the clock.
 */
using System;
using LorviNex.Editor;
using LorviNex.Teams;
using UnityEngine;

namespace LorviNex.Build
{
    /// <summary>
    /// The state of a played course: when it started, where it respawns the player, which
    /// checkpoint was reached last, and when it was finished.
    /// </summary>
    internal static class ForgeCourse
    {
        // ---------- Zustand ----------

        internal static Vector3? Checkpoint;
        internal static Vector3? StartPoint;
        /// <summary>
        /// Highest checkpoint number reached; checkpoints numbered zero or below never raise it.
        /// </summary>
        internal static int CheckpointNumber;
        internal static bool StartSet;
        /// <summary>
        /// Moment the countdown began, while StartTime is the moment timing begins; -1 in StartTime
        /// means no start yet.
        /// </summary>
        internal static float CourseZero;
        internal static bool CourseRunning;
        internal static float StartTime = -1f;
        /// <summary>
        /// Stays -1 until the finish is crossed; any value of zero or more marks the run as
        /// finished.
        /// </summary>
        internal static float FinishTime = -1f;
        internal static int Respawns;
        internal static bool RaceMode;
        /// <summary>
        /// Starting at -10 lets the first respawn pass the 1.5 s cooldown; Reset leaves this field
        /// alone.
        /// </summary>
        private static float _lastRespawn = -10f;

        /// <summary>
        /// Starts a match race at the given moment, after the given countdown.
        /// </summary>
        internal static void BeginRace(float los, float countdown, Vector3 here)
        {
            RaceMode = true;
            StartTime = los;
            StartSet = true;
            // The countdown is counted back from the start moment, and a negative one is treated
            // as zero: los 20 with countdown 5 gives CourseZero 15.
            CourseZero = los - Mathf.Max(0f, countdown);
            CourseRunning = true;
            FinishTime = -1f;
            Respawns = 0;
            CheckpointNumber = 0;
            Checkpoint = null;
            // A start point that is already set is kept; here is used only when there is none.
            if (!StartPoint.HasValue) StartPoint = here;
            ForgeHud.Ensure();
        }

        internal static void Reset()
        {
            Checkpoint = null;
            StartPoint = null;
            CheckpointNumber = 0;
            StartTime = -1f;
            StartSet = false;
            CourseZero = 0f;
            CourseRunning = false;
            FinishTime = -1f;
            Respawns = 0;
            RaceMode = false;
            ForgeKingOfTheHill.Reset();
        }

        internal static void EnterStart(Vector3 point, float countdown)
        {
            // The respawn point moves on every entry, even when the timer below is not restarted.
            StartPoint = point;
            // The timer starts once per run, and never in race mode or editor mode; after that,
            // entering the start only moves the respawn point. Example: Now 10 with countdown 3
            // gives CourseZero 10 and StartTime 13.
            if (RaceMode || StartSet || EditorMode.Active) return;
            CourseZero = ForgeMotion.Now;
            CourseRunning = true;
            StartTime = CourseZero + Mathf.Max(0f, countdown);
            StartSet = true;
        }

        /// <summary>
        /// Takes a checkpoint as the new respawn point, unless it is the one already held
        /// or a numbered one below the highest number reached.
        /// </summary>
        internal static void EnterCheckpoint(Vector3 point, int number)
        {
            // A point within one unit (squared distance under 1) counts as the checkpoint already
            // held, so the banner is not repeated.
            if (Checkpoint.HasValue && (Checkpoint.Value - point).sqrMagnitude < 1f) return;
            // With CheckpointNumber 3, checkpoint 2 is ignored, checkpoint 3 is accepted again,
            // and unnumbered ones (0) are always accepted.
            if (number > 0 && number < CheckpointNumber) return;
            Checkpoint = point;
            CheckpointNumber = Mathf.Max(CheckpointNumber, number);
            ForgeHud.Show("CHECKPOINT!", "CHECKPOINT!", new Color(0.35f, 0.85f, 0.35f), 2f);
            if (RaceMode)
                LorviNex.Teams.MatchRace.LocalCheckpoint(CheckpointNumber, Mathf.Max(0f, ForgeMotion.Now - StartTime));
        }

        // ---------- grün im Ziel ----------

        internal static void EnterFinish()
        {
            if (FinishTime >= 0f || EditorMode.Active) return;
            // Without a set start, the finish time is the ForgeMotion.Now value itself.
            float los = StartSet ? StartTime : 0f;
            FinishTime = Mathf.Max(0f, ForgeMotion.Now - los);
            string clock = Format(FinishTime);
            if (RaceMode)
            {
                LorviNex.Teams.MatchRace.LocalFinish(FinishTime);
                ForgeHud.Show("IM ZIEL!\n" + clock, "FINISHED!\n" + clock, new Color(1f, 0.82f, 0.2f), 6f);
            }
            else
            {
                ForgeHud.Show(
                    "QUALIFIZIERT!\n" + clock + (Respawns > 0 ? $"  ·  {Respawns}× zurückgesetzt" : ""),
                    "QUALIFIED!\n" + clock + (Respawns > 0 ? $"  ·  reset {Respawns}×" : ""),
                    new Color(1f, 0.82f, 0.2f), 8f);
            }
        }

        // ---------- Hilfsmittel ----------

        internal static string Format(float seconds)
        {
            // Minutes, then seconds with two decimals, in the current culture: 75.5 gives
            // "1:15.50".
            return $"{(int)(seconds / 60f)}:{seconds % 60f:00.00}";
        }

        // The same layout, written with the given culture's numbers.
        internal static string Format(float seconds, IFormatProvider numbers)
        {
            return string.Format(numbers, "{0}:{1:00.00}", (int)(seconds / 60f), seconds % 60f);
        }

        internal static void EnterRespawn()
        {
            // A 1.5 s cooldown on Time.time keeps repeated triggers from counting as several
            // resets.
            if (Time.time - _lastRespawn < 1.5f || EditorMode.Active) return;
            // In an eliminating race, a fall before the finish eliminates the player and sets the
            // cooldown, but does not teleport or count a reset.
            if (RaceMode && FinishTime < 0f && MatchRace.Eliminates)
            {
                _lastRespawn = Time.time;
                MatchCombat.Eliminate("Sturz im Rennen");
                return;
            }
            // The last checkpoint comes before the start point; with neither set nothing happens,
            // and Respawns is not counted.
            Vector3? target = Checkpoint ?? StartPoint;
            if (!target.HasValue) return;
            _lastRespawn = Time.time;
            Respawns++;

            Character me = Character.localCharacter;
            if (me != null) me.refs.ragdoll.HaltBodyVelocity(true);
            LorviNex.Editor.EditorSession.TeleportPlayer(target.Value, false);

            ForgeHud.Show("NOCH MAL!", "TRY AGAIN!", new Color(1f, 0.45f, 0.75f), 1.5f);
        }
    }
}
