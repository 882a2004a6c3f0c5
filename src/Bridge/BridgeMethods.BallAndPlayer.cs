/*
 * Handles bridge requests, one handler per operation. Each takes the request parameters as a
 * JObject and a job, reads or changes live game state (the match ball, the shaky plates, scene
 * objects, climbing, the player, global shader values) and finishes the job with a JSON reply.
 * Invalid requests throw exceptions instead of completing the job. KickBall, WallClimb and, when
 * asked to wait, WallPush complete the job later through ForgeRunner.After so the reply shows the
 * effect of the action. ShaderGlobals keeps the replaced lightmap in _lightMapBefore between calls
 * so that a later request can restore it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using LorviNex.Airport;
using LorviNex.Build;
using LorviNex.Build.Items;
using LorviNex.Teams;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.Core;
using Object = UnityEngine.Object;

namespace LorviNex.Bridge;

/// <summary>
/// Die Operationen des Bridge-Servers.
/// </summary>
internal static partial class BridgeMethods
{
    /// <summary>
    /// Reports a snapshot of the ball. Distance is -1 and stamina 0.0 when there is no local
    /// character; the casts to UnityEngine.Object make the null checks use Unity's comparison,
    /// which also treats destroyed objects as null.
    /// </summary>
    internal static void BallState(JObject p, EditorBridge.Job j)
    {
        Character c = Character.localCharacter;
        j.Complete(new JObject
        {
            ["active"] = MatchBall.Active, ["practice"] = MatchBall.IsPractice,
        ["kickMode"] = MatchBall.KickMode,
            ["present"] = MatchBall.Present, ["preview"] = MatchBall.PreviewShown,
            ["pos"] = Vec(MatchBall.Position), ["vel"] = Vec(MatchBall.Velocity),
            ["speed"] = System.Math.Round(MatchBall.Velocity.magnitude, 2),
            ["frozen"] = MatchBall.Frozen,
            ["kickoff"] = Vec(MatchBall.Kickoff()), ["model"] = MatchBall.LookName,
            ["size"] = MatchBall.Rules.Size,
            ["lastKicker"] = MatchBall.LastKicker, ["bounces"] = MatchBall.Bounces,
            ["distance"] = (Object)c != (Object)null
                ? System.Math.Round((double)(MatchBall.Position - c.Center).magnitude, 2) : -1
            ,
            ["stamina"] = (Object)c != (Object)null && (Object)c.data != (Object)null
                ? System.Math.Round((double)c.data.currentStamina, 3) : 0.0,
            ["kicking"] = (Object)c != (Object)null && (Object)c.data != (Object)null
                && c.data.isKicking
        });
    }

    internal static void BallPlace(JObject p, EditorBridge.Job j)
    {
        Character c = Character.localCharacter;
        // Chooses the position: an explicit pos wins. Otherwise the ball goes in front of the
        // player at half the ball size plus 0.9, so a size of 1 puts it 1.4 units ahead. Without a
        // player it goes to the origin.
        Vector3 at = p["pos"] != null ? Vec(p["pos"])
            : (Object)c != (Object)null ? c.Center
                  + c.data.lookDirection_Flat * (MatchBall.Rules.Size * 0.5f + 0.9f)
            : Vector3.zero;
        // A given front distance replaces that default offset, but only when no explicit pos was
        // sent and a player exists.
        if (p["pos"] == null && p["front"] != null && (Object)c != (Object)null)
            at = c.Center + c.data.lookDirection_Flat * p.Value<float>("front");

        // TestPlace returns null on success or a reason text. A reason becomes an exception, so
        // the job is not completed with a position; velocity defaults to zero when none is sent.
        string why = MatchBall.TestPlace(at, p["vel"] != null ? Vec(p["vel"]) : Vector3.zero);
        if (why != null) throw new InvalidOperationException(why);
        j.Complete(new JObject { ["pos"] = Vec(at) });
    }

    /// <summary>
    /// Tritt gegen den Ball und sieht nach einer Sekunde nach, was er tut.
    /// </summary>
    internal static void KickBall(JObject p, EditorBridge.Job j)
    {
        // TestKick works the same way: null lets the kick go ahead, and any text ends the request
        // as an error.
        string no = BallKick.TestKick();
        if (no != null) throw new InvalidOperationException(no);

        // The velocity is captured now so the reply can compare the speed before the kick with the
        // speed one second later.
        Vector3 before = MatchBall.Velocity;
        // The job stays open for about a second. The velocity and last kicker are read when the
        // callback runs, not when the request arrived.
        ForgeRunner.After(1f, () => j.Complete(new JObject
        {
            ["kicked"] = true,
            ["ballSpeedBefore"] = System.Math.Round(before.magnitude, 2),
            ["ballVel"] = Vec(MatchBall.Velocity),
            ["ballSpeed"] = System.Math.Round(MatchBall.Velocity.magnitude, 2),
            ["lastKicker"] = MatchBall.LastKicker
        }));
    }

    /// <summary>
    /// Was die Bruchplatten gerade tun.
    /// </summary>
    internal static void ShakyState(JObject p, EditorBridge.Job j)
    {
        // Registry entries whose value is null are dropped, so total, crumble, triggered and down
        // count only live plates. Recorded and settled come from separate collections and are
        // counted as they are.
        List<KeyValuePair<int, ForgeShaky>> live = ForgeShaky.Registry.Where(
            kv => kv.Value != null).ToList();
        // Gefallene Platten, nach Index sortiert.
        var down = live.Where(kv => kv.Value.IsDown).Select(kv => kv.Key).OrderBy(i => i)
            .ToList();
        // The down count covers every fallen plate, while downIndices lists at most the first 400
        // indices in ascending order.
        j.Complete(new JObject
        {
            ["total"] = live.Count,
            ["crumble"] = live.Count(kv => kv.Value.IsCrumble),
            ["triggered"] = live.Count(kv => kv.Value.IsTriggered),
            ["down"] = down.Count,
            ["recorded"] = ForgeShaky.Triggered.Count,
            ["settled"] = ForgeShaky.Settled.Count,
            ["downIndices"] = new JArray(down.Take(400))
        });
    }

    // ------------------------------------------------ die Scene schalten

    /// <summary>
    /// Schaltet ein Objekt oder seine Renderer an oder aus. Der Weg heißt, wie die
    /// Hierarchie ihn anzeigt, und zeigt nur auf Dinge der geladenen Scene.
    /// </summary>
    internal static void SceneActive(JObject p, EditorBridge.Job j)
    {
        // A path that does not resolve throws, so nothing is changed.
        Transform t = ScenePath.Resolve(Req(p, "path")) ?? throw new ArgumentException(
            "Pfad nicht in der Scene.");
        // The active flag and the renderer flag are applied independently. The renderer search
        // passes true, so renderers under inactive children are switched as well.
        if (p["active"] != null) t.gameObject.SetActive(p.Value<bool>("active"));
        if (p["renderers"] != null)
            foreach (Renderer r in t.GetComponentsInChildren<Renderer>(true))
                r.enabled = p.Value<bool>("renderers");
        // activeInHierarchy can stay false after activation when a parent object is inactive,
        // which is why both flags are returned.
        j.Complete(new JObject
        {
            ["path"] = p.Value<string>("path"), ["active"] = t.gameObject.activeSelf,
            ["activeInHierarchy"] = t.gameObject.activeInHierarchy
        });
    }

    // -------------------------------------------- die Scene zählen

    /// <summary>
    /// Was in der geladenen Scene steht, nach Namen zusammengefasst: Renderer,
    /// Partikel und, auf Wunsch, Kollider.
    /// </summary>
    internal static void SceneCount(JObject p, EditorBridge.Job j)
    {
        // Depth defaults to 3 and is passed to PathOf when building each group key; inactive
        // objects are left out unless requested.
        int depth = p["depth"] != null ? p.Value<int>("depth") : 3;
        bool inactive = p["inactive"] != null && p.Value<bool>("inactive");
        FindObjectsInactive incl = inactive ? FindObjectsInactive.Include : FindObjectsInactive.Exclude;
        // Slot 1 of each count array is never incremented and is not reported.
        var groups = new Dictionary<string, int[]>();   // name → [renderers, -, particles, colliders]
        bool col = p["colliders"] != null && p.Value<bool>("colliders");

        // Creates the four-slot array the first time a key appears, then increments the slot for
        // the given kind.
        void count(Component r, int kind)
        {
            string key = PeakMap.Flowery.PathOf((Component)r, depth);
            if (!groups.TryGetValue(key, out int[] g)) groups[key] = g = new int[] { 0, 0, 0, 0 };
            g[kind]++;
        }

        // Partikel haben einen eigenen Renderer und zählen getrennt.
        foreach (Renderer r in Object.FindObjectsByType<Renderer>(incl, FindObjectsSortMode.None))
            if (r.enabled && !(r is ParticleSystemRenderer)) count(r, 0);
        // Particle systems are counted in slot 2 only when their own renderer exists and is
        // enabled. The renderer loop above skips ParticleSystemRenderer so the same object is not
        // counted twice.
        foreach (ParticleSystem ps in Object.FindObjectsByType<ParticleSystem>(incl, FindObjectsSortMode.None))
        {
            ParticleSystemRenderer pr = ps.GetComponent<ParticleSystemRenderer>();
            if (pr != null && pr.enabled) count(ps, 2);
        }
        // Enabled solid colliders go into slot 3 only when colliders were requested.
        if (col)
            // Nur solide, keine Trigger.
            foreach (Collider c in Object.FindObjectsByType<Collider>(incl, FindObjectsSortMode.None))
                if (c.enabled && !c.isTrigger) count(c, 3);

        // Groups are ranked by the sum of all slots, so counts [3,0,1,2] rank as 6. At most limit
        // groups are listed, 80 by default.
        var top = new JArray(groups.OrderByDescending(kv => kv.Value.Sum())
            .Take(p["limit"] != null ? p.Value<int>("limit") : 80)
            .Select(kv => new JObject
            {
                ["path"] = kv.Key, ["renderers"] = kv.Value[0], ["particles"] = kv.Value[2],
                ["colliders"] = kv.Value[3]
            }));
        // The totals cover every group, not only the listed top groups.
        var j2 = new JObject
        {
            ["groups"] = groups.Count,
            ["renderers"] = groups.Values.Sum(v => v[0]), ["particles"] = groups.Values.Sum(v => v[2]),
            ["top"] = top
        };
        // The colliders total is added only when colliders were counted, so its absence means they
        // were not requested.
        if (col)
            j2["colliders"] = groups.Values.Sum(v => v[3]);
        j.Complete(j2);
    }

    // ------------------------------------------------------------- der Klettergriff

    /// <summary>
    /// Lässt den Spieler an der Wand in Blickrichtung (oder einer gegebenen Richtung)
    /// zu klettern beginnen und meldet nach einer Wartezeit, ob er klettert.
    /// </summary>
    internal static void WallClimb(JObject p, EditorBridge.Job j)
    {
        Character c = Character.localCharacter ?? throw new InvalidOperationException("Kein Spieler.");
        CharacterClimbing climb = c.GetComponent<CharacterClimbing>()
            ?? throw new InvalidOperationException("Kein CharacterClimbing.");
        // Direction priority: a lookAt point measured from the camera position, then an explicit
        // dir, then the player's look direction.
        Vector3 dir = p["lookAt"] != null
            ? (Vec(p["lookAt"]) - MainCamera.instance.transform.position).normalized
            : p["dir"] != null ? Vec(p["dir"]).normalized : c.data.lookDirection;

        // Calls the private TryToStartWallClimb through Harmony reflection by name, with the
        // direction and a distance that defaults to 3.
        AccessTools.Method(typeof(CharacterClimbing), "TryToStartWallClimb")
            .Invoke(climb, new object[] { true, dir, false, p.Value<float?>("dist") ?? 3f });

        // Waits 1.5 seconds by default before reading the climbing state.
        float wait = p.Value<float?>("wait") ?? 1.5f;
        // The start position is kept so the reply can show how far the player moved during the
        // wait.
        Vector3 start = c.Center;
        ForgeRunner.After(wait, () => j.Complete(new JObject
        {
            ["isClimbing"] = c.data.isClimbing,
            ["climbNormal"] = Vec(c.data.climbNormal), ["climbPos"] = Vec(c.data.climbPos),
            ["start"] = Vec(start), ["now"] = Vec(c.Center)
        }));
    }

    /// <summary>
    /// Schaltet auf Wunsch die einseitige Terrain-Kollision um und versetzt ein
    /// Körperteil des Spielers knapp hinter die Fläche, auf die er blickt.
    /// </summary>
    internal static void WallPush(JObject p, EditorBridge.Job j)
    {
        Character c = Character.localCharacter ?? throw new InvalidOperationException("Kein Spieler.");
        if (p["oneSided"] != null)
        {
            // A boolean value sets Force, while any other token type, such as null, sets it to
            // null. The setting is then applied to the map root, and the transforms are synced so
            // physics queries see current positions.
            TerrainCollision.Force = p["oneSided"].Type != JTokenType.Boolean
                ? (bool?)null : p.Value<bool>("oneSided");
            TerrainCollision.ApplyAll(MapBuilder.FindRoot(Singleton<MapHandler>.Instance));
            Physics.SyncTransforms();
        }
        JObject push = p["push"] as JObject;
        JObject pushed = null;
        if (push != null)
        {
            // The body part name is parsed ignoring case and defaults to Hand_R; an unknown name
            // makes Enum.Parse throw.
            BodypartType part = (BodypartType)Enum.Parse(typeof(BodypartType), push.Value<string>("part") ?? "Hand_R", true);
            Rigidbody rig = c.GetBodypartRig(part)
                ?? throw new InvalidOperationException("Kein Körperteil " + part + ".");
            // The ray starts at the hip and uses the same direction priority as WallClimb, except
            // that lookAt is measured from the hip.
            Vector3 from = c.refs.hip.transform.position;   // von hier wird gemessen
            Vector3 d = push["lookAt"] != null ? (Vec(push["lookAt"]) - from).normalized
                : push["dir"] != null ? Vec(push["dir"]).normalized
                : c.data.lookDirection;
            // Only the terrain mask within reach, 3 by default, is searched, so a miss ends the
            // request with an error.
            float reach = push.Value<float?>("reach") ?? 3f;
            // Nur Terrain, Trigger zählen nicht.
            if (!Physics.Raycast(from, d, out RaycastHit hit, reach, ForgeMasks.TerrainMap,
                    QueryTriggerInteraction.Ignore))
                throw new InvalidOperationException("Keine Fläche in Blickrichtung.");

            // Moves the point behind the surface along the reversed normal. A hit at (0,1,5) with
            // normal (0,0,-1) and depth 0.3 gives (0,1,5.3).
            Vector3 at = hit.point - hit.normal * (push.Value<float?>("depth") ?? 0.3f);
            rig.transform.position = at;
            // Velocity is cleared only on non-kinematic bodies, because Unity does not simulate
            // velocity for kinematic ones.
            if (!rig.isKinematic)
            {
                rig.linearVelocity = Vector3.zero;
            }
            pushed = new JObject
            {
                ["part"] = part.ToString(), ["surface"] = hit.collider.name,
                ["hit"] = Vec(hit.point), ["to"] = Vec(at)
            };
        }

        // With no wait, or a wait of zero, FinishPush runs at once; pushed stays null when no push
        // was requested.
        float wait = p.Value<float?>("wait") ?? 0f;
        if (wait > 0)
            ForgeRunner.After(wait, () => FinishPush(p, j, c, pushed));
        else
            FinishPush(p, j, c, pushed);
    }

    /// <summary>
    /// Der Zustand des Spielers: Position, Klettern, Ausdauer, Verletzung, Schwimmen,
    /// Schwerkraft, Kamera, Zonen, Status und Sonne. Schaltet auf Wunsch das Occlusion
    /// Culling der Kamera.
    /// </summary>
    internal static void PlayerState(JObject p, EditorBridge.Job j)
    {
        Character c = Character.localCharacter ?? throw new InvalidOperationException("Kein Spieler.");
        // Falls back to Camera.main when MainCamera has no instance; the camera may still be null.
        UnityEngine.Camera cam = (Object)MainCamera.instance != (Object)null ? MainCamera.instance.cam : UnityEngine.Camera.main;
        // The occlusion setting is changed before the reply is built, so the camera section
        // reports the new value.
        if ((Object)cam != (Object)null && p["occlusion"] != null)
            cam.useOcclusionCulling = p.Value<bool>("occlusion");
        // climbAngle is the angle between world up and the climb normal, 90 for a vertical wall
        // and more for an overhang, and null when not climbing. A swim depth of negative infinity
        // is reported as null.
        j.Complete(new JObject
        {
            ["pos"] = Vec(c.Center),
            ["isInFog"] = c.data.isInFog, ["dead"] = c.data.dead, ["passedOut"] = c.data.fullyPassedOut,
            ["climbing"] = c.data.isClimbing,
            ["climbAngle"] = !c.data.isClimbing ? (double?)null
                : System.Math.Round((double)Vector3.Angle(Vector3.up, c.data.climbNormal), 1),
            ["climbOn"] = c.data.isClimbing && (Object)c.data.climbHit.collider != (Object)null
                ? c.data.climbHit.collider.name : null,
            ["stamina"] = System.Math.Round((double)c.data.currentStamina, 3),
            ["grounded"] = c.data.isGrounded,
            ["injury"] = System.Math.Round((double)c.refs.afflictions.GetCurrentStatus(
                CharacterAfflictions.STATUSTYPE.Injury), 3),
            ["swim"] = new JObject
            {
                ["depth"] = float.IsNegativeInfinity(ForgeLiquid.SwimDepth(c.Center, 0.4f)) ? null
                    : (JToken)System.Math.Round((double)ForgeLiquid.SwimDepth(c.Center, 0.4f), 2),
                ["pose"] = ForgeLiquid.SwimPose(c, false),
                ["anim"] = ForgeLiquid.SwimAnimationPatch.IsSwimming(c),
                ["state"] = ForgeLiquid.SwimAnimationPatch.BaseState(c)
            },
            ["gravity"] = new JObject
            {
                ["zone"] = ForgeEffectZone.GravityFor(c, out float fall, out float jump),
                ["fall"] = System.Math.Round((double)fall, 3),
                ["jump"] = System.Math.Round((double)jump, 3),
                ["floatMultiplier"] = System.Math.Round(
                    (double)c.refs.movement.balloonFloatMultiplier, 3),
                ["jumpMultiplier"] = System.Math.Round(
                    (double)c.refs.movement.balloonJumpMultiplier, 3),
            },
            ["camera"] = (Object)cam == (Object)null ? null : new JObject
            {
                ["pos"] = Vec(cam.transform.position), ["near"] = cam.nearClipPlane,
                ["far"] = cam.farClipPlane, ["occlusion"] = cam.useOcclusionCulling,
                ["mask"] = cam.cullingMask
            },
            ["zones"] = ZonesAt(c.Center),
            ["status"] = StatusOf(c),
            ["sun"] = (Object)DayNightManager.instance == (Object)null ? null : new JObject
            {
                ["intensity"] = System.Math.Round((double)(DayNightManager.instance.sun != (Object)null
                    ? DayNightManager.instance.sun.intensity : 0f), 3),
                ["time"] = System.Math.Round((double)DayNightManager.instance.timeOfDay, 2),
                ["profile"] = DayNightManager.instance.currentProfile != (Object)null
                    ? DayNightManager.instance.currentProfile.name : null,
                ["blendingTo"] = DayNightManager.instance.newProfile != (Object)null
                    ? DayNightManager.instance.newProfile.name : null,
                ["profileSun"] = DayNightManager.instance.newProfile != (Object)null
                    ? (float?)DayNightManager.instance.newProfile.sunIntensity : null
            }
        });
    }

    // ----------------------------------------------------- die globalen Shader-Variablen

    /// <summary>
    /// Liest und setzt globale Shader-Variablen. Ersetzt auf Wunsch die globale Lightmap
    /// durch eine einfarbige Textur und stellt die vorige wieder her.
    /// </summary>
    internal static void ShaderGlobals(JObject p, EditorBridge.Job j)
    {
        // Collects reply entries from the set, lightmap, restore and get steps, which run in that
        // order.
        JObject reply = new JObject();

        // Array values become vectors padded with zeros, so [1,2] sets (1,2,0,0). Any other value
        // is read as a float.
        if (p["set"] is JObject set)
        {
            foreach (KeyValuePair<string, JToken> kv in set)
            {
                if (kv.Value is JArray arr)
                    Shader.SetGlobalVector(kv.Key, new Vector4(
                        arr.Count > 0 ? (float)arr[0] : 0f,
                        arr.Count > 1 ? (float)arr[1] : 0f,
                        arr.Count > 2 ? (float)arr[2] : 0f,
                        arr.Count > 3 ? (float)arr[3] : 0f));
                else
                    Shader.SetGlobalFloat(kv.Key, kv.Value.Value<float>());
            }
        }

        // Die Lightmap-Farbe als eine uniforme 1³-Textur im Global-Schlüssel "_LightMap".
        if (p["lightMapColor"] is JArray lm)
        {
            // The original lightmap is saved only on the first replacement, so repeated
            // replacements still restore the texture from before them.
            if (_lightMapBefore == null)
                _lightMapBefore = Shader.GetGlobalTexture("_LightMap");
            // The texture is a single 3D RGBA32 texel without mipmaps, and alpha defaults to 1
            // when only three values are given.
            var tex = new Texture3D(1, 1, 1, TextureFormat.RGBA32, false);
            tex.SetPixels(new[] { new Color(
                (float)lm[0], (float)lm[1], (float)lm[2], lm.Count > 3 ? (float)lm[3] : 1f) });
            tex.Apply();
            Shader.SetGlobalTexture("_LightMap", tex);
            reply["lightMap"] = "ersetzt";
        }
        // Restore runs after replacement, so a request with both ends with the saved texture back
        // in place and reports "zurück".
        if (p.Value<bool?>("restore") == true && _lightMapBefore != null)
        {
            Shader.SetGlobalTexture("_LightMap", _lightMapBefore);
            _lightMapBefore = null;
            reply["lightMap"] = "zurück";
        }

        if (p["get"] is JArray get)
            foreach (JToken name in get)
            {
                string n = name.ToString();
                Vector4 v = Shader.GetGlobalVector(n);
                // A global whose vector is all zeros is reported as its float value instead, so a
                // real zero vector appears as a single number.
                reply[n] = v == Vector4.zero
                    ? (JToken)Shader.GetGlobalFloat(n)
                    : new JArray(v.x, v.y, v.z, v.w);
            }

        j.Complete(reply);
    }
}
