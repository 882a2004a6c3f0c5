/*
 * Adds custom abilities to game prefabs: a placeable cannon and backpacks whose rocket, jetpack,
 * gliding, slot count, carry weight and wheel icon follow a custom item definition. When
 * construction finishes for a custom cannon item, the placement postfix calls CannonPlaced. That
 * dresses the cannon locally and raises a room-cached Photon event so other clients dress it too.
 * Dressing stores the cannon and its placed ability in the shared Cannons map and zeroes the
 * game's own launch force, so the RPCA_LaunchTarget postfix supplies the push. ForgeItemNet's
 * Update draws the placement trajectory and reads the ignite key, and OnGUI shows the key hint.
 * The backpack patches ask ForgeWear or CustomItems for a custom item and mostly leave the game
 * code running when none applies.
 */
using System.Collections;
using System.Linq;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using LorviNex.Net;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.InputSystem;

namespace LorviNex.Build.Items;

// Eigene Fähigkeiten auf Spiel-Prefabs: aufstellbare Kanone und Rucksäcke mit eigener Reaktion.

/// <summary>Netz-Ereignisse für aufgestellte Kanonen und ihre Abschüsse; zeigt außerdem die Flugbahn
/// beim Aufstellen und den Hinweis auf die Zündtaste.</summary>
internal sealed class ForgeItemNet : MonoBehaviour
{
    /// <summary>
    /// One event code carries both message kinds; the first payload element picks EvCannon or
    /// EvLaunch, and OnEvent ignores every other code.
    /// </summary>
    internal const byte EventCode = 177;
    private const byte EvCannon = 1; // [1, viewID, itemId] = Kanone mit diesem Modell ausstatten
    private const byte EvLaunch = 2; // [2, viewID, velocity, ragdoll, untilLanding, grav, air]
    /// <summary>
    /// Stays null until Boot binds it; every reader falls back to Key.G in that case.
    /// </summary>
    internal static ConfigEntry<Key> IgniteKey;

    /// <summary>
    /// Binds the key only once, because of the null check, then attaches the component to the boot
    /// host or to a new persistent object.
    /// </summary>
    [PmfBoot(123)]
    internal static void Boot(BootContext ctx)
    {
        var cfg = ctx?.Config ?? Plugin.Instance?.Config;
        if (cfg != null && IgniteKey == null)
        {
            IgniteKey = cfg.Bind("Items", "IgniteKey", Key.G,
                "Eigener Raketenrucksack auf dem Rücken: Taste zum Zünden (Input-System-Name). Mitspieler zünden wie im Spiel an der Lunte.");
        }
        var host = ctx?.Host;
        if (host == null)
        {
            // DontDestroyOnLoad keeps the component, and with it the event subscription, alive
            // across scene loads.
            host = new GameObject("LorviNex_ItemNet");
            DontDestroyOnLoad(host);
        }
        host.AddComponent<ForgeItemNet>();
    }

    /// <summary>
    /// Maps each dressed cannon to its placed ability. Launch reads it, and RegisterCannon prunes
    /// entries whose cannon has been destroyed.
    /// </summary>
    internal static readonly System.Collections.Generic.Dictionary<ScoutCannon, AbilityDef> Cannons = new();
    /// <summary>
    /// Set in Awake so the static entry points can start coroutines; while it is null, CannonPlaced
    /// does nothing.
    /// </summary>
    private static ForgeItemNet _inst;
    private LineRenderer _arc;
    private GameObject _mark;

    private void Awake()
    {
        _inst = this;
        useGUILayout = false;
    }

    /// <summary>
    /// Subscribed here and removed in OnDestroy; errors during removal are swallowed so teardown
    /// carries on.
    /// </summary>
    private void Start() => PhotonNetwork.NetworkingClient.EventReceived += OnEvent;

    private void OnDestroy()
    {
        try { PhotonNetwork.NetworkingClient.EventReceived -= OnEvent; } catch { }
    }

