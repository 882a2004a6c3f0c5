using System;
using HarmonyLib;
using LorviNex.Net;
using UnityEngine;
using UnityEngine.InputSystem;

namespace LorviNex.Bridge
{
    /// Drives the LOCAL character for a while — walk, sprint, jump on a timer,
    /// optionally a fixed yaw — with synthetic input.
    ///
    /// The postfix overwrites the CharacterInput fields after every Sample,
    /// so everything downstream reads exactly what keyboard keys would
    /// produce.
    /// </summary>
    [HarmonyPatch(typeof(CharacterInput), "Sample")]
    [PmfPatch("editor")]
    internal static class DebugWalk
    {
        /// <summary>
        /// -1 keeps Active false until Start is called.
        /// </summary>
        private static float _until = -1f;
        private static float _nextJump;
        private static Vector2 _move;
        private static bool _sprint;
        private static float _jumpEvery;
        private static float? _yaw;

        /// <summary>
        /// Uses scaled game time, so the run stretches or pauses with Time.timeScale.
        /// </summary>
        internal static bool Active => Time.time < _until;

        /// Highest Y the local character's center reached during the run.
        internal static float MaxY = float.MinValue;
        /// Time spent airborne during the run.
        internal static float AirTime;
        /// Longest horizontal (XZ) distance from a takeoff point to the
        /// following landing during the run.
        internal static float JumpDistance;
        private static bool _wasAir;
        private static Vector3 _takeoff;

        internal static void Start(float forward, float right, bool sprint,
                                   float jumpEvery, float seconds, float? yaw)
        {
            MaxY = float.MinValue;
            AirTime = JumpDistance = 0f;
            _wasAir = false;
            // magnitude at most 1
            _move = Vector2.ClampMagnitude(new Vector2(right, forward), 1f);
            _sprint = sprint;
            _jumpEvery = Mathf.Max(0f, jumpEvery);
            // The first jump comes on the first sampled frame, not one interval later.
            _nextJump = Time.time;
            _yaw = yaw;
            // Runs last at most 60 s; zero or a negative value ends the run at once.
            _until = Time.time + Mathf.Clamp(seconds, 0f, 60f);
        }

        internal static void Stop() => _until = -1f;

        [HarmonyPostfix]
        private static void Postfix(CharacterInput __instance)
        {
            // While the countdown locks input, the real input is left as it is.
            if (!Active || __instance == null || StartCountdown.InputLocked) return;
            try
            {
                // only the own character's instance: the patch applies to
                // every character's input
                var me = Character.localCharacter;
                // The statistics below are gathered only in frames where this patch drives the
                // local character.
                if (me == null || me.input != __instance) return;
                MaxY = Mathf.Max(MaxY, me.Center.y);
                bool air = !me.data.isGrounded;
                if (air) AirTime += Time.deltaTime;
                // takeoff = a ground→air edge; the distance is measured from
                // there at the next landing
                if (air && !_wasAir) _takeoff = me.Center;
                else if (!air && _wasAir)
                {
                    var d = me.Center - _takeoff;
                    // A run that ends in the air never records that last jump.
                    JumpDistance = Mathf.Max(JumpDistance, new Vector2(d.x, d.z).magnitude);
                }
                _wasAir = air;
                if (_yaw != null)
                {
                    // fixed view direction; the look input is zeroed so the
                    // mouse does not turn the character away from it
                    me.data.lookValues = new Vector2(_yaw.Value, me.data.lookValues.y);
                    __instance.lookInput = Vector2.zero;
                }
                __instance.movementInput = _move;
                __instance.sprintIsPressed = _sprint;
                if (_jumpEvery > 0f && Time.time >= _nextJump)
                {
                    // pressed and held for this frame
                    __instance.jumpWasPressed = true;
                    __instance.jumpIsPressed = true;
                    // With jumpEvery 0 no jump is ever pressed.
                    _nextJump = Time.time + _jumpEvery;
                }
            }
            catch (Exception e)
            {
                // Errors are only traced, so a failing frame leaves the sampled input as it stood.
                Plugin.Trace("[Forge] debug.walk: " + e.Message);
            }
        }
    }
}
