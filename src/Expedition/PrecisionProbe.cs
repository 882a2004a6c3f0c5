/*
 * Runs two measurements on the local character, each as a coroutine on a temporary GameObject that
 * passes a JSON result to the callback and then destroys itself. Measure samples at every frame
 * end, for a span of real seconds, the body centre, five body parts relative to the hip and the
 * camera relative to the head. It then reduces the frame-to-frame steps to rms and maximum values
 * and adds the float spacing at the final position. CreepRoutine waits a settle time and reports
 * the average velocity over a window, with optional diagnostics, and turns the behaviours it
 * switched off back on before the callback.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace LorviNex.Expedition
{
    /// <summary>Runtime precision test for a character standing still: records, frame by frame, the
    /// motion of the body, of head, hands and feet relative to the hip, and of the camera relative
    /// to the head, and reports step statistics together with the float resolution at the position.</summary>
    internal sealed class PrecisionProbe : MonoBehaviour
    {
        /// <summary>
        /// The order of this array fixes the order of the per-frame limb offsets; the steps of all
        /// five parts are pooled into one statistic.
        /// </summary>
        static readonly BodypartType[] Parts =
        {
            BodypartType.Head, BodypartType.Hand_L, BodypartType.Hand_R,
            BodypartType.Foot_L, BodypartType.Foot_R
        };

        /// <summary>
        /// The call returns at once, and the result arrives through done only after the measuring
        /// window has passed.
        /// </summary>
        internal static void Run(float seconds, Action<JObject> done)
        {
            var host = new GameObject("LorviNex_PrecisionProbe");
            host.AddComponent<PrecisionProbe>().StartCoroutine(host.GetComponent<PrecisionProbe>().Measure(seconds, done));
        }

        /// <summary>Misst die langsame Drift der Figur (und optional eines Prüfwürfels) über
        /// einen Zeitraum, nach einer Wartezeit zum Einpendeln.</summary>
        internal static void Creep(JObject p, Action<JObject> done)
        {
            var host = new GameObject("LorviNex_CreepProbe");
            host.AddComponent<PrecisionProbe>().StartCoroutine(host.GetComponent<PrecisionProbe>().CreepRoutine(p, done));
        }

        IEnumerator CreepRoutine(JObject p, Action<JObject> done)
        {
            var c = Character.localCharacter;
            var result = new JObject();
            // Missing keys fall back to defaults and the values are clamped, so seconds 0 becomes
            // 1 and settle 50 becomes 20.
            float seconds = Mathf.Clamp(p.Value<float?>("seconds") ?? 15f, 1f, 60f);
            float settle = Mathf.Clamp(p.Value<float?>("settle") ?? 3f, 0f, 20f);
            if (p.Value<bool?>("list") ?? false)
                result["components"] = new JArray(c.GetComponentsInChildren<Behaviour>(true)
                    .Select(b => b.GetType().Name).Distinct().OrderBy(n => n));
            // Prüffall: genannte Komponenten vorübergehend aus, um den Verursacher einzugrenzen
            // (reversibel - jede wird am Schluss wieder eingeschaltet).
            var off = new List<Behaviour>();
            // Matching uses the exact short type name, and only behaviours that were enabled are
            // switched off and recorded, so the restore at the end never turns on something that
            // started disabled.
            if (p["disable"] is JArray dis)
                foreach (var b in c.GetComponentsInChildren<Behaviour>(true))
                    if (b.enabled && dis.Any(n => (string)n == b.GetType().Name)) { b.enabled = false; off.Add(b); }
            result["disabled"] = off.Count;
            if (p.Value<bool?>("chain") ?? false)
            {
                // Die Kette von der Hüfte bis zur Wurzel, je Glied Lage, Drehung und Maßstab
                var chain = new JArray();
                // Walks from the hip through every parent up to the scene root; the |q|²−1 term
                // shows how far each local rotation is from unit length.
                for (var t = c.refs.hip.transform; t != null; t = t.parent)
                {
                    var q = t.localRotation;
                    chain.Add($"{t.name}: pos {t.position.x:0.###},{t.position.y:0.###},{t.position.z:0.###} · " +
                        $"lokal {t.localPosition.x:0.####},{t.localPosition.y:0.####},{t.localPosition.z:0.####} · " +
                        $"rot {q.x:R},{q.y:R},{q.z:R},{q.w:R} (|q|²−1 = {q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w - 1f:R}) · " +
                        $"Maßstab {t.localScale.x:R}");
                }
                result["chain"] = chain;
            }
            // The flag changes only when the key is present, and it is not reset when the routine
            // ends, so later runs keep the requested setting.
            if (p["fix"] != null)
                Patches.RagdollPrecisionPatch.Enabled = p.Value<bool>("fix");
            result["fix"] = Patches.RagdollPrecisionPatch.Enabled;
            // Optionaler Prüfwürfel mit Rigidbody an der angegebenen Stelle als Vergleich zur Figur
            Rigidbody cube = null;
            if (p["cube"] is JArray cl && cl.Count >= 3)
            {
                var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
                go.name = "LorviNex_CreepCube";
                go.transform.position = new Vector3(cl[0].Value<float>(), cl[1].Value<float>(), cl[2].Value<float>());
                go.transform.localScale = Vector3.one * 0.6f;
                cube = go.AddComponent<Rigidbody>(); cube.mass = 5f;
            }
            // Waiting before the start sample keeps motion that happens while things come to rest
            // out of the result.
            yield return new WaitForSeconds(settle);
            var p0 = c.Center;
            var kc0 = cube ? cube.position : Vector3.zero;
            float t0 = Time.time;
            yield return new WaitForSeconds(seconds);
            // Scaled game time is used, so dt follows the physics clock; the 0.01 floor guards the
            // division in MmPerSecond.
            float dt = Mathf.Max(0.01f, Time.time - t0);
            result["pos"] = $"{c.Center.x:0.0}, {c.Center.y:0.0}, {c.Center.z:0.0}";
            result["characterMmPerS"] = MmPerSecond(c.Center - p0, dt);
            result["grounded"] = c.data.isGrounded;
            if (cube != null)
            {
                result["cubeMmPerS"] = MmPerSecond(cube.position - kc0, dt);
                result["cubeSleeping"] = cube.IsSleeping();
                UnityEngine.Object.Destroy(cube.gameObject);
            }
            result["gravity"] = $"{Physics.gravity.x}, {Physics.gravity.y}, {Physics.gravity.z}";
            // Unity's null check skips behaviours that were destroyed in the meantime.
            foreach (var b in off) if (b) b.enabled = true;
            done(result);
            Destroy(gameObject);
        }

        /// <summary>Geschwindigkeit in mm/s, je Achse</summary>
        static JArray MmPerSecond(Vector3 d, float dt) => new JArray(
            Math.Round(d.x / dt * 1000f, 1), Math.Round(d.y / dt * 1000f, 1), Math.Round(d.z / dt * 1000f, 1));

        /// <summary>Abstand von |v| zur nächstgrößeren darstellbaren float-Zahl.</summary>
        static float Ulp(float v)
        {
            // The non-negative float's bit pattern is read as an integer, and adding one to it
            // gives the next larger float, so the difference is the spacing at v. Example: at 1024
            // the spacing is 2^-13, about 0.000122.
            v = Mathf.Abs(v);
            var bits = BitConverter.GetBytes(v);
            int i = BitConverter.ToInt32(bits, 0);
            return BitConverter.ToSingle(BitConverter.GetBytes(i + 1), 0) - v;
        }

        /// <summary>
        /// An empty list gives only n = 0. Otherwise steps in metres are reported in millimetres:
        /// steps 0.001 and 0.003 give an rms of sqrt((1e-6 + 9e-6) / 2) ≈ 0.002236, reported as
        /// 2.236 mm, and a max of 3 mm.
        /// </summary>
        static JObject Stat(List<float> steps) => steps.Count == 0 ? new JObject { ["n"] = 0 } : new JObject
        {
            ["rmsMm"] = Math.Round(Math.Sqrt(steps.Average(s => (double)s * s)) * 1000.0, 3),
            ["maxMm"] = Math.Round(steps.Max() * 1000.0, 3)
        };

        IEnumerator Measure(float seconds, Action<JObject> done)
        {
            var ch = Character.localCharacter;
            var cam = MainCamera.instance != null ? MainCamera.instance.transform : (Camera.main != null ? Camera.main.transform : null);
            var result = new JObject();
            // Without a character or camera, the callback still fires with only an error entry,
            // and the host is removed.
            if (ch == null || cam == null) { result["error"] = "Keine Figur oder Kamera."; done(result); Destroy(gameObject); yield break; }
            var hip = ch.GetBodypart(BodypartType.Hip).transform;
            var head = ch.GetBodypart(BodypartType.Head).transform;
            // Missing body parts stay null and are recorded as a zero offset in every frame, so
            // they add only zero-length steps.
            var parts = Parts.Select(t => ch.GetBodypart(t)?.transform).ToArray();

            var bodyPos = new List<Vector3>(); var limbRel = new List<Vector3[]>();
            var camRel = new List<Vector3>(); var camRot = new List<Quaternion>();
            // Unscaled time keeps the window in real seconds whatever the time scale is, and
            // sampling at end of frame sees each frame's final positions.
            float t0 = Time.unscaledTime;
            var foot = new WaitForEndOfFrame();
            while (Time.unscaledTime - t0 < seconds)
            {
                yield return foot;
                // Stops early if the character is destroyed and keeps what was already sampled.
                if (ch == null) break;
                bodyPos.Add(ch.Center);
                limbRel.Add(parts.Select(t => t != null ? t.position - hip.position : Vector3.zero).ToArray());
                camRel.Add(cam.position - head.position);
                camRot.Add(cam.rotation);
            }

            // Step sizes: the motion between consecutive frames - what the player perceives as jitter.
            var bodySteps = new List<float>(); var limbSteps = new List<float>(); var crelSteps = new List<float>(); var rotSteps = new List<float>();
            for (int i = 1; i < bodyPos.Count; i++)
            {
                bodySteps.Add((bodyPos[i] - bodyPos[i - 1]).magnitude);
                for (int j = 0; j < parts.Length; j++) limbSteps.Add((limbRel[i][j] - limbRel[i - 1][j]).magnitude);
                crelSteps.Add((camRel[i] - camRel[i - 1]).magnitude);
                rotSteps.Add(Quaternion.Angle(camRot[i], camRot[i - 1]));
            }

            var pos = bodyPos.Count > 0 ? bodyPos[bodyPos.Count - 1] : ch.Center;
            result["pos"] = $"{pos.x:0.0}, {pos.y:0.0}, {pos.z:0.0}";
            result["distanceKm"] = Math.Round(pos.magnitude / 1000.0, 2);
            // The result is the coarsest of the three axis spacings. Example: x = 5000 lies in
            // [4096, 8192), where the spacing is 2^-11 ≈ 0.000488, reported as 0.488 mm.
            result["ulpMm"] = Math.Round(Mathf.Max(Ulp(pos.x), Mathf.Max(Ulp(pos.y), Ulp(pos.z))) * 1000.0, 3);
            result["frames"] = bodyPos.Count;
            result["grounded"] = ch.data.isGrounded;
            result["body"] = Stat(bodySteps);
            // This is the largest distance of any sample from the mean of all samples, in mm, so
            // it catches slow drift that the per-frame steps miss.
            result["bodyDriftMm"] = bodyPos.Count > 0 ? Math.Round(bodyPos.Max(p => (p - (bodyPos.Count > 0 ? bodyPos.Aggregate(Vector3.zero, (a, b) => a + b) / bodyPos.Count : pos)).magnitude) * 1000.0, 2) : 0.0;
            result["limbsRelHip"] = Stat(limbSteps);
            result["cameraRelHead"] = Stat(crelSteps);
            // Rotation steps are already in degrees, so they are not scaled, and both values are 0
            // when there are no steps.
            result["cameraRotRmsDeg"] = rotSteps.Count > 0 ? Math.Round(Math.Sqrt(rotSteps.Average(s => (double)s * s)), 4) : 0.0;
            result["cameraRotMaxDeg"] = rotSteps.Count > 0 ? Math.Round(rotSteps.Max(), 4) : 0.0;
            done(result);
            Destroy(gameObject);
        }
    }
}
