// Stand-in for the game's world objects that act on characters: vines and ropes (and the shooters
// that make them), the scout cannon, tied balloons, breakables, constructables, dynamite, the magic
// bean, cactus balls, frogs, antlions, spiders, jellyfish, mushroom zombies, area effects, trigger
// relays and collision modifiers, banana peels, anti-gravity, lava, tornadoes, swinging axes. Each
// keeps its values and does the plain part of its effect.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

/// <summary>A hand-hold that a climber can grab (a piton, a climbing spike).</summary>
public class ClimbHandle : MonoBehaviourPun
{
    public bool isPiton;
}

/// <summary>A hanging vine between two points, built along a quadratic Bezier curve.</summary>
public class JungleVine : CustomSpawnCondition
{
    public GameObject colliderRoot;
    public Vector3 from;
    public Vector3 mid;
    public Vector3 to;
    public float hang = 3f;
    public float radius = 0.3f;
    public int segments = 20;
    public float minDist = 5f;
    public float maxDist = 30f;
    public float maxHeightDifference = 10f;
    public float minDown = 1f;
    public float maxDown = 4f;
    public GameObject startPoint;
    public GameObject endcap;

    /// <summary>A point along the vine (0 start … 1 end), with weights for the side points.</summary>
    public Vector3 GetPosition(float percent, int fromWeight = 1, int toWeight = 1) => BezierCurve.QuadraticBezier(from, mid, to, Mathf.Clamp01(percent));

    private void Awake()
    {
        if (colliderRoot == null)
        {
            colliderRoot = new GameObject("Colliders");
            colliderRoot.transform.SetParent(transform, false);
        }
    }

    /// <summary>Whether a vine can hang between two points (nothing in the way along its curve).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool CheckVinePath(Vector3 from, Vector3 to, float hang, out Vector3 mid, float radius)
    {
        mid = Vector3.Lerp(from, to, 0.5f) + Vector3.down * hang;
        for (int i = 0; i < 49; i++)
        {
            var point = BezierCurve.QuadraticBezier(from, mid, to, i / 49f);
            if (HelperFunctions.LineCheck(from, point, HelperFunctions.LayerType.TerrainMap, radius, QueryTriggerInteraction.Ignore).transform != null)
                return false;
        }
        return true;
    }

    /// <summary>As a scatter condition: a vine fits from this point.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool CheckCondition(PropSpawner.SpawnData data) => CheckVinePath(data.pos, data.pos + Vector3.forward * 10f, hang, out _, radius);

    /// <summary>Builds the vine's segments along the curve.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ForceBuildVine(Vector3 from, Vector3 to, float hang, Vector3 mid)
    {
        this.from = from; this.to = to; this.hang = hang; this.mid = mid;
        for (int i = colliderRoot.transform.childCount - 1; i >= 0; i--) Destroy(colliderRoot.transform.GetChild(i).gameObject);
        for (int i = 0; i < segments; i++)
        {
            var a = BezierCurve.QuadraticBezier(from, mid, to, i / (float)segments);
            var b = BezierCurve.QuadraticBezier(from, mid, to, (i + 1) / (float)segments);
            var seg = new GameObject("Segment" + i);
            seg.transform.SetParent(colliderRoot.transform, false);
            seg.transform.position = (a + b) * 0.5f;
            var dir = b - a;
            if (dir != Vector3.zero) seg.transform.rotation = Quaternion.LookRotation(dir) * Quaternion.Euler(90f, 0f, 0f);
            else seg.transform.up = Vector3.down;
        }
    }

    [PunRPC]
    public void ForceBuildVine_RPC(Vector3 from, Vector3 to, float hang, Vector3 mid) => ForceBuildVine(from, to, hang, mid);

    public int GetIndexFromPercentage(float percent) => Mathf.Clamp(Mathf.FloorToInt(percent * colliderRoot.transform.childCount), 0, Mathf.Max(0, colliderRoot.transform.childCount - 1));

    public Vector3 GetDir(Vector3 vel, Vector3 pathUp) => Vector3.ProjectOnPlane(vel, pathUp).normalized;

