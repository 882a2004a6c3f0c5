/*
 * Drives a switchable light on a forge item. Awake creates a child Light, and Start configures it
 * from the public fields, restores the switch state and remaining fuel from item data, and
 * optionally builds a visible fog cone. Presses and stashing send an RPC to all clients, and
 * RPC_ForgeLight passes the state to Set, which updates the Light, the static Lit set, item data
 * and the prompt. LateUpdate aims the light and burns fuel on the owner, while remote copies only
 * estimate the fuel. It then dims and flickers the intensity and feeds the same factor to the
 * beam, and late joiners get the current state from the owner.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.Rendering;

namespace LorviNex.Build.Items;

using Player = Photon.Realtime.Player;

// Schaltbares Leuchten für Werkstatt-Items: eine Taschenlampe (Spot) oder eine Punktlampe
// (Farbe einstellbar, optional flackernd), mit optionaler Brenndauer und sichtbarem Lichtkegel im Nebel.
public sealed class ForgeLight : MonoBehaviourPunCallbacks
{
    /// <summary>
    /// Holds every instance that is on and enabled. Set and OnEnable add to it, while Set and
    /// OnDisable remove from it, so a disabled light leaves the set and rejoins on re-enable if it
    /// is still on.
    /// </summary>
    internal static readonly HashSet<ForgeLight> Lit = new();

    public ForgeItemCore Core;

    public bool Spot = true;
    public bool StartOn;
    public bool Toggle = true;
    public bool Shadows = true;
    public float Range = 30f;
    public float Angle = 50f;
    public float Intensity = 4f;
    public float Battery = -1f;                     // Sekunden Brenndauer; < 0 unbegrenzt
    public float Flicker;                           // 0 statische Lampe · > 0 Flackerstärke
    /// <summary>
    /// Passed to the beam material's _Dust property, so it only matters while a beam exists.
    /// </summary>
    public float Dust = 0.5f;
    public float Beam;                              // Spot: Stärke des sichtbaren Kegels im Nebel (0 aus)
    public Color Color = Color.white;
    public Vector3 Point;                           // lokaler Ort des Lichts
    public Vector3 ItemForward = Vector3.forward;   // Leuchtrichtung, wenn niemand das Item hält

    internal const string ClickSound = "game:SFXI Climb Rope Grab 1";   // kurzes Klacken, wie PEAKs Schalter

    private Item _item;
    private Light _light;
    /// <summary>
    /// Created lazily by FuelDefault so that every GetData call reuses one delegate; the factory
    /// reads Battery when it runs, so a new fuel entry starts full.
    /// </summary>
    private Func<FloatItemData> _fuelDefault;
    private MeshRenderer _beam;             // Kegel mit Shader LorviNex/LightBeam
    private Material _beamMat;
    private static Mesh _cone;              // geteilt: Kegel 1 m lang, 1 m Radius am Ende
    private bool _on;
    private bool _started;
    private float _fuel;
    /// <summary>
    /// Random offset in 0..100, so lights reading the same Time.time still flicker out of step with
    /// each other.
    /// </summary>
    private float _seed;

    // Brenndauer als ItemData unter Schlüssel 10.
    private Func<FloatItemData> FuelDefault => _fuelDefault ??= () => new FloatItemData { Value = Battery };

    internal bool On => _on;

    // Lage und Blickachse des Lichts (nach der Drehung in LateUpdate).
    internal Vector3 LightPos => _light != null ? _light.transform.position : transform.position;
    internal Vector3 LightDir => _light != null ? _light.transform.forward : transform.forward;
    internal float Fuel => _fuel;

    private void Awake()
    {
        _item = GetComponent<Item>();
        _seed = UnityEngine.Random.value * 100f;

        var go = new GameObject("ForgeLight");
        go.transform.SetParent(transform, false);
        _light = go.AddComponent<Light>();
        // The light stays disabled until Set turns it on; Start sets the type again, so a Spot
        // value changed before Start still takes effect.
        _light.type = Spot ? LightType.Spot : LightType.Point;
        _light.enabled = false;
    }

    public override void OnEnable()
    {
        base.OnEnable();
        // Set does not run on re-enable, so a light that was on when disabled must rejoin Lit
        // here.
        if (_on) Lit.Add(this);
        if (_item != null)
        {
            // Handlers attach only when an Item sits on the same object; OnDisable detaches the
            // same pair, so a disabled light ignores presses and stashing.
            _item.OnPrimaryStarted += OnPress;
            _item.onStashAction += OnStash;
        }
    }

    public override void OnDisable()
    {
        base.OnDisable();
        Lit.Remove(this);
        if (_item != null)
        {
            _item.OnPrimaryStarted -= OnPress;
            _item.onStashAction -= OnStash;
        }
    }

    private void Start()
    {
        _light.type = Spot ? LightType.Spot : LightType.Point;
        _light.range = Range;
        _light.color = Color;
        if (Spot)
        {
            _light.spotAngle = Angle;
            // The inner cone is 55 % of the outer, so 50° gives a fully bright core of 27.5°.
            _light.innerSpotAngle = Angle * 0.55f;
        }
        _light.shadows = Shadows ? LightShadows.Soft : LightShadows.None;
        _light.shadowNearPlane = 0.15f;
        _light.shadowBias = 0.03f;
        _light.renderMode = LightRenderMode.ForcePixel;
        _light.transform.localPosition = Point;

        // A negative Battery means unlimited: _fuel stays negative and HasPower holds through the
        // Battery test. With Battery exactly 0, _fuel is 0 and HasPower is false.
        _fuel = Battery;
        if (Battery > 0f && _item != null)
        {
            // If key 10 has no entry, FuelDefault creates one holding the full Battery value. The
            // bar shows the fraction, so 45 s left of 60 s gives 0.75.
            _fuel = _item.GetData((DataEntryKey)10, FuelDefault).Value;
            _item.SetUseRemainingPercentage(_fuel / Battery);
        }

        bool start = StartOn;
        // A switch position stored under key 3 wins over StartOn.
        if (_item != null && _item.HasData((DataEntryKey)3)) start = _item.GetData<BoolItemData>((DataEntryKey)3).Value;
        // The beam is built before Set runs, so that switching off can already hide it; only spot
        // lights get a beam.
        if (Beam > 0f && Spot) CreateBeam();
        // A light that should start on but has no fuel stays off, and store:false writes key 3
        // only if an entry already exists.
        Set(start && HasPower, store: false);
        // OnPlayerEnteredRoom checks this flag, so no state is sent before it has been restored.
        _started = true;
    }

    private void CreateBeam()
    {
        Shader beamShader = ForgeFogVolume.FxShader("LorviNex/LightBeam");
        if (beamShader == null)
        {
            Plugin.Log.LogWarning("[Forge] Lichtkegel: Shader LorviNex/LightBeam fehlt – kein sichtbarer Strahl.");
            return;
        }

        var go = new GameObject("ForgeLightBeam");
        // Parented to the light, so the cone follows the rotation that LateUpdate gives the light.
        go.transform.SetParent(_light.transform, false);
        var filter = go.AddComponent<MeshFilter>();
        // One cone mesh is shared by all instances and is never destroyed; OnDestroy frees only
        // the per-instance material.
        var mesh = _cone != null ? _cone : _cone = BuildCone(24);
        filter.sharedMesh = mesh;
        _beam = go.AddComponent<MeshRenderer>();
        _beamMat = new Material(beamShader) { name = "LorviNex_LightBeam" };
        _beam.sharedMaterial = _beamMat;
        // kein Schattenwurf, keine Proben
        _beam.shadowCastingMode = ShadowCastingMode.Off;
        _beam.receiveShadows = false;
        _beam.lightProbeUsage = LightProbeUsage.Off;
        _beam.reflectionProbeUsage = ReflectionProbeUsage.Off;
        // Stays hidden until UpdateBeam finds enough density.
        _beam.enabled = false;

        _beam.allowOcclusionWhenDynamic = false;
    }

    private void OnDestroy()
    {
        if (_beamMat != null) Destroy(_beamMat);
    }

    // Kegel aus Spitze, Mittelpunkt der Grundfläche und einem Ring von seg Punkten bei Z = 1.
    private static Mesh BuildCone(int seg)
    {
        // Vertex 0 is the apex at the origin and vertex 1 is the centre of the base; the ring
        // vertices start at index 2.
        var verts = new List<Vector3> { Vector3.zero, new(0, 0, 1) };
        var tris = new List<int>();
        for (int i = 0; i < seg; i++)
        {
            float a = i * Mathf.PI * 2f / seg;
            verts.Add(new Vector3(Mathf.Cos(a), Mathf.Sin(a), 1f));
        }
        for (int i = 0; i < seg; i++)
        {
            // The modulo closes the ring: with seg 24, i = 23 pairs vertex 25 with vertex 2. Each
            // step adds one side triangle from the apex and one cap triangle from the base centre,
            // wound in opposite directions.
            int r0 = 2 + i, r1 = 2 + (i + 1) % seg;
            tris.AddRange(new[] { 0, r1, r0 });
            tris.AddRange(new[] { 1, r0, r1 });
        }
        var m = new Mesh { name = "ForgeBeamCone" };
        m.SetVertices(verts);
        m.SetTriangles(tris, 0);
        // Bounds are set by hand to cover x and y from -1 to 1 and z from 0 to 1, which is exactly
        // the unit cone.
        m.bounds = new Bounds(new Vector3(0, 0, 0.5f), new Vector3(2f, 2f, 1f));
        return m;
    }

    // Sichtbarkeit des Kegels nach der Nebeldichte am Licht und der Lichtstärke.
    private void UpdateBeam(float k)
    {
        if (_beam == null) return;
        float local = ForgeFogVolume.DensityAt(_light.transform.position);
        // The 0.007 base keeps a faint cone even without fog, and the intensity factor is clamped
        // to 0.2..3. For example, Beam 1, local fog 0.013, Intensity 4 and k 1 give 1 × 0.02 × 0.4
        // = 0.008.
        float density = Beam * (0.007f + local)
                        * Mathf.Clamp(Intensity / 10f, 0.2f, 3f) * k;
        // The beam hides below 0.0005, which also happens when a low dimming factor k pushes the
        // density down.
        bool show = _on && density > 0.0005f;
        _beam.enabled = show;
        if (!show) return;
        // The scale stretches the unit cone to the light's real cone, with end radius = tan(half
        // angle) × range; 50° and 30 m give about 14 m.
        float r = Mathf.Tan(Angle * 0.5f * Mathf.Deg2Rad) * Range;
        _beam.transform.localScale = new Vector3(r, r, Range);
        _beamMat.SetColor(BeamColorId, Color);
        _beamMat.SetFloat(BeamDensityId, density);
        _beamMat.SetFloat(BeamRangeId, Range);
        _beamMat.SetFloat(BeamInnerId, 0.4f);
        _beamMat.SetFloat(BeamDustId, Dust);
    }

    /// <summary>
    /// Debug text showing the beam state, the fog at the light and the density last sent to the
    /// material.
    /// </summary>
    internal string BeamInfo()
    {
        return _beam == null ? "kein Strahl"
            : $"Strahl {(_beam.enabled ? "an" : "aus")}, Nebel {ForgeFogVolume.DensityAt(_light.transform.position):0.####}/m, Dichte {_beamMat.GetFloat(BeamDensityId):0.####}";
    }

    /// <summary>
    /// True for unlimited lights or while any fuel remains.
    /// </summary>
    private bool HasPower => Battery < 0f || _fuel > 0f;

    private void OnPress()
    {
        // Only the local holder may toggle; the other clients receive the result through the RPC.
        if (!Toggle || _item == null) return;
        var ch = _item.holderCharacter;
        if (ch == null || !ch.IsLocal) return;
        bool want = !_on && HasPower;
        // An empty light only plays a quieter click locally and sends nothing.
        if (!_on && !HasPower) { ItemSounds.Play(ClickSound, "", transform.position, 0.6f); return; }
        // The pressing client's fuel value is sent with the state, so every client resets its
        // estimate to it; click true plays the sound on all clients.
        photonView.RPC(nameof(RPC_ForgeLight), RpcTarget.All, want, _fuel, true);
    }

    // Beim Verstauen ausschalten.
    private void OnStash()
    {
        // Only the view's owner sends the switch-off, so one stash produces one RPC, and it plays
        // no click.
        if (!_on || !Toggle || !photonView.IsMine) return;
        photonView.RPC(nameof(RPC_ForgeLight), RpcTarget.All, false, _fuel, false);
    }

    [PunRPC]
    public void RPC_ForgeLight(bool on, float fuel, bool click)
    {
        // Unlimited lights ignore the fuel argument, so _fuel keeps its negative Battery value.
        if (Battery > 0f) _fuel = fuel;
        if (click) ItemSounds.Play(ClickSound, "", transform.position, 0.8f);
        // store:true writes the switch position into key 3 on every client that runs this.
        Set(on, store: true);
    }

    // Wer später reinkommt, kriegt, wie es steht.
    public override void OnPlayerEnteredRoom(Player newPlayer)
    {
        // Only the owner answers, and only after Start has restored the state.
        if (photonView == null || !photonView.IsMine || !_started) return;
        // Nothing is sent for an unlimited light that is off, but a limited light always sends so
        // the newcomer gets its fuel level.
        if (!_on && Battery <= 0f) return;
        photonView.RPC(nameof(RPC_ForgeLight), newPlayer, _on, _fuel, false);
    }

    private void Set(bool on, bool store)
    {
        _on = on;
        if (on) Lit.Add(this); else Lit.Remove(this);
        if (_light != null) _light.enabled = on;
        if (!on && _beam != null) _beam.enabled = false;
        if (_item == null) return;

        // Key 3 is written when storing or when an entry already exists, so Start does not create
        // an entry for a fresh item.
        if (store || _item.HasData((DataEntryKey)3)) _item.GetData<BoolItemData>((DataEntryKey)3).Value = on;

        // Die Anzeige spiegelt, wozu der Druck taugt: aus → anschalten, an → ausschalten,
        // ohne Saft leer.
        if (Toggle) _item.UIData.mainInteractPrompt = on ? "FORGE_LIGHT_OFF" : (HasPower ? "FORGE_LIGHT_ON" : "FORGE_LIGHT_EMPTY");

        if (Battery > 0f) _item.SetUseRemainingPercentage(_fuel / Battery);
    }

    private void LateUpdate()
    {
        if (_light == null) return;

        // Ohne Schalter folgt das Licht allein dem Saft.
        if (!Toggle)
        {
            bool want = HasPower;
            if (want != _on) Set(want, store: false);
        }
        if (!_on) return;

        // Only a held item uses the holder's look direction.
        var holder = _item != null && _item.itemState == ItemState.Held ? _item.holderCharacter : null;
        // In der Hand der Blick des Halters, sonst die Vorwärtsachse des Items.
        Vector3 dir;
        // A look vector with squared length of 0.01 or less falls back to the item axis, so
        // LookRotation never gets a near-zero vector.
        if (holder != null && holder.data != null && holder.data.lookDirection.sqrMagnitude > 0.01f)
            dir = holder.data.lookDirection;
        else
            dir = transform.TransformDirection(ItemForward);
        _light.transform.rotation = Quaternion.LookRotation(dir.normalized, Vector3.up);

        float k = 1f;

        if (Battery > 0f)
        {
            if (photonView.IsMine)
            {
                // The owner drains real seconds, writes the result to key 10 and updates the bar.
                _fuel = Mathf.Max(0f, _fuel - Time.deltaTime);
                if (_item != null)
                {
                    _item.GetData<FloatItemData>((DataEntryKey)10, FuelDefault).Value = _fuel;
                    _item.SetUseRemainingPercentage(_fuel / Battery);
                }
                // When the fuel runs out, the owner switches every client off with fuel 0 and
                // returns before the intensity is set.
                if (_fuel <= 0f) { photonView.RPC(nameof(RPC_ForgeLight), RpcTarget.All, false, 0f, false); return; }
            }
            else
            {
                _fuel = Mathf.Max(0f, _fuel - Time.deltaTime);   // nicht unser Brenner: nur den Schein tragen
            }
            float f = _fuel / Battery;
            // Below 15 % fuel the light dims and sputters. At f = 0.075 the base factor is
            // Lerp(0.35, 1, 0.5) = 0.675, which is then multiplied by a 0.6-strength flicker.
            if (f < 0.15f) k *= Mathf.Lerp(0.35f, 1f, f / 0.15f) * FlickerAt(0.6f);
        }

        // The item's own flicker multiplies with the low-fuel dimming.
        if (Flicker > 0f) k *= FlickerAt(Flicker);

        _light.intensity = Intensity * k;

        // The beam gets the same factor, so it dims and flickers together with the light.
        UpdateBeam(k);
    }

    // Kerzen-Zappeln: zwei Perlin-Stufen und gelegentliche Einbrüche.
    private float FlickerAt(float amount)
    {
        float t = Time.time * 9f + _seed;
        // Two noise layers are weighted 0.6 and 0.4, and the second runs 3.1 times faster; the
        // seed offsets keep the channels apart.
        float n = Mathf.PerlinNoise(t, _seed) * 0.6f + Mathf.PerlinNoise(t * 3.1f, _seed + 7f) * 0.4f;
        float pop = Mathf.PerlinNoise(t * 0.7f, _seed + 3f) > 0.78f ? 0.25f : 1f;
        // An amount of 0 returns 1, and a dip cuts the noise to a quarter. For example, amount
        // 0.6, n 0.5 and no dip give Lerp(1, 0.65, 0.6) = 0.79.
        return Mathf.Lerp(1f, n * 1.3f * pop, amount);
    }

    /// <summary>
    /// Property IDs are looked up once and reused by the beam material setters.
    /// </summary>
    private static readonly int BeamColorId = Shader.PropertyToID("_Color");
    private static readonly int BeamDensityId = Shader.PropertyToID("_Density");
    private static readonly int BeamRangeId = Shader.PropertyToID("_Range");
    private static readonly int BeamInnerId = Shader.PropertyToID("_Inner");
    private static readonly int BeamDustId = Shader.PropertyToID("_Dust");
}