    /// <summary>Aufgestellte Kanone ist auf dem Tisch: Modell gleich, Bescheid an die anderen.</summary>
    internal static void CannonPlaced(GameObject cannon, ushort itemId)
    {
        var pv = cannon != null ? cannon.GetComponent<PhotonView>() : null;
        if (pv == null || _inst == null)
        {
            return;
        }
        // The placing client dresses its cannon right away, whether or not it is in an online
        // room; only the network message depends on the room.
        var viewId = pv.ViewID;
        _inst.StartCoroutine(_inst.DressCannon(viewId, itemId));
        if (!PhotonNetwork.InRoom || PhotonNetwork.OfflineMode)
        {
            return;
        }
        try
        {
            // The payload is [EvCannon, viewId, itemId widened to int], and OnEvent narrows it
            // back. Others is the receiver group because the sender has already dressed its
            // cannon. AddToRoomCache lets players who join later get the event and dress the
            // cannon as well.
            PhotonNetwork.RaiseEvent(EventCode, new object[] { EvCannon, viewId, (int)itemId },
                new RaiseEventOptions { Receivers = ReceiverGroup.Others, CachingOption = EventCaching.AddToRoomCache },
                SendOptions.SendReliable);
        }
        catch (System.Exception e) { Plugin.Log.LogWarning("[Forge] Kanone melden: " + e.Message); }
    }

    private void OnEvent(EventData ev)
    {
        // Both kinds need at least three entries; the launch branch also checks for seven.
        if (ev.Code != EventCode || !(ev.CustomData is object[] d) || d.Length < 3)
        {
            return;
        }
        try
        {
            // Convert is used so the numeric types that arrive after deserialization are accepted.
            byte t = System.Convert.ToByte(d[0]);
            if (t == EvCannon)
            {
                StartCoroutine(DressCannon(System.Convert.ToInt32(d[1]), (ushort)System.Convert.ToInt32(d[2])));
            }
            else if (t == EvLaunch && d.Length >= 7)
            {
                var pv = PhotonView.Find(System.Convert.ToInt32(d[1]));
                var ch = pv != null ? pv.GetComponent<Character>() : null;
                // A launch is dropped when the view or character cannot be found, or when the
                // target is this client's own character.
                if (ch == null || ch.IsLocal)
                {
                    return; // der eigene Schuss ist längst da
                }
                // Fields 3 to 6 must keep the order in which SendLaunch writes them: ragdoll,
                // untilLanding, gravity, air control.
                var def = new AbilityDef
                {
                    Do = "launch",
                    Ragdoll = System.Convert.ToSingle(d[3]),
                    UntilLanding = System.Convert.ToBoolean(d[4]),
                    FlightGravity = System.Convert.ToSingle(d[5]),
                    AirControl = System.Convert.ToSingle(d[6])
                };
                // The velocity arrives as a Vector3 because SendLaunch puts a Vector3 into the
                // payload.
                var v = (Vector3)d[2];
                ForgeLaunch.Apply(ch, v, def);
                ItemSounds.Play("game:SFXI BounceShroom", "", ch.Center, 0.8f);
            }
        }
        catch (System.Exception e) { Plugin.Log.LogWarning("[Forge] Item-Ereignis: " + e.Message); }
    }

