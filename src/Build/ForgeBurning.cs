using System;
using System.Collections.Generic;
using LorviNex.Editor;
using LorviNex.Format;
using UnityEngine;
using UnityEngine.Rendering;

namespace LorviNex.Build
{
    /// <summary>
    /// On a piece that burns: this switches the fire on.
    ///  It makes the flames, glow, sparks and smoke from Unity's particle systems.
    ///  It lights the fire with a warm, flickering point light, and lays a glowing ember skin over the piece's meshes.
    ///  And it burns the climber: anyone very close to it feels the heat, and anyone who touches it is thrown off and burned.
    /// The flag condition switches it on and off; while off, nothing is emitted, the light is off and the ember skin fades out.
    /// </summary>
    internal sealed class ForgeBurning : MonoBehaviour
    {
        internal BurnSpec Spec = new BurnSpec();

        readonly HashSet<Collider> _colliders = new HashSet<Collider>();

        /// <summary>Points on the surface where the fire comes from, in the piece's own space: position + the direction away from the surface.</summary>
        readonly List<(Vector3 point, Vector3 normal)> _points = new List<(Vector3 point, Vector3 normal)>();

        bool _burning = true;
        Bounds _bounds;

        ParticleSystem _flames, _glow, _sparks, _smoke;
        Light _light;

        // The ember skin: a copy of each drawn mesh with the glow shader, fading out when the fire goes out.
        readonly List<MeshRenderer> _shell = new List<MeshRenderer>();
        Material _shellMat;
        float _shellK = 1f;

        float _flameRate, _glowRate, _sparkRate, _smokeRate;
        float _flameAcc, _glowAcc, _sparkAcc, _smokeAcc;
        float _size;

        readonly Collider[] _hits = new Collider[24];
        static readonly RaycastHit[] DownHits = new RaycastHit[32];
        float _tick, _cooldown;
        float _checkAt;
        bool _built;

        Vector3 _localCenter;
        Vector3 _pose;

        internal static void Attach(GameObject go, BurnSpec spec, BuildReport report, string id)
        {
            if (go == null || spec == null) return;
            // An existing component is reused, so attaching twice replaces the spec instead of
            // adding a second fire.
            var flame = go.GetComponent<ForgeBurning>() ?? go.AddComponent<ForgeBurning>();
            flame.Spec = spec;
            report?.Info($"'{id}': brennt" + (string.IsNullOrWhiteSpace(spec.If) ? "." : $" (wenn {spec.If})."));
        }

        // Start, not Awake: the renderers and colliders of the piece are all there by Start.
        void Start()
        {
            Build();
        }

        void Build()
        {
            _built = true;
            _colliders.Clear();
            foreach (var col in GetComponentsInChildren<Collider>(true))
                if (col != null && !col.isTrigger) _colliders.Add(col);

            // Bounds from what is drawn (the particle systems not included); without renderers, from the colliders.
            bool any = false;
            foreach (var r in GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || r is ParticleSystemRenderer) continue;
                if (!any) { _bounds = r.bounds; any = true; }
                else _bounds.Encapsulate(r.bounds);
            }
            if (!any)
            {
                foreach (var col in _colliders)
                {
                    if (!any) { _bounds = col.bounds; any = true; }
                    else _bounds.Encapsulate(col.bounds);
                }
            }
            // With neither renderers nor colliders, a 1 m box at the pivot still gives later steps
            // a usable centre and size.
            if (!any) _bounds = new Bounds(transform.position, Vector3.one);

            // The larger horizontal extent, held between 0.5 and 60, drives particle size, light
            // range and skin thickness.
            _size = Mathf.Clamp(Mathf.Max(_bounds.size.x, _bounds.size.z), .5f, 60f);
            _localCenter = transform.InverseTransformPoint(_bounds.center);
            _pose = transform.position;

            // Where the fire comes from: a sampling of the surface – from above for the tops, from the side for the faces.
            SampleSurface();

