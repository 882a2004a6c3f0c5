/*
 * Answers the models.anims bridge request by scanning every Animation component found in the
 * scene, optionally starting, re-speeding or scrubbing a clip on each, and reporting a playback
 * and skinning summary per rig. Rigs are named by their slash-joined hierarchy path from Path and
 * filtered case-insensitively by substring. Playback changes are applied before the report is
 * built, so the reported playing state reflects them, and the job is completed once with all
 * matched rigs.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace LorviNex.Bridge;

internal static class ModelAnimBridge
{
    // animation playback state + bone transforms on any rig that has Animation components.
    [BridgeMethod("models.anims")]
    private static void Anims(JObject p, EditorBridge.Job job)
    {
        string filter = p.Value<string>("filter") ?? "";
        string? play = p.Value<string>("play");
        float fade = p.Value<float?>("fade") ?? 0.25f;
        float? speed = p.Value<float?>("speed");
        float? time = p.Value<float?>("time");

        var models = new JArray();
        foreach (var anim in UnityEngine.Object.FindObjectsByType<Animation>(FindObjectsSortMode.None))
        {
            string name = Path(anim.transform);
            if (filter.Length > 0 && name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0) continue;
            var states = anim.Cast<AnimationState>().ToList();
            string? started = null;
            if (play != null)
            {
                // An exact name match wins over a substring match, e.g. play "run" picks "Run"
                // over "RunFast"; if only "RunFast" exists it is used.
                var s = states.FirstOrDefault(s => string.Equals(s.name, play, StringComparison.OrdinalIgnoreCase))
                    ?? states.FirstOrDefault(s => s.name.IndexOf(play, StringComparison.OrdinalIgnoreCase) >= 0);
                if (s != null)
                {
                    // When a time is given, Play switches at once so the scrubbed pose is not
                    // blended; otherwise the clip crossfades over fade seconds.
                    if (time.HasValue) anim.Play(s.name); else anim.CrossFade(s.name, fade);
                    started = s.name;
                }
            }
            if (speed.HasValue) foreach (var s in states) s.speed = speed.Value;
            if (time.HasValue)
            {
                // With a started clip, only it keeps weight 1 and other playing states drop to 0;
                // with none started, every playing state gets weight 1. Sample then applies the
                // pose immediately.
                foreach (var s in states) if (anim.IsPlaying(s.name)) { s.time = time.Value; s.weight = s.name == (started ?? s.name) ? 1f : 0f; }
                anim.Sample();
            }
            var playing = states.Where(s => anim.IsPlaying(s.name)).OrderByDescending(s => s.weight).FirstOrDefault();
            var renderers = anim.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            // Reported time wraps into the clip length, e.g. 5.3 on a 2-second clip gives 1.3; the
            // 0.001 floor avoids a zero divisor. Bones is the largest count on any renderer, 0
            // with none.
            var m = new JObject
            {
                ["path"] = name,
                ["pos"] = new JArray(Math.Round(anim.transform.position.x, 2), Math.Round(anim.transform.position.y, 2), Math.Round(anim.transform.position.z, 2)),
                ["clips"] = new JArray(states.Select(s => (object)new JObject { ["name"] = s.name, ["length"] = Math.Round(s.length, 2) })),
                ["playing"] = playing == null ? null : new JObject
                {
                    ["name"] = playing.name,
                    ["time"] = Math.Round(playing.time % Math.Max(0.001f, playing.length), 2),
                    ["speed"] = playing.speed,
                },
                ["started"] = started,
                ["visible"] = renderers.Any(r => r.isVisible),
                ["skins"] = renderers.Length,
                ["bones"] = renderers.Select(r => r.bones.Length).DefaultIfEmpty(0).Max(),
                ["vertices"] = renderers.Sum(r => r.sharedMesh != null ? r.sharedMesh.vertexCount : 0),
            };
            models.Add(m);
            // optional detail: bone positions relative to the rig
            if (p.Value<bool?>("bones") == true)
            {
                var bones = new JObject();
                // Distinct drops bones shared by several renderers; bones with the same name
                // overwrite the earlier entry.
                foreach (var bone in renderers.SelectMany(r => r.bones).Where(b => b != null).Distinct())
                {
                    var lp = anim.transform.InverseTransformPoint(bone.position);
                    bones[bone.name] = new JArray(Math.Round(lp.x, 4), Math.Round(lp.y, 4), Math.Round(lp.z, 4));
                }
                ((JObject)models[^1])["bonePos"] = bones;
            }
        }
        job.Complete(new JObject { ["count"] = models.Count, ["models"] = models });
    }

    private static string Path(Transform t)
    {
        string s = t.name;
        // A Leaf under Child under Root yields "Root/Child/Leaf".
        for (var p = t.parent; p != null; p = p.parent) s = p.name + "/" + s;
        return s;
    }
}