    /// <summary>Aufgestellte Kanone übernehmen: Fähigkeit eintragen und, falls nötig, das eigene Modell aufsetzen.</summary>
    private System.Collections.IEnumerator DressCannon(int viewId, ushort itemId)
    {
        // Polls every frame for up to 15 seconds of unscaled time, so the view can appear after
        // the event arrives. A room-cached event may come before the object exists on this client.
        PhotonView pv = null;
        for (var t = 0f; t < 15f && pv == null; t += Time.unscaledDeltaTime)
        {
            pv = PhotonView.Find(viewId);
            if (pv == null)
            {
                yield return null;
            }
        }
        var cannon = pv != null ? pv.GetComponent<ScoutCannon>() : null;
        var entry = CustomItems.FindById(itemId);
        // Only the first ability flagged Placed counts; without one, or without a ScoutCannon on
        // the view, nothing is registered.
        var def = entry?.Def?.Abilities?.FirstOrDefault(a => a.Placed);
        if (cannon == null || def == null)
        {
            yield break;
        }
        yield return null; // einen Frame warten
        RegisterCannon(cannon, def);
        // When the definition uses a game model whose prefab name starts with ScoutCannon, the
        // game visuals stay, and registration alone changes the behaviour.
        if (GameModels.Is(entry.Def.Model) && GameModels.Prefab(entry.Def.Model).StartsWith("ScoutCannon", System.StringComparison.Ordinal))
        {
            yield break; // Basismodell: die Spielkanone bleibt, keine Kopie
        }
        // Eigenes Modell: sichtbare Renderer (ohne Lunte) ausblenden, die Kopie am Rohr auf deren Größe und Mitte bringen.
        var src = entry.Prefab != null ? entry.Prefab.transform.Find("ForgeVisual") : null;
        // The ForgeCannonModel check keeps a second DressCannon for the same cannon from adding a
        // second model.
        if (src == null || cannon.GetComponentsInChildren<Transform>(true).Any(t => t.name == "ForgeCannonModel"))
        {
            yield break;
        }
        try
        {
            // The model anchors on the tube field, then on a child named Cannon, and finally on
            // the cannon root.
            var orig = cannon.tube != null ? cannon.tube : cannon.transform.Find("Cannon");
            var hid = false;
            var wantedBounds = default(Bounds);
            // Only active renderers are hidden and measured. Fuse renderers are skipped so the
            // fuse stays visible.
            foreach (var r in cannon.GetComponentsInChildren<Renderer>(false))
            {
                if (r is MeshRenderer or SkinnedMeshRenderer && !IsFuse(r.transform, cannon.transform))
                {
                    // The first bounds seed the box because a default Bounds sits at the world
                    // origin, and encapsulating into it would stretch the box to the origin.
                    if (!hid)
                    {
                        wantedBounds = r.bounds;
                        hid = true;
                    }
                    else
                    {
                        wantedBounds.Encapsulate(r.bounds);
                    }
                    r.enabled = false;
                }
            }
            var clone = Object.Instantiate(src.gameObject);
            clone.name = "ForgeCannonModel";
            // Colliders are stripped so the copy adds no physics to the cannon.
            foreach (var c in clone.GetComponentsInChildren<Collider>(true))
            {
                Object.Destroy(c);
            }
            var parent = orig != null ? orig : cannon.transform;
            // The pivot carries the PlaceRot rotation and the fitting scale, while the copy keeps
            // the local transform it has in the item prefab.
            var pivot = new GameObject("ForgeCannonPivot");
            pivot.transform.SetParent(parent, false);
            var pr = def.PlaceRot;
            // PlaceRot is read as Euler degrees x, y, z; null means no extra rotation.
            pivot.transform.localRotation = pr != null ? Quaternion.Euler(pr[0], pr[1], pr[2]) : Quaternion.identity;
            clone.transform.SetParent(pivot.transform, false);
            clone.transform.localPosition = src.localPosition;
            clone.transform.localRotation = src.localRotation;
            clone.transform.localScale = src.localScale;
            // Größe an die ausgeblendeten Renderer anpassen (mal PlaceScale), dann die Boxmitten decken.
            var local = CustomItems.BoundsIn(pivot.transform, clone);
            if (hid)
            {
                // Compares the largest world extent of the hidden parts with the copy's largest
                // local extent, converted to world through the pivot's lossy x scale. Example:
                // hidden 2.0, copy 0.5 at scale 1, PlaceScale 1 gives a factor of 4, clamped to
                // 0.05 through 50. Tiny extents skip scaling to avoid dividing by zero.
                var wantRadius = Mathf.Max(wantedBounds.size.x, Mathf.Max(wantedBounds.size.y, wantedBounds.size.z));
                var cloneRadius = Mathf.Max(local.size.x, Mathf.Max(local.size.y, local.size.z)) * Mathf.Abs(pivot.transform.lossyScale.x);
                if (cloneRadius > 0.0001f && wantRadius > 0.0001f)
                {
                    pivot.transform.localScale *= Mathf.Clamp(wantRadius / cloneRadius * def.PlaceScale, 0.05f, 50f);
                }
                // Bounds are measured again after scaling. The pivot is then moved so the copy's
                // box centre lands on the centre of the hidden parts.
                local = CustomItems.BoundsIn(pivot.transform, clone);
                pivot.transform.position += wantedBounds.center - pivot.transform.TransformPoint(local.center);
            }
            // Ebene des Rohrs übernehmen
            foreach (var t in pivot.GetComponentsInChildren<Transform>(true))
            {
                // Every pivot descendant gets the tube's layer, so the copy is rendered and culled
                // like the tube.
                t.gameObject.layer = parent.gameObject.layer;
            }
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning("[Forge] Kanonen-Modell: " + e.Message);
        }
    }

