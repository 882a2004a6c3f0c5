// Stand-in for the game's feel and utility singletons: GamefeelHandler (camera shakes as a rotation
// offset made of Perlin noise that fades out), SFX_Player (plays a sound effect as a temporary audio
// source, with its cooldown, volume and pitch variation) and GameUtils (time scale, handing a new
// item to a character).
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

/// <summary>Shakes of the camera: each a strength that fades over its duration.</summary>
public class GamefeelHandler : MonoBehaviour
{
    public static GamefeelHandler instance;

    class Shake
    {
        public float amount, duration, scale, left, seed;
    }

    readonly List<Shake> _shakes = new List<Shake>();
    Vector3 _rotation;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>A shake of a strength (degrees) fading over duration seconds; scale is the noise speed.</summary>
    public void AddPerlinShake(float amount = 1f, float duration = 0.2f, float scale = 15f)
    {
        if (amount <= 0f || duration <= 0f) return;
        _shakes.Add(new Shake { amount = amount, duration = duration, scale = scale, left = duration, seed = Random.Range(0f, 1000f) });
    }

    /// <summary>A shake felt by the camera in range of a point: full at the point, none at range.</summary>
    public void AddPerlinShakeProximity(Vector3 position, float amount = 1f, float duration = 0.2f, float scale = 15f, float range = 25f)
    {
        var cam = Camera.main;
        Vector3 from = cam != null ? cam.transform.position
            : Character.localCharacter != null ? Character.localCharacter.Center : position;
        float near = range > 0f ? 1f - Mathf.Clamp01(Vector3.Distance(from, position) / range) : 0f;
        AddPerlinShake(amount * near, duration, scale);
    }

    /// <summary>The current shake as Euler angles (degrees).</summary>
    public Vector3 GetRotation() => _rotation;

    private void Update()
    {
        var sum = Vector3.zero;
        float t = Time.time;
        for (int i = _shakes.Count - 1; i >= 0; i--)
        {
            var s = _shakes[i];
            s.left -= Time.deltaTime;
            if (s.left <= 0f) { _shakes.RemoveAt(i); continue; }
            float strength = s.amount * (s.left / s.duration);
            float x = t * s.scale;
            sum += strength * new Vector3(
                Mathf.PerlinNoise(x, s.seed) * 2f - 1f,
                Mathf.PerlinNoise(s.seed, x) * 2f - 1f,
                Mathf.PerlinNoise(x + s.seed, x) * 2f - 1f);
        }
        _rotation = sum;
    }
}

/// <summary>Plays sound effects at a place, each as a short-lived audio source.</summary>
public class SFX_Player : MonoBehaviour
{
    public static SFX_Player instance;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>
    /// Plays one of the effect's clips at pos (following followTransform when given), with its settings
    /// or overrideSettings. Nothing when the effect is in its cooldown or has no clip.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public AudioSource PlaySFX(SFX_Instance sfx, Vector3 pos, Transform followTransform = null, SFX_Settings overrideSettings = null, float volumeMultiplier = 1f, bool loop = false)
    {
        if (sfx == null) return null;
        var settings = overrideSettings ?? sfx.settings ?? new SFX_Settings();
        if (sfx.lastTimePlayed > 0f && Time.time - sfx.lastTimePlayed < settings.cooldown) return null;
        var clip = sfx.GetClip();
        if (clip == null) return null;
        sfx.lastTimePlayed = Time.time;

        var go = new GameObject("SFX " + sfx.name);
        go.transform.position = pos;
        if (followTransform != null) go.transform.SetParent(followTransform, true);
        var source = go.AddComponent<AudioSource>();
        source.clip = clip;
        source.loop = loop;
        source.volume = Mathf.Max(0f, (settings.volume + Random.Range(-settings.volume_Variation, settings.volume_Variation)) * volumeMultiplier);
        source.pitch = settings.pitch + Random.Range(-settings.pitch_Variation, settings.pitch_Variation);
        source.spatialBlend = settings.spatialBlend;
        source.dopplerLevel = settings.dopplerLevel;
        source.maxDistance = settings.range;
        source.Play();
        if (!loop) Destroy(go, clip.length / Mathf.Max(0.01f, Mathf.Abs(source.pitch)) + 0.1f);
        return source;
    }
}

/// <summary>Odd jobs of the game: its time scale and handing a new item to a character.</summary>
public class GameUtils : MonoBehaviour
{
    public static GameUtils instance;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>The time scale the game runs at now.</summary>
    public static float GetTimeScale() => Time.timeScale;

    /// <summary>
    /// The master makes a new copy of an item at the character and puts it in the character's hands
    /// (after delayFrames frames).
    /// </summary>
    public void InstantiateAndGrab(Item item, Character character, int delayFrames = 0)
    {
        if (item == null || character == null) return;
        if (!(PhotonNetwork.IsMasterClient || PhotonNetwork.OfflineMode)) return;
        var go = PhotonNetwork.InstantiateItemRoom(item.gameObject.name, character.Center, Quaternion.identity);
        var spawned = go != null ? go.GetComponent<Item>() : null;
        if (spawned == null) return;
        if (delayFrames <= 0) spawned.RequestPickup(character.photonView);
        else StartCoroutine(GrabLater(spawned, character, delayFrames));
    }

    private static IEnumerator GrabLater(Item item, Character character, int frames)
    {
        for (int i = 0; i < frames; i++) yield return null;
        if (item != null && character != null) item.RequestPickup(character.photonView);
    }
}