            // The rates are particles per second and grow with the piece's surface area, within fixed limits.
            float flames = Mathf.Max(0f, Spec.Flames ?? 1f);
            // Top area plus half of the four side faces. Example: a 2 × 1 × 2 box gives 4 +
            // 2·1·4·0.5 = 8, so 48 flames, 9.6 glow, 2 sparks and 0.96 smoke per second at Flames
            // = 1. The floor of 0.5 keeps tiny pieces burning visibly.
            float surface = Mathf.Clamp(_bounds.size.x * _bounds.size.z + 2f * _bounds.size.y * (_bounds.size.x + _bounds.size.z) * 0.5f, .5f, 4000f);
            // Any Flames value of zero or below sets every rate to 0 instead of the clamp floor,
            // so the systems are built but never emit.
            _flameRate = flames <= 0 ? 0 : Mathf.Clamp(surface * 6f * flames, 14f, 320f);
            _glowRate = flames <= 0 ? 0 : Mathf.Clamp(surface * 1.2f * flames, 4f, 60f);
            _sparkRate = flames <= 0 ? 0 : Mathf.Clamp(surface * .25f * flames, 1f, 40f);
            _smokeRate = flames <= 0 ? 0 : Mathf.Clamp(surface * .12f * flames, .6f, 14f);
            // Particle size grows with the square root of the piece width so large pieces do not
            // get huge sprites. Example: a width of 2 gives √2·0.6 ≈ 0.85; the limits are 0.5 and
            // 2.2.
            float s = Mathf.Clamp(Mathf.Sqrt(_size) * 0.6f, 0.5f, 2.2f);