    /// <summary>
    /// Destroyed cannons compare equal to null under Unity's rules. They are collected first and
    /// removed afterwards, because the dictionary cannot change while it is being iterated. A
    /// repeated registration overwrites the earlier ability.
    /// </summary>
    internal static void RegisterCannon(ScoutCannon cannon, AbilityDef def)
    {
        if (cannon == null || def == null)
        {
            return;
        }
        var gone = new System.Collections.Generic.List<ScoutCannon>();
        foreach (var k in Cannons.Keys)
        {
            if (k == null)
            {
                gone.Add(k);
            }
        }
        foreach (var k in gone)
        {
            Cannons.Remove(k);
        }
        Cannons[cannon] = def;
        // Die Kanone selbst stößt nicht mehr; den Abschuss macht der Postfix auf RPCA_LaunchTarget.
        cannon.launchForce = 0f;
        // A Ragdoll of 0.05 or less falls back to one second of falling; the fuse time comes
        // straight from the ability.
        cannon.fallFor = def.Ragdoll > 0.05f ? def.Ragdoll : 1f;
        cannon.fireTime = def.Fuse;
    }

    /// <summary>Abschuss an die anderen melden.</summary>
    internal static void SendLaunch(Character ch, Vector3 velocity, AbilityDef d)
    {
        // Sends only in an online room with a networked character.
        if (ch == null || ch.photonView == null || !PhotonNetwork.InRoom || PhotonNetwork.OfflineMode)
        {
            return;
        }
        try
        {
            // Unlike the cannon event this one is not cached, so players who join later do not
            // replay old launches.
            PhotonNetwork.RaiseEvent(EventCode, new object[] { EvLaunch, ch.photonView.ViewID, velocity, d.Ragdoll, d.UntilLanding, d.FlightGravity, d.AirControl },
                new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
        }
        catch (System.Exception e) { Plugin.Log.LogWarning("[Forge] Abschuss melden: " + e.Message); }
    }

    /// <summary>Abschuss einer eigenen Kanone: Körper entlang des Rohrs stoßen und den Flug beginnen.</summary>
    internal static void Launch(ScoutCannon cannon, int targetID)
    {
        // Runs on every client where RPCA_LaunchTarget runs. Cannons that were never registered
        // return here and keep the game's behaviour.
        if (cannon == null || !Cannons.TryGetValue(cannon, out var d))
        {
            return;
        }
        var pv = PhotonView.Find(targetID);
        var ch = pv != null ? pv.GetComponent<Character>() : null;
        if (ch == null || ch.refs?.ragdoll?.partList == null)
        {
            return;
        }
        // The velocity points along the tube, or along the root when there is no tube, and its
        // magnitude equals d.Force.
        var dir = (cannon.tube != null ? cannon.tube : cannon.transform).forward * d.Force;
        // Jedem Körperteil den Startstoß mitgeben.
        foreach (var part in ch.refs.ragdoll.partList)
        {
            var rb = part != null ? part.Rig : null;
            // Kinematic or missing parts are skipped; every other part gets the same start
            // velocity, so the body moves as one.
            if (rb != null && !rb.isKinematic)
            {
                rb.linearVelocity = dir;
            }
        }
        // Fluglogik wie bei den anderen Fähigkeiten.
        ForgeFlight.Begin(ch, d, untilLanding: true);
        // The launch direction and time are stored only when the launched character is the local
        // one.
        if (ch.IsLocal)
        {
            ForgeAbilities.LastLaunch = dir;
            ForgeLaunch.LastLocalLaunch = Time.unscaledTime;
        }
    }

    /// <summary>Flugbahn beim Aufstellen – die Bahn des Schusses (gleicher Integrator wie im Flug).</summary>
    private void UpdateArc()
    {
        // The arc shows only while a constructable is held with a live preview, outside editor
        // mode, and for an item with a placed ability.
        var show = false;
        var cm = Character.localCharacter;
        var held = cm != null && cm.data != null ? cm.data.currentItem : null;
        var cn = held != null ? held.GetComponent<Constructable>() : null;
        if (cn != null && cn.currentPreview != null && !LorviNex.Editor.EditorMode.Active)
        {
            var hentry = CustomItems.FindById(held.itemID);
            var d = hentry?.Def?.Abilities?.FirstOrDefault(a => a.Placed);
            var box = cn.currentPreview.transform; // Cube > [0] Basismodell > [0] Rohr
            if (d != null && box.childCount > 0 && box.GetChild(0).childCount > 0)
            {
                var bar = box.GetChild(0).GetChild(0);
                // Starts 0.8 units out along the barrel with the shot's velocity and flight
                // gravity. Predict fills the shared buffer, returns the point count, and reports
                // whether and where the path stops.
                var pts = ForgeFlight.Predict(bar.position + bar.forward * 0.8f, bar.forward * d.Force,
                    d.FlightGravity, _arcPts, out var land, out var stops);
                if (_arc == null)
                {
                    // The line and the landing marker are built lazily on first use and then
                    // reused.
                    BuildArc();
                }
                _arc.positionCount = pts;
                _arc.SetPositions(_arcPts);
                _mark.SetActive(stops);
                if (stops)
                {
                    _mark.transform.position = land;
                }
                show = true;
            }
        }
        // Active states are written only when they change.
        if (_arc != null && _arc.gameObject.activeSelf != show)
        {
            _arc.gameObject.SetActive(show);
        }
        if (!show && _mark != null && _mark.activeSelf)
        {
            _mark.SetActive(false);
        }
    }

    private void BuildArc()
    {
        var go = new GameObject("ForgeCannonArc");
        DontDestroyOnLoad(go);
        _arc = go.AddComponent<LineRenderer>();
        _arc.useWorldSpace = true;
        _arc.widthMultiplier = 0.12f;
        _arc.numCapVertices = 2;
        _arc.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        _arc.receiveShadows = false;
        _arc.sharedMaterial = ForgeVfx.Solid(new Color(1f, 0.85f, 0.3f));
        _mark = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        _mark.name = "ForgeCannonLanding";
        Object.Destroy(_mark.GetComponent<Collider>());
        _mark.transform.localScale = new Vector3(1.4f, 0.03f, 1.4f);
        _mark.GetComponent<Renderer>().sharedMaterial = ForgeVfx.Solid(new Color(1f, 0.5f, 0.2f));
        DontDestroyOnLoad(_mark);
        _mark.SetActive(false);
    }

    /// <summary>
    /// A fixed 400-point buffer is reused every frame instead of allocating a new one.
    /// </summary>
    private readonly Vector3[] _arcPts = new Vector3[400];

    /// <summary>
    /// Walks from t up to the cannon root, leaving the root out, and matches any name that contains
    /// Fuse in any case. Example: Cannon/FuseRope/Spark returns true.
    /// </summary>
    private static bool IsFuse(Transform t, Transform root)
    {
        for (var c = t; c != null && c != root; c = c.parent)
        {
            if (c.name.IndexOf("Fuse", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Arc errors go to the trace log instead of warnings because this runs every frame.
    /// </summary>
    private void Update()
    {
        try { UpdateArc(); } catch (System.Exception e) { Plugin.Trace("[Forge] Kanonen-Flugbahn: " + e.Message); }
        // Eigener Raketenrucksack: Taste zündet
        var me = Character.localCharacter;
        if (me == null || LorviNex.Editor.EditorMode.Active || !ForgeWear.CanIgnite(me, out var rd))
        {
            return;
        }
        var kb = Keyboard.current;
        if (kb == null || !me.CanDoInput())
        {
            return;
        }
        bool pressed;
        // If the configured key cannot be read, it counts as not pressed.
        try { pressed = kb[IgniteKey != null ? IgniteKey.Value : Key.G].wasPressedThisFrame; } catch { pressed = false; }
        if (!pressed)
        {
            return;
        }
        // The fuse passed here is capped at 3 seconds, and ForgeRocketFusePatch clamps it again to
        // 0.5 through 3 for a worn rocket ability.
        try { me.refs.backpackHandler.LightRocket(Mathf.Min(rd.Fuse, 3f)); }
        catch (System.Exception e) { Plugin.Log.LogWarning("[Forge] Rakete zünden: " + e.Message); }
    }

    /// <summary>Hinweis auf der Zündtaste – nur im Spiel, nicht im Editor; Schrift und Abstand mit der Anzeige skaliert.</summary>
    private int _hintFor = -1;

    private GUIStyle _hint;
    private string _hintText;
    private Key _hintKey;
    private bool _hintEn;

    /// <summary>
    /// Draws only on Repaint events, on the island, outside the editor, and while the local
    /// character can ignite.
    /// </summary>
    private void OnGUI()
    {
        if (Event.current.type != EventType.Repaint || LorviNex.Editor.EditorMode.Active || !WorldUi.InIsland)
        {
            return;
        }
        var me = Character.localCharacter;
        if (me == null || !ForgeWear.CanIgnite(me, out _))
        {
            return;
        }
        // Scales from a 1080-pixel height. At 1440 the scale is about 1.33, giving a 29-point font
        // and a box 613 pixels from the right edge.
        var s = Screen.height / 1080f;
        if (_hint == null || _hintFor != Screen.height)
        {
            _hintFor = Screen.height;
            _hint = new GUIStyle(GUI.skin.label) { fontSize = Mathf.RoundToInt(22 * s), alignment = TextAnchor.LowerRight };
        }
        var key = IgniteKey != null ? IgniteKey.Value : Key.G;
        // The text is rebuilt only when the key or the language changes.
        if (_hintText == null || key != _hintKey || _hintEn != Loc.En)
        {
            _hintKey = key;
            _hintEn = Loc.En;
            _hintText = Loc.Tr("[" + GuiText.KeyName(key) + "] Rakete zünden", "[" + GuiText.KeyName(key) + "] Light rocket");
        }
        var r = new Rect(Screen.width - 460 * s, Screen.height - 330 * s, 420 * s, 30 * s);
        var txt = GuiText.Content(_hintText);
        // A translucent black copy, offset by 2 pixels, is drawn as a shadow under the gold text;
        // the colour is then reset for later GUI code.
        GUI.color = new Color(0f, 0f, 0f, 0.6f);
        GUI.Label(new Rect(r.x + 2f, r.y + 2f, r.width, r.height), txt, _hint);
        GUI.color = new Color(1f, 0.85f, 0.4f);
        GUI.Label(r, txt, _hint);
        GUI.color = Color.white;
    }
}

/// <summary>Aufgestellte eigene Kanone melden und ausstatten.</summary>
[PmfPatch("items")]
[HarmonyPatch(typeof(Constructable), nameof(Constructable.FinishConstruction))]
internal static class ForgeCannonPlacePatch
{
    /// <summary>
    /// Runs after construction and passes the object built for items whose definition sets
    /// PlaceCannon.
    /// </summary>
    private static void Postfix(Constructable __instance, GameObject __result)
    {
        try
        {
            if (__result == null || __instance == null || __instance.item == null)
            {
                return;
            }
            var entry = CustomItems.FindById(__instance.item.itemID);
            if (entry?.Def != null && entry.Def.PlaceCannon)
            {
                ForgeItemNet.CannonPlaced(__result, entry.Id);
            }
        }
        catch (System.Exception e) { Plugin.Log.LogWarning("[Forge] Kanone aufstellen: " + e.Message); }
    }
}

/// <summary>
/// The game RPC runs first with its launch force zeroed for registered cannons, and this postfix
/// then applies the custom push.
/// </summary>
[PmfPatch("items")]
[HarmonyPatch(typeof(ScoutCannon), nameof(ScoutCannon.RPCA_LaunchTarget))]
internal static class ForgeCannonLaunchPatch
{
    private static void Postfix(ScoutCannon __instance, int targetID)
    {
        try { ForgeItemNet.Launch(__instance, targetID); }
        catch (System.Exception e) { Plugin.Log.LogWarning("[Forge] Kanonen-Abschuss: " + e.Message); }
    }
}

/// <summary>Raketenrucksack mit eigener Fähigkeit: die Zündzeit kommt aus der Fähigkeit.</summary>
[PmfPatch("items")]
[HarmonyPatch(typeof(CharacterBackpackHandler), nameof(CharacterBackpackHandler.LightRocket))]
internal static class ForgeRocketFusePatch
{
    /// <summary>
    /// Overrides the fuse only when a worn rocket ability exists, keeping it between 0.5 and 3
    /// seconds.
    /// </summary>
    private static void Prefix(CharacterBackpackHandler __instance, ref float fuseTime)
    {
        try
        {
            var ab = ForgeWear.WornAbility(__instance.character, "rocket");
            if (ab != null)
            {
                fuseTime = Mathf.Clamp(ab.Fuse, 0.5f, 3f); // Zündung
            }
        }
        catch { }
    }
}

[PmfPatch("items")]
[HarmonyPatch(typeof(CharacterMovement), nameof(CharacterMovement.RocketExplodeRPC))]
internal static class ForgeRocketExplodePatch
{
    /// <summary>Ohne Reaktion auf dem Rucksack: Rakete aus, aber kein Knall und kein Schaden.</summary>
    private static bool Prefix(CharacterMovement __instance)
    {
        try
        {
            var ab = ForgeWear.WornAbility(__instance.character, "rocket");
            if (ab == null || ab.Explode)
            {
                return true; // mit Explodieren ist das die normale Rakete
            }
            // The rocket flags are set by hand and the original method is skipped; when the lookup
            // throws, the original runs.
            __instance.rocketActive = false;
            __instance.rocketExploded = true;
            return false;
        }
        catch
        {
            return true;
        }
    }
}

/// <summary>Eigene Rucksäcke melden ihren eigenen Prefab-Namen.</summary>
[PmfPatch("items")]
[HarmonyPatch(typeof(BackpackSlot), nameof(BackpackSlot.GetPrefabName))]
internal static class ForgeWearPrefabNamePatch
{
    /// <summary>
    /// The prefab's object name replaces the game's result, so custom backpacks are identified by
    /// their own name.
    /// </summary>
    private static void Postfix(BackpackSlot __instance, ref string __result)
    {
        try
        {
            var item = __instance.prefab;
            if (item != null && CustomItems.IsCustom(item.gameObject.name))
            {
                __result = item.gameObject.name;
            }
        }
        catch { }
    }
}

/// <summary>Eigene Rucksäcke ohne Jetpack werden nicht aufgetankt.</summary>
[PmfPatch("items")]
[HarmonyPatch(typeof(Backpack), "AddFuel")]
internal static class ForgeWearRefuelPatch
{
    /// <summary>
    /// The original runs for null, for jetpacks, and for non-custom backpacks. Instance names lose
    /// their (Clone) suffix before the custom lookup.
    /// </summary>
    private static bool Prefix(Backpack __instance)
    {
        return __instance == null || __instance.GetComponent<JetpackItem>() != null
            || !CustomItems.IsCustom(__instance.gameObject.name.Replace("(Clone)", ""));
    }
}

[PmfPatch("items")]
[HarmonyPatch(typeof(CharacterMovement), nameof(CharacterMovement.TryJetpack))]
internal static class ForgeWearTryJetpackPatch
{
    /// <summary>
    /// Without a worn thrust ability the game's jetpack runs unchanged. With one, TryThrust decides
    /// the result and the original is skipped, even after an error, when the result is false.
    /// </summary>
    private static bool Prefix(CharacterMovement __instance, ref bool __result)
    {
        var ab = ForgeWear.WornAbility(__instance.character, "thrust");
        if (ab == null)
        {
            return true; // normales Jetpack bleibt unangetastet
        }
        try
        {
            __result = ForgeWear.TryThrust(__instance.character, ab);
        }
        catch (System.Exception e) { Plugin.Log.LogWarning("[Forge] Jetpack (Rücken): " + e.Message); __result = false; }
        return false;
    }
}

/// <summary>Schub der Rücken-Fähigkeit statt des normalen Jetpack-Schubs.</summary>
[PmfPatch("items")]
[HarmonyPatch(typeof(CharacterMovement), "JetpackRPC")]
internal static class ForgeWearJetpackRpcPatch
{
    /// <summary>
    /// The fuel value from the RPC goes to the custom thrust, and the original push never runs for
    /// a worn thrust ability.
    /// </summary>
    private static bool Prefix(CharacterMovement __instance, float fuel)
    {
        var ab = ForgeWear.WornAbility(__instance.character, "thrust");
        if (ab == null)
        {
            return true;
        }
        try
        {
            ForgeWear.ApplyThrust(__instance.character, ab, fuel);
        }
        catch (System.Exception e) { Plugin.Log.LogWarning("[Forge] Jetpack-Schub (Rücken): " + e.Message); }
        return false;
    }
}

[PmfPatch("items")]
[HarmonyPatch(typeof(CharacterBackpackHandler), "LateUpdate")]
internal static class ForgeWearBackVisualPatch
{
    /// <summary>
    /// Runs after the handler's own LateUpdate each frame, and errors are swallowed so the game
    /// loop continues.
    /// </summary>
    private static void Postfix(CharacterBackpackHandler __instance)
    {
        try { ForgeWear.UpdateBack(__instance); } catch { }
    }
}

/// <summary>
/// Runs after the game's movement step in every physics frame.
/// </summary>
[PmfPatch("items")]
[HarmonyPatch(typeof(CharacterMovement), "FixedUpdate")]
internal static class ForgeWearMovePatch
{
    /// <summary>Gleiten mit dem getragenen Rucksack.</summary>
    private static void Postfix(CharacterMovement __instance)
    {
        try { ForgeWear.Glide(__instance.character); } catch { }
    }
}

/// <summary>Eigener Rucksack: die Platzzahl kommt aus den Eigenschaften.</summary>
[PmfPatch("items")]
[HarmonyPatch(typeof(GUIManager), nameof(GUIManager.OpenBackpackWheel))]
internal static class ForgePackWheelPatch
{
    /// <summary>Platzzahl des eigenen Rucksacks vor dem Öffnen einsetzen.</summary>
    private static void Prefix(BackpackReference backpackReference, ref int slotCount)
    {
        // A backpack lying in the world is the Item on the view. A worn one is the prefab in the
        // character's player backpack slot.
        try
        {
            if (backpackReference.view == null)
            {
                return;
            }
            Item item = null;
            if (backpackReference.type == BackpackReference.BackpackType.Item)
            {
                item = backpackReference.view.GetComponent<Item>();
            }
            else
            {
                var cm = backpackReference.view.GetComponent<Character>();
                var slot = cm != null && cm.player != null ? cm.player.backpackSlot : null;
                if (slot != null && !slot.IsEmpty())
                {
                    item = slot.prefab;
                }
            }
            if (item == null || !CustomItems.IsCustom(item.gameObject.name.Replace("(Clone)", "")))
            {
                return;
            }
            // The slot count changes only when the custom definition has Pack data.
            var def = CustomItems.Find(item.gameObject.name.Replace("(Clone)", ""))?.Def;
            if (def?.Pack != null)
            {
                slotCount = def.Pack.Slots;
            }
        }
        catch { }
    }
}

/// <summary>Traglast: der eigene Rucksack verringert das Gewicht seines Inhalts (nur lokal).</summary>
[PmfPatch("items")]
[HarmonyPatch(typeof(CharacterAfflictions), nameof(CharacterAfflictions.UpdateWeight))]
internal static class ForgePackWeightPatch
{
    /// <summary>
    /// Runs after the game computes weight, so the reduction applies to the fresh value. Example:
    /// Carry 0.4 and content weight 5 lower the status by 0.025 × 5 × 0.6 = 0.075, floored at 0. A
    /// Carry of 0.995 or more leaves the weight unchanged.
    /// </summary>
    private static void Postfix(CharacterAfflictions __instance)
    {
        try
        {
            var ch = __instance.character;
            var pack = ForgeWear.Worn(ch)?.Def?.Pack;
            if (pack == null || pack.Carry >= 0.995f)
            {
                return;
            }
            if (!ch.player.backpackSlot.data.TryGetDataEntry<BackpackData>(DataEntryKey.Backpack, out var bd))
            {
                return;
            }
            var items = 0;
            foreach (var slot in bd.itemSlots)
            {
                if (slot != null && !slot.IsEmpty() && slot.prefab != null)
                {
                    items += slot.prefab.CarryWeight;
                }
            }
            if (items <= 0)
            {
                return;
            }
            var now = __instance.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Weight);
            __instance.SetStatus(CharacterAfflictions.STATUSTYPE.Weight,
                Mathf.Max(0f, now - 0.025f * items * (1f - pack.Carry)), true);
        }
        catch { }
    }
}

/// <summary>Blendet den Inhalt des Rucksacks alle halbe Sekunde aus.</summary>
internal sealed class ForgePackLook : MonoBehaviour
{
    /// <summary>
    /// The visuals are fetched lazily; the time field holds when the next pass runs.
    /// </summary>
    private BackpackVisuals _visuals;
    private float _next;

    private void Update()
    {
        if (Time.time < _next)
        {
            return;
        }
        // Uses Time.time, so the half-second throttle also stops while game time is paused.
        _next = Time.time + 0.5f;
        if (_visuals == null)
        {
            _visuals = GetComponent<BackpackVisuals>();
        }
        ForgeWear.HideContents(_visuals);
    }
}

/// <summary>Eigene Rucksäcke im Rad mit ihrem Item-Icon zeigen.</summary>
[PmfPatch("items")]
[HarmonyPatch(typeof(BackpackWheelSlice), nameof(BackpackWheelSlice.SharedInit))]
internal static class ForgePackWheelIconPatch
{
    /// <summary>
    /// Only wearable backpack slices that point at an item object are touched, and only custom ones
    /// get their item icon.
    /// </summary>
    private static void Postfix(BackpackWheelSlice __instance, BackpackReference bpRef)
    {
        try
        {
            if (!__instance.isBackpackWear || bpRef.type != BackpackReference.BackpackType.Item || bpRef.view == null)
            {
                return;
            }
            var item = bpRef.view.GetComponent<Item>();
            if (item != null && CustomItems.IsCustom(item.gameObject.name.Replace("(Clone)", "")))
            {
                __instance.SetItemIcon(item, null);
            }
        }
        catch { }
    }
}
