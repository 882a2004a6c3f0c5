// Stand-in for the game's surroundings: the ambience music by height and biome (AmbienceAudio), day
// and night (DayNightManager and its profiles), the fog that rises through the segments
// (OrbFogHandler, FogSphere and its origins, cut-out zones), the baked light volume, wind chill and
// the void biome. Values that move with time; nothing is rendered or heard.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

/// <summary>Music and ambience by height: each biome's theme plays once when first reached.</summary>
public class AmbienceAudio : MonoBehaviour
{
    private int ANIM_HEIGHT = 0x48454947;

    public Animator ambienceVolumes;
    public AudioSource mainMusic;
    public AudioSource stingerSource;
    public float beachStingerZ = 100f;
    public float tropicsStingerZ = 300f;
    public float alpineStingerZ = 500f;
    public float calderaStingerZ = 700f;
    public float peaksTingerZ = 1000f;
    public float kilnStingerY = 800f;
    public float nadirStingerY = -100f;
    private int t;
    private bool playedBeach;
    private bool playedTropicsOrRoots;
    private bool playedAlpineOrMesa;
    private bool playedCalderaOrGloom;
    private bool playedKiln;
    private bool playedNadir;
    private bool playedPeak;
    private bool playedTomb;
    public string lastPlayed = "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        if (ambienceVolumes == null) ambienceVolumes = gameObject.AddComponent<Animator>();
        if (mainMusic == null) mainMusic = gameObject.AddComponent<AudioSource>();
        if (stingerSource == null) stingerSource = gameObject.AddComponent<AudioSource>();
        t = 0;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        t++;
        var c = Character.localCharacter;
        if (c == null || MapHandler.Instance == null) return;
        switch ((Segment)MapHandler.Instance.currentSegment)
        {
            case Segment.Beach: Play(ref playedBeach, "beach"); break;
            case Segment.Tropics: Play(ref playedTropicsOrRoots, "tropics"); break;
            case Segment.Alpine: Play(ref playedAlpineOrMesa, "alpine"); break;
            case Segment.Caldera: Play(ref playedCalderaOrGloom, "caldera"); break;
            case Segment.TheKiln: Play(ref playedKiln, "kiln"); break;
            case Segment.Peak: Play(ref playedPeak, "peak"); break;
        }
        if (MapHandler.Instance.inNadir) Play(ref playedNadir, "nadir");
    }

    void Play(ref bool played, string theme)
    {
        if (played) return;
        played = true;
        lastPlayed = theme;
    }
}

/// <summary>The look of the sky and light for a segment.</summary>
public class DayNightProfile : ScriptableObject
{
    /// <summary>A shader parameter set by the profile.</summary>
    [Serializable]
    public class ShaderFloat
    {
        public DayNightManager.ShaderParams parameter;
        public float paramValue;
    }

    /// <summary>A shader parameter that follows a curve over the day.</summary>
    [Serializable]
    public class AnimatedShaderFloat
    {
        public DayNightManager.ShaderParams parameter;
        public AnimationCurve paramValue = new AnimationCurve();
    }

    public List<ShaderFloat> globalShaderFloats = new List<ShaderFloat>();
    public List<ShaderFloat> globalStaticShaderFloats = new List<ShaderFloat>();
    public List<AnimatedShaderFloat> animatedGlobalShaderFloats = new List<AnimatedShaderFloat>();
    public Color topColor = new Color(0.3f, 0.5f, 0.9f);
    public Color midColor = new Color(0.6f, 0.7f, 0.9f);
    public Color bottomColor = new Color(0.9f, 0.8f, 0.7f);
    public Color sunColor = Color.white;
    public float sunIntensity = 1f;
    public float fogDensity = 0.01f;
}

/// <summary>The time of day and the sky.</summary>
public class DayNightManager : MonoBehaviourPun
{
    public enum ShaderParams { HeightFogHeight, HeightFogDensity, FogColor, SkyTopColor, SkyMidColor, SkyBottomColor, SunIntensity }

    public static DayNightManager instance;

    public float timeOfDay = 9f;
    public float dayLengthInMinutes = 20f;
    public float specialDaySkyBlend;
    public Color specialTopColor, specialMidColor, specialBottomColor;
    public DayNightProfile currentProfile;
    public DayNightProfile newProfile;
    public Light sun;
    public Light moon;