    /// <summary>The swing speed along the vine at a point.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetVineVel(Vector3 vel, float percent)
    {
        var pathUp = colliderRoot.transform.childCount > 0 ? colliderRoot.transform.GetChild(GetIndexFromPercentage(percent)).up : Vector3.up;
        return (Vector3.Angle(vel, pathUp) > 90f ? -1f : 1f) * Vector3.Project(vel, pathUp).magnitude * Mathf.InverseLerp(0f, -0.5f, Vector3.Dot(GetDir(vel, pathUp), Vector3.up));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private Vector3 GetUp() => Vector3.up;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private float UpMult(Vector3 direction) => Vector3.Dot(direction.normalized, Vector3.up);
}

/// <summary>One segment of a rope.</summary>
public class RopeSegment : MonoBehaviour
{
    public Rope rope;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private float GetAngle() => Vector3.Angle(transform.up, Vector3.up);
}

/// <summary>A rope hanging from an anchor.</summary>
public class Rope : MonoBehaviourPun
{
    public const int MaxSegments = 40;

    public List<RopeSegment> segments = new List<RopeSegment>();
    public float segmentLength = 0.5f;
    public bool attachedToAnchor;

    public List<RopeSegment> GetRopeSegments() => segments;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        for (int i = 1; i < segments.Count; i++)
        {
            if (segments[i] == null || segments[i - 1] == null) continue;
            var prev = segments[i - 1].transform.position;
            segments[i].transform.position = prev + Vector3.down * segmentLength;
        }
    }
}

/// <summary>Climbing on a rope: which way is up along it.</summary>
public class RopeClimbingAPI : MonoBehaviour
{
    public Rope rope;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private Vector3 GetUp() => Vector3.up;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private float UpMult(Vector3 direction) => Vector3.Dot(direction.normalized, Vector3.up);
}

/// <summary>An item that shoots a rope to where it points.</summary>
public class RopeShooter : ItemActionBase
{
    public float maxLength = 40f;
    public float length = 20f;
    public int startAmmo = 1;
    public GameObject ropeAnchorWithRopePref;

    public override void Subscribe() { if (item != null) item.OnPrimaryFinishedCast += OnPrimaryFinishedCast; }

    public override void Unsubscribe() { if (item != null) item.OnPrimaryFinishedCast -= OnPrimaryFinishedCast; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnPrimaryFinishedCast()
    {
        var c = character;
        if (c == null) return;
        Physics.Raycast(c.Head, c.data.lookDirection + Vector3.up * 0.1f, out RaycastHit _, maxLength);
    }
}

/// <summary>An item that shoots a vine between where it points and a point above.</summary>
public class VineShooter : ItemActionBase
{
    public float maxLength = 30f;
    public GameObject vinePrefab;

    public override void Subscribe() { if (item != null) item.OnPrimaryFinishedCast += OnPrimaryFinishedCast; }

