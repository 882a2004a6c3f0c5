/*
 * Harmony patches, grouped under the "planet" attribute, make vines, climbing, world-up reads,
 * y-component math, helping, parasol and glider drag, the spectator camera, magic beans and the
 * vine shooter follow a planet's gravity instead of world up. Most prefixes compute the result
 * themselves and return false to skip the stock method. They return true, so the stock method
 * runs, when ForgeEffectZone reports no planets, when the gravity frame does not pull, or when an
 * exception is thrown. Transpilers pass instruction streams to ForgeGravityBodies.Swap, which
 * exchanges world-direction members and calls for helpers fetched by name through
 * ForgeGravityBodies.Mine. Two patches carry shared state from prefix to body:
 * PlanetVineBuildPatch through ForgeGravityBodies.VineUp, and PlanetFlattenPatch through its
 * thread-static FlatUp.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using LorviNex.Net;
using UnityEngine;
using Zorro.Core;

namespace LorviNex.Build
{
    // =====================================================================
    // JUNGLE VINES
    //
    // On a planet the vine's hang direction, its build direction and the
    // climber's hang direction follow the planet's gravity up instead of the
    // world's. When no planet pulls, each patch falls back to the stock code.
    // =====================================================================

    // Where the vine's mid point goes, and whether the curve through it is free
    // of terrain. The mid point is offset along the planet's gravity up.
    [PmfPatch("planet")]
    [HarmonyPatch(typeof(JungleVine), "CheckVinePath")]
    internal static class PlanetVinePathPatch
    {
        /// <summary>
        /// Computes both the mid point and the clearance result itself, so the stock method is
        /// skipped whenever a planet pulls at the chord's middle.
        /// </summary>
        private static bool Prefix(Vector3 from, Vector3 to, float hang, ref Vector3 mid,
            float radius, ref bool __result)
        {
            try
            {
                if (!ForgeEffectZone.HasPlanets)
                {
                    return true;
                }

                // The gravity frame is sampled at the straight chord's middle, not at the curved
                // mid point that is computed from it.
                Vector3 middle = Vector3.Lerp(from, to, 0.5f);
                ForgeGravityFrame.Frame frame = ForgeGravityFrame.At(middle);
                if (!ForgeGravityFrame.Pulls(frame))
                {
                    return true;
                }

                // mid is a ref output, so the caller receives it even when the path is reported
                // blocked. With hang 2 the mid point lies at the chord's middle plus twice
                // GravityUp.
                mid = middle + frame.GravityUp * hang;

                // Samples t = i/49 for i from 0 to 48, so the end point itself (t = 1) is never
                // tested. Each line check runs from the start to the sample, not between
                // consecutive samples. At i = 0 the sample equals from, giving a zero-length
                // check.
                for (int i = 0; i < 49; i++)
                {
                    Vector3 point = BezierCurve.QuadraticBezier(from, mid, to, i / 49f);
                    if (HelperFunctions.LineCheck(from, point, HelperFunctions.LayerType.TerrainMap,
                            radius, QueryTriggerInteraction.Ignore).transform != null)
                    {
                        // The first terrain hit ends the scan, and the stock method is skipped.
                        __result = false;
                        return false;
                    }
                }
                __result = true;
                return false;
            }
            catch
            {
                // Any exception hands the call back to the stock method unchanged.
                return true;
            }
        }
    }

    // Which way the build raycasts go, and which way the segments are turned.
    //
    // The planet's gravity up at the mid point is stored for the duration of the
    // build; Vector3.down and Quaternion.LookRotation are swapped for helpers
    // that read it.
    [PmfPatch("planet")]
    [HarmonyPatch(typeof(JungleVine), "ForceBuildVine")]
    internal static class PlanetVineBuildPatch
    {
        /// <summary>
        /// VineUp is static and is read by the VineDown and VineLook helpers swapped into the
        /// method body, so it must be set here before the body runs. With no planets the frame is
        /// ForgeGravityFrame.None, and a frame that does not pull falls back to world up.
        /// </summary>
        private static void Prefix(Vector3 mid)
        {
            try
            {
                ForgeGravityFrame.Frame frame = ForgeEffectZone.HasPlanets
                    ? ForgeGravityFrame.At(mid)
                    : ForgeGravityFrame.None;
                ForgeGravityBodies.VineUp = ForgeGravityFrame.Pulls(frame)
                    ? frame.GravityUp
                    : Vector3.up;
            }
            catch
            {
                // An exception leaves world up in place, so the build behaves as stock.
                ForgeGravityBodies.VineUp = Vector3.up;
            }
        }

        private static void Postfix()
        {
            // Resets VineUp after the build so that later readers outside ForceBuildVine see world
            // up again.
            ForgeGravityBodies.VineUp = Vector3.up;
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            // Only the one-argument LookRotation overload is matched, so any two-argument call in
            // the method stays untouched.
            MethodInfo lookRotation = AccessTools.Method(
                typeof(Quaternion), "LookRotation", new[] { typeof(Vector3) });
            // Two passes run in order: the inner one swaps ForgeGravityBodies.Down for VineDown,
            // and the outer one swaps the LookRotation call in that output for VineLook.
            return ForgeGravityBodies.Swap(ForgeGravityBodies.Swap(code,
                ForgeGravityBodies.Down, ForgeGravityBodies.Mine("VineDown"), false),
                lookRotation, ForgeGravityBodies.Mine("VineLook"), false);
        }
    }

    // The vine's swing velocity, measured against the vine's own up instead of
    // world up.
    [PmfPatch("planet")]
    [HarmonyPatch(typeof(JungleVine), "GetVineVel")]
    internal static class PlanetVineVelPatch
    {
        /// <summary>
        /// Runs only when the vine's up from UpAt differs from world up. Unity's Vector3 equality
        /// is approximate, so an up within rounding of world up also takes the stock path.
        /// </summary>
        private static bool Prefix(JungleVine __instance, Vector3 vel, float percent, ref float __result)
        {
            try
            {
                if (!ForgeEffectZone.HasPlanets)
                {
                    return true;
                }
                Vector3 up = ForgeGravityBodies.UpAt(__instance);
                if (up == Vector3.up)
                {
                    return true;
                }

                // pathUp is the up of the collider segment chosen for this percentage along the
                // vine.
                Vector3 pathUp = __instance.colliderRoot.transform
                    .GetChild(__instance.GetIndexFromPercentage(percent)).up;
                Vector3 dirToSegment = __instance.GetDir(vel, pathUp);

                // The sign is negative when vel points more than 90° away from pathUp, and the
                // size is vel's projection onto pathUp. The InverseLerp factor is 0 when
                // dirToSegment has a non-negative dot with up, reaches 1 at a dot of -0.5, and is
                // linear in between. For example, a projection of 4 at 30°, with a dot of -0.25,
                // gives 4 × 0.5 = 2.
                __result = (Vector3.Angle(vel, pathUp) > 90f ? -1f : 1f)
                    * Vector3.Project(vel, pathUp).magnitude
                    * Mathf.InverseLerp(0f, -0.5f, Vector3.Dot(dirToSegment, up));
                return false;
            }
            catch
            {
                return true;
            }
        }
    }

    // The climber's own hang direction while on a vine: Vector3.down becomes the
    // climber's down.
    [PmfPatch("planet")]
    [HarmonyPatch(typeof(CharacterVineClimbing), "Climbing")]
    internal static class PlanetVineHangPatch
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            // Exchanges ForgeGravityBodies.Down in the climbing routine for the ClimberDown
            // helper.
            return ForgeGravityBodies.Swap(code,
                ForgeGravityBodies.Down, ForgeGravityBodies.Mine("ClimberDown"), true);
        }
    }

    // =====================================================================
    // WORLD UP
    //
    // Methods that read world up, world down, HelperFunctions.LookToDirection or
    // Physics.gravity get the up of the body they act on instead.
    // =====================================================================
    [PmfPatch("planet")]
    [HarmonyPatch]
    internal static class PlanetWorldUpPatch
    {
        /// <summary>
        /// Resolves the two-Vector3 overload once, when the class loads. The transpiler then swaps
        /// it for LookFor.
        /// </summary>
        private static readonly MethodInfo LookToDirection = AccessTools.Method(
            typeof(HelperFunctions), nameof(HelperFunctions.LookToDirection),
            new[] { typeof(Vector3), typeof(Vector3) });

        /// <summary>
        /// Resolves by name only. Any entry that does not resolve yields null, and the loop below
        /// drops it.
        /// </summary>
        private static MethodBase M(System.Type t, string name)
        {
            return AccessTools.Method(t, name);
        }

        /// <summary>
        /// Collects the named methods together with those returned by ForgeGravityBodies.Locals and
        /// Iterators. Only non-null instance methods are yielded, so a static target is never
        /// patched, even if it is listed.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            var list = new List<MethodBase>
            {
                M(typeof(CharacterMovement), "JetpackRPC"),
                M(typeof(CharacterBalloons), "FixedUpdate"),
                M(typeof(TiedBalloon), "FixedUpdate"),
                M(typeof(Action_RandomMushroomEffect), "RunRandomEffect"),
                M(typeof(BananaPeel), "RPCA_TriggerBanana"),
                M(typeof(SlipperyJellyfish), "Trigger"),
                M(typeof(Antigrav), "FixedUpdate"),
                M(typeof(Peak.AntiSphere), "FixedUpdate"),
                M(typeof(Peak.GhostBall), "UpdateMovement"),
                M(typeof(FrogTongue), "WaterRaycast"),
                M(typeof(FrogTongue), "HopAway"),
                M(typeof(Lava), "DoEffects"),
                M(typeof(Tornado), "CapturedCharacter"),
                M(typeof(Tornado), "AttractCharacters"),
                M(typeof(CharacterItems), "DropAllItems"),
                M(typeof(CharacterItems), "DoDropping"),
                M(typeof(CharacterItems), "DropItemRpc"),
                M(typeof(CharacterItems), "EquipSlot"),
                M(typeof(CharacterItems), "InstantiateClimbingSpikePreview"),
                M(typeof(CharacterItems), "HammerClimbingSpike"),
                M(typeof(RopeShooter), "OnPrimaryFinishedCast"),
                M(typeof(Spawner), "InitializePhysics"),
            };
            list.AddRange(ForgeGravityBodies.Locals(typeof(SwingingAxe), "BonkScout"));
            list.AddRange(ForgeGravityBodies.Iterators(typeof(CharacterMovement), "SuperJumpRoutine"));
            list.AddRange(ForgeGravityBodies.Iterators(typeof(CharacterAnimations), "BackflipRoutine"));
            list.AddRange(ForgeGravityBodies.Iterators(typeof(Antlion), "IAttack"));
            // This filter covers every source alike: the explicit list and the helper-supplied
            // ranges appended to it.
            foreach (MethodBase method in list)
            {
                if (method != null && !method.IsStatic)
                {
                    yield return method;
                }
            }
        }

        /// <summary>
        /// Four passes run in sequence, each over the previous pass's output: world up becomes
        /// UpFor, world down becomes DownFor, LookToDirection becomes LookFor, and
        /// ForgeGravityBodies.Gravity becomes GravityFor.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            code = ForgeGravityBodies.Swap(code,
                ForgeGravityBodies.Up, ForgeGravityBodies.Mine("UpFor"), true);
            code = ForgeGravityBodies.Swap(code,
                ForgeGravityBodies.Down, ForgeGravityBodies.Mine("DownFor"), true);
            code = ForgeGravityBodies.Swap(code, LookToDirection, ForgeGravityBodies.Mine("LookFor"), true);
            return ForgeGravityBodies.Swap(code,
                ForgeGravityBodies.Gravity, ForgeGravityBodies.Mine("GravityFor"), true);
        }
    }

    // The kick and rocket routines: every read and write of a vector's y is
    // redirected to the component along the body's up.
    [PmfPatch("planet")]
    [HarmonyPatch]
    internal static class PlanetFlattenPatch
    {
        /// <summary>
        /// Each thread has its own copy, and it starts as Vector3.zero on a thread where no prefix
        /// has run yet. For that reason the helpers below treat zero the same as world up. The
        /// field holds one value per thread, so it reflects whichever patched routine's prefix ran
        /// last on that thread.
        /// </summary>
        [System.ThreadStatic]
        internal static Vector3 FlatUp;

        /// <summary>
        /// The targets are whatever ForgeGravityBodies.Iterators returns for the kick and rocket
        /// routines.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (MethodBase method in ForgeGravityBodies.Iterators(typeof(CharacterGrabbing), "KickRoutine"))
            {
                yield return method;
            }
            foreach (MethodBase method in ForgeGravityBodies.Iterators(typeof(CharacterMovement), "RocketRoutine"))
            {
                yield return method;
            }
        }

        private static void Prefix(object __instance)
        {
            // Records the body's up before the routine's body runs. The helpers inserted by the
            // transpiler read it in place of the y component.
            FlatUp = ForgeGravityBodies.UpFor(__instance);
        }

        internal static float AlongUp(ref Vector3 v)
        {
            // Replaces a ldfld of y made through an address. With world or unset up it returns
            // plain y; otherwise it returns the component along FlatUp. For example, FlatUp
            // (1,0,0) and v (3,5,0) give 3.
            return FlatUp == Vector3.up || FlatUp == Vector3.zero ? v.y : Vector3.Dot(v, FlatUp);
        }

        internal static float AlongUpValue(Vector3 v)
        {
            // The by-value twin of AlongUp, for when the Vector3 itself is on the stack rather
            // than its address.
            return FlatUp == Vector3.up || FlatUp == Vector3.zero ? v.y : Vector3.Dot(v, FlatUp);
        }

        internal static void SetAlongUp(ref Vector3 v, float value)
        {
            // With world or unset up this is a plain y write.
            if (FlatUp == Vector3.up || FlatUp == Vector3.zero)
            {
                v.y = value;
            }
            else
            {
                // Shifts v along FlatUp by the difference, so that its FlatUp component becomes
                // value. This is exact when FlatUp has length one. For example, FlatUp (1,0,0), v
                // (3,5,0) and value 0 give (0,5,0).
                v += FlatUp * (value - Vector3.Dot(v, FlatUp));
            }
        }

        /// <summary>
        /// Rewrites every ldfld and stfld of Vector3.y into a static call. Each helper's signature
        /// consumes the same stack items as the field access it replaces: an address or value for a
        /// read, and an address plus a float for a write.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            FieldInfo vy = AccessTools.Field(typeof(Vector3), nameof(Vector3.y));
            MethodInfo getRef = AccessTools.Method(
                typeof(PlanetFlattenPatch), nameof(AlongUp));
            MethodInfo getValue = AccessTools.Method(
                typeof(PlanetFlattenPatch), nameof(AlongUpValue));
            MethodInfo set = AccessTools.Method(
                typeof(PlanetFlattenPatch), nameof(SetAlongUp));

            CodeInstruction prev = null;
            foreach (CodeInstruction instruction in code)
            {
                if (instruction.opcode == OpCodes.Ldfld && Equals(instruction.operand, vy))
                {
                    // A read counts as by-reference only when the instruction emitted just before
                    // it is ldloca, ldloca.s or ldflda. For example, "ldloca.s v; ldfld y" becomes
                    // "ldloca.s v; call AlongUp", while a Vector3 returned from a call uses
                    // AlongUpValue.
                    bool byRef = prev != null
                        && (prev.opcode == OpCodes.Ldloca || prev.opcode == OpCodes.Ldloca_S
                        || prev.opcode == OpCodes.Ldflda);
                    var call = new CodeInstruction(OpCodes.Call, byRef ? getRef : getValue);
                    // Labels move onto the replacement, so branches that targeted the field access
                    // land on the call.
                    call.MoveLabelsFrom(instruction);
                    // prev tracks what was actually emitted, so an access right after a replaced
                    // one sees the call, not the original instruction.
                    prev = call;
                    yield return call;
                }
                else if (instruction.opcode == OpCodes.Stfld && Equals(instruction.operand, vy))
                {
                    var call = new CodeInstruction(OpCodes.Call, set);
                    call.MoveLabelsFrom(instruction);
                    prev = call;
                    yield return call;
                }
                else
                {
                    prev = instruction;
                    yield return instruction;
                }
            }
        }
    }

    // =====================================================================
    // HELP
    // =====================================================================

    // TargetCanBeHelped: a climbing target's height above the pull point is
    // measured along the planet's up instead of world up.
    [PmfPatch("planet")]
    [HarmonyPatch(typeof(CharacterGrabbing), "TargetCanBeHelped",
        new[] { typeof(Character), typeof(Vector3) })]
    internal static class PlanetHelpPatch
    {
        // Uses frame.Active and frame.Up rather than Pulls and GravityUp. A target can be helped
        // when stuck, within one second of becoming unstuck, struggling, or climbing with its
        // center less than one unit above pullTarget along up. For example, a climbing center 0.5
        // above passes, while 1.5 above fails unless another condition holds.
        private static bool Prefix(Character target, Vector3 pullTarget, ref bool __result)
        {
            try
            {
                ForgeGravityFrame.Frame frame = ForgeGravityFrame.Of(target);
                if (!frame.Active)
                {
                    return true;
                }
                __result = target.IsStuck()
                    || target.data.sinceUnstuck < 1f
                    || target.refs.afflictions.isStruggling
                    || (target.data.isClimbing && Vector3.Dot(target.Center - pullTarget, frame.Up) < 1f);
                return false;
            }
            catch
            {
                return true;
            }
        }
    }

    // =====================================================================
    // PARASOL AND GLIDER
    //
    // The drag only damps the velocity component that points against the
    // planet's gravity up; the rest is damped by the horizontal factor.
    // =====================================================================

    // Parasol drag on a body part.
    [PmfPatch("planet")]
    [HarmonyPatch(typeof(Bodypart), "ParasolDrag")]
    internal static class PlanetParasolPatch
    {
        /// <summary>
        /// Skips the stock method whenever the frame pulls, including when the rigidbody is missing
        /// or kinematic. In that case nothing changes.
        /// </summary>
        private static bool Prefix(Bodypart __instance, float drag, float xzDrag, bool ignoreRagdoll)
        {
            try
            {
                Character character = __instance.character;
                ForgeGravityFrame.Frame frame = ForgeGravityFrame.Of(character);
                if (!ForgeGravityFrame.Pulls(frame))
                {
                    return true;
                }

                if (!ignoreRagdoll)
                {
                    // Unless ragdoll control is ignored, drag is blended from 1 toward the given
                    // drag. For example, control 0.5 with drag 0.2 gives 0.6, and control 0 gives
                    // 1, meaning no damping.
                    drag = Mathf.Lerp(1f, drag, character.data.currentRagdollControll);
                }
                Rigidbody rig = __instance.Rig;
                if (rig == null || rig.isKinematic)
                {
                    return false;
                }
                Vector3 velocity = rig.linearVelocity;
                float along = Vector3.Dot(velocity, frame.GravityUp);
                // Only velocity moving against GravityUp is damped. Rising or purely sideways
                // motion is left untouched, including its sideways part.
                if (along < 0f)
                {
                    Vector3 vertical = frame.GravityUp * along;
                    // For example, with GravityUp (0,1,0), velocity (4,-10,0), xzDrag 0.9 and drag
                    // 0.5, the result is (3.6,-5,0).
                    rig.linearVelocity = (velocity - vertical) * xzDrag + vertical * drag;
                }
                return false;
            }
            catch
            {
                return true;
            }
        }
    }

    // Parasol drag on the held item's rigidbody.
    [PmfPatch("planet")]
    [HarmonyPatch(typeof(CharacterItems), "AddParasolDrag")]
    internal static class PlanetItemParasolPatch
    {
        /// <summary>
        /// The stock method runs when there is no held item. Otherwise drag is blended by factor,
        /// and the same downward-only split as the body-part drag is applied to the item's
        /// rigidbody.
        /// </summary>
        private static bool Prefix(CharacterItems __instance, float drag, float xzDrag, float factor)
        {
            try
            {
                Character character = __instance.character;
                ForgeGravityFrame.Frame frame = ForgeGravityFrame.Of(character);
                if (!ForgeGravityFrame.Pulls(frame) || character.data.currentItem == null)
                {
                    return true;
                }

                drag = Mathf.Lerp(1f, drag, factor);
                Rigidbody rig = character.data.currentItem.rig;
                Vector3 velocity = rig.linearVelocity;
                float along = Vector3.Dot(velocity, frame.GravityUp);
                if (along < 0f)
                {
                    Vector3 vertical = frame.GravityUp * along;
                    rig.linearVelocity = (velocity - vertical) * xzDrag + vertical * drag;
                }
                return false;
            }
            catch
            {
                return true;
            }
        }
    }

    // Glider: the held item's drag, the body parts' drag, and a forward push
    // along the hip's forward projected onto the planet's horizon.
    [PmfPatch("planet")]
    [HarmonyPatch(typeof(CharacterMovement), "ApplyGlider")]
    internal static class PlanetGliderPatch
    {
        /// <summary>
        /// Replaces the whole glider step when the frame pulls. The held item is damped with the
        /// extra drags without any blending, and then every ragdoll part gets drag plus a forward
        /// push.
        /// </summary>
        private static bool Prefix(CharacterMovement __instance,
            float extraDrag, float extraXZDrag, float soarForwardForce)
        {
            try
            {
                Character character = __instance.character;
                ForgeGravityFrame.Frame frame = ForgeGravityFrame.Of(character);
                if (!ForgeGravityFrame.Pulls(frame))
                {
                    return true;
                }

                Item currentItem = character.data.currentItem;
                if (currentItem != null)
                {
                    Vector3 velocity = currentItem.rig.linearVelocity;
                    float along = Vector3.Dot(velocity, frame.GravityUp);
                    if (along < 0f)
                    {
                        Vector3 vertical = frame.GravityUp * along;
                        currentItem.rig.linearVelocity = (velocity - vertical) * extraXZDrag + vertical * extraDrag;
                    }
                }

                // The hip's forward is projected onto the horizon plane but not normalized, so the
                // push weakens as the hip tilts. For example, a forward 60° above the horizon
                // keeps half the force.
                Vector3 gliderForward = Vector3.ProjectOnPlane(
                    character.GetBodypart(BodypartType.Hip).transform.forward, frame.GravityUp);
                foreach (Bodypart part in character.refs.ragdoll.partList)
                {
                    // This call enters Bodypart.ParasolDrag, so it passes through
                    // PlanetParasolPatch's prefix as well.
                    part.ParasolDrag(extraDrag, extraXZDrag, false);
                    part.AddForce(gliderForward * soarForwardForce, ForceMode.Acceleration);
                }
                return false;
            }
            catch
            {
                return true;
            }
        }
    }

    // =====================================================================
    // SPECTATING - MainCameraMovement.Spectate
    //
    // Turns the spectator camera so its up is the spectated body's up.
    // =====================================================================
    [PmfPatch("planet")]
    [HarmonyPatch(typeof(MainCameraMovement), "Spectate")]
    internal static class PlanetSpectateCameraPatch
    {
        /// <summary>
        /// Runs after the stock Spectate and overwrites its rotation. It only does so when a body
        /// is being spectated and planets exist.
        /// </summary>
        private static void Postfix(MainCameraMovement __instance)
        {
            try
            {
                Character spec = MainCameraMovement.specCharacter;
                if (spec == null || !ForgeEffectZone.HasPlanets)
                {
                    return;
                }
                ForgeGravityFrame.Frame frame = ForgeGravityFrame.Of(spec);
                // CameraUp receives the spectated body's up when its frame is active, and world up
                // otherwise. An inactive frame whose camera up is still world up keeps the stock
                // rotation.
                Vector3 cameraUp = ForgeGravityFrame.CameraUp(frame.Active ? frame.Up : Vector3.up);
                if (!frame.Active && cameraUp == Vector3.up)
                {
                    return;
                }
                // The look direction comes from the local character when one exists, and from the
                // spectated body otherwise.
                Vector3 look = Character.localCharacter != null
                    ? Character.localCharacter.data.lookDirection : spec.data.lookDirection;
                // A zero look vector has no valid LookRotation, so the stock rotation is kept.
                if (look == Vector3.zero)
                {
                    return;
                }

                __instance.transform.rotation = Quaternion.LookRotation(look, cameraUp);
            }
            catch
            {
            }
        }
    }

    // Magic bean raycasts: Vector3.up becomes the local up.
    [PmfPatch("planet")]
    [HarmonyPatch(typeof(MagicBean), "DoNormalRaycasts")]
    internal static class PlanetMagicBeanPatch
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            // Exchanges world up in DoNormalRaycasts for the UpAt helper.
            return ForgeGravityBodies.Swap(code, ForgeGravityBodies.Up,
                ForgeGravityBodies.Mine("UpAt"), true);
        }
    }

    // The vine shooter: its Vector3.up and Vector3.down become the local up and
    // down.
    [PmfPatch("planet")]
    [HarmonyPatch]
    internal static class PlanetVineShooterPatch
    {
        /// <summary>
        /// Both vine shooter methods receive the same transpiler.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(VineShooter), "OnPrimaryFinishedCast");
            yield return AccessTools.Method(typeof(VineShooter), "WillAttach");
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            // Two passes run in order: world up becomes LocalUp, then world down becomes
            // LocalDown.
            code = ForgeGravityBodies.Swap(code, ForgeGravityBodies.Up,
                ForgeGravityBodies.Mine("LocalUp"), false);
            return ForgeGravityBodies.Swap(code, ForgeGravityBodies.Down,
                ForgeGravityBodies.Mine("LocalDown"), false);
        }
    }
}