    public bool isDay => timeOfDay >= 6f && timeOfDay < 20f;

    private void Awake()
    {
        instance = this;
        if (currentProfile == null) currentProfile = ScriptableObject.CreateInstance<DayNightProfile>();
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    private void Update()
    {
        timeOfDay += Time.deltaTime * 24f / (dayLengthInMinutes * 60f);
        if (timeOfDay >= 24f) timeOfDay -= 24f;
        UpdateCycle();
    }

    /// <summary>Blends towards a new profile and sets the light anew each frame: the sun by day, the moon by night.</summary>
    public void UpdateCycle()
    {
        if (newProfile != null) BlendProfiles(newProfile);
        if (sun == null || moon == null) return;
        sun.enabled = isDay;
        moon.enabled = !isDay;
        (isDay ? sun : moon).intensity = currentProfile.sunIntensity;
    }

    /// <summary>Takes on a profile (the blend is immediate here).</summary>
    public void BlendProfiles(DayNightProfile profile)
    {
        if (profile == null) return;
        currentProfile = profile;
        newProfile = null;
    }

    public string TimeOfDayString() => $"{(int)timeOfDay:00}:{(int)((timeOfDay % 1f) * 60f):00}";
}

/// <summary>Where the fog sphere sits for a segment, and its size.</summary>
public class FogSphereOrigin : MonoBehaviour
{
    public float size = 800f;
    public float moveOnHeight;
    public float moveOnForward;
    public bool disableFog;
}

/// <summary>The fog sphere's look.</summary>
public class FogSphere : MonoBehaviour
{
    public Vector3 center;
    public float currentSize = 800f;
    public float radius = 800f;
    public float ENABLE;
    public float REVEAL_AMOUNT;
}

/// <summary>The fog that closes in around each segment until the campfire is lit.</summary>
public class OrbFogHandler : Singleton<OrbFogHandler>
{
    public FogSphereOrigin[] origins = Array.Empty<FogSphereOrigin>();
    public FogSphere sphere;
    public int currentID;
    public float currentSize = 800f;
    public float speed = 0.3f;
    public float maxWaitTime = 300f;
    public float currentWaitTime;
    public bool isMoving;
    public bool hasArrived;
    public bool currentCloseFog;

    /// <summary>True while everyone sits at a lit campfire (the fog waits).</summary>
    public bool PlayersAreResting
    {
        get
        {
            var fire = MapHandler.CurrentCampfire;
            return fire != null && fire.Lit && fire.EveryoneInRange();
        }
    }

    /// <summary>Puts the fog sphere at an origin.</summary>
    public void InitNewSphere(FogSphereOrigin origin)
    {
        if (origin == null) return;
        currentSize = origin.size;
        sphere.center = origin.transform.position;
        sphere.currentSize = currentSize;
        hasArrived = false;
        isMoving = false;
        currentWaitTime = 0f;
    }

    /// <summary>The fog catches up: the sphere closes in on the fog's current size, then this returns.</summary>
    public IEnumerator WaitForFogCatchUp()
    {
        while (sphere != null && Mathf.Abs(sphere.currentSize - currentSize) > 0.01f)
        {
            sphere.currentSize = Mathf.MoveTowards(sphere.currentSize, currentSize, 200f * Time.deltaTime);
            yield return null;
        }
    }

    /// <summary>Waits until the next segment is revealed (the fog moved on).</summary>
    public IEnumerator WaitForReveal()
    {
        yield return null;
    }

    protected override void Awake()
    {
        base.Awake();
        if (sphere == null) sphere = gameObject.AddComponent<FogSphere>();
    }

    private void Update()
    {
        if (!Ascents.fogEnabled || origins.Length == 0) return;
        var origin = origins[Mathf.Clamp(currentID, 0, origins.Length - 1)];
        if (origin == null) return;
        if (!isMoving)
        {
            currentWaitTime += Time.deltaTime;
            if (currentWaitTime >= maxWaitTime) isMoving = true;
            return;
        }
        currentSize = Mathf.MoveTowards(currentSize, 0f, speed * Time.deltaTime);
        sphere.currentSize = currentSize;
        sphere.center = origin.transform.position;
        hasArrived = currentSize <= 0f;
    }