    public override void Unsubscribe() { if (item != null) item.OnPrimaryFinishedCast -= OnPrimaryFinishedCast; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnPrimaryFinishedCast()
    {
        var c = character;
        if (c == null) return;
        var target = c.Head + c.data.lookDirection * maxLength;
        WillAttach(c.Head + Vector3.up * 2f, target);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool WillAttach(Vector3 from, Vector3 to)
    {
        return !Physics.Raycast(from, Vector3.down, out RaycastHit _, 0.5f) && JungleVine.CheckVinePath(from, to, 2f, out _, 0.3f);
    }
}

/// <summary>A cannon that launches a character in at its mouth out along its barrel.</summary>
public class ScoutCannon : MonoBehaviourPun
{
    public Transform barrel;
    public Transform tube;
    public float launchForce = 50f;
    public float fallFor = 1f;
    public float fireTime = 3f;
    public Character target;

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_LaunchTarget(int targetID)
    {
        var view = PhotonView.Find(targetID);
        var c = view != null ? view.GetComponent<Character>() : null;
        if (c == null) return;
        c.Fall(fallFor);
        c.AddForce((tube != null ? tube.forward : barrel != null ? barrel.forward : transform.forward) * launchForce);
    }
}

/// <summary>A balloon tied to a character that lifts it until it pops.</summary>
public class TiedBalloon : MonoBehaviourPun
{
    public CharacterBalloons characterBalloons;
    public Renderer balloonRenderer;
    public Rigidbody rb;
    public Transform end;
    public int colorIndex;
    public float initialHeight;
    public float initialTime;
    public float popHeight = 30f;
    public float popTime = 60f;

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Init(int characterID, float height, int colorID)
    {
        var view = PhotonView.Find(characterID);
        var c = view != null ? view.GetComponent<Character>() : null;
        colorIndex = colorID;
        initialHeight = height;
        initialTime = Time.time;
        if (c == null) return;
        characterBalloons = c.refs.balloons;
        characterBalloons?.tiedBalloons.Add(this);
        transform.position = c.Head + Vector3.up * height;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        if (characterBalloons == null) return;
        if (Time.time - initialTime > popTime || transform.position.y - initialHeight > popHeight) Pop();
    }

    public void Pop()
    {
        characterBalloons?.tiedBalloons.Remove(this);
        Destroy(gameObject);
    }
}

/// <summary>Something that breaks when hit hard enough (it may drop items).</summary>
public class Breakable : MonoBehaviourPun
{
    public float breakOnCollisionSpeed = 10f;
    public bool isBroken;
    public Item item;

    private void Awake() => item = GetComponent<Item>();
    public List<GameObject> instantiateOnBreak = new List<GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Break()
    {
        if (isBroken) return;
        photonView.RPC(nameof(RPC_BroadcastBreak), RpcTarget.All);
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_BroadcastBreak()
    {
        isBroken = true;
        foreach (var go in instantiateOnBreak) if (go != null) Instantiate(go, transform.position, transform.rotation);
        Destroy(gameObject);
    }
}

/// <summary>An item that is placed as a structure (a rope anchor, a ladder).</summary>
public class Constructable : ItemActionBase
{
    public GameObject constructedPrefab;
    public GameObject currentPreview;
    public float maxPreviewDistance = 5f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject FinishConstruction()
    {
        if (constructedPrefab == null || character == null) return null;
        var at = character.Center + character.data.lookDirection_Flat * 1.5f;
        return Instantiate(constructedPrefab, at, Quaternion.identity);
    }
}

/// <summary>A stick of dynamite: a lit fuse, then an explosion.</summary>
public class Dynamite : ItemActionBase
{
    public float fuseTime = 5f;
    public float explosionRadius = 6f;
    public bool lit;
    public float startingFuseTime;
    public GameObject explosionPrefab;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (!lit) return;
        fuseTime -= Time.deltaTime;
        if (fuseTime <= 0f && (PhotonNetwork.IsMasterClient || PhotonNetwork.OfflineMode)) photonView.RPC(nameof(RPC_Explode), RpcTarget.All);
    }

    public void LightFlare() { lit = true; startingFuseTime = fuseTime; }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Explode()
    {
        lit = false;
        if (explosionPrefab != null) Instantiate(explosionPrefab, transform.position, Quaternion.identity);
        foreach (var c in Character.AllCharacters)
            if (c != null && Vector3.Distance(c.Center, transform.position) < explosionRadius)
                c.refs.afflictions?.AddStatus(CharacterAfflictions.STATUSTYPE.Injury, 0.5f);
        Destroy(gameObject);
    }
}

/// <summary>A bean that grows a vine upwards where it lands.</summary>
public class MagicBean : ItemActionBase
{
    public float vineLength = 20f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoNormalRaycasts()
    {
        Physics.Raycast(transform.position, Vector3.down, out RaycastHit _, 2f);
    }
}

/// <summary>A cactus ball that sticks to a character it touches.</summary>
public class CactusBall : ItemActionBase
{
    public float thornsAmount = 0.05f;
    public bool stuck;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnCollide(Character character, CollisionModifier modifier, Collision collision, Bodypart bodypart)
    {
        if (character == null || stuck) return;
        stuck = true;
        character.refs.afflictions?.AddStatus(CharacterAfflictions.STATUSTYPE.Thorns, thornsAmount);
    }
}

/// <summary>Changes what a collision with this object does to a character.</summary>
public class CollisionModifier : MonoBehaviour
{
    public float damage;
    public float knockback;
    public float standableRange = 45f;
    public bool applyEffects = true;
    public Action<Character, CollisionModifier, Collision, Bodypart> onCollide;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Collide(Character character, ContactPoint contactPoint, Collision collision, Bodypart bodypart)
    {
        if (character == null) return;
        if (damage > 0f) character.refs.afflictions?.AddStatus(CharacterAfflictions.STATUSTYPE.Injury, damage);
        onCollide?.Invoke(character, this, collision, bodypart);
    }
}

/// <summary>A frog that catches characters with its tongue and hops away.</summary>
public class FrogTongue : MonoBehaviourPun
{
    public float range = 8f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool WaterRaycast(Vector3 from, out RaycastHit hit) => Physics.Raycast(from, Vector3.down, out hit, 10f);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void HopAway()
    {
        transform.position += Vector3.up * 2f + transform.forward * 3f;
    }
}

/// <summary>An antlion in a sand pit.</summary>
public class Antlion : MonoBehaviourPun
{
    public CollisionModifier collisionModifier;
    public ClimbModifierSurface climbModifierSurface;
    public Animator anim;
    public GameObject slideObj;
    public Transform head;
    public Material slideMat;
    public PhotonView view;
    public float str = 1f;
    public float attackRange = 3f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        var c = Character.localCharacter;
        if (c != null && head != null && Vector3.Distance(c.Center, head.position) < attackRange) StartCoroutine(IAttack(c));
    }

    private IEnumerator IAttack(Character target)
    {
        yield return new WaitForSeconds(0.5f);
        if (target != null) target.AddForce(Vector3.down * 10f);
    }
}

/// <summary>Keeps the spiders of a level.</summary>
public class SpiderManager : MonoBehaviour
{
    public static SpiderManager instance;

