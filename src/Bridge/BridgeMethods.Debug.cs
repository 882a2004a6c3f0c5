/*
 * Remote-control handlers that each take a JSON parameter object and an EditorBridge.Job, check
 * preconditions such as a loaded map, a level or whether the editor is active, act on the editor
 * or the running game, and finish the job with a JSON result. Most handlers complete the job
 * before they return. DebugFrameCapture and DebugWalkTest defer completion through
 * ForgeRunner.After until their timed run has ended, and DebugMouseRun passes the job on to
 * DebugMouse. Invalid input or a wrong state is reported by throwing, and no result is produced.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Peak.Network.NetCode;
using Photon.Pun;
using Unity.Mathematics;
using UnityEngine;
using Zorro.Core;
using LorviNex.Build;
using LorviNex.Build.Items;
using LorviNex.Editor;
using LorviNex.Generation;

namespace LorviNex.Bridge
{
  internal static partial class BridgeMethods
  {
    /// <summary>
    /// Only one branch runs, in this order: "all" wins over "kind", "kind" over "ebene", and
    /// "ebene" over "gebiet". A request carrying both kind and gebiet therefore toggles only the
    /// entry. Index defaults to 0, and ebene without gebiet toggles that level under an empty area
    /// name.
    /// </summary>
    static void VisibilityToggle(JObject p, EditorBridge.Job job)
    {
      RequireMap();
      if (p.Value<bool?>("all") == true) Sichtbarkeit.AllesZeigen();
      else if (p["kind"] != null) Sichtbarkeit.ToggleEintrag(Kind(Req(p, "kind")), p.Value<int?>("index") ?? 0);
      else if (p["ebene"] != null) Sichtbarkeit.ToggleEbene(p.Value<string>("gebiet") ?? "", p.Value<int>("ebene"));
      else if (p["gebiet"] != null) Sichtbarkeit.ToggleGebiet(p.Value<string>("gebiet"));
      else throw new ArgumentException("kind+index, gebiet[+ebene] oder all: true angeben.");

      // Counts are taken after the toggle, so they show the new state. When no map root is found,
      // both counts stay 0.
      int shown = 0, off = 0;
      var root = MapBuilder.FindRoot(Singleton<MapHandler>.Instance);
      if (root != null)
        foreach (var tag in root.GetComponentsInChildren<ForgeTag>(true))
        {
          // Marker and Native tags are left out of both counts.
          if (tag.kind == ForgeTag.Kind.Marker || tag.kind == ForgeTag.Kind.Native) continue;
          // activeSelf is the object's own flag, so an object hidden only through a hidden parent
          // still counts as shown.
          if (tag.gameObject.activeSelf) shown++; else off++;
        }
      job.Complete(new JObject
      {
        ["ausgeblendet"] = Sichtbarkeit.Anzahl,
        ["objekteSichtbar"] = shown,
        ["objekteAus"] = off,
      });
    }

    // Commit + rebuild: the change is written to the file and shows up in the running match.
    static void VisibilitySaveRebuild(JObject p, EditorBridge.Job job)
    {
      RequireMap();
      EditorSession.Commit();
      EditorSession.Rebuild();
      job.Complete(State());
    }

    // Lists foreign components on the local player with their bool/float fields, plus the hip
    // body's velocity, useGravity and isKinematic.
    static void CharCheck(JObject p, EditorBridge.Job job)
    {
      // NOT RequireLevel(): the check must also work AFTER the level has been returned.
      var c = Character.localCharacter ?? throw new InvalidOperationException("Kein Charakter.");
      // The hip can be missing. The hipVelocity, useGravity and kinematic fields then come out as
      // JSON null.
      var hip = c.GetBodypartRig(BodypartType.Hip);
      var foreign = new JArray();
      // Passing true includes inactive children, so disabled components are listed too.
      foreach (var comp in c.GetComponentsInChildren<Component>(true))
      {
        // Unity's overloaded null check also catches components that were destroyed but are still
        // referenced.
        if (comp == null) continue;
        var t = comp.GetType();
        // The filter keys only on the game's assembly and the UnityEngine namespace, so components
        // from any other assembly, this one included, are listed.
        if (t.Assembly == typeof(Character).Assembly) continue;      // own game code
        if (t.Namespace != null && t.Namespace.StartsWith("UnityEngine")) continue; // Unity's own
        var fields = new JObject();
        foreach (var f in t.GetFields(System.Reflection.BindingFlags.Instance
          | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
        {
          if (f.FieldType != typeof(bool) && f.FieldType != typeof(float)) continue;
          // A field that cannot be read or converted is skipped on its own, so the rest of the
          // component is still reported.
          try { fields[f.Name] = JToken.FromObject(f.GetValue(comp)); } catch { }
        }
        foreign.Add(new JObject
        {
          ["type"] = t.FullName, ["assembly"] = t.Assembly.GetName().Name,
          ["enabled"] = comp is Behaviour b ? b.enabled : true, ["fields"] = fields,
        });
      }
      job.Complete(new JObject
      {
        ["pos"] = Vec(c.Center),
        ["hipVelocity"] = hip != null ? Vec(hip.linearVelocity) : null,
        ["useGravity"] = hip != null ? (JToken)hip.useGravity : null,
        ["kinematic"] = hip != null ? (JToken)hip.isKinematic : null,
        ["isGrounded"] = c.data.isGrounded,
        ["isClimbing"] = c.data.isClimbing,
        ["ragdollControl"] = Math.Round(c.data.currentRagdollControll, 2),
        ["foreignComponents"] = foreign,
      });
    }

    // Spawn system of a map under construction: are there finished spawns at all?
    static void SpawnsSnapshot(JObject p, EditorBridge.Job job)
    {
      var ms = Singleton<MapHandler>.Instance;
      var local = Character.localCharacter;
      // The local spawn point is looked up by seat number.
      var mine = SpawnPoint.GetSpawnPoint(Session.SeatNumber);
      // Inactive spawn points are included, and the array order is unspecified.
      var all = UnityEngine.Object.FindObjectsByType<SpawnPoint>(FindObjectsInactive.Include, FindObjectsSortMode.None);
      job.Complete(new JObject
      {
        ["pending"] = SpawnPlacer.Pending,
        ["custom"] = ForgeSpawns.Active,
        ["mode"] = ForgeSpawns.Mode,
        ["count"] = ForgeSpawns.Count,
        ["rank"] = ForgeSpawns.Rank(Session.SeatNumber) + 1,
        ["slot"] = ForgeSpawns.Active ? ForgeSpawns.SlotFor(Session.SeatNumber) + 1 : (int?)null,
        ["players"] = new JArray(PhotonNetwork.PlayerList
          .OrderBy(pl => pl.ActorNumber)
          .Select(pl => new JObject { ["actor"] = pl.ActorNumber, ["name"] = pl.NickName,
            ["slot"] = ForgeSpawns.Active ? ForgeSpawns.SlotFor(pl.ActorNumber) + 1 : (int?)null })),
        ["last"] = SpawnPlacer.LastResult,
        ["startRoutineDone"] = ms != null && ms.hasFinishedStartRoutine,
        ["character"] = local != null ? Vec(local.Center) : null,
        ["seat"] = Session.SeatNumber,
        ["mySpawn"] = mine != null ? Vec(mine.transform.position) : null,
        ["spawnPoints"] = new JArray(all.Select(x => new JObject
        { ["name"] = x.name, ["pos"] = Vec(x.transform.position) })),
      });
    }

    static void Sleep(JObject p, EditorBridge.Job job)
    {
      // Seconds default to 12 and are clamped to 0..120 before converting to milliseconds. For
      // example, 200 becomes 120000 ms and -3 becomes 0 ms.
      var ms = (int)(Math.Max(0, Math.Min(120, p.Value<double?>("seconds") ?? 12)) * 1000);
      var sw = System.Diagnostics.Stopwatch.StartNew();
      // This blocks whichever thread runs the handler for the whole duration. The reported sleptMs
      // is the measured time, which can exceed the request.
      System.Threading.Thread.Sleep(ms);
      job.Complete(new JObject { ["sleptMs"] = sw.ElapsedMilliseconds });
    }

    static void PlayHere(JObject p, EditorBridge.Job job)
    {
      RequireLevel();
      if (!EditorMode.Active) throw new InvalidOperationException("Editor ist aus – erst editor.enter.");
      // Without "pos", PlayHere receives null in place of a position.
      EditorMode.Instance.PlayHere(p["pos"] != null ? Vec(p["pos"]) : (UnityEngine.Vector3?)null);
      job.Complete(new JObject
      {
        ["editor"] = EditorMode.Active,
        ["player"] = Character.localCharacter != null ? Vec(Character.localCharacter.Center) : null,
      });
    }

    // Set down a football pitch in front of the camera.
    static void BuildPitch(JObject p, EditorBridge.Job job)
    {
      RequireLevel();
      if (!EditorMode.Active) throw new InvalidOperationException("Editor ist aus – erst editor.enter.");
      // Each option takes its default when its key is absent or null.
      var options = new EditorSession.PitchOptions
      {
        Length = p.Value<float?>("length") ?? 56f,
        Width = p.Value<float?>("width") ?? 34f,
        GoalWidth = p.Value<float?>("goalWidth") ?? 7f,
        GoalHeight = p.Value<float?>("goalHeight") ?? 2.8f,
        GoalDepth = p.Value<float?>("goalDepth") ?? 2.2f,
        SpawnsPerTeam = p.Value<int?>("spawnsPerTeam") ?? 4,
        Stripes = p.Value<bool?>("stripes") ?? true,
        Lines = p.Value<bool?>("lines") ?? true,
        Flags = p.Value<bool?>("flags") ?? true,
        Goals = p.Value<bool?>("goals") ?? true,
        Kickoff = p.Value<bool?>("kickoff") ?? true,
      };
      // A key that is present but null sets the material to an empty string, while an absent key
      // leaves the option's default untouched.
      if (p["post"] != null) options.PostMaterial = p.Value<string>("post") ?? "";
      if (p["net"] != null) options.NetMaterial = p.Value<string>("net") ?? "";
      if (p["grassA"] != null) options.GrassA = p.Value<string>("grassA");
      if (p["grassB"] != null) options.GrassB = p.Value<string>("grassB");

      UnityEngine.Vector3 center;
      float yaw;
      // An explicit center skips the ground probe, and yaw then defaults to 0 instead of following
      // the camera.
      if (p["center"] != null)
      {
        center = Vec(p["center"]);
        yaw = p.Value<float?>("yaw") ?? 0f;
      }
      else
      {
        var here = EditorMode.Instance != null
          ? EditorMode.Instance.ResolvePlayPoint(null) : (UnityEngine.Vector3?)null;
        // Without a center, the handler needs ground under the camera's aim and fails otherwise.
        if (here == null) throw new InvalidOperationException("Kein Boden in Sicht – center angeben oder die Kamera auf den Boden richten.");
        center = here.Value;
        var rig = EditorMode.Instance?.CameraRig;
        // The camera yaw is snapped to the nearest 5 degrees. For example, 93.7 / 5 = 18.74, which
        // rounds to 19 and gives 95.
        yaw = p.Value<float?>("yaw") ?? (rig != null
          ? UnityEngine.Mathf.Round(rig.transform.eulerAngles.y / 5f) * 5f : 0f);
      }

      var message = EditorSession.CreatePitch(center, yaw, options);
      job.Complete(new JObject
      {
        ["message"] = message,
        ["center"] = Vec(center),
        ["yaw"] = yaw,
        ["props"] = EditorSession.Map.Props.Count,
        ["hazards"] = EditorSession.Map.Hazards.Count,
        ["spawns"] = EditorSession.Map.Spawns?.Points?.Count ?? 0,
      });
    }

    // Put up goal posts in an existing goal zone.
    static void BuildGoalFrames(JObject p, EditorBridge.Job job)
    {
      RequireLevel();
      if (!EditorMode.Active) throw new InvalidOperationException("Editor ist aus – erst editor.enter.");
      var options = new EditorSession.PitchOptions();
      if (p["post"] != null) options.PostMaterial = p.Value<string>("post") ?? "";
      if (p["net"] != null) options.NetMaterial = p.Value<string>("net") ?? "";
      var built = new JArray();
      // A given index builds only that zone. Otherwise every goal zone currently without a frame
      // is targeted.
      var targets = p["index"] != null
        ? new System.Collections.Generic.List<int> { p.Value<int>("index") }
        : EditorSession.GoalZonesWithoutFrame();
      foreach (var index in targets)
      {
        var message = EditorSession.BuildGoalFrame(index, options);
        // Zones for which BuildGoalFrame returns null are left out of "built".
        if (message != null) built.Add(message);
      }
      job.Complete(new JObject
      {
        ["built"] = built,
        ["withoutFrame"] = new JArray(EditorSession.GoalZonesWithoutFrame()),
      });
    }

    // The editor's own UI as a remote control.
    static void UiRemote(JObject p, EditorBridge.Job job)
    {
      RequireLevel();
      // Whatever EditorUi.Remote returns is serialized as the result.
      job.Complete(JToken.FromObject(EditorUi.Remote(p)));
    }

    static void Say(JObject p, EditorBridge.Job job)
    {
      // Text is required, and the display time defaults to 5 seconds.
      EditorSession.Say(Req(p, "text"), p.Value<float?>("seconds") ?? 5f, true);
      job.Complete(true);
    }

    // A stepper: a coroutine runs inside the game
    static void DebugMouseRun(JObject p, EditorBridge.Job job)
      => (DebugMouse.Instance ?? throw new InvalidOperationException("Kein DebugMouse."))
        .Run(Req(p, "script"), job);

    // Where our own character is, or null if there is none.
    static void DebugPlayerPos(JObject p, EditorBridge.Job job)
    {
      // The result is JSON null when there is no local character.
      job.Complete(Character.localCharacter != null ? Vec(Character.localCharacter.Center) : null);
    }

    // Put the character at the given position.
    static void DebugTeleport(JObject p, EditorBridge.Job job)
    {
      // "pos" is required, and the result reports whether TeleportPlayer succeeded.
      job.Complete(new JObject { ["ok"] = EditorSession.TeleportPlayer(Vec(p["pos"]), true) });
    }

    // The level's segments, plus a hint on how to move them.
    static void DebugSegments(JObject p, EditorBridge.Job job)
    {
      job.Complete(new JObject
      {
        ["segments"] = new JArray(Enumerable.Range(0, SegmentFocus.Count).Select(i => SegmentInfo(RequireMap(), i))),
        ["hint"] = "move: segment + offset (Versatz) oder pos (Ziel des Griffs) und/oder yaw; reset. Griff = Lagerfeuer des Segments.",
      });
    }

    // Shake the shaky block at props[index] manually now.
    static void DebugShakyTrigger(JObject p, EditorBridge.Job job)
    {
      var i = p.Value<int>("index");
      // The registry is keyed by prop index, and a missing or destroyed entry is rejected.
      if (!ForgeShaky.Registry.TryGetValue(i, out var comp) || comp == null)
        throw new ArgumentException($"Kein Wackelblock an props[{i}].");
      // The index is checked first, so an unknown index is reported even while the editor is
      // active.
      if (EditorMode.Active) throw new InvalidOperationException("Im Editor ruht der Wackelblock – erst editor.leave bzw. playHere.");
      comp.Trigger();
      job.Complete(new JObject { ["index"] = i, ["triggered"] = true });
    }

    // A frame capture over real time: start, wait, read.
    static void DebugFrameCapture(JObject p, EditorBridge.Job job)
    {
      // Seconds default to 5 and are clamped to 1..60. The same value also sets the completion
      // delay below.
      var seconds = Math.Max(1f, Math.Min(60f, p.Value<float?>("seconds") ?? 5f));
      // The old probe result is cleared on every call, and a new probe is requested only when
      // "probe" is true.
      EditorUi.TextProbeResult = null;
      if (p.Value<bool?>("probe") == true) EditorUi.TextProbeRequested = true;
      DebugFrames.Start(seconds, p.Value<bool?>("exact") == true,
        p.Value<bool?>("gui") == true, p.Value<bool?>("loop") == true);
      // A little longer than the capture itself, so that the last verdict has settled too.
      ForgeRunner.After(seconds + 0.3f, () => job.Complete(DebugFrames.Result()));
    }

    // Walking test drive: forward first, optionally jumping at a rhythm; result with distance,
    // speed and injuries.
    static void DebugWalkTest(JObject p, EditorBridge.Job job)
    {
      if (EditorMode.Active) throw new InvalidOperationException("Im Editor ist die Figur eingefroren – erst editor.leave bzw. playHere.");
      // "stop" ends a running walk and returns at once without starting a new one.
      if (p.Value<bool?>("stop") == true)
      {
        DebugWalk.Stop();
        job.Complete(new JObject { ["stopped"] = true });
        return;
      }
      // Seconds are not clamped. They set both the walk length and the completion delay.
      var seconds = p.Value<float?>("seconds") ?? 2f;
      DebugWalk.Start(p.Value<float?>("forward") ?? 1f, p.Value<float?>("right") ?? 0f,
        p.Value<bool?>("sprint") == true, p.Value<float?>("jumpEvery") ?? 0f, seconds,
        p.Value<float?>("yaw"));
      // The result is read only once the walk has finished, so the distance is final.
      var ch = Character.localCharacter ?? throw new InvalidOperationException("Kein Spieler.");
      // Start position and stamina are sampled right after the walk is started and are compared
      // against the values at completion.
      var start = ch.Center;
      var stamina0 = ch.data.currentStamina;
      // Completion waits 0.1 s beyond the walk's length.
      ForgeRunner.After(seconds + 0.1f, () =>
      {
        // If the character was destroyed, the start point stands in for the end point, so distance
        // and drop come out as 0.
        var end = ch != null ? ch.Center : start;
        // Only horizontal motion counts. For example, start (0,5,0) and end (3,4,4) give distance
        // 5, a speed of 2.5 over 2 s, and a drop of 1.
        var dxz = new UnityEngine.Vector3(end.x - start.x, 0, end.z - start.z);
        job.Complete(new JObject
        {
          ["start"] = Vec(start),
          ["end"] = Vec(end),
          ["distance"] = Math.Round(dxz.magnitude, 2),
          ["speed"] = Math.Round(dxz.magnitude / UnityEngine.Mathf.Max(0.01f, seconds), 2),
          ["drop"] = Math.Round(start.y - end.y, 2),
          ["rise"] = DebugWalk.MaxY > float.MinValue ? Math.Round(DebugWalk.MaxY - start.y, 2) : 0.0,
          ["airTime"] = Math.Round(DebugWalk.AirTime, 2),
          ["jumpDistance"] = Math.Round(DebugWalk.JumpDistance, 2),
          ["injury"] = ch != null ? Math.Round(ch.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury), 3) : 0.0,
          ["stamina"] = ch != null ? Math.Round(ch.data.currentStamina, 3) : 0.0,
          ["stamina0"] = Math.Round(stamina0, 3),
          ["grounded"] = ch != null && ch.data.isGrounded,
          ["dead"] = ch != null && ch.data.dead,
        });
      });
    }
  }
}