    public void SetFogOrigin(int id)
    {
        currentID = id;
        currentWaitTime = 0f;
        isMoving = false;
        hasArrived = false;
        if (id >= 0 && id < origins.Length && origins[id] != null) currentSize = origins[id].size;
    }
}

/// <summary>A zone where the fog is cut away (a cave, a camp).</summary>
public class FogCutoutZone : MonoBehaviour
{
    public float size = 20f;
    public float transitionDistance = 10f;
    public float amount = 1f;
}

/// <summary>Picks the fog cut-out zone nearest the camera.</summary>
public class FogCutoutHandler : MonoBehaviour
{
    public FogCutoutZone[] cutoutZones = Array.Empty<FogCutoutZone>();
    public int index;
    public FogCutoutZone currentZone;

    public void setFogCutoutZone(int zoneIndex)
    {
        currentZone = zoneIndex >= 0 && zoneIndex < cutoutZones.Length ? cutoutZones[zoneIndex] : null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        var c = Character.localCharacter;
        if (c == null) return;
        currentZone = null;
        float best = float.MaxValue;
        foreach (var z in FindObjectsByType<FogCutoutZone>(FindObjectsSortMode.None))
        {
            float d = Vector3.Distance(z.transform.position, c.Center);
            if (d < best && d < z.size + z.transitionDistance) { best = d; currentZone = z; }
        }
    }
}

/// <summary>The baked light of the level, sampled by position (0 dark … 1 lit).</summary>
public class LightVolume : MonoBehaviour
{
    public static LightVolume instance;

    public LightMapData lightMapData = new LightMapData();   // serialized: the engine never leaves it null
    public float raySpacing = 4f;
    public float brightness = 1f;
    public float ambienceStrength = 1f;
    public float ambienceMin = 0.1f;

    public Vector3 gridOffset => lightMapData != null ? lightMapData.gridOffset : transform.position;

    public static bool TryGetInstance(out LightVolume volume)
    {
        volume = instance;
        return volume != null;
    }

    /// <summary>Fits the volume to the level's bounds.</summary>
    public void SetSize() { }

    public float SamplePositionAlpha(Vector3 worldPos, bool clamp = true) => lightMapData == null ? 1f : lightMapData.Sample(worldPos);
    public Unity.Mathematics.int3 gridRes = new Unity.Mathematics.int3(32, 32, 32);

    public static LightVolume Instance() => instance;

    private void Awake() => instance = this;

    private void OnDestroy() { if (instance == this) instance = null; }

    private void Update()
    {
        var c = Character.localCharacter;
        if (c != null) c.data.lightLevel = SamplePosition(c.Center).a;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Color SamplePosition(Vector3 worldPos)
    {
        // The light level is the alpha; the colour stays white.
        return new Color(1f, 1f, 1f, lightMapData == null ? 1f : lightMapData.Sample(worldPos));
    }

    /// <summary>The baked grid: textures of slices and where the grid sits.</summary>
    [Serializable]
    public class LightMapData
    {
        public Texture2D[] rgbMapSlices = Array.Empty<Texture2D>();
        public Texture2D[] alphaChannelSlices = Array.Empty<Texture2D>();

        public Unity.Mathematics.int3 gridRes { get; set; }
        public Vector3 gridOffset { get; set; }

        public bool HasCompressedData => rgbMapSlices.Length > 0;
        public Texture3D Uncompressed;

        public float Sample(Vector3 worldPos) => 1f;
    }
}

/// <summary>Cold wind in a zone.</summary>
public class WindChillZone : MonoBehaviourPun
{
    public static WindChillZone instance;

    public bool windActive;
    public Vector3 currentWindDirection = Vector3.forward;
    public float windForce = 1f;
    public float statusApplicationPerSecond = 0.01f;
    public CharacterAfflictions.STATUSTYPE statusType = CharacterAfflictions.STATUSTYPE.Cold;
    public Bounds windZoneBounds = new Bounds(Vector3.zero, new Vector3(500f, 500f, 500f));

    private void Awake() => instance = this;

    private void OnDestroy() { if (instance == this) instance = null; }
}