    public List<Spider> spiders = new List<Spider>();

    public void Register(Spider spider) { if (spider != null && !spiders.Contains(spider)) spiders.Add(spider); }

    private void Awake() => instance = this;

    private void OnDestroy() { if (instance == this) instance = null; }
}

/// <summary>A spider that drops down on a thread.</summary>
public class Spider : MonoBehaviourPun
{
    public Transform startPoint;
    public float castRadius = 0.5f;
    public float castDistance = 30f;
    public float minRaycastDistance = 1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        if (startPoint == null) startPoint = transform;
        SpiderManager.instance?.Register(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private RaycastHit GetHit()
    {
        Physics.Raycast(startPoint.position, Vector3.down, out RaycastHit hit, castDistance);
        return hit;
    }
}

/// <summary>A jellyfish that makes characters slip.</summary>
public class SlipperyJellyfish : MonoBehaviourPun
{
    [SerializeField] private TriggerRelay relay;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        if (relay == null) relay = GetComponentInParent<TriggerRelay>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Trigger(int targetID)
    {
        var view = PhotonView.Find(targetID);
        var c = view != null ? view.GetComponent<Character>() : null;
        if (c != null) c.Fall(2f);
    }
}

/// <summary>Relays a trigger to its events over the network.</summary>
public class TriggerRelay : MonoBehaviourPun
{
    [SerializeField] private PhotonView view;

    private void Awake() { if (view == null) view = photonView; }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_Trigger()
    {
        foreach (var e in GetComponentsInChildren<TriggerEvent>()) e.Trigger();
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_TriggerWithTarget(int targetID)
    {
        foreach (var j in GetComponentsInChildren<SlipperyJellyfish>()) j.Trigger(targetID);
    }
}

/// <summary>Something that happens when a trigger fires.</summary>
public class TriggerEvent : MonoBehaviour
{
    [SerializeField] private PhotonView view;
    public bool triggered;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        if (view == null) view = GetComponentInParent<PhotonView>();
    }

    public void Trigger() => triggered = true;
}

/// <summary>A mushroom zombie (a character that walks on its own).</summary>
public class MushroomZombie : MonoBehaviourPun
{
    public enum State { Sleeping, WakingUp, Chasing, Lunging, Dying }