            // --- the fire: bright and large down low, fading as it rises ---------------------------
            _flames = NewSystem("Flammen", 1200, false);
            var fm = _flames.main;
            fm.startLifetime = new ParticleSystem.MinMaxCurve(0.5f, 0.95f);
            fm.startSize = new ParticleSystem.MinMaxCurve(0.9f * s, 1.7f * s);
            fm.startRotation = new ParticleSystem.MinMaxCurve(-0.3f, 0.3f);
            fm.gravityModifier = new ParticleSystem.MinMaxCurve(-0.12f);      // the flame rises
            var fsol = _flames.sizeOverLifetime;
            fsol.enabled = true;
            fsol.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0f, .45f), new Keyframe(0.25f, 1f), new Keyframe(1f, 0.15f)));
            var fcol = _flames.colorOverLifetime;
            fcol.enabled = true;
            var grad = new Gradient();
            grad.SetKeys(
                new[]
                {
                    new GradientColorKey(new Color(1f, .93f, .45f), 0f),
                    new GradientColorKey(new Color(1f, .6f, .08f), 0.3f),
                    new GradientColorKey(new Color(.92f, .24f, .03f), 0.7f),
                    new GradientColorKey(new Color(.45f, .06f, .02f), 1f),
                },
                new[]
                {
                    new GradientAlphaKey(0f, 0f), new GradientAlphaKey(.95f, .1f),
                    new GradientAlphaKey(.85f, .55f), new GradientAlphaKey(0f, 1f),
                });
            fcol.color = grad;
            var fn = _flames.noise;
            fn.enabled = true;
            fn.strength = 0.35f;
            fn.frequency = 1.2f;
            fn.scrollSpeed = 0.8f;
            _flames.GetComponent<ParticleSystemRenderer>().sharedMaterial = Shared(ref _flameMat, FlameTexture(), false);

            // --- the glow: the whole piece shining red a little around ------------------------
            _glow = NewSystem("Glut", 300, true);
            var gm = _glow.main;
            gm.startLifetime = new ParticleSystem.MinMaxCurve(0.6f, 1.1f);
            gm.startSize = new ParticleSystem.MinMaxCurve(1.6f * s, 2.8f * s);
            gm.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.45f, 0.1f, .35f), new Color(1f, 0.65f, 0.2f, .25f));
            var gcol = _glow.colorOverLifetime;
            gcol.enabled = true;
            var gg = new Gradient();
            gg.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, .25f), new GradientAlphaKey(0f, 1f) });
            gcol.color = gg;
            _glow.GetComponent<ParticleSystemRenderer>().sharedMaterial = Shared(ref _sparkMat, SparkTexture(), true);

            // --- sparks fly up out of the fire -------------------------------------
            _sparks = NewSystem("Funken", 300, true);
            var sm = _sparks.main;
            sm.startLifetime = new ParticleSystem.MinMaxCurve(0.8f, 1.8f);
            sm.startSize = new ParticleSystem.MinMaxCurve(0.035f, 0.09f);
            sm.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, .6f, .15f), new Color(1f, .92f, .55f));
            sm.gravityModifier = new ParticleSystem.MinMaxCurve(-0.05f);
            var ssol = _sparks.sizeOverLifetime;
            ssol.enabled = true;
            ssol.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0f)));
            var sn = _sparks.noise;
            sn.enabled = true;
            sn.strength = 0.8f;
            sn.frequency = 0.9f;
            _sparks.GetComponent<ParticleSystemRenderer>().sharedMaterial = Shared(ref _sparkMat, SparkTexture(), true);

            // --- smoke higher up, grey, growing larger --------------------------------------
            _smoke = NewSystem("Rauch", 200, false);
            var km = _smoke.main;
            km.startLifetime = new ParticleSystem.MinMaxCurve(2.5f, 4f);
            km.startSize = new ParticleSystem.MinMaxCurve(0.8f * s, 1.6f * s);
            km.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            km.startColor = new ParticleSystem.MinMaxGradient(new Color(.18f, .16f, .15f, .35f), new Color(.3f, .27f, .25f, .28f));
            var kso = _smoke.sizeOverLifetime;
            kso.enabled = true;
            kso.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, .5f), new Keyframe(1f, 2.2f)));
            var kco = _smoke.colorOverLifetime;
            kco.enabled = true;
            var kg = new Gradient();
            kg.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, .2f), new GradientAlphaKey(0f, 1f) });
            kco.color = kg;
            _smoke.GetComponent<ParticleSystemRenderer>().sharedMaterial = Shared(ref _smokeMat, SmokeTexture(), false);

            BuildShell();

            if (Spec.Light ?? true)
            {
                var go = new GameObject("Feuerlicht");
                go.transform.SetParent(transform, false);
                go.transform.position = new Vector3(_bounds.center.x, _bounds.max.y + .5f, _bounds.center.z);
                _light = go.AddComponent<Light>();
                _light.type = LightType.Point;
                _light.color = new Color(1f, .55f, .2f);
                _light.range = Mathf.Clamp(_size * 1.6f + 4f, 5f, 40f);
                _light.intensity = 2f;
                // No shadows: the light only adds to what is already there.
                _light.shadows = LightShadows.None;
            }

            _flames.Play();
            _glow.Play();
            _sparks.Play();
            _smoke.Play();
        }

        /// <summary>
        /// Samples the fire's starting points over the surface – a grid from above and from the sides, in
        /// the piece's own space. Each point remembers the direction away from the surface, so that the
        /// flame stands on the surface and does not erupt through it at full force.
        /// </summary>
        void SampleSurface()
        {
            _points.Clear();
            if (_colliders.Count == 0)
            {
                _points.Add((new Vector3(_bounds.center.x, _bounds.max.y, _bounds.center.z), Vector3.up));
                return;
            }

            int nx = Mathf.Clamp(Mathf.CeilToInt(_bounds.size.x / .8f), 2, 9);
            int nz = Mathf.Clamp(Mathf.CeilToInt(_bounds.size.z / .8f), 2, 9);
            int ny = Mathf.Clamp(Mathf.CeilToInt(_bounds.size.y / .8f), 2, 9);
            float topY = _bounds.max.y + 1f;
            var buf = new RaycastHit[16];

            void Cast(Vector3 from, Vector3 dir, float len)
            {
                // Every layer is hit and triggers are ignored; hits on other objects are skipped
                // below so only the piece's own colliders give fire points.
                int n = Physics.RaycastNonAlloc(from, dir, buf, len, ~0, QueryTriggerInteraction.Ignore);
                // the nearest hit on one of the piece's own colliders
                float best = float.MaxValue;
                RaycastHit pick = default;
                bool found = false;
                for (int i = 0; i < n; i++)
                    if (_colliders.Contains(buf[i].collider) && buf[i].distance < best)
                    { best = buf[i].distance; pick = buf[i]; found = true; }
                if (found) _points.Add((pick.point, pick.normal));
            }

            // from above
            for (int i = 0; i < nx; i++)
                for (int j = 0; j < nz; j++)
                {
                    float x = Mathf.Lerp(_bounds.min.x, _bounds.max.x, (i + .5f) / nx);
                    float z = Mathf.Lerp(_bounds.min.z, _bounds.max.z, (j + .5f) / nz);
                    // Each ray starts 1 m above the box and reaches 1 m below it, so it cannot
                    // start inside the piece or stop short of its underside.
                    Cast(new Vector3(x, topY, z), Vector3.down, _bounds.size.y + 2f);
                }
            // from the sides
            float m = 1f;
            for (int k = 0; k < ny; k++)
            {
                float y = Mathf.Lerp(_bounds.min.y, _bounds.max.y, (k + .5f) / ny);
                for (int i = 0; i < nx; i++)
                {
                    float x = Mathf.Lerp(_bounds.min.x, _bounds.max.x, (i + .5f) / nx);
                    Cast(new Vector3(x, y, _bounds.min.z - m), Vector3.forward, _bounds.size.z + 2 * m);
                    Cast(new Vector3(x, y, _bounds.max.z + m), Vector3.back, _bounds.size.z + 2 * m);
                }
                for (int j = 0; j < nz; j++)
                {
                    float z = Mathf.Lerp(_bounds.min.z, _bounds.max.z, (j + .5f) / nz);
                    Cast(new Vector3(_bounds.min.x - m, y, z), Vector3.right, _bounds.size.x + 2 * m);
                    Cast(new Vector3(_bounds.max.x + m, y, z), Vector3.left, _bounds.size.x + 2 * m);
                }
            }
            // Points on faces leaning more than a little downward are dropped; the remaining list
            // is never empty because of the fallback on the next line.
            _points.RemoveAll(p => p.normal.y < -0.3f); // nothing burns on a side facing downwards
            if (_points.Count == 0) _points.Add((new Vector3(_bounds.center.x, _bounds.max.y, _bounds.center.z), Vector3.up));

            // from here on, local to the piece – the fire must follow it when it moves
            for (int i = 0; i < _points.Count; i++)
                _points[i] = (transform.InverseTransformPoint(_points[i].point), transform.InverseTransformDirection(_points[i].normal));
        }

        /// <summary>
        /// The ember skin: a copy of each drawn mesh with the ember glow shader, which inflates it slightly
        /// along its normals. Each copy hangs under the renderer it covers. Left out when the spec turns the
        /// glow off or the shader is missing.
        /// </summary>
        void BuildShell()
        {
            if (!(Spec.Glow ?? true)) return;
            Shader sh = ForgeFogVolume.FxShader("LorviNex/EmberGlow");
            if (sh == null) { Plugin.Trace("[Forge] Brennt: Glut-Shader fehlt – nur Flammen."); return; }
            _shellMat = new Material(sh) { name = "LorviNex_EmberGlow" };
            // Example: a width of 2 gives 0.008 (the floor); the 0.05 ceiling is reached from a
            // width of 12.5.
            float offset = Mathf.Clamp(_size * .004f, .008f, .05f); // thicker on big pieces – thin skins flicker
            _shellMat.SetFloat("_Inflate", offset);

            foreach (var mr in GetComponentsInChildren<MeshRenderer>(true))
            {
                // Skin objects carry this name, so a second build does not wrap a skin in another
                // skin.
                if (mr == null || mr.name == "Glut") continue; // no skin on a skin
                var mf = mr.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null) continue;
                var t = new GameObject("Glut");
                t.transform.SetParent(mr.transform, false);
                t.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
                var r = t.AddComponent<MeshRenderer>();
                // One slot per sub-mesh, at least one, so every part of the mesh is drawn with the
                // glow.
                var mats = new Material[Mathf.Max(1, mf.sharedMesh.subMeshCount)];
                for (int i = 0; i < mats.Length; i++) mats[i] = _shellMat;
                r.sharedMaterials = mats;
                r.shadowCastingMode = ShadowCastingMode.Off;
                r.receiveShadows = false;
                _shell.Add(r);
            }
        }

        ParticleSystem NewSystem(string name, int max, bool additive)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            var ps = go.AddComponent<ParticleSystem>();
            // Stopping and clearing right after AddComponent makes sure nothing is emitted before
            // the settings below are in place.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true;
            main.playOnAwake = false;
            // World space: the puffs fly *from* the fire instead of being dragged along with the moving piece
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = max;
            main.startSpeed = 0f;
            var emission = ps.emission;
            // Automatic emission is off; all particles come from Emit, which places them on the
            // sampled points.
            emission.rateOverTime = 0f;
            var shape = ps.shape;
            shape.enabled = false; // position and velocity are set by the sampled points, not by a shape
            var r = go.GetComponent<ParticleSystemRenderer>();
            r.shadowCastingMode = ShadowCastingMode.Off;
            // Additive systems are drawn with a negative fudge, changing their sort order against
            // the blended flames and smoke.
            r.sortingFudge = additive ? -10f : 0f;
            return ps;
        }

        void Update()
        {
            if (!_built || EditorMode.Active) return;
            // Whether the fire burns tracks the flags, checked about 2.5 times a second.
            if (Time.unscaledTime >= _checkAt)
            {
                // Unscaled time keeps the flag check running while the game clock is slowed or
                // paused.
                _checkAt = Time.unscaledTime + 0.4f;
                bool on = ForgeFlagGate.Check(Spec.If);
                if (on != _burning)
                {
                    _burning = on;
                    // The light is only switched here; the particles stop because Update returns
                    // before emitting while _burning is false.
                    if (_light != null) _light.enabled = on;
                }
            }
            float targetShell = _burning ? 1f : 0f;
            if (_shellMat != null && !Mathf.Approximately(_shellK, targetShell))
            {
                // At 0.8 per second the skin takes about 1.25 s to fade fully in or out; renderers
                // are turned off once it is nearly zero.
                _shellK = Mathf.MoveTowards(_shellK, targetShell, Time.deltaTime * .8f);
                _shellMat.SetFloat("_Intensity", _shellK);
                foreach (var r in _shell)
                    if (r != null) r.enabled = _shellK > 0.001f;
            }

            // The light flickers: two noises at different speeds. Too fast and it looks like stroboscopic light;
            // too slow and it looks like a bulb that is dying.
            if (_light != null && _burning)
            {
                float t = Time.time;
                // Example: intensity stays between 1.6 and 2.45, since each Perlin term lies in
                // 0..1.
                _light.intensity = 1.6f + .6f * Mathf.PerlinNoise(t * 4.2f, 0.3f)
                                        + .25f * Mathf.PerlinNoise(t * 11f, 2.1f);
            }

            if (!_burning || _points.Count == 0) return;
            // Emitting in Update, not FixedUpdate – the emission follows the frames that are drawn
            float dt = Time.deltaTime;
            // With a zero delta (paused time) nothing is added to the accumulators.
            if (dt <= 0f) return;
            // From 180m on no particle would ever be seen – the emitting stops there, and what is already in
            // the air still flies until it dies away.
            var cam = Camera.main;
            // Squared distances avoid a square root every frame; the limit is 180 m from the
            // piece's centre.
            if (cam != null && (cam.transform.position - transform.TransformPoint(_localCenter)).sqrMagnitude > 180f * 180f)
                return;

            // Arguments after the rate are the upward speed range, the sideways push and the extra
            // height above the surface.
            Emit(_glow, ref _glowAcc, _glowRate * dt, 0.3f, 0.8f, 0.1f, lift: 0.3f);
            Emit(_flames, ref _flameAcc, _flameRate * dt, 0.8f, 1.8f, 0.25f, lift: 0.15f);
            Emit(_sparks, ref _sparkAcc, _sparkRate * dt, 1.2f, 3.0f, 0.6f);
            Emit(_smoke, ref _smokeAcc, _smokeRate * dt, 0.8f, 1.4f, 0.2f, lift: 0.6f);
        }

        /// <summary>
        /// Puffs away from a random sampled surface point. Fractions that are too small to warrant a whole
        /// particle are kept per frame – otherwise a few during a whole second drop out at high framerates.
        /// </summary>
        void Emit(ParticleSystem ps, ref float acc, float add, float upMin, float upMax, float side, float lift = 0f)
        {
            if (ps == null) return;
            // Capped at 30 so that a long frame, or a stretch spent beyond the 180 m cut-off while
            // the fraction kept growing, releases at most 30 particles at once instead of one
            // large burst.
            acc = Mathf.Min(acc + add, 30f); // never more than the system absorbs in one go

            // The flame is *from* the surface: the velocity points away from it – by its own normal,
            // so that a fire on a beam's side flies sideways and not straight up into the roof.
            var ep = new ParticleSystem.EmitParams { applyShapeToPosition = false };
            // Whole particles are taken out and the remainder stays in acc for the next frame.
            // Example: smoke at its floor of 0.6/s at 144 fps adds about 0.0042 a frame, so one
            // puff comes out roughly every 240 frames instead of never.
            while (acc >= 1f)
            {
                acc -= 1f;
                // The points are stored in the piece's own space and turned back into world space
                // on every emit, so the fire stays on the piece while it moves or turns.
                var (p, n) = _points[UnityEngine.Random.Range(0, _points.Count)];
                Vector3 worldP = transform.TransformPoint(p);
                Vector3 worldN = transform.TransformDirection(n).normalized;
                ep.position = worldP + worldN * 0.08f + Vector3.up * lift
                              + UnityEngine.Random.insideUnitSphere * 0.15f;
                // Only the horizontal part of the normal pushes sideways; the upward speed always
                // comes from upMin..upMax, so a flame on a top face rises and one on a side face
                // leans outward.
                ep.velocity = Vector3.up * UnityEngine.Random.Range(upMin, upMax)
                              + new Vector3(worldN.x, 0f, worldN.z) * side
                              + UnityEngine.Random.insideUnitSphere * side * 0.5f;
                ps.Emit(ep, 1);
            }
        }

        void FixedUpdate()
        {
            // Only the local character is checked, so each player feels the fire on their own
            // machine.
            if (!_built || !_burning || ForgeMotion.Paused || EditorMode.Active) return;
            var c = Character.localCharacter;
            if (c == null || c.data == null || c.data.dead || c.warping) return;
            float dt = Time.fixedDeltaTime;
            _cooldown -= dt;

            Vector3 climber = c.Center;
            // The node moves with the piece like a platform, so the box must move with it
            if ((transform.position - _pose).sqrMagnitude > 1e-4f) { _bounds.center += transform.position - _pose; _pose = transform.position; }

            float aura = Mathf.Max(0f, Spec.Aura ?? 1.5f);
            // Distance to the axis-aligned box, not to the surface; around a slanted or hollow
            // piece the heat reaches further than the visible shape.
            float dist = Mathf.Sqrt(_bounds.SqrDistance(climber)); // 0 while the climber is inside the box

            // Beyond the aura plus 2.5 m nothing is tested, and the heat timer is reset so the
            // next approach starts counting from zero.
            if (dist > aura + 2.5f)
            {
                _tick = 0f;
                return;
            }

            // Touching: climbing on one of the piece's colliders, standing on one, or being within reach of one.
            bool touching = c.data.isClimbing && c.data.climbHit.collider != null
                            && _colliders.Contains(c.data.climbHit.collider);
            if (!touching && c.data.isGrounded)
            {
                // The ray reaches the hip height plus 0.6 m (1.6 m when no hip height is set),
                // enough to find the floor under the feet.
                int n = Physics.RaycastNonAlloc(climber, Vector3.down, DownHits,
                    (c.data.targetHipHeight > 0 ? c.data.targetHipHeight : 1f) + 0.6f,
                    ~0, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < n; i++)
                {
                    if (!_colliders.Contains(DownHits[i].collider)) continue;
                    touching = true;
                    break;
                }
            }
            if (!touching)
            {
                // A 0.75 m sphere around the body centre counts as touching even without climbing
                // or standing on the piece.
                int n = Physics.OverlapSphereNonAlloc(climber, 0.75f, _hits, ~0, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < n; i++)
                {
                    if (!_colliders.Contains(_hits[i])) continue;
                    touching = true;
                    break;
                }
            }

            // When touching the fire: throw the climber off, burn, and then a second of peace before the next throw.
            if (touching && _cooldown <= 0f)
            {
                // One second between throws; the status burn here comes on top of the half-second
                // heat below.
                _cooldown = 1f;
                float bounce = Spec.Bounce ?? 12f;
                if (bounce > 0f)
                {
                    Vector3 away = climber - _bounds.ClosestPoint(climber); // straight away from the surface
                    if (away.sqrMagnitude < .01f) away = climber - _bounds.center; // body in the middle of it: out from the centre
                    // At least 0.4 upward so the throw always lifts the climber off instead of
                    // pressing them along the ground.
                    away.y = Mathf.Max(0.4f, away.y);
                    // Example: a Bounce of 12 gives a force of 48 along the away direction; a
                    // Bounce of zero or less burns without throwing.
                    c.AddForce(away.normalized * bounce * 4f, 1f, 1f);
                }
                c.refs.afflictions.AdjustStatus(CharacterAfflictions.STATUSTYPE.Hot, Spec.Damage ?? .06f, false);
                // Resetting the tick after a throw keeps the half-second heat from landing in the
                // same step as the burn.
                _tick = 0f;
            }

            _tick += dt;
            if (_tick < .5f) return;
            _tick = 0f;

            float heat = 0f;
            if (touching) heat += Spec.Damage ?? .06f;
            if (aura > 0f && dist < aura)
                heat += (Spec.AuraHeat ?? .02f) * (1f - dist / aura); // the nearer, the hotter it gets
            if (heat > 0f) c.refs.afflictions.AdjustStatus(CharacterAfflictions.STATUSTYPE.Hot, heat, false);
        }

        static Material _flameMat, _sparkMat, _smokeMat;
        static Texture2D _flame, _spark, _smokeTex;

        /// <summary>One material per kind of system, shared by all burning pieces and made on first use.</summary>
        static Material Shared(ref Material slot, Texture2D tex, bool additive)
        {
            // A null result from MakeFireMaterial leaves the slot empty, so the next call tries
            // again.
            return slot != null ? slot : slot = MakeFireMaterial(tex, additive);
        }

        void OnDestroy()
        {
            // Only the skin material belongs to this piece; the fire materials and textures are
            // static and shared, so they are left alone.
            if (_shellMat != null) Destroy(_shellMat);
        }

        /// <summary>A URP Particles/Unlit material: blended or added. Alpha is used as a mask here – the texture does the work.</summary>
        static Material MakeFireMaterial(Texture2D tex, bool additive)
        {
            var sh = Shader.Find("Universal Render Pipeline/Particles/Unlit");
            if (sh == null) return null;
            var m = new Material(sh) { name = additive ? "LorviNex_Fire" : "LorviNex_Smoke" };
            m.SetFloat("_Surface", 1f);                                // transparent
            // The URP particle shader reads both the _Blend setting and the raw blend factors, so
            // both are set to match.
            m.SetFloat("_Blend", additive ? 2f : 0f);                  // 0 alpha, 2 add
            m.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
            m.SetInt("_DstBlend", additive ? (int)BlendMode.One : (int)BlendMode.OneMinusSrcAlpha);
            m.SetInt("_ZWrite", 0);
            m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            // 3000 is the start of Unity's transparent queue, drawn after opaque geometry.
            m.renderQueue = 3000;
            if (tex != null)
            {
                m.mainTexture = tex;
                if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", tex);
            }
            return m;
        }

        /// <summary>
        /// The flame, drawn from the formula: wide low on the flame itself, narrowing to a point up above –
        /// alpha is both the flame and its tip.
        /// </summary>
        static Texture2D FlameTexture()
        {
            if (_flame != null) return _flame;
            const int W = 64, H = 64;
            var t = new Texture2D(W, H, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, name = "LorviNex_Flame" };
            // The field is set before the pixels are filled; the texture is complete once Apply
            // runs.
            _flame = t;
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                {
                    float u = (x + 0.5f) / W * 2 - 1;  // -1..1 across
                    float v = (y + 0.5f) / H;          // 0 at the bottom
                    // Below a fifth of the height the width is shrunk by √(v/0.2), rounding the
                    // flame's base.
                    float width = Mathf.Lerp(.95f, .08f, Mathf.Pow(v, 1.15f)) * (v < .2f ? Mathf.Sqrt(v / .2f) : 1f);
                    float across = Mathf.Abs(u) / Mathf.Max(.01f, width);
                    float a = 1f - across;
                    // Smoothstep softens the edge; the last factor fades alpha to zero from about
                    // 0.375 of the height up to the tip.
                    a = Mathf.Clamp01(a); a = a * a * (3 - 2 * a) * Mathf.Clamp01((1f - v) * 1.6f);
                    // near the core it is whiter (the hottest), at the edges orange
                    float core = Mathf.Clamp01(1f - across * 1.6f) * Mathf.Clamp01(1f - v * 1.4f);
                    // The colour is kept near white with a faint blue cut at the core; the orange
                    // comes from the particle colour over lifetime.
                    t.SetPixel(x, y, new Color(1f, 1f, 1f - 0.2f * core, a));
                }
            t.Apply();
            return t;
        }

        /// <summary>A sharp white dot – the spark.</summary>
        static Texture2D SparkTexture()
        {
            if (_spark != null) return _spark;
            const int R = 16;
            var t = new Texture2D(R, R, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, name = "LorviNex_Spark" };
            _spark = t;
            for (int y = 0; y < R; y++)
                for (int x = 0; x < R; x++)
                {
                    float dx = (x + .5f) / R * 2 - 1, dy = (y + .5f) / R * 2 - 1;
                    float a = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy));
                    a *= a;
                    t.SetPixel(x, y, new Color(1, 1, 1, a));
                }
            t.Apply();
            return t;
        }

        /// <summary>A soft, lumpy grey cloud.</summary>
        static Texture2D SmokeTexture()
        {
            if (_smokeTex != null) return _smokeTex;
            const int W = 64, H = 64;
            var t = new Texture2D(W, H, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, name = "LorviNex_Smoke" };
            _smokeTex = t;
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                {
                    float dx = (x + .5f) / W * 2 - 1, dy = (y + .5f) / H * 2 - 1;
                    // Perlin noise moves the radius by up to ±0.175, giving the cloud a lumpy edge
                    // instead of a clean disc.
                    float r = Mathf.Sqrt(dx * dx + dy * dy) + ((Mathf.PerlinNoise(x * .15f, y * .15f) - .5f) * .35f);
                    float a = Mathf.Clamp01(1f - r);
                    a = a * a * (3 - 2 * a);
                    t.SetPixel(x, y, new Color(1, 1, 1, a));
                }
            t.Apply();
            return t;
        }
    }
}
