/*
 * Records where each scatter area placed its objects and replays those placements when the keys
 * still match, so the placement search can be skipped. The capture hooks fill the static
 * dictionaries for spawned instances, vine calls, spine passes and rotation inputs. They do this
 * only between BeginCapture and EndCapture or ClearCapture. Open then hands a ScatterCacheSession
 * the map, its folder and the forge root. Validity rests on FNV-1a-64 hashes: StaticKey for map,
 * format and game build, SpecHash and seed per area, and EnvironmentFingerprint over colliders
 * near each spawner plus ContentHash of the map. Files use a binary layout ending in a checksum,
 * with a JSON head beside them, and are written one after another on a background task chain.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Photon.Pun;
using LorviNex.Editor;
using LorviNex.Expedition;
using LorviNex.Format;
using LorviNex.Net;
using LorviNex.Online;
using LorviNex.Patches;
using UnityEngine;

namespace LorviNex.Build
{
    // Platzierungs-Cache: Streufläche nur ein einziges Mal suchen
    //
    // Das Ergebnis der Suche wird je Fläche aufgezeichnet (PMFC Format 3, Streu-Code 2) und liegt samt lesbarer
    // Kopfdatei (.json) im Unterordner cache des Kartenordners, lokal unter DataPaths.Cache/scatter. Passen Schlüssel
    // und Prüfwerte, wird die Suche übersprungen und jedes Objekt an die gespeicherte Stelle gesetzt.
    internal static class ScatterCache
    {
        /// <summary>
        /// Both numbers are written into every file header and mixed into StaticKey. Read rejects a
        /// file whose format or algorithm number differs, so raising either one invalidates all
        /// existing recordings.
        /// </summary>
        internal const ushort FormatVersion = 3, AlgoVersion = 2;

        /// <summary>Ob gerade aufgezeichnet wird.</summary>
        internal static bool Recording;

        /// <summary>
        /// Shipped recordings live at mapDir/cache/scatter.pmfc (see ShippedPath), and per-stage
        /// files sit in the same folder.
        /// </summary>
        internal const string DirName = "cache", FileName = "scatter.pmfc";
        private const string Magic = "PMFC";
        /// <summary>
        /// Number of newest .pmfc files that Prune keeps in a local cache folder.
        /// </summary>
        private const int LocalKeep = 3;

        /// <summary>
        /// Per-area status stored in AreaRec.Status. ShippedProblem lists areas with StatusSearch
        /// as uncacheable, and HeadJson renders the three values as words.
        /// </summary>
        internal const byte StatusReplay = 0, StatusSearch = 1, StatusEmpty = 2;
        /// <summary>
        /// Bits of ObjRec.Flags. Each set bit means an optional block follows the fixed part of the
        /// object record, in the order that ReadArea and WriteArea both use.
        /// </summary>
        internal const byte FlagRand = 1, FlagVine = 4, FlagName = 8, FlagDecor = 16, FlagSpine = 32, FlagRotIn = 64;
        /// <summary>
        /// Bits of a per-part byte. PartRand and PartPresent share the value 1 because PartRand is
        /// only read from decor bytes and PartPresent only from vine start and end bytes.
        /// </summary>
        internal const byte PartRand = 1, PartPresent = 1, PartRotIn = 2;

        internal const string ReplayDeviated = "Wiedergabe wich von der Suche ab";

        /// <summary>
        /// Both stay null while the plugin config is unavailable or binding failed. In that case
        /// Enabled counts as on and Verify as off.
        /// </summary>
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<bool> _verify;
        /// <summary>
        /// Each guard is set by the first attempt that gets past its early return, so neither
        /// config binding nor hook installation is retried after a failure.
        /// </summary>
        private static bool _configDone, _hooksTried;

        /// <summary>Welche Aufzeichnungs-Hooks gesetzt sind.</summary>
        internal static bool HookSpawn, HookVine, HookSpine;

        /// <summary>Wie viele Drehungs-Setzer beobachtet werden.</summary>
        internal static int HookRotation;

        internal static CacheFile HostOverride;

        /// <summary>
        /// Kinds of rotation input recorded per transform. For the Euler and direction kinds, the
        /// three values sit in x, y and z of RotIn.Value and w is unused (see ApplyRotation).
        /// </summary>
        internal const byte RotNone = 0, RotLocal = 1, RotWorld = 2, RotWorldEuler = 3, RotLocalEuler = 4,
            RotForward = 5, RotUp = 6, RotRight = 7;
        /// <summary>
        /// Highest valid kind. ReadRotIn rejects anything above it, as well as RotNone.
        /// </summary>
        const byte RotLast = 7;

        /// <summary>
        /// Cached result of CodeId, computed at most once per process.
        /// </summary>
        static string _codeId;

        /// <summary>
        /// Scratch buffers shared by every TryWindow call: up to five candidate values per
        /// quaternion component, and how many were found. Calls must therefore not run
        /// concurrently.
        /// </summary>
        static readonly float[][] Window = new float[4][] { new float[5], new float[5], new float[5], new float[5] };
        static readonly int[] WindowCount = new int[4];
        static readonly float[] Parts = new float[4];

        /// <summary>
        /// -1 means CheckRoundTrip has not run yet; the value also serves as its run-once guard.
        /// </summary>
        internal static int RoundTripMismatches { get; private set; } = -1;

        internal static int RoundTripNonFixpoint { get; private set; } = -1;
        internal static int RoundTripViaInput { get; private set; } = -1;
        internal static int RoundTripSearched { get; private set; } = -1;

        /// <summary>
        /// Filled by the capture hooks while Recording is true and emptied by ClearCapture. The
        /// keys are the spawned instances, the vine objects and the objects whose spine check
        /// passed.
        /// </summary>
        internal static readonly Dictionary<GameObject, Captured> Spawned = new Dictionary<GameObject, Captured>();
        internal static readonly Dictionary<GameObject, VineCall> Vines = new Dictionary<GameObject, VineCall>();
        internal static readonly HashSet<GameObject> SpineOk = new HashSet<GameObject>();

        /// <summary>
        /// Holds the last rotation input seen per transform during recording; a later setter call
        /// overwrites the earlier one.
        /// </summary>
        internal static readonly Dictionary<Transform, RotIn> RotInputs = new Dictionary<Transform, RotIn>();

        /// <summary>Von Hand gelegte Streuflächen je Karte, gemerkt als Flächenindex.</summary>
        static readonly Dictionary<string, HashSet<int>> Manual =
            new Dictionary<string, HashSet<int>>(StringComparer.Ordinal);

        /// <summary>
        /// When EnvListOn is set, EnvironmentFingerprint stores one sorted text line per collider
        /// hit in LastEnvList.
        /// </summary>
        internal static bool EnvListOn;
        internal static List<string> LastEnvList;

        /// <summary>
        /// Memo tables for PrefabSignature and IsPlain, keyed by prefab and cleared only by
        /// ForgetPrefabs.
        /// </summary>
        static readonly Dictionary<GameObject, ulong> SignatureCache = new Dictionary<GameObject, ulong>();
        static readonly Dictionary<GameObject, bool> PlainCache = new Dictionary<GameObject, bool>();

        /// <summary>
        /// Custom spawn conditions a prop may carry and still be recordable. Any other
        /// CustomSpawnCondition type makes WhyNotCacheable refuse the area.
        /// </summary>
        static readonly HashSet<Type> KnownConditions = new HashSet<Type>
        {
            typeof(JungleVine), typeof(SpineCheck), typeof(RadiusCheck), typeof(MultipleGroundPoints),
            typeof(IcicleCheck), typeof(SpawnConnectingBridge)
        };

        /// <summary>
        /// Constraint type names that WhyNotCacheable refuses by name, in addition to those that
        /// ScatterBuilder.CostClass rates below zero.
        /// </summary>
        static readonly HashSet<string> ForeignConstraints = new HashSet<string>(StringComparer.Ordinal)
        {
            "PSC_VolumeLight", "PSC_NearObject", "PSC_SpawnZone"
        };

        /// <summary>
        /// Tail of the background write chain. WriteInBackground appends each write under TailGate,
        /// so files are written one at a time in call order.
        /// </summary>
        static Task _tail = Task.CompletedTask;
        static readonly object TailGate = new object();

        /// <summary>
        /// Binds the two config entries once the plugin's config exists. Every getter may call it,
        /// because it returns at once when already done.
        /// </summary>
        static void EnsureConfig()
        {
            if (_configDone) return;
            var cfg = Plugin.Instance != null ? Plugin.Instance.Config : null;
            // With no config yet, _configDone stays false so that a later call retries.
            if (cfg == null) return;
            _configDone = true;
            try
            {
                _enabled = cfg.Bind("Cache", "ScatterCache", true,
                    "Platzierungs-Cache: eigene Streuflächen, deren Ergebnis schon aufgezeichnet ist, ohne Suche "
                    + "wiedergeben (gleiche Karte, Umgebung und Reihenfolge – Prüfwert je Fläche wird verglichen). "
                    + "Aus = immer suchen. Forge-Builds spielen nur Aufzeichnungen des eigenen Mod-Stands ab (der "
                    + "erste Flug nach einem Umbau sucht und vergleicht); Spieler-Builds und jeder Mehrspielerflug "
                    + "(Host wie Gäste) spielen die mitgelieferte Aufzeichnung immer ab, damit alle dieselbe Welt haben "
                    + "– für A/B-Vergleiche dort ausschalten.");
                _verify = cfg.Bind("Cache", "VerifyCache", false,
                    "Prüfmodus: jede Fläche suchen und mit Aufzeichnung und Wiedergabe vergleichen (langsam, nur zur Kontrolle). "
                    + "Abweichende Aufzeichnungen werden verworfen.");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[Forge] Platzierungs-Cache: Einstellungen nicht gebunden: " + ex.Message);
            }
        }

        internal static bool Enabled
        {
            // An unbound entry counts as enabled, so the cache is on even if binding never
            // happened.
            get { EnsureConfig(); return _enabled == null || _enabled.Value; }
        }

        internal static bool Verify
        {
            // Check mode is off unless its entry was bound and switched on.
            get { EnsureConfig(); return _verify != null && _verify.Value; }
        }

        /// <summary>Gilt in jedem Mehrspielerflug einer Forge-Sitzung als Host oder Gast.</summary>
        internal static bool MultiplayerFlight
        {
            get
            {
                try
                {
                    string kind = ForgeSession.Kind;
                    // True only inside an active forge session of kind host or guest while in a
                    // real Photon room, not in offline mode.
                    return ForgeSession.Active && (kind == "host" || kind == "guest") && PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode;
                }
                catch
                {
                    // Any exception while reading session or network state is treated as not being
                    // in a multiplayer flight.
                    return false;
                }
            }
        }

        /// <summary>
        /// Builds and the editor choose the same way except in the last case: builds get Shipped
        /// while EditorMode yields Strict. Both yield Off when disabled and VerifyOnly in check
        /// mode.
        /// </summary>
        internal static ScatterCacheMode BuildMode()
        {
            if (!Enabled) return ScatterCacheMode.Off;
            return Verify ? ScatterCacheMode.VerifyOnly : ScatterCacheMode.Shipped;
        }

        internal static ScatterCacheMode EditorMode()
        {
            if (!Enabled) return ScatterCacheMode.Off;
            return Verify ? ScatterCacheMode.VerifyOnly : ScatterCacheMode.Strict;
        }

        /// <summary>
        /// Boot entry marked with PmfBoot(50). It binds the config and installs the capture hooks,
        /// using the boot's Harmony instance when one is given.
        /// </summary>
        [PmfBoot(50)]
        internal static void Boot(BootContext ctx)
        {
            EnsureConfig();
            EnsureHooks(ctx != null ? ctx.Harmony : null);
        }

        /// <summary>
        /// Installs the Harmony capture patches once. The out parameters set the hook flags that
        /// WhyNotCacheable and Describe read later. Without a Harmony instance, a new one with its
        /// own id is created.
        /// </summary>
        internal static void EnsureHooks(Harmony harmony = null)
        {
            if (_hooksTried) return;
            _hooksTried = true;
            try
            {
                if (harmony == null) harmony = new Harmony("com.dormelor.peakworkshop.scattercache");
                ScatterCapturePatch.Install(harmony, out HookSpawn, out HookVine, out HookSpine, out HookRotation);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[Forge] Platzierungs-Cache: Aufzeichnungs-Hooks nicht gesetzt – es wird nur noch wiedergegeben: " + ex.Message);
            }
        }

        // --- Erfassung ---------------------------------------------------------------------------------------------

        internal static void BeginCapture()
        {
            // Clears first so that entries from an earlier capture cannot leak into this one.
            ClearCapture();
            Recording = true;
        }

        internal static void EndCapture()
        {
            Recording = false;
        }

        /// <summary>
        /// Also stops recording, so it doubles as an abort of a capture.
        /// </summary>
        internal static void ClearCapture()
        {
            Recording = false;
            Spawned.Clear();
            Vines.Clear();
            SpineOk.Clear();
            RotInputs.Clear();
        }

        /// <summary>
        /// Hook for a prefab spawn. It stores the prefab, the parent and the random state from
        /// before the spawn, and seeds the instance's rotation input with the spawn rotation as a
        /// world rotation. A later OnRotationSet on the same transform replaces that input.
        /// </summary>
        internal static void OnSpawned(GameObject prefab, Transform parent, GameObject instance, UnityEngine.Random.State stateBefore, Quaternion rotation)
        {
            if (!Recording || instance == null) return;
            Spawned[instance] = new Captured { Prefab = prefab, Parent = parent, State = stateBefore };
            RotInputs[instance.transform] = new RotIn { Kind = RotWorld, Value = rotation };
        }

        internal static void OnRotationSet(Transform t, byte kind, Quaternion value)
        {
            // ReferenceEquals bypasses Unity's overloaded null check. A transform whose object was
            // already destroyed is still recorded; only a true null reference is ignored.
            if (!Recording || ReferenceEquals(t, null)) return;
            RotInputs[t] = new RotIn { Kind = kind, Value = value };
        }

        internal static void OnVineBuilt(JungleVine vine, Vector3 from, Vector3 to, float hang, Vector3 mid)
        {
            if (!Recording || vine == null) return;
            // Keeps the arguments of the last build per vine object, so a second build of the same
            // vine overwrites the first.
            Vines[vine.gameObject] = new VineCall { From = from, To = to, Hang = hang, Mid = mid };
        }

        internal static void OnSpinePassed(SpineCheck check)
        {
            if (!Recording || check == null) return;
            // A set, so a spine check that passes several times counts once.
            SpineOk.Add(check.gameObject);
        }

        /// <summary>
        /// Most recent session opened, which Describe reports.
        /// </summary>
        internal static ScatterCacheSession Last { get; private set; }
        internal static ulong LastChainResult { get; set; }

        internal static ScatterCacheSession Open(LorviNex.Format.PeakMap map, string mapDir, Transform forgeRoot, ScatterCacheMode mode)
        {
            // Returns null when the mode is off or when map or root is missing. Otherwise it
            // ensures config and hooks, runs the one-time round-trip probe, and lets the session
            // prepare. It then stores how long opening took before logging.
            if (mode == ScatterCacheMode.Off || map == null || forgeRoot == null) return null;
            EnsureConfig();
            EnsureHooks(null);
            CheckRoundTrip();
            var watch = Stopwatch.StartNew();
            var session = new ScatterCacheSession(map, mapDir, forgeRoot, mode);
            session.Prepare();
            session.OpenMs = watch.ElapsedMilliseconds;
            Last = session;
            session.LogOpen();
            return session;
        }

        /// <summary>Prüft einmal, ob lokale Lagen nach dem Setzen bitgenau zurückkommen.</summary>
        static void CheckRoundTrip()
        {
            // Runs at most once per process: after a run or a failure the counters are no longer
            // -1.
            if (RoundTripMismatches >= 0) return;
            GameObject root = null;
            try
            {
                // The parent is rotated 90 degrees about x so that local and world rotations
                // differ. HideAndDontSave keeps the probe objects out of the hierarchy view and
                // out of saving.
                root = new GameObject("LorviNex_Rundreise") { hideFlags = HideFlags.HideAndDontSave };
                root.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
                Transform probe = new GameObject("Probe").transform;
                Transform copy = new GameObject("Kopie").transform;
                // The probe keeps its world pose when parented and the copy keeps its local pose.
                // Because both share the same rotated parent, the probe's local values are
                // directly the targets for the copy.
                probe.SetParent(root.transform, true);
                copy.SetParent(root.transform, false);
                int mismatches = 0, nonFixpoint = 0, viaInput = 0, searched = 0;
                int badRot = 0, badPos = 0, badScale = 0;
                // Uses 64 fixed poses with spread-out angles, positions and scales. For k = 2 the
                // rotation is Euler(74.246, 143.54, 27) and the uniform scale is 0.574.
                for (int k = 0; k < 64; k++)
                {
                    Quaternion world = Quaternion.Euler(k * 37.123f, k * 71.77f, k * 13.5f);
                    probe.rotation = world;
                    probe.position = new Vector3(k * 12.345f - 400f, 600f - k * 3.3f, k * 7.77f - 100f);
                    probe.localScale = Vector3.one * (0.5f + k * 0.037f);
                    Quaternion localRot = probe.localRotation;
                    Vector3 localPos = probe.localPosition;
                    Vector3 localScale = probe.localScale;
                    copy.SetLocalPositionAndRotation(localPos, localRot);
                    // A local rotation that does not read back bit-identical after being set is
                    // counted as having no fixpoint. The probe then checks whether setting the
                    // world rotation, or the preimage search, reproduces its bits.
                    if (!Same(copy.localRotation, localRot))
                    {
                        nonFixpoint++;
                        copy.rotation = world;
                        if (Same(copy.localRotation, localRot)) viaInput++;
                        if (FindPreimage(copy, localRot, out _)) searched++;
                    }
                    // Follows the same path a replay takes: SetLocalExact with the world rotation
                    // as the recorded input. Scale is set separately and compared bit for bit as
                    // well.
                    int how = SetLocalExact(copy, localPos, localRot, new RotIn { Kind = RotWorld, Value = world });
                    copy.localScale = localScale;
                    bool rotOk = how >= 0 && Same(copy.localRotation, localRot);
                    bool posOk = Same(copy.localPosition, localPos);
                    bool scaleOk = Same(copy.localScale, localScale);
                    if (!rotOk) badRot++;
                    if (!posOk) badPos++;
                    if (!scaleOk) badScale++;
                    if (!rotOk || !posOk || !scaleOk) mismatches++;
                }
                RoundTripMismatches = mismatches;
                RoundTripNonFixpoint = nonFixpoint;
                RoundTripViaInput = viaInput;
                RoundTripSearched = searched;
                // Chooses one of four log levels. A warning goes out when any pose fails, and
                // another when the world-rotation path misses some non-fixpoint rotations. An info
                // line appears when that path catches all of them, and only a trace when every
                // rotation is a fixpoint.
                if (mismatches > 0)
                {
                    Plugin.Log.LogWarning("[Forge] Platzierungs-Cache: Rundreise-Probe – " + mismatches + " von 64 lokalen Lagen kommen nach dem Setzen "
                        + "nicht bitgenau zurück (Drehung " + badRot + ", Lage " + badPos + ", Größe " + badScale + "; " + nonFixpoint + " Drehungen ohne Fixpunkt, "
                        + "davon über den Setzweg " + viaInput + ", über die Nachsuche " + searched + "). Wiedergaben werden am Prüfwert scheitern und die Flächen gesucht.");
                }
                else if (nonFixpoint > 0 && viaInput < nonFixpoint)
                {
                    Plugin.Log.LogWarning("[Forge] Platzierungs-Cache: Rundreise-Probe bitgenau (64 von 64 Lagen), aber der Setzweg traf nur " + viaInput + " von "
                        + nonFixpoint + " Drehungen ohne Fixpunkt (Nachsuche " + searched + ") – dieselbe Welt-Drehung ergibt hier nicht dieselben Bits; "
                        + "Flächen mit solchen Drehungen hängen an der Nachsuche.");
                }
                else if (nonFixpoint > 0)
                {
                    Plugin.Log.LogInfo("[Forge] Platzierungs-Cache: Rundreise-Probe bitgenau (64 von 64 Lagen) – " + nonFixpoint + " Drehungen ohne Fixpunkt der "
                        + "Normierung, alle " + viaInput + " über den Setzweg bitgleich (Nachsuche allein: " + searched + ").");
                }
                else
                {
                    Plugin.Trace("[Forge] Platzierungs-Cache: Rundreise-Probe bitgenau (64 von 64 Lagen, alle Drehungen Fixpunkte).");
                }
            }
            catch (Exception ex)
            {
                // A failed probe is reported as zero mismatches, which also keeps it from running
                // again.
                RoundTripMismatches = 0;
                Plugin.Log.LogWarning("[Forge] Platzierungs-Cache: Rundreise-Probe fehlgeschlagen: " + ex.Message);
            }
            finally
            {
                // DestroyImmediate removes the probe parent together with both children at once.
                if (root != null) UnityEngine.Object.DestroyImmediate(root);
            }
        }

        /// <summary>Bitgleichheit zweier Drehungen.</summary>
        internal static bool Same(Quaternion a, Quaternion b)
        {
            // Compares raw bit patterns rather than using ==, so 0 and -0 differ and two NaNs with
            // identical bits are equal.
            return Bits(a.x) == Bits(b.x) && Bits(a.y) == Bits(b.y) && Bits(a.z) == Bits(b.z) && Bits(a.w) == Bits(b.w);
        }

        static bool Same(Vector3 a, Vector3 b)
        {
            return Bits(a.x) == Bits(b.x) && Bits(a.y) == Bits(b.y) && Bits(a.z) == Bits(b.z);
        }

        /// <summary>Eine Drehung aus ihren Eingangsdaten herstellen: Art und Rohwert sind entscheidend.</summary>
        internal static void ApplyRotation(Transform t, RotIn how)
        {
            // Repeats the setter that was observed, with its raw argument, so the engine derives
            // the local rotation the same way it did during the search. RotNone or an unknown kind
            // leaves the transform untouched.
            Quaternion v = how.Value;
            switch (how.Kind)
            {
                case RotLocal: t.localRotation = v; break;
                case RotWorld: t.rotation = v; break;
                case RotWorldEuler: t.eulerAngles = new Vector3(v.x, v.y, v.z); break;
                case RotLocalEuler: t.localEulerAngles = new Vector3(v.x, v.y, v.z); break;
                case RotForward: t.forward = new Vector3(v.x, v.y, v.z); break;
                case RotUp: t.up = new Vector3(v.x, v.y, v.z); break;
                case RotRight: t.right = new Vector3(v.x, v.y, v.z); break;
            }
        }

        /// <summary>Lage und Drehung bitgenau setzen: 0 direkt, 2 über den Setzweg, 1 über die Nachsuche,
        /// -1 nicht erreicht.</summary>
        internal static int SetLocalExact(Transform t, Vector3 position, Quaternion rotation, RotIn how)
        {
            // Tries three ways, cheapest first: set the local values directly, replay the recorded
            // setter, then search for an input whose read-back matches. Position is set once in
            // the first step, and the later steps only touch rotation.
            t.SetLocalPositionAndRotation(position, rotation);
            if (Same(t.localRotation, rotation)) return 0;
            if (how.Kind != RotNone)
            {
                ApplyRotation(t, how);
                if (Same(t.localRotation, rotation)) return 2;
            }
            if (!FindPreimage(t, rotation, out _)) return -1;
            return 1;
        }

        /// <summary>Sucht eine Eingangsdrehung, die an dieser Stelle bitgenau das gewünschte Ergebnis ergibt.</summary>
        internal static bool FindPreimage(Transform t, Quaternion target, out Quaternion input)
        {
            // First pass: for each k a few units in the last place above or below 1.0, try inputs
            // near target/k and target*k. 0x3F800000 is the IEEE bit pattern of 1.0f, so band 3
            // with sign -1 gives the float three steps below 1. This makes at most 32 TryWindow
            // calls.
            for (int band = 1; band <= 8; band++)
                foreach (int sign in new[] { 1, -1 })
                {
                    float k = FromBits(0x3F800000 + sign * band);
                    if (TryWindow(t, target, k, false, out input)) return true;
                    if (TryWindow(t, target, k, true, out input)) return true;
                }
            // Second pass: start from the target and move each component by the bit distance
            // between what was asked and what came back, for six rounds plus a final check. If x
            // asked as ordered value 1000 reads back as 1002, the next try asks for 998.
            input = target;
            Quaternion backed = target;
            for (int pass = 0; pass < 6; pass++)
            {
                t.localRotation = backed;
                Quaternion got = t.localRotation;
                if (Same(got, target)) { input = backed; return true; }
                backed = new Quaternion(
                    Shift(backed.x, target.x, got.x), Shift(backed.y, target.y, got.y),
                    Shift(backed.z, target.z, got.z), Shift(backed.w, target.w, got.w));
            }
            t.localRotation = backed;
            if (Same(t.localRotation, target)) { input = backed; return true; }
            // On failure the transform is left holding the target as its local rotation, and input
            // reports the target.
            t.localRotation = target;
            input = target;
            return false;
        }

        /// <summary>
        /// For each component, the guess is value*k, or value/k when multiply is set. The guess and
        /// its ordered-bit neighbours are kept when the reverse operation reproduces the
        /// component's exact bits. A component without any candidate ends the try. Otherwise every
        /// combination is set on the transform, and the first whose read-back equals the target is
        /// returned.
        /// </summary>
        static bool TryWindow(Transform t, Quaternion target, float k, bool multiply, out Quaternion input)
        {
            input = target;
            Parts[0] = target.x;
            Parts[1] = target.y;
            Parts[2] = target.z;
            Parts[3] = target.w;
            int combos = 1;
            for (int c = 0; c < 4; c++)
            {
                float value = Parts[c];
                int bits = Bits(value);
                // The arithmetic runs in double and rounds to float only once.
                float guess = multiply ? (float)((double)value / k) : (float)((double)value * k);
                int found = 0;
                for (int step = 0; step <= 4 && found < 5; step++)
                {
                    // Offsets alternate around the guess: step 0 gives 0, 1 gives -1, 2 gives +1,
                    // 3 gives -2 and 4 gives +2.
                    int offset = step == 0 ? 0 : step % 2 == 1 ? -((step + 1) / 2) : step / 2;
                    float candidate = offset == 0 ? guess : FromOrdered(Ordered(guess) + offset);
                    float back = multiply ? (float)((double)candidate * k) : (float)((double)candidate / k);
                    if (Bits(back) == bits) Window[c][found++] = candidate;
                }
                if (found == 0) return false;
                WindowCount[c] = found;
                combos *= found;
            }
            // Up to five candidates per component would allow 625 combinations; anything above 64
            // gives up on this k.
            if (combos > 64) return false;
            for (int ix = 0; ix < WindowCount[0]; ix++)
                for (int iy = 0; iy < WindowCount[1]; iy++)
                    for (int iz = 0; iz < WindowCount[2]; iz++)
                        for (int iw = 0; iw < WindowCount[3]; iw++)
                        {
                            var candidate = new Quaternion(Window[0][ix], Window[1][iy], Window[2][iz], Window[3][iw]);
                            t.localRotation = candidate;
                            if (Same(t.localRotation, target))
                            {
                                input = candidate;
                                return true;
                            }
                        }
            return false;
        }

        /// <summary>
        /// Moves current by the error goal minus got, measured in ordered bit steps. Long
        /// arithmetic avoids overflow, and a result outside plus or minus int.MaxValue keeps
        /// current unchanged.
        /// </summary>
        static float Shift(float current, float goal, float got)
        {
            long next = Ordered(current) + (Ordered(goal) - (long)Ordered(got));
            return (next > int.MaxValue || next < -int.MaxValue) ? current : FromOrdered((int)next);
        }

        /// <summary>
        /// Reinterpret the 32 bits of a float as an int and back, without numeric conversion.
        /// </summary>
        static int Bits(float f) { unsafe { return *(int*)&f; } }
        static float FromBits(int bits) { unsafe { return *(float*)&bits; } }

        /// <summary>Die Bits als monoton geordnete Ganzzahl, auch über den Vorzeichenwechsel.</summary>
        static int Ordered(float f)
        {
            // Positive floats keep their bits. A negative float has its sign bit set and so reads
            // as a negative int, which is mapped to int.MinValue - bits. Thus -0 maps to 0 and the
            // negative float nearest zero (bits 0x80000001) maps to -1, so neighbouring floats
            // differ by exactly 1 across zero.
            int bits = Bits(f);
            return bits < 0 ? int.MinValue - bits : bits;
        }
        /// <summary>
        /// Inverse of Ordered. Ordered 0 yields +0, so -0 does not survive a round trip through the
        /// two.
        /// </summary>
        static float FromOrdered(int o) => FromBits(o >= 0 ? o : int.MinValue - o);

        internal static string GameBuild()
        {
            // Joins the application version and build GUID with '|', each becoming '?' when null
            // or throwing. It feeds StaticKey, so a different game build invalidates shipped
            // recordings.
            string version = "?", guid = "?";
            try { version = Application.version ?? "?"; } catch { }
            try { guid = Application.buildGUID ?? "?"; } catch { }
            return version + "|" + guid;
        }

        internal static string CodeId
        {
            get
            {
                // Identifies this mod assembly by its module version id when nonzero, else by an
                // FNV hash of the DLL bytes, else by a fixed fallback string. The value is cached
                // after the first call, so the trace line appears once.
                if (_codeId != null) return _codeId;
                string code = null;
                try
                {
                    Guid mvid = typeof(ScatterCache).Assembly.ManifestModule.ModuleVersionId;
                    if (mvid != Guid.Empty) code = "mvid:" + mvid.ToString("N");
                }
                catch { }
                if (code == null)
                {
                    try
                    {
                        byte[] bytes = File.ReadAllBytes(typeof(ScatterCache).Assembly.Location);
                        ulong h = Fnv.Offset;
                        foreach (byte b in bytes) Fnv.MixByte(ref h, b);
                        code = "dll:" + h.ToString("x16", CultureInfo.InvariantCulture);
                    }
                    catch { }
                }
                _codeId = code ?? "version:0.5.1";
                Plugin.Trace("[Forge] Platzierungs-Cache: Mod-Stand " + _codeId + ".");
                return _codeId;
            }
        }

        internal static ulong StaticKey(LorviNex.Format.PeakMap map)
        {
            // A null map passes a null id, which the two-argument overload mixes as the empty
            // string.
            return StaticKey(map != null ? map.Id : null, GameBuild());
        }

        internal static ulong StaticKey(string mapId, string gameBuild)
        {
            // Mixes a fixed tag, the format, the algorithm and a constant 1 before the map id and
            // game build. A change to any of them yields a different key and makes ShippedProblem
            // reject the file.
            ulong h = Fnv.Offset;
            Fnv.Mix(ref h, "PMFC-KS");
            Fnv.Mix(ref h, FormatVersion);
            Fnv.Mix(ref h, AlgoVersion);
            Fnv.Mix(ref h, 1);
            Fnv.Mix(ref h, mapId ?? "");
            Fnv.Mix(ref h, gameBuild ?? "");
            return h;
        }

        /// <summary>Warum die mitgelieferte Aufzeichnung nicht zur Karte passt; null, wenn sie passt.</summary>
        internal static string ShippedProblem(string mapDir, LorviNex.Format.PeakMap map, string gameBuild,
            out List<string> uncacheable, out string contentNote)
        {
            string Names(List<string> list)
            {
                // Quotes at most three names and appends the remaining count, so five names give
                // 'a', 'b', 'c' … (+2).
                return string.Join(", ", list.Take(3).Select(n => "'" + n + "'"))
                    + (list.Count > 3 ? " … (+" + (list.Count - 3) + ")" : "");
            }

            uncacheable = new List<string>();
            contentNote = null;
            // A map without scatter areas needs no recording, so there is nothing to report.
            if ((map != null ? map.Scatters : null) == null || map.Scatters.Count == 0) return null;
            string path = ShippedPath(mapDir);
            string problem;
            CacheFile file = Read(path, out problem);
            if (file == null)
            {
                // Read leaves problem null only when the path is empty or the file does not exist,
                // and that case is reported as missing.
                if (problem == null) return "cache/scatter.pmfc fehlt";
                return "cache/scatter.pmfc unbrauchbar (" + problem + ")";
            }
            if (!string.Equals(file.MapId, map.Id ?? "", StringComparison.Ordinal))
                return "Aufzeichnung gehört zu Karte '" + file.MapId + "', nicht '" + map.Id + "'";
            ulong ks = StaticKey(map.Id, gameBuild);
            if (file.KS != ks)
                return string.Format("statischer Schlüssel KS {0:x16} statt {1:x16} (anderer Streu-Code oder andere Spielversion; Aufzeichnung: {2})",
                    file.KS, ks, file.GameBuild);
            // If a recording holds duplicate spec indices, the first area wins.
            var byIndex = new Dictionary<int, AreaRec>();
            foreach (AreaRec area in file.Areas)
                if (!byIndex.ContainsKey(area.SpecIndex)) byIndex[area.SpecIndex] = area;
            var added = new List<string>();
            var changed = new List<string>();
            // Each non-null spec is classified once. With no area at its index it counts as added;
            // with a different spec hash or fixed seed it counts as changed. If it matches but was
            // recorded as needing search, the recorded area name goes to uncacheable.
            for (int i = 0; i < map.Scatters.Count; i++)
            {
                LorviNex.Format.ScatterSpec spec = map.Scatters[i];
                if (spec == null) continue;
                string label = string.IsNullOrEmpty(spec.Name) ? "Nr. " + i : spec.Name;
                AreaRec area;
                if (!byIndex.TryGetValue(i, out area)) added.Add(label);
                else if (SpecHash(spec) != area.SpecHash || ScatterBuilder.FixedSeedOf(spec) != area.Seed) changed.Add(label);
                else if (area.Status == StatusSearch) uncacheable.Add(area.Name);
            }
            // Added or changed areas make the whole recording unusable; uncacheable areas alone do
            // not.
            if (added.Count > 0 || changed.Count > 0)
            {
                var parts = new List<string>();
                if (added.Count > 0) parts.Add(added.Count + " neue Fläche(n): " + Names(added));
                if (changed.Count > 0) parts.Add(changed.Count + " geänderte Fläche(n): " + Names(changed));
                return "seit der Aufzeichnung " + string.Join("; ", parts);
            }
            // A differing content hash in the JSON head only sets contentNote and is not returned
            // as a problem. A missing or unreadable head is ignored.
            try
            {
                string head = Path.ChangeExtension(path, ".json");
                if (File.Exists(head))
                {
                    string recorded = (string)JObject.Parse(File.ReadAllText(head))["content"];
                    string now = ContentHash(map).ToString("x16", CultureInfo.InvariantCulture);
                    if (!string.IsNullOrEmpty(recorded) && !string.Equals(recorded, now, StringComparison.OrdinalIgnoreCase))
                        contentNote = "Gelände/Objekte geändert seit der Aufzeichnung – für schnellstes Laden einmal im Editor fliegen";
                }
            }
            catch { }
            return null;
        }

        // --- Umgebungsabdruck --------------------------------------------------------------------------------------

        internal static ulong EnvironmentFingerprint(LorviNex.Format.PeakMap map, Transform forgeRoot, out int colliders,
            out int skippedItems, out int skippedNetworked, out ulong content)
        {
            // Builds one hash over the static colliders near every scatter spawner, plus
            // ContentHash. The out values report how many colliders were hashed and how many items
            // and networked objects were left out.
            colliders = 0;
            skippedItems = 0;
            skippedNetworked = 0;
            // Pushes pending transform changes into physics so the overlap queries see current
            // positions.
            Physics.SyncTransforms();
            // Starts with the terrain/default layers and Rope, widens by each spawner's own layer
            // mask, and finally drops the Character layer.
            int mask = ForgeMasks.TerrainMapDefault | LayerMask.GetMask(new string[] { "Rope" });
            var boxes = new List<Bounds>();
            bool staged = StageOffsets.Staged(map);
            var stages = new List<int>();
            int foreign = 0;
            if (forgeRoot != null)
            {
                // Makes one query box per scatter-tagged PropSpawner, inactive ones included. In
                // staged maps the spawner's stage is stored at the same index as its box.
                foreach (ForgeTag tag in forgeRoot.GetComponentsInChildren<ForgeTag>(true))
                {
                    if (tag.kind != ForgeTag.Kind.Scatter) continue;
                    var sp = tag.GetComponent<PropSpawner>();
                    if (sp == null) continue;
                    mask |= HelperFunctions.GetMask(sp.layerType);
                    boxes.Add(QueryBox(sp));
                    stages.Add(staged ? StageOffsets.StageOf(map, tag) : -1);
                }
            }
            int character = LayerMask.NameToLayer("Character");
            if (character >= 0) mask &= ~(1 << character);
            var seen = new HashSet<Collider>();
            List<string> list = EnvListOn ? new List<string>() : null;
            ulong sum = 0UL, mix = 0UL;
            int items = 0, networked = 0;
            for (int b = 0; b < boxes.Count; b++)
            {
                Bounds box = boxes[b];
                NetKeepAlive.Tick();
                foreach (var col in Physics.OverlapBox(box.center, box.extents, Quaternion.identity,
                    mask, QueryTriggerInteraction.Ignore))
                {
                    if (col == null) continue;
                    Vector3 origin = Vector3.zero;
                    // Staged maps only count colliders of the same stage as the box's spawner, and
                    // hash them relative to that stage's offset. The same stage content then
                    // hashes the same wherever it sits. Colliders of another stage or of none are
                    // skipped before seen.Add, so another box may still count them.
                    if (staged)
                    {
                        int ownerStage = StageOffsets.StageOf(map, col.transform);
                        if (ownerStage < 0 || ownerStage != stages[b])
                        {
                            foreign++;
                            continue;
                        }
                        origin = StageOffsets.Of(ownerStage);
                    }
                    // Each collider is counted once even when several boxes overlap it.
                    if (!seen.Add(col)) continue;
                    int transient = Transient(col);
                    if (transient != 0)
                    {
                        if (transient == 1) items++;
                        else networked++;
                        list?.Add((transient == 1 ? "- Gegenstand " : "- vernetzt ") + NetDiag.PathOf(col.transform));
                        continue;
                    }
                    ulong part = staged ? ColliderHash(col, origin) : ColliderHash(col);
                    // Both the sum and the XOR of multiplied parts are order-independent, so the
                    // unordered results of OverlapBox give the same value in any order.
                    if (!staged)
                    {
                        sum += part;
                        mix ^= part * 11400714819323198485UL;
                    }
                    list?.Add(string.Format("{0:x16} {1} {2} {3}", part, LayerMask.LayerToName(col.gameObject.layer),
                        col.GetType().Name, NetDiag.PathOf(col.transform)));
                }
            }
            // Transient colliders were added to seen as well, so they are subtracted to leave the
            // static count.
            colliders = seen.Count - items - networked;
            skippedItems = items;
            skippedNetworked = networked;
            if (list != null)
            {
                // Sorting keeps the diagnostic list stable from run to run.
                list.Sort(StringComparer.Ordinal);
                LastEnvList = list;
            }
            if (staged)
                Plugin.Trace("[Forge] Umgebungsabdruck je Etappe relativ: " + colliders + " eigene Kollider, " + foreign + " fremde Treffer übergangen.");
            ulong h = Fnv.Offset;
            // Different tags keep staged and unstaged fingerprints apart even when their counts
            // are equal.
            Fnv.Mix(ref h, staged ? "PMFC-E3-stage" : "PMFC-E2");
            Fnv.Mix(ref h, colliders);
            Fnv.Mix(ref h, sum);
            Fnv.Mix(ref h, mix);
            content = ContentHash(map);
            Fnv.Mix(ref h, content);
            return h;
        }

        /// <summary>1 = Gegenstand, 2 = zur Laufzeit vernetzt erzeugt, 0 = fester Teil der Umgebung.</summary>
        internal static int Transient(Collider c)
        {
            // Anything under an Item counts as an item first. Otherwise, a PhotonView in the
            // parents with a nonzero InstantiationId marks a networked runtime object. A view with
            // id 0, or no view at all, counts as fixed environment.
            if (c.GetComponentInParent<Item>() != null) return 1;
            PhotonView view = c.GetComponentInParent<PhotonView>();
            if (view == null || view.InstantiationId == 0) return 0;
            return 2;
        }

        internal static Bounds QueryBox(PropSpawner spawner)
        {
            Bounds box;
            // Forge surface and planet spawners supply their own volume. Other spawners get a box
            // around their rectangle and that rectangle moved along the ray.
            if (spawner is ForgeSurfaceSpawner surface)
            {
                box = surface.volume;
            }
            else if (spawner is ForgePlanetSpawner planet)
            {
                box = planet.Volume;
            }
            else
            {
                Transform t = spawner.transform;
                Vector3 center = t.position;
                Vector3 right = t.right * (spawner.area.x * 0.5f);
                Vector3 up = t.up * (spawner.area.y * 0.5f);
                // The ray direction is forward scaled by 1 + rayNearCutoff, plus the direction
                // offset. It is normalized and stretched to rayLength, which is clamped at zero.
                Vector3 ray = (t.forward + t.forward * spawner.rayNearCutoff + spawner.rayDirectionOffset).normalized
                    * Mathf.Max(0f, spawner.rayLength);
                box = new Bounds(center, Vector3.zero);
                // Encapsulating the four corners and each corner moved along the ray covers the
                // volume swept by the rectangle.
                for (int sx = -1; sx <= 1; sx += 2)
                    for (int sy = -1; sy <= 1; sy += 2)
                    {
                        Vector3 corner = center + right * sx + up * sy;
                        box.Encapsulate(corner);
                        box.Encapsulate(corner + ray);
                    }
            }
            // Pads every box by 50 sideways, 60 below and 600 above, so a box spanning y 0 to 10
            // becomes -60 to 610.
            box.SetMinMax(box.min - new Vector3(50f, 60f, 50f), box.max + new Vector3(50f, 600f, 50f));
            return box;
        }

        internal static ulong ColliderHash(Collider c)
        {
            return ColliderHash(c, Vector3.zero, false);
        }

        internal static ulong ColliderHash(Collider c, Vector3 origin)
        {
            return ColliderHash(c, origin, true);
        }

        static ulong ColliderHash(Collider c, Vector3 origin, bool relative)
        {
            // Layer, collider type and bounds go into the hash. Relative mode subtracts origin and
            // rounds to steps of 0.05 by multiplying by 20, so 1.26 becomes 25 (from 25.2).
            // Absolute mode uses the exact float bits. Mesh colliders also add their vertex count
            // (-1 without a mesh) and convexity.
            ulong h = Fnv.Offset;
            Fnv.Mix(ref h, c.gameObject.layer);
            Fnv.Mix(ref h, c.GetType().Name);
            Bounds b = c.bounds;
            if (relative)
            {
                Vector3 min = b.min - origin;
                Vector3 max = b.max - origin;
                Fnv.Mix(ref h, Mathf.RoundToInt(min.x * 20f));
                Fnv.Mix(ref h, Mathf.RoundToInt(min.y * 20f));
                Fnv.Mix(ref h, Mathf.RoundToInt(min.z * 20f));
                Fnv.Mix(ref h, Mathf.RoundToInt(max.x * 20f));
                Fnv.Mix(ref h, Mathf.RoundToInt(max.y * 20f));
                Fnv.Mix(ref h, Mathf.RoundToInt(max.z * 20f));
            }
            else
            {
                Fnv.Mix(ref h, b.min.x);
                Fnv.Mix(ref h, b.min.y);
                Fnv.Mix(ref h, b.min.z);
                Fnv.Mix(ref h, b.max.x);
                Fnv.Mix(ref h, b.max.y);
                Fnv.Mix(ref h, b.max.z);
            }
            if (c is MeshCollider meshCollider)
            {
                Mesh mesh = meshCollider.sharedMesh;
                Fnv.Mix(ref h, mesh != null ? mesh.vertexCount : -1);
                Fnv.Mix(ref h, meshCollider.convex ? 1 : 0);
            }
            return h;
        }

        internal static ulong ContentHash(LorviNex.Format.PeakMap map)
        {
            // Hashes the map sections as JSON tokens in a fixed order, each preceded by its name,
            // so moving data between sections changes the hash. A null map returns the hash of the
            // tag alone, and a null section mixes 'null'.
            ulong h = Fnv.Offset;
            Fnv.Mix(ref h, "PMFC-C");
            if (map == null) return h;
            var sections = new (string Name, object Value)[]
            {
                ("base", map.Base), ("terrain", map.Terrain), ("props", map.Props), ("hazards", map.Hazards),
                ("markers", map.Markers), ("natives", map.Natives), ("sceneTemplates", map.SceneTemplates),
                ("assets", map.Assets), ("customRocks", map.CustomRocks)
            };
            if (map.Biome != null)
            {
                Fnv.Mix(ref h, "biome");
                HashToken(ref h, JToken.FromObject(map.Biome));
            }
            foreach (var section in sections)
            {
                Fnv.Mix(ref h, section.Name);
                if (section.Value == null)
                {
                    Fnv.Mix(ref h, "null");
                    continue;
                }
                JToken token = JToken.FromObject(section.Value);
                // These keys are removed before hashing, so edits to sky, fog, segment names, prop
                // loot or hazard music leave the content hash unchanged.
                if (section.Name == "base" && token is JObject baseObj)
                    foreach (string key in new[] { "sky", "fog", "segmentNames" }) baseObj.Remove(key);
                if (section.Name == "props" && token is JArray props)
                    foreach (JObject prop in props.OfType<JObject>()) prop.Remove("loot");
                if (section.Name == "hazards" && token is JArray hazards)
                    foreach (JObject hazard in hazards.OfType<JObject>()) hazard.Remove("music");
                HashToken(ref h, token);
            }
            // Rocks enter only when present, with their dark, darkLight and darkEdge keys removed.
            if (map.Rocks != null && map.Rocks.Count > 0)
            {
                Fnv.Mix(ref h, "rocks");
                JToken rocks = JToken.FromObject(map.Rocks);
                if (rocks is JArray rockList)
                    foreach (JObject rock in rockList.OfType<JObject>())
                        foreach (string key in new[] { "dark", "darkLight", "darkEdge" }) rock.Remove(key);
                HashToken(ref h, rocks);
            }
            // Units enter only when some scatter area has a Planet, so unit edits do not affect
            // maps without planet scatters.
            if (map.Units != null && map.Units.Count > 0 && map.Scatters != null
                && map.Scatters.Any(s => (s != null ? s.Planet : null) != null))
            {
                Fnv.Mix(ref h, "units");
                HashToken(ref h, JToken.FromObject(map.Units));
            }
            return h;
        }

        internal static ulong SpecHash(LorviNex.Format.ScatterSpec spec)
        {
            // Uses the JSON form of the spec minus drop and weather, so changing only those keeps
            // a recorded area valid. A null spec hashes as the tag alone.
            ulong h = Fnv.Offset;
            Fnv.Mix(ref h, "PMFC-S");
            if (spec == null) return h;
            JObject obj = JObject.FromObject(spec);
            obj.Remove("drop");
            obj.Remove("weather");
            HashToken(ref h, obj);
            return h;
        }

        static void HashToken(ref ulong h, JToken t)
        {
            // Produces a canonical hash of a JSON token. Object properties go in ordinal name
            // order, so key order does not matter, and braces and brackets mark nesting. Strings
            // get a quote byte first so the string "1" differs from the number 1, and other values
            // use their compact JSON text.
            switch (t.Type)
            {
                case JTokenType.Object:
                    Fnv.MixByte(ref h, (byte)'{');
                    List<JProperty> props = ((JObject)t).Properties().ToList();
                    props.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));
                    foreach (JProperty p in props)
                    {
                        Fnv.Mix(ref h, p.Name);
                        HashToken(ref h, p.Value);
                    }
                    Fnv.MixByte(ref h, (byte)'}');
                    return;
                case JTokenType.Array:
                    Fnv.MixByte(ref h, (byte)'[');
                    foreach (JToken item in (JArray)t) HashToken(ref h, item);
                    Fnv.MixByte(ref h, (byte)']');
                    return;
                case JTokenType.String:
                    Fnv.MixByte(ref h, (byte)'"');
                    Fnv.Mix(ref h, (string)t);
                    return;
                default:
                    Fnv.Mix(ref h, t.ToString(Formatting.None));
                    return;
            }
        }

        // --- Bausteine ---------------------------------------------------------------------------------------------

        internal static void ForgetPrefabs()
        {
            // Until this is called, PrefabSignature and IsPlain keep returning their first answer
            // for a prefab even if it has changed since.
            SignatureCache.Clear();
            PlainCache.Clear();
        }

        internal static ulong PrefabSignature(GameObject prefab)
        {
            // Hashes a prefab's name and transform count, then every component including those on
            // inactive children. Each component adds its type, plus mesh data for mesh filters,
            // material names for renderers, and layer, trigger flag and mesh for colliders.
            // Missing components mix '?', and a null prefab gives 0.
            if (prefab == null) return 0UL;
            ulong cached;
            if (SignatureCache.TryGetValue(prefab, out cached)) return cached;
            ulong h = Fnv.Offset;
            Fnv.Mix(ref h, prefab.name);
            Fnv.Mix(ref h, prefab.GetComponentsInChildren<Transform>(true).Length);
            foreach (Component c in prefab.GetComponentsInChildren<Component>(true))
            {
                if (c == null)
                {
                    Fnv.Mix(ref h, "?");
                    continue;
                }
                Fnv.Mix(ref h, c.GetType().FullName ?? "");
                if (c is MeshFilter filter)
                {
                    MixMesh(ref h, filter.sharedMesh);
                }
                else if (c is Renderer renderer)
                {
                    foreach (Material m in renderer.sharedMaterials)
                        Fnv.Mix(ref h, m != null ? m.name : "-");
                }
                else if (c is Collider col)
                {
                    Fnv.Mix(ref h, col.gameObject.layer);
                    Fnv.Mix(ref h, col.isTrigger ? 1 : 0);
                    if (col is MeshCollider meshCollider) MixMesh(ref h, meshCollider.sharedMesh);
                }
            }
            SignatureCache[prefab] = h;
            return h;
        }

        static void MixMesh(ref ulong h, Mesh mesh)
        {
            // A mesh contributes its name, vertex count and the exact bits of its bounds; a null
            // mesh mixes '-'.
            if (mesh == null)
            {
                Fnv.Mix(ref h, "-");
                return;
            }
            Fnv.Mix(ref h, mesh.name);
            Fnv.Mix(ref h, mesh.vertexCount);
            Bounds b = mesh.bounds;
            Fnv.Mix(ref h, b.min.x);
            Fnv.Mix(ref h, b.min.y);
            Fnv.Mix(ref h, b.min.z);
            Fnv.Mix(ref h, b.max.x);
            Fnv.Mix(ref h, b.max.y);
            Fnv.Mix(ref h, b.max.z);
        }

        /// <summary>Ob ein Baustein nur aus Gestalt, Darstellung und Kollidern besteht.</summary>
        internal static bool IsPlain(GameObject prefab)
        {
            // A prefab is plain when it holds only transforms, mesh filters, mesh renderers, LOD
            // groups, the four listed collider types, and PropSpawner of exactly that type, not a
            // subclass. Any missing component makes it not plain, and the answer is cached per
            // prefab.
            if (prefab == null) return false;
            bool plain;
            if (PlainCache.TryGetValue(prefab, out plain)) return plain;
            plain = true;
            foreach (Component c in prefab.GetComponentsInChildren<Component>(true))
            {
                if (c == null)
                {
                    plain = false;
                    break;
                }
                if (!(c is Transform) && !(c is MeshFilter) && !(c is MeshRenderer) && !(c is LODGroup)
                    && !(c is BoxCollider) && !(c is SphereCollider) && !(c is CapsuleCollider) && !(c is MeshCollider)
                    && c.GetType() != typeof(PropSpawner))
                {
                    plain = false;
                    break;
                }
            }
            PlainCache[prefab] = plain;
            return plain;
        }

        internal static ulong PropsSignature(GameObject[] props)
        {
            ulong h = Fnv.Offset;
            Fnv.Mix(ref h, "PMFC-P");
            // A null array mixes -1, so it hashes differently from an empty one.
            Fnv.Mix(ref h, props != null ? props.Length : -1);
            if (props != null)
                foreach (GameObject prop in props) Fnv.Mix(ref h, PrefabSignature(prop));
            return h;
        }

        internal static ulong ResultHashOf(PropSpawner spawner)
        {
            int count;
            // The object count from ScatterFingerprint is discarded, and a null spawner yields 0.
            return spawner == null ? 0UL : ScatterFingerprint.Of(spawner.transform, out count);
        }

        /// <summary>Warum eine Fläche nicht aufgezeichnet werden kann; null, wenn sie es kann.</summary>
        internal static string WhyNotCacheable(PropSpawner spawner, LorviNex.Format.ScatterSpec spec)
        {
            // Checks run in a fixed order and return the first reason found. The order is spawner
            // type, prop list override, spawn hook, active modifiers outside
            // ScatterBuilder.TransformOnly, constraints, and post checks other than ForgeSelfCheck
            // and ForgeNoOverlap. After that come any active post-spawn behaviour and each prop's
            // spawn conditions. Muted entries are ignored and null lists count as empty.
            if (spawner == null) return "kein Streuer";
            if (!(spawner is ForgeSpawner)) return "Streuer " + spawner.GetType().Name;
            if (spawner.overrideProps) return "Baustein-Liste aus overridePropsList";
            if (!HookSpawn) return "Aufzeichnungs-Hook für SpawnPrefab fehlt";
            foreach (PropSpawnerMod mod in spawner.modifiers ?? new List<PropSpawnerMod>())
            {
                if (mod != null && !mod.mute && !ScatterBuilder.TransformOnly.Contains(mod.GetType()))
                    return "Modifier " + mod.GetType().Name;
            }
            foreach (PropSpawnerConstraint constraint in spawner.constraints ?? new List<PropSpawnerConstraint>())
            {
                if (constraint == null || constraint.mute) continue;
                if (ScatterBuilder.CostClass(constraint) < 0 || ForeignConstraints.Contains(constraint.GetType().Name))
                    return "Bedingung " + constraint.GetType().Name;
                // A same-type distance constraint is refused only when it searches all spawners.
                if (constraint is PSC_SameTypeDistance distance && distance.findAllSpawners)
                    return "Mindestabstand über alle Streuer (findAllSpawners)";
            }
            foreach (PropSpawnerConstraintPost post in spawner.postConstraints ?? new List<PropSpawnerConstraintPost>())
            {
                if (post != null && !post.mute && !(post is ForgeSelfCheck) && !(post is ForgeNoOverlap))
                    return "Nachprüfung " + post.GetType().Name;
            }
            foreach (PostSpawnBehavior behavior in spawner.postSpawnBehaviors ?? new List<PostSpawnBehavior>())
            {
                if (behavior != null && !behavior.mute)
                    return "Nachbehandlung " + behavior.GetType().Name;
            }
            foreach (GameObject prop in spawner.props ?? Array.Empty<GameObject>())
            {
                // A null entry in the props array refuses the area.
                if (prop == null) return "Baustein fehlt";
                foreach (CustomSpawnCondition condition in prop.GetComponents<CustomSpawnCondition>())
                {
                    if (condition == null) continue;
                    if (!KnownConditions.Contains(condition.GetType()))
                        return "Baustein '" + prop.name + "': " + condition.GetType().Name;
                    // Known conditions still need their matching capture hook to be recordable.
                    if (condition is JungleVine && !HookVine)
                        return "Baustein '" + prop.name + "': Spannwerk-Hook fehlt";
                    if (condition is SpineCheck && !HookSpine)
                        return "Baustein '" + prop.name + "': Stamm-Hook fehlt";
                }
            }
            return null;
        }

        // --- Ablage ------------------------------------------------------------------------------------------------

        internal static string ShippedPath(string mapDir)
        {
            // Returns null for an empty folder; ShippedProblem then finds no file.
            if (string.IsNullOrEmpty(mapDir)) return null;
            return Path.Combine(mapDir, DirName, FileName);
        }

        internal static string StagePath(string mapDir, int stage)
        {
            if (string.IsNullOrEmpty(mapDir)) return null;
            return Path.Combine(mapDir, DirName, "stage" + stage + ".pmfc");
        }

        internal static string LocalDir(LorviNex.Format.PeakMap map)
        {
            // Replaces every character other than letters, digits, '_', '-' and '.' by '_', so
            // 'Mein Berg!' becomes 'Mein_Berg_'. A null map, a null id or an empty id gives
            // 'karte'.
            var sb = new StringBuilder();
            string id = (map != null ? map.Id : null) ?? "karte";
            foreach (char ch in id)
                sb.Append(char.IsLetterOrDigit(ch) || ch == '_' || ch == '-' || ch == '.' ? ch : '_');
            if (sb.Length == 0) sb.Append("karte");
            return Path.Combine(DataPaths.Cache, "scatter", sb.ToString());
        }

        internal static string LocalPath(LorviNex.Format.PeakMap map, ulong ks, ulong e)
        {
            // The file name is KS and e, 16 hex digits each, joined by a hyphen.
            return Path.Combine(LocalDir(map), string.Format("{0:x16}-{1:x16}.pmfc", ks, e));
        }

        /// <summary>Ob die Karte aus einem Paket oder dem Netzordner stammt.</summary>
        internal static bool FromPackage(string mapDir)
        {
            // An empty folder counts as packaged. Otherwise a .peakmap.stamp file or a location
            // under MapStore.NetRoot marks the map as packaged. A separator is appended to the
            // root so that a sibling folder whose name merely begins the same does not match.
            // Errors count as not packaged.
            if (string.IsNullOrEmpty(mapDir)) return true;
            try
            {
                if (File.Exists(Path.Combine(mapDir, ".peakmap.stamp"))) return true;
                string netRoot = Path.GetFullPath(MapStore.NetRoot).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
                if (Path.GetFullPath(mapDir).StartsWith(netRoot, StringComparison.OrdinalIgnoreCase)) return true;
            }
            catch { }
            return false;
        }

        internal static string Describe()
        {
            // Writes one line of settings and hooks, a round-trip line once the probe has run, and
            // then the last session's own description.
            var sb = new StringBuilder();
            sb.Append("Platzierungs-Cache: ").Append(Enabled ? "an" : "aus").Append(Verify ? " (Prüfmodus)" : "")
                .Append(", Format ").Append(FormatVersion)
                .Append(", Streu-Code ").Append(AlgoVersion)
                .Append(", Mod-Stand ").Append(CodeId)
                .Append(", Hooks ").Append(HookSpawn ? "Spawn " : "").Append(HookVine ? "Spannwerk " : "").Append(HookSpine ? "Stamm " : "")
                .Append("· Drehungs-Setzer verfolgt in ").Append(HookRotation).Append(" Methode(n)")
                .Append(ScatterCapturePatch.RotationMethods.Count > 0
                    ? " (" + string.Join(", ", ScatterCapturePatch.RotationMethods) + ")"
                    : "")
                .AppendLine();
            if (RoundTripMismatches >= 0)
            {
                sb.Append("Rundreise-Probe: ").Append(RoundTripMismatches).Append(" von 64 Lagen abweichend, ")
                    .Append(RoundTripNonFixpoint).Append(" Drehungen ohne Fixpunkt, davon über den Setzweg ")
                    .Append(RoundTripViaInput).Append(", über die Nachsuche ").Append(RoundTripSearched).Append('.')
                    .AppendLine();
            }
            if (Last == null)
            {
                sb.Append("In diesem Spiel noch kein Aufbau mit Cache.");
                return sb.ToString();
            }
            Last.Describe(sb);
            return sb.ToString();
        }

        // --- Datei -------------------------------------------------------------------------------------------------

        internal static CacheFile Read(string path, out string problem)
        {
            // The layout is the chars 'PMFC', format and algorithm as ushort, KS, E and R as
            // ulong, six length-prefixed strings, flags as uint, the area count and the areas. An
            // 8-byte FNV-1a checksum over all preceding bytes ends it. Any error becomes a problem
            // text with a null result.
            problem = null;
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
                byte[] bytes = File.ReadAllBytes(path);
                if (bytes.Length < 48)
                {
                    problem = "zu kurz";
                    return null;
                }
                ulong sum = Fnv.Offset;
                // The checksum is verified before parsing, so a changed byte is reported as damage
                // rather than as a parse error.
                for (int i = 0; i < bytes.Length - 8; i++) Fnv.MixByte(ref sum, bytes[i]);
                if (BitConverter.ToUInt64(bytes, bytes.Length - 8) != sum)
                {
                    problem = "Prüfsumme falsch (beschädigt)";
                    return null;
                }
                // The reader sees only the bytes before the checksum.
                using (var r = new BinaryReader(new MemoryStream(bytes, 0, bytes.Length - 8), Encoding.UTF8))
                {
                    if (new string(r.ReadChars(4)) != Magic)
                    {
                        problem = "keine PMFC-Datei";
                        return null;
                    }
                    ushort format = r.ReadUInt16();
                    ushort algo = r.ReadUInt16();
                    if (format != FormatVersion)
                    {
                        problem = "Format " + format + " statt " + FormatVersion;
                        return null;
                    }
                    var file = new CacheFile { Path = path, KS = r.ReadUInt64(), E = r.ReadUInt64(), R = r.ReadUInt64() };
                    file.MapId = r.ReadString();
                    file.Revision = r.ReadString();
                    file.GameBuild = r.ReadString();
                    file.ModVersion = r.ReadString();
                    file.Code = r.ReadString();
                    file.Created = r.ReadString();
                    file.Flags = r.ReadUInt32();
                    if (algo != AlgoVersion)
                    {
                        problem = "Streu-Code " + algo + " statt " + AlgoVersion;
                        return null;
                    }
                    int count = r.ReadInt32();
                    // Bounds the area count before reading areas; up to 100000 is accepted.
                    if (count < 0 || count > 100000)
                    {
                        problem = "Flächenzahl unplausibel";
                        return null;
                    }
                    for (int i = 0; i < count; i++) file.Areas.Add(ReadArea(r));
                    return file;
                }
            }
            catch (Exception ex)
            {
                problem = ex.GetType().Name + ": " + ex.Message;
                return null;
            }
        }

        static AreaRec ReadArea(BinaryReader r)
        {
            // Must mirror WriteArea field by field. The fixed area fields come first, then per
            // object the prop, flags and pose, then the optional blocks in the order rotation
            // input, random state, name, vine, decor.
            var area = new AreaRec
            {
                SpecIndex = r.ReadInt32(),
                Name = r.ReadString(),
                SpecHash = r.ReadUInt64(),
                Seed = r.ReadInt32(),
                K = r.ReadUInt64(),
                Result = r.ReadUInt64(),
                FpObjects = r.ReadInt32(),
                Status = r.ReadByte(),
                Reason = r.ReadString()
            };
            int count = r.ReadInt32();
            // Bounds the object count before allocating the array; up to 10000000 is accepted.
            if (count < 0 || count > 10000000) throw new InvalidDataException("Objektzahl unplausibel");
            area.Objs = new ObjRec[count];
            for (int i = 0; i < count; i++)
            {
                var obj = new ObjRec { Prop = r.ReadUInt16(), Flags = r.ReadByte() };
                obj.Pos = ReadV3(r);
                obj.Rot = ReadQ(r);
                obj.Scale = ReadV3(r);
                if ((obj.Flags & FlagRotIn) != 0) obj.How = ReadRotIn(r);
                if ((obj.Flags & FlagRand) != 0) obj.Rand = ReadState(r);
                if ((obj.Flags & FlagName) != 0) obj.Name = r.ReadString();
                if ((obj.Flags & FlagVine) != 0)
                {
                    var vine = new VineRec { From = ReadV3(r), To = ReadV3(r), Hang = r.ReadSingle(), Mid = ReadV3(r) };
                    // Vine start and end each have a byte: its PartPresent bit announces pose
                    // data, and its PartRotIn bit a rotation input.
                    byte start = r.ReadByte();
                    vine.HasStart = (start & PartPresent) != 0;
                    if (vine.HasStart)
                    {
                        vine.StartPos = ReadV3(r);
                        vine.StartRot = ReadQ(r);
                    }
                    if ((start & PartRotIn) != 0) vine.StartHow = ReadRotIn(r);
                    byte end = r.ReadByte();
                    vine.HasEnd = (end & PartPresent) != 0;
                    if (vine.HasEnd)
                    {
                        vine.EndPos = ReadV3(r);
                        vine.EndRot = ReadQ(r);
                    }
                    if ((end & PartRotIn) != 0) vine.EndHow = ReadRotIn(r);
                    vine.Breakable = r.ReadByte() != 0;
                    obj.Vine = vine;
                }
                if ((obj.Flags & FlagDecor) != 0)
                {
                    // Decor is stored as a byte holding the group count, then per group a ushort
                    // holding its entry count.
                    int groups = r.ReadByte();
                    obj.Decor = new List<List<DecoRec>>(groups);
                    for (int g = 0; g < groups; g++)
                    {
                        int n = r.ReadUInt16();
                        var group = new List<DecoRec>(n);
                        for (int d = 0; d < n; d++)
                        {
                            var deco = new DecoRec { Prop = r.ReadUInt16() };
                            byte parts = r.ReadByte();
                            deco.HasRand = (parts & PartRand) != 0;
                            deco.Pos = ReadV3(r);
                            deco.Rot = ReadQ(r);
                            deco.Scale = ReadV3(r);
                            if (deco.HasRand) deco.Rand = ReadState(r);
                            if ((parts & PartRotIn) != 0) deco.How = ReadRotIn(r);
                            group.Add(deco);
                        }
                        obj.Decor.Add(group);
                    }
                }
                area.Objs[i] = obj;
            }
            return area;
        }

        static RotIn ReadRotIn(BinaryReader r)
        {
            byte kind = r.ReadByte();
            // Kind 0 never appears in a valid file, because the writers only emit inputs whose
            // kind is not RotNone.
            if (kind == RotNone || kind > RotLast) throw new InvalidDataException("Setzweg-Art " + kind + " unbekannt");
            return new RotIn { Kind = kind, Value = ReadQ(r) };
        }

        static void WriteRotIn(BinaryWriter w, RotIn how)
        {
            w.Write(how.Kind);
            WriteQ(w, how.Value);
        }

        internal static byte[] Serialize(CacheFile file)
        {
            // Builds the file in a memory stream with an initial capacity of 1 << 20 bytes.
            // leaveOpen keeps the stream usable after the first writer is disposed, so it can be
            // hashed and extended.
            using (var stream = new MemoryStream(1 << 20))
            {
                using (var w = new BinaryWriter(stream, Encoding.UTF8, true))
                {
                    w.Write(Magic.ToCharArray());
                    w.Write(FormatVersion);
                    w.Write(AlgoVersion);
                    w.Write(file.KS);
                    w.Write(file.E);
                    w.Write(file.R);
                    w.Write(file.MapId ?? "");
                    w.Write(file.Revision ?? "");
                    w.Write(file.GameBuild ?? "");
                    w.Write(file.ModVersion ?? "");
                    w.Write(file.Code ?? "");
                    w.Write(file.Created ?? "");
                    w.Write(file.Flags);
                    w.Write(file.Areas.Count);
                    foreach (AreaRec area in file.Areas) WriteArea(w, area);
                }
                ulong sum = Fnv.Offset;
                byte[] buffer = stream.GetBuffer();
                long length = stream.Length;
                // GetBuffer may be longer than the data, so exactly stream.Length bytes are
                // hashed. The checksum is then appended as the last 8 bytes that Read checks.
                for (long i = 0; i < length; i++) Fnv.MixByte(ref sum, buffer[i]);
                using (var w = new BinaryWriter(stream, Encoding.UTF8, true))
                {
                    w.Write(sum);
                }
                return stream.ToArray();
            }
        }

        static void WriteArea(BinaryWriter w, AreaRec area)
        {
            // Null strings are written as empty ones and a null object array as zero objects.
            w.Write(area.SpecIndex);
            w.Write(area.Name ?? "");
            w.Write(area.SpecHash);
            w.Write(area.Seed);
            w.Write(area.K);
            w.Write(area.Result);
            w.Write(area.FpObjects);
            w.Write(area.Status);
            w.Write(area.Reason ?? "");
            ObjRec[] objs = area.Objs ?? Array.Empty<ObjRec>();
            w.Write(objs.Length);
            foreach (ObjRec obj in objs)
            {
                // The FlagRotIn bit is derived from How instead of being taken from Flags, so the
                // flag always matches whether a rotation input follows. The other flag bits are
                // taken as given, and the data they announce must be set.
                byte flags = (byte)(obj.How.Kind != RotNone ? obj.Flags | FlagRotIn : obj.Flags & ~FlagRotIn);
                w.Write(obj.Prop);
                w.Write(flags);
                WriteV3(w, obj.Pos);
                WriteQ(w, obj.Rot);
                WriteV3(w, obj.Scale);
                if ((flags & FlagRotIn) != 0) WriteRotIn(w, obj.How);
                if ((flags & FlagRand) != 0) WriteState(w, obj.Rand);
                if ((flags & FlagName) != 0) w.Write(obj.Name ?? "");
                if ((flags & FlagVine) != 0)
                {
                    VineRec vine = obj.Vine;
                    WriteV3(w, vine.From);
                    WriteV3(w, vine.To);
                    w.Write(vine.Hang);
                    WriteV3(w, vine.Mid);
                    bool startHow = vine.StartHow.Kind != RotNone;
                    bool endHow = vine.EndHow.Kind != RotNone;
                    w.Write((byte)((vine.HasStart ? PartPresent : 0) | (startHow ? PartRotIn : 0)));
                    if (vine.HasStart)
                    {
                        WriteV3(w, vine.StartPos);
                        WriteQ(w, vine.StartRot);
                    }
                    if (startHow) WriteRotIn(w, vine.StartHow);
                    w.Write((byte)((vine.HasEnd ? PartPresent : 0) | (endHow ? PartRotIn : 0)));
                    if (vine.HasEnd)
                    {
                        WriteV3(w, vine.EndPos);
                        WriteQ(w, vine.EndRot);
                    }
                    if (endHow) WriteRotIn(w, vine.EndHow);
                    w.Write((byte)(vine.Breakable ? 1 : 0));
                }
                if ((flags & FlagDecor) != 0)
                {
                    // The counts are written as a byte for groups and a ushort for entries per
                    // group, which bounds them to 255 and 65535.
                    w.Write((byte)obj.Decor.Count);
                    foreach (List<DecoRec> group in obj.Decor)
                    {
                        w.Write((ushort)group.Count);
                        foreach (DecoRec deco in group)
                        {
                            bool how = deco.How.Kind != RotNone;
                            w.Write(deco.Prop);
                            w.Write((byte)((deco.HasRand ? PartRand : 0) | (how ? PartRotIn : 0)));
                            WriteV3(w, deco.Pos);
                            WriteQ(w, deco.Rot);
                            WriteV3(w, deco.Scale);
                            if (deco.HasRand) WriteState(w, deco.Rand);
                            if (how) WriteRotIn(w, deco.How);
                        }
                    }
                }
            }
        }

        static Vector3 ReadV3(BinaryReader r)
        {
            return new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        }

        static Quaternion ReadQ(BinaryReader r)
        {
            return new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        }

        static void WriteV3(BinaryWriter w, Vector3 v)
        {
            w.Write(v.x);
            w.Write(v.y);
            w.Write(v.z);
        }

        static void WriteQ(BinaryWriter w, Quaternion q)
        {
            w.Write(q.x);
            w.Write(q.y);
            w.Write(q.z);
            w.Write(q.w);
        }

        static unsafe UnityEngine.Random.State ReadState(BinaryReader r)
        {
            // Fills Random.State as four 32-bit words in memory order. WriteState writes the same
            // words, so the pair restores a state exactly.
            var state = default(UnityEngine.Random.State);
            int* words = (int*)&state;
            for (int i = 0; i < 4; i++) words[i] = r.ReadInt32();
            return state;
        }

        static unsafe void WriteState(BinaryWriter w, UnityEngine.Random.State s)
        {
            int* words = (int*)&s;
            for (int i = 0; i < 4; i++) w.Write(words[i]);
        }

        /// <summary>Lesbare Kopfdatei zur Aufzeichnung.</summary>
        internal static string HeadJson(CacheFile file, int colliders)
        {
            // Builds the human-readable companion file, with hashes as 16 hex digits, statuses as
            // words, and per-area and total counts of objects and rotation inputs. ShippedProblem
            // later reads its 'content' field, which is empty when Content is 0.
            var areas = new JArray();
            foreach (AreaRec area in file.Areas)
            {
                areas.Add(new JObject
                {
                    ["index"] = area.SpecIndex,
                    ["name"] = area.Name,
                    ["status"] = area.Status == StatusReplay ? "wiedergebbar" : area.Status == StatusEmpty ? "leer" : "suchen",
                    ["reason"] = area.Reason ?? "",
                    ["objects"] = area.Objs?.Length ?? 0,
                    ["fingerprintObjects"] = area.FpObjects,
                    ["rotationInputs"] = CountRotInputs(area),
                    ["k"] = area.K.ToString("x16", CultureInfo.InvariantCulture),
                    ["result"] = area.Result.ToString("x16", CultureInfo.InvariantCulture)
                });
            }
            return new JObject
            {
                ["format"] = FormatVersion,
                ["algo"] = AlgoVersion,
                ["generation"] = 1,
                ["mapId"] = file.MapId,
                ["revision"] = file.Revision,
                ["gameBuild"] = file.GameBuild,
                ["modVersion"] = file.ModVersion,
                ["code"] = file.Code,
                ["created"] = file.Created,
                ["ks"] = file.KS.ToString("x16", CultureInfo.InvariantCulture),
                ["e"] = file.E.ToString("x16", CultureInfo.InvariantCulture),
                ["r"] = file.R.ToString("x16", CultureInfo.InvariantCulture),
                ["colliders"] = colliders,
                ["skippedItems"] = file.SkippedItems,
                ["skippedNetworked"] = file.SkippedNetworked,
                ["content"] = file.Content != 0UL ? file.Content.ToString("x16", CultureInfo.InvariantCulture) : "",
                ["areaCount"] = file.Areas.Count,
                ["objectCount"] = file.Areas.Sum(a => a.Objs?.Length ?? 0),
                ["rotationInputs"] = file.Areas.Sum(a => CountRotInputs(a)),
                ["areas"] = areas
            }.ToString(Formatting.Indented);
        }

        internal static int CountRotInputs(AreaRec area)
        {
            // Counts stored rotation inputs on the objects, on both vine ends and on every decor
            // entry.
            int count = 0;
            ObjRec[] objs = (area != null ? area.Objs : null) ?? Array.Empty<ObjRec>();
            foreach (ObjRec obj in objs)
            {
                if (obj == null) continue;
                if (obj.How.Kind != RotNone) count++;
                if (obj.Vine != null)
                    count += (obj.Vine.StartHow.Kind != RotNone ? 1 : 0) + (obj.Vine.EndHow.Kind != RotNone ? 1 : 0);
                if (obj.Decor != null)
                    foreach (List<DecoRec> group in obj.Decor)
                        foreach (DecoRec deco in group)
                            if (deco.How.Kind != RotNone) count++;
            }
            return count;
        }

        /// <summary>Schreibt die Aufzeichnung samt Kopfdatei nacheinander im Hintergrund.</summary>
        internal static void WriteInBackground(CacheFile file, int colliders, string target, string fallback, string localDirToPrune)
        {
            // Serialization and JSON building also run on the background task, so the caller must
            // not change file afterwards. The target is tried first and the fallback only if
            // writing the target threw. The local folder is pruned only after a successful write.
            lock (TailGate)
            {
                _tail = _tail.ContinueWith(_ =>
                {
                    var watch = Stopwatch.StartNew();
                    try
                    {
                        byte[] bytes = Serialize(file);
                        string head = HeadJson(file, colliders);
                        string written = null;
                        foreach (string path in new[] { target, fallback })
                        {
                            if (string.IsNullOrEmpty(path)) continue;
                            try
                            {
                                WriteAtomic(path, bytes);
                                WriteAtomic(Path.ChangeExtension(path, ".json"), Encoding.UTF8.GetBytes(head));
                                written = path;
                                break;
                            }
                            catch (Exception ex)
                            {
                                Plugin.Log.LogWarning("[Forge] Platzierungs-Cache: '" + path + "' nicht beschreibbar (" + ex.Message + ").");
                            }
                        }
                        if (written == null)
                        {
                            Plugin.Log.LogWarning("[Forge] Platzierungs-Cache: Aufzeichnung nicht gespeichert.");
                            return;
                        }
                        if (!string.IsNullOrEmpty(localDirToPrune)) Prune(localDirToPrune);
                        Plugin.Log.LogInfo("[Forge] Platzierungs-Cache gespeichert: " + written + " (" + bytes.Length / 1024 + " KB, "
                            + file.Areas.Count + " Flächen, " + file.Areas.Sum(a => a.Objs?.Length ?? 0) + " Objekte) in "
                            + watch.ElapsedMilliseconds + " ms (Hintergrund).");
                    }
                    catch (Exception ex)
                    {
                        Plugin.Log.LogError("[Forge] Platzierungs-Cache: Schreiben fehlgeschlagen: " + ex);
                    }
                }, TaskScheduler.Default);
            }
        }

        static void WriteAtomic(string path, byte[] bytes)
        {
            // Writes to path.tmp and swaps it in with File.Replace. If that throws, the old file
            // is deleted and the temp file moved; a path that does not exist yet simply receives
            // the moved file.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temp = path + ".tmp";
            File.WriteAllBytes(temp, bytes);
            if (File.Exists(path))
            {
                try
                {
                    File.Replace(temp, path, null);
                    return;
                }
                catch (Exception)
                {
                    File.Delete(path);
                }
            }
            File.Move(temp, path);
        }

        /// <summary>Behält im lokalen Ordner nur die neuesten Aufzeichnungen.</summary>
        static void Prune(string dir)
        {
            // Sorts by newest write time, ties by name, skips the first LocalKeep files and
            // deletes the rest together with their .json heads. Every failure is ignored.
            try
            {
                if (!Directory.Exists(dir)) return;
                var old = new DirectoryInfo(dir).GetFiles("*.pmfc")
                    .OrderByDescending(f => f.LastWriteTimeUtc)
                    .ThenBy(f => f.Name, StringComparer.Ordinal)
                    .ToList()
                    .Skip(LocalKeep);
                foreach (FileInfo f in old)
                {
                    try { f.Delete(); } catch { }
                    try { File.Delete(Path.ChangeExtension(f.FullName, ".json")); } catch { }
                }
            }
            catch { }
        }

        internal static void NoteManualScatter(LorviNex.Format.PeakMap map, int specIndex)
        {
            // Remembers per map id, with a null id stored as empty, which scatter indices were
            // placed by hand. Negative indices are ignored.
            if (map == null || specIndex < 0) return;
            string id = map.Id ?? "";
            HashSet<int> list;
            if (!Manual.TryGetValue(id, out list)) Manual[id] = list = new HashSet<int>();
            list.Add(specIndex);
        }

        internal static void ForgetManual(string mapId)
        {
            if (mapId != null) Manual.Remove(mapId);
        }

        internal static HashSet<int> ManualOf(string mapId)
        {
            HashSet<int> list;
            // Returns a copy so callers cannot change the stored set, or null when the map has
            // none.
            if (mapId == null || !Manual.TryGetValue(mapId, out list) || list.Count <= 0)
                return null;
            return new HashSet<int>(list);
        }

        // --- Datensätze --------------------------------------------------------------------------------------------

        internal struct RotIn
        {
            internal byte Kind;
            internal Quaternion Value;

            internal bool IsWorld
            {
                // The world kinds are the direction setters and the world rotation and Euler
                // setters; RotNone, RotLocal and RotLocalEuler are not world kinds.
                get { return Kind == RotWorld || Kind == RotWorldEuler || Kind == RotForward || Kind == RotUp || Kind == RotRight; }
            }
        }

        internal sealed class VineRec
        {
            /// <summary>
            /// From, To, Hang and Mid are the arguments of the vine build call. Start and end poses
            /// are stored only when HasStart or HasEnd is set, and their rotation inputs only when
            /// their kind is not RotNone.
            /// </summary>
            internal Vector3 From;
            internal Vector3 To;
            internal Vector3 Mid;
            internal float Hang;
            internal bool HasStart;
            internal bool HasEnd;
            internal bool Breakable;
            internal Vector3 StartPos;
            internal Vector3 EndPos;
            internal Quaternion StartRot;
            internal Quaternion EndRot;
            internal RotIn StartHow;
            internal RotIn EndHow;
        }

        internal sealed class DecoRec
        {
            internal ushort Prop;
            internal bool HasRand;
            internal UnityEngine.Random.State Rand;
            internal Vector3 Pos;
            internal Vector3 Scale;
            internal Quaternion Rot;
            internal RotIn How;
        }

        internal sealed class ObjRec
        {
            /// <summary>
            /// Flags decide which of Rand, Name, Vine and Decor are written. How is written
            /// whenever its kind is not RotNone.
            /// </summary>
            internal ushort Prop;
            internal byte Flags;
            internal Vector3 Pos;
            internal Vector3 Scale;
            internal Quaternion Rot;
            internal UnityEngine.Random.State Rand;
            internal string Name;
            internal VineRec Vine;
            internal List<List<DecoRec>> Decor;
            internal RotIn How;
        }

        internal sealed class AreaRec
        {
            /// <summary>
            /// ShippedProblem matches SpecIndex, SpecHash and Seed against the current map; Status
            /// and Reason record whether replay is possible and why not.
            /// </summary>
            internal int SpecIndex;
            internal ulong SpecHash;
            internal ulong K;
            internal ulong Result;
            internal int Seed;
            internal int FpObjects;
            internal byte Status;
            internal string Name = "";
            internal string Reason = "";
            internal ObjRec[] Objs = Array.Empty<ObjRec>();
        }

        internal sealed class CacheFile
        {
            /// <summary>
            /// Path, SkippedItems, SkippedNetworked and Content are not part of the binary layout.
            /// The last three only reach the JSON head, and Path is set by Read.
            /// </summary>
            internal ulong KS;
            internal ulong E;
            internal ulong R;
            internal uint Flags;
            internal string Path;
            internal int SkippedItems;
            internal int SkippedNetworked;
            internal ulong Content;
            internal string MapId = "";
            internal string Revision = "";
            internal string GameBuild = "";
            internal string ModVersion = "";
            internal string Code = "";
            internal string Created = "";
            internal List<AreaRec> Areas = new List<AreaRec>();
        }

        /// <summary>FNV-1a-64.</summary>
        internal static class Fnv
        {
            /// <summary>
            /// The standard FNV-1a 64-bit offset basis and prime; each byte is XORed in and then
            /// multiplied.
            /// </summary>
            internal const ulong Offset = 14695981039346656037UL;
            internal const ulong Prime = 1099511628211UL;

            internal static void MixByte(ref ulong h, byte b)
            {
                h ^= b;
                h *= Prime;
            }

            internal static void Mix(ref ulong h, string s)
            {
                // A null string mixes a lone 254. Otherwise each char goes in as two bytes, low
                // then high, followed by a 255 terminator, so null, the empty string and adjacent
                // strings stay distinct.
                if (s == null)
                {
                    MixByte(ref h, 254);
                    return;
                }
                foreach (char c in s)
                {
                    MixByte(ref h, (byte)c);
                    MixByte(ref h, (byte)(c >> 8));
                }
                MixByte(ref h, 255);
            }

            internal static void Mix(ref ulong h, int v)
            {
                // Mixes the four bytes from lowest to highest.
                for (int i = 0; i < 4; i++) MixByte(ref h, (byte)(v >> i * 8));
            }

            internal static void Mix(ref ulong h, ulong v)
            {
                for (int i = 0; i < 8; i++) MixByte(ref h, (byte)(v >> i * 8));
            }

            internal static void Mix(ref ulong h, float f)
            {
                // Mixes the bit pattern, so 0 and -0 hash differently.
                Mix(ref h, Bits(f));
            }
        }

        internal struct Captured
        {
            /// <summary>
            /// What OnSpawned stores per spawned instance: source prefab, parent and the random
            /// state from before the spawn.
            /// </summary>
            internal GameObject Prefab;
            internal Transform Parent;
            internal UnityEngine.Random.State State;
        }

        internal struct VineCall
        {
            /// <summary>
            /// Arguments of the last vine build call, as stored by OnVineBuilt.
            /// </summary>
            internal Vector3 From;
            internal Vector3 To;
            internal Vector3 Mid;
            internal float Hang;
        }
    }
}