    public Character character;
    public State currentState = State.Sleeping;
    public float lifetime = 120f;
    public float sinceSeenPlayer;
    public float disableAfter = 30f;

    private void Awake() => character = GetComponent<Character>();

    private void Update()
    {
        sinceSeenPlayer += Time.deltaTime;
        lifetime -= Time.deltaTime;
        if (lifetime <= 0f && currentState != State.Dying) currentState = State.Dying;
        if (ReadyToDisable()) gameObject.SetActive(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ReadyToDisable() => currentState == State.Sleeping && sinceSeenPlayer > disableAfter;

    public void DestroyZombie()
    {
        if (PhotonNetwork.IsMasterClient || PhotonNetwork.OfflineMode) PhotonNetwork.Destroy(gameObject);
        else Destroy(gameObject);
    }
}

/// <summary>An area effect: pushes and hurts characters in its range once.</summary>
public class AOE : MonoBehaviour
{
    public float range = 5f;
    public float knockback = 10f;
    public float statusAmount;
    public CharacterAfflictions.STATUSTYPE statusType;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnEnable() => Explode();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Explode()
    {
        foreach (var c in Character.AllCharacters)
        {
            if (c == null) continue;
            var d = c.Center - transform.position;
            if (d.magnitude > range) continue;
            c.AddForce(d.normalized * knockback);
            if (statusAmount > 0f) c.refs.afflictions?.AddStatus(statusType, statusAmount);
        }
    }
}

/// <summary>A banana peel: whoever steps on it falls.</summary>
public class BananaPeel : MonoBehaviourPun
{
    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_TriggerBanana(int viewID)
    {
        var view = PhotonView.Find(viewID);
        var c = view != null ? view.GetComponent<Character>() : null;
        if (c != null) { c.Fall(2f); c.AddForce(Vector3.up * 5f); }
    }
}

/// <summary>An anti-gravity field.</summary>
public class Antigrav : MonoBehaviour
{
    public float force = 9.81f;
    public float radius = 10f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        foreach (var c in Character.AllCharacters)
            if (c != null && Vector3.Distance(c.Center, transform.position) < radius) c.AddForce(Vector3.up * force);
    }
}

/// <summary>Lava: heat for whoever is in it.</summary>
public class Lava : MonoBehaviour
{
    public float heatPerSecond = 0.2f;

    private void Update() => DoEffects();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoEffects()
    {
        foreach (var c in Character.AllCharacters)
            if (c != null && c.Center.y < transform.position.y + 0.5f)
                c.refs.afflictions?.AddStatus(CharacterAfflictions.STATUSTYPE.Hot, heatPerSecond * Time.deltaTime);
    }
}

/// <summary>A tornado that pulls characters in and throws them up.</summary>
public class Tornado : MonoBehaviourPun
{
    public float range = 20f;
    public float force = 5f;
    public List<Character> caught = new List<Character>();

    private void FixedUpdate() => AttractCharacters();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AttractCharacters()
    {
        foreach (var c in Character.AllCharacters)
        {
            if (c == null) continue;
            var d = transform.position - c.Center;
            if (d.magnitude > range) continue;
            c.AddForce(d.normalized * force);
            if (d.magnitude < 2f && !caught.Contains(c)) CapturedCharacter(c);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CapturedCharacter(Character character)
    {
        caught.Add(character);
        character.AddForce(Vector3.up * 30f);
    }
}

/// <summary>A swinging axe trap that knocks scouts down.</summary>
public class SwingingAxe : MonoBehaviourPun
{
    public float knockback = 20f;
    public float swingSpeed = 90f;

    private void Update()
    {
        transform.Rotate(Vector3.forward, swingSpeed * Time.deltaTime);
        BonkScout();

        void BonkScout()
        {
            foreach (var c in Character.AllCharacters)
                if (c != null && Vector3.Distance(c.Center, transform.position) < 1.5f)
                    c.AddForce((c.Center - transform.position).normalized * knockback + Vector3.up * knockback * 0.5f);
        }
    }
}
