using System.Collections.Generic;
using LorviNex.Format;
using UnityEngine;

namespace LorviNex.Build
{
    /// <summary>
    /// Ein Werfer an einer Requisite (prop.emit): wirft im Takt (interval, mit ramp auf
    /// intervalEnd) count Stücke aus prefab/prefabs am spawnOffset (in area verteilt), mit
    /// velocity und Streuung, Masse, Drall und Lebensdauer; höchstens max zugleich unterwegs.
    /// Jedes Stück trifft Spieler mit hit. Läuft auf jedem Gerät für sich nach derselben Uhr.
    /// </summary>
    internal sealed class ForgeEmitter : MonoBehaviour
    {
        private static readonly List<ForgeEmitter> Emitters = new();

        /// <summary>Every enabled emitter.</summary>
        internal static IReadOnlyList<ForgeEmitter> All => Emitters;

        /// <summary>Shots thrown since the start, all emitters together.</summary>
        internal static int Thrown { get; private set; }

        internal EmitSpec Spec;
        private string _source;
        private float _start;
        private int _shot;
        private readonly List<(GameObject go, Rigidbody rb, float until)> _flying = new();

        /// <summary>Puts an emitter on a placed prop; null without a spec.</summary>
        internal static ForgeEmitter Attach(GameObject go, EmitSpec spec, BuildReport report, string prefab)
        {
            if (go == null || spec == null) return null;
            // Attaching again reuses the component, replaces its spec and restarts its clock.
            var e = go.GetComponent<ForgeEmitter>() ?? go.AddComponent<ForgeEmitter>();
            e.Spec = spec;
            e._source = prefab;
            e._start = Time.time;
            e._shot = 0;
            if (spec.HideSource)
                foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true)) r.forceRenderingOff = true;
            string shots = spec.Prefabs != null && spec.Prefabs.Length > 0 ? string.Join("/", spec.Prefabs) : spec.Prefab;
            // The 0.2 s and 1 floors only shape this message; the timing comes from ShotsUntil.
            report?.Info($"'{prefab}': Werfer mit {shots}, alle {Mathf.Max(0.2f, spec.Interval):0.##} s"
                         + (spec.Count > 1 ? $" je {spec.Count}" : "") + $", höchstens {Mathf.Max(1, spec.Max)} zugleich.");
            return e;
        }

        private void OnEnable() { if (!Emitters.Contains(this)) Emitters.Add(this); }

        private void OnDisable()
        {
            Emitters.Remove(this);
            // Disabling removes every shot still in flight.
            foreach (var f in _flying) if (f.go != null) Destroy(f.go);
            _flying.Clear();
        }

        /// <summary>Position and speed of every shot in flight.</summary>
        internal static IEnumerable<(Vector3, float)> Live()
        {
            foreach (ForgeEmitter e in Emitters)
                foreach (var f in e._flying)
                    if (f.go != null) yield return (f.go.transform.position, f.rb != null ? f.rb.linearVelocity.magnitude : 0f);
        }

        private void Update()
        {
            // While paused nothing expires or is thrown, but the clock runs on, so after the pause
            // only one round follows.
            if (Spec == null || ForgeMotion.Paused) return;
            float now = Time.time;
            // Backwards, so RemoveAt does not skip the next entry; shots destroyed elsewhere are
            // dropped too.
            for (int i = _flying.Count - 1; i >= 0; i--)
            {
                var f = _flying[i];
                if (f.go != null && now < f.until) continue;
                if (f.go != null) Destroy(f.go);
                _flying.RemoveAt(i);
            }
            // Shots due are counted on the clock since attaching; with the catch-up rule below,
            // _shot 3 and due 7 become _shot 6, so one round is thrown.
            int due = (int)Spec.ShotsUntil(now - _start);
            // After a long pause only the last round is thrown, not every missed one.
            if (due - _shot > 1) _shot = due - 1;
            while (_shot < due)
            {
                _shot++;
                for (int k = 0; k < Mathf.Max(1, Spec.Count); k++)
                {
                    // Shots are appended, so index 0 is always the oldest.
                    if (_flying.Count >= Mathf.Max(1, Spec.Max))
                    {
                        // The oldest shot makes room.
                        if (_flying[0].go != null) Destroy(_flying[0].go);
                        _flying.RemoveAt(0);
                    }
                    Throw();
                }
            }
        }

        private void Throw()
        {
            string name = Spec.Prefabs != null && Spec.Prefabs.Length > 0 ? Spec.Prefabs[Random.Range(0, Spec.Prefabs.Length)] : Spec.Prefab;
            // An unknown prefab throws nothing, yet the round stays counted, so it is not retried
            // and Thrown is not raised.
            if (!PrefabCatalog.TryGet(name, out GameObject prefab) || prefab == null) return;
            Vector3 local = ForgeMotion.Vec(Spec.SpawnOffset);
            if (Spec.Area != null && Spec.Area.Length >= 2)
                local += new Vector3(Random.Range(-0.5f, 0.5f) * Spec.Area[0], 0f, Random.Range(-0.5f, 0.5f) * Spec.Area[1]);
            Vector3 vel = ForgeMotion.Vec(Spec.Velocity);
            // Pitch varies by ±Spread/2 degrees, yaw by ±Spread.
            if (Spec.Spread > 0f && vel.sqrMagnitude > 1e-4f)
                vel = Quaternion.Euler(Random.Range(-0.5f, 0.5f) * Spec.Spread, Random.Range(-1f, 1f) * Spec.Spread, 0f) * vel;
            Vector3 at = transform.TransformPoint(local);
            // The offset pushes along the flight direction, or down for a shot without speed.
            if (Spec.Offset != 0f) at += (vel.sqrMagnitude > 1e-4f ? vel.normalized : Vector3.down) * Spec.Offset;

            var shot = Instantiate(prefab, at, Random.rotation);
            shot.name = "LorviNex_Shot_" + name;
            shot.transform.localScale = prefab.transform.localScale * Mathf.Max(0.05f, Spec.Scale);
            if (!shot.activeSelf) shot.SetActive(true);
            var rb = shot.GetComponent<Rigidbody>() ?? shot.AddComponent<Rigidbody>();
            if (shot.GetComponentInChildren<Collider>() == null) shot.AddComponent<SphereCollider>();
            rb.isKinematic = false;
            rb.useGravity = true;
            // RockPhysics doubles the mass; the result is at least 0.1.
            rb.mass = Mathf.Max(0.1f, Spec.RockPhysics ? Spec.Mass * 2f : Spec.Mass);
            rb.linearVelocity = vel;
            if (Spec.Spin > 0f) rb.angularVelocity = Random.onUnitSphere * Spec.Spin;
            // With Roll set, the prefab's own damping is kept.
            if (!Spec.Roll) rb.angularDamping = Spec.RockPhysics ? 0.5f : 0.05f;
            var mat = new PhysicsMaterial("ForgeShot") { bounciness = Mathf.Clamp01(Spec.Bounce) };
            foreach (Collider c in shot.GetComponentsInChildren<Collider>(true)) c.sharedMaterial = mat;
            if (Spec.Look != null) LookApplier.Apply(shot, Spec.Look, null, name);
            // Reads the body on each call and gives zero once it is gone.
            if (Spec.Hit != null) ForgeHit.Attach(shot, Spec.Hit, p => rb != null ? rb.linearVelocity : Vector3.zero);
            // A shot lives at least 0.5 s.
            _flying.Add((shot, rb, Time.time + Mathf.Max(0.5f, Spec.Lifetime)));
            Thrown++;
        }
    }
}
