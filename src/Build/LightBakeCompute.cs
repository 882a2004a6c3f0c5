/*
 * Chooses a ray-tracing backend (hardware or compute) for the creator's light bake, loads the
 * compute kernels from an embedded asset bundle, and sizes a bake into passes along Z. Choose
 * combines the normalized Setting, device capabilities, kernel availability and a crash ladder
 * saved to disk into a Choice. MakePlan turns a Choice and the candidate meshes into a Plan of
 * section edges, ray count and dispatch limits. Around a bake, Arm writes an attempt marker,
 * Progress updates it per section and Disarm deletes it. A marker still present when EnsureLadder
 * next runs raises that backend's level, or marks the backend dead once MaxLevel is reached.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx.Configuration;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.UnifiedRayTracing;
using Plugin = LorviNex.Plugin;

namespace LorviNex.Build
{
    // Which raytracing backend the creator's bake uses, and the shared arithmetic (how many mesh copies
    // fit, how to cut the build into passes). A ladder that catches crashes: if a session ends without
    // the attempt's marker being taken down, the next bake (on the same backend) starts one rung higher up.
    internal static partial class LightBakeCompute
    {
        /// <summary>
        /// The four canonical setting values. Normalize maps aliases onto them, and Hardware and
        /// Compute also serve as keys in the ladder file.
        /// </summary>
        internal const string Auto = "auto", Hardware = "hardware", Compute = "compute", Off = "off";

        /// <summary>
        /// Bound lazily by EnsureConfig. It stays null until Plugin.Instance has a Config, or if
        /// Bind threw.
        /// </summary>
        private static BepInEx.Configuration.ConfigEntry<string> _setting;
        private static bool _configDone;
        /// <summary>
        /// _settingRaw is the last raw string seen. It is compared by reference, so Normalize runs
        /// again only when the config entry hands out a different string instance.
        /// </summary>
        private static string _settingRaw, _settingNorm;

        internal static string Setting
        {
            get
            {
                EnsureConfig();
                string raw = _setting?.Value;
                if (!ReferenceEquals(raw, _settingRaw))
                {
                    _settingRaw = raw;
                    // Unrecognized or null values fall back to Auto. For example " HW " trims and
                    // lowercases to "hw" and becomes Hardware, while "xyz" normalizes to null and
                    // becomes Auto.
                    _settingNorm = Normalize(raw) ?? Auto;
                }
                return _settingNorm ?? Auto;
            }
            set
            {
                EnsureConfig();
                string v = Normalize(value);
                // An unrecognized value is dropped without a message and the stored value stays as
                // it was. Nothing is stored while the entry is unbound.
                if (_setting != null && v != null) _setting.Value = v;
            }
        }

        internal static string Normalize(string value)
        {
            // Null becomes the empty string, which matches no case and yields null.
            switch ((value ?? "").Trim().ToLowerInvariant())
            {
                case Auto: return Auto;
                case Hardware: case "hw": case "dxr": return Hardware;
                case Compute: case "software": return Compute;
                case Off: case "aus": case "none": return Off;
                default: return null;
            }
        }

        private static void EnsureConfig()
        {
            // _configDone is set only once a config exists, so calls made before the plugin is up
            // retry. It is set before Bind, so a Bind that throws is not retried.
            if (_configDone) return;
            BepInEx.Configuration.ConfigFile config = Plugin.Instance != null ? Plugin.Instance.Config : null;
            if (config == null) return;   // plugin not there yet: try again on the next call
            _configDone = true;
            try
            {
                _setting = config.Bind("Light", "Backend", Auto, new BepInEx.Configuration.ConfigDescription(
                    "Womit der Ersteller-Bake rechnet: auto = Hardware-Raytracing (DXR), wenn die " +
                    "Grafikkarte es kann, sonst Compute; hardware = nur DXR; compute = Unitys Compute-" +
                    "Raytracing (jede Grafikkarte mit Compute-Shadern, langsamer, gleiches Ergebnis); off " +
                    "= aus, nie backen (das Licht kommt dann aus der Offenheit). Spieler backen nie – nur " +
                    "der Ersteller.",
                    new BepInEx.Configuration.AcceptableValueList<string>(Auto, Hardware, Compute, Off)));
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[Forge] Licht backen: [Light] Backend nicht gebunden: " + ex.Message); }
        }

        /// <summary>
        /// For hardware, the pipeline resources are returned as loaded. For compute, the nine
        /// bundled kernels overwrite the matching fields, and if the kernels are unusable this
        /// throws with KernelsReady's reason text.
        /// </summary>
        internal static RayTracingResources Resources(Kind kind)
        {
            var res = new RayTracingResources();
            // A failure to load pipeline resources is ignored here.
            try { res.LoadFromRenderPipelineResources(); } catch (Exception) { }
            if (kind != Kind.Compute) return res;
            string why;
            if (!KernelsReady(out why)) throw new InvalidOperationException(why);
            // These lookups cannot miss: LoadKernels assigns _kernels only after every KernelNames
            // entry was found, and the map is case-insensitive.
            res.geometryPoolKernels = _kernels["GeometryPoolKernels"];
            res.copyBuffer = _kernels["CopyBuffer"];
            res.copyPositions = _kernels["CopyPositions"];
            res.bitHistogram = _kernels["bit_histogram"];
            res.blockReducePart = _kernels["block_reduce_part"];
            res.blockScan = _kernels["block_scan"];
            res.buildHlbvh = _kernels["build_hlbvh"];
            res.restructureBvh = _kernels["restructure_bvh"];
            res.scatter = _kernels["scatter"];
            return res;
        }

        // ---------- kernels, bundled as an embedded asset bundle (urtkernels.bundle) ----------
        private static readonly string[] KernelNames =
        {
            "GeometryPoolKernels", "CopyBuffer", "CopyPositions", "bit_histogram", "block_reduce_part",
            "block_scan", "build_hlbvh", "restructure_bvh", "scatter"
        };

        /// <summary>
        /// _ladderLoaded makes the ladder load once per session. _armed is true between Arm and
        /// Disarm. _quitHooked keeps the quitting handler from being registered twice.
        /// </summary>
        private static bool _ladderLoaded, _armed, _quitHooked;
        private static string _crashNoteDe;
        /// <summary>
        /// Slot 0 is hardware and slot 1 is compute, throughout this class.
        /// </summary>
        private static readonly Rung[] _ladder = new Rung[2];

        /// <summary>
        /// The marker that exists only while a bake runs. The ladder file beside it exists only
        /// while some level is above 0 or some backend is dead.
        /// </summary>
        private static string AttemptPath { get { return Path.Combine(DataPaths.Cache, "lightbake.attempt"); } }
        private static string LadderPath { get { return Path.Combine(DataPaths.Cache, "lightbake.ladder"); } }
        /// <summary>
        /// The first read runs EnsureLadder, which may consume a leftover marker and rewrite the
        /// ladder file.
        /// </summary>
        internal static string CrashNoteDe { get { EnsureLadder(); return _crashNoteDe; } }

        /// <summary>
        /// Kind.None maps to level 0.
        /// </summary>
        internal static int LevelOf(Kind k)
        {
            EnsureLadder();
            switch (k)
            {
                case Kind.Hardware: return _ladder[0].Level;
                case Kind.Compute: return _ladder[1].Level;
                default: return 0;
            }
        }

        internal static bool DeadOf(Kind k)
        {
            EnsureLadder();
            // Kind.None yields false.
            return k == Kind.Hardware ? _ladder[0].Dead : k == Kind.Compute && _ladder[1].Dead;
        }

        internal static bool LadderClean { get { EnsureLadder(); return LadderCleanRaw(); } }

        /// <summary>
        /// Runs once per session. It first reads the saved levels, then handles an attempt marker
        /// left over from a session that ended mid-bake by escalating the backend named in that
        /// marker.
        /// </summary>
        private static void EnsureLadder()
        {
            if (_ladderLoaded) return;
            _ladderLoaded = true;
            try
            {
                // A missing file leaves both rungs at their defaults, level 0 and alive, which
                // matches how SaveLadder deletes the file when the ladder is clean.
                if (File.Exists(LadderPath))
                {
                    var f = Fields(File.ReadAllText(LadderPath));
                    _ladder[0] = new Rung { Level = Get(f, Hardware, 0), Dead = Get(f, "hardware.dead", 0) != 0 };
                    _ladder[1] = new Rung { Level = Get(f, Compute, 0), Dead = Get(f, "compute.dead", 0) != 0 };
                }

                if (File.Exists(AttemptPath))
                {
                    string raw = File.ReadAllText(AttemptPath);
                    var f = Fields(raw);
                    // The backend is found by substring because Fields keeps only integer values
                    // and drops "backend=compute". Any other backend text is treated as hardware.
                    int b = raw.Contains("backend=compute") ? 1 : 0;
                    int lvl = Get(f, "level", 0);
                    // "at" is the section index last written by Progress. "sections" defaults to 1
                    // if absent.
                    string where = "Abschnitt " + Get(f, "at", 0) + " von " + Get(f, "sections", 1);
                    // Example: a marker with level 5 and MaxLevel 5 marks the backend dead, while
                    // a marker with level 2 moves the backend to level 3.
                    if (lvl >= MaxLevel)
                    {
                        _ladder[b].Dead = true;
                        _crashNoteDe = "Der letzte " + (b == 0 ? "Hardware" : "Compute") +
                                       "-Bake ist selbst auf der untersten Stufe (" + where + ") nicht " +
                                       "zurückgekommen – dieses Backend backt nicht mehr, bis die Leiter " +
                                       "zurückgesetzt wird.";
                    }
                    else
                    {
                        // Math.Max keeps a higher saved level if the marker names a lower one.
                        _ladder[b].Level = Math.Max(_ladder[b].Level, lvl + 1);
                        _crashNoteDe = "Der letzte " + (b == 0 ? "Hardware" : "Compute") + "-Bake (Stufe " +
                                       lvl + ", " + Get(f, "rays", 0) + " Strahlen) ist im " + where +
                                       " nie zurückgekommen – das Spiel ist dabei abgestürzt. Nächster Bake " +
                                       "vorsichtiger: Stufe " + _ladder[b].Level + ".";
                    }
                    Plugin.Log.LogWarning("[Forge] Licht backen: " + _crashNoteDe + " (Merker " + raw.Trim() + ")");
                    // The marker is deleted before saving so the same crash is not counted again
                    // on the next load.
                    File.Delete(AttemptPath);
                    SaveLadder();
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[Forge] Licht backen: Absturz-Leiter nicht lesbar: " + ex.Message); }
        }

        /// <summary>
        /// Writes all four fields. A clean ladder deletes the file instead.
        /// </summary>
        private static void SaveLadder()
        {
            try
            {
                Directory.CreateDirectory(DataPaths.Cache);
                if (LadderCleanRaw()) { if (File.Exists(LadderPath)) File.Delete(LadderPath); return; }
                File.WriteAllText(LadderPath,
                    "hardware=" + _ladder[0].Level + ";hardware.dead=" + (_ladder[0].Dead ? 1 : 0) +
                    ";compute=" + _ladder[1].Level + ";compute.dead=" + (_ladder[1].Dead ? 1 : 0));
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[Forge] Licht backen: Leiter nicht gespeichert: " + ex.Message); }
        }

        private static bool LadderCleanRaw()
        {
            return _ladder[0].Level == 0 && _ladder[1].Level == 0 && !_ladder[0].Dead && !_ladder[1].Dead;
        }

        /// <summary>
        /// Clears both rungs, the crash note, the cached status text and the cached choice, so the
        /// next Choose and UiText recompute from scratch.
        /// </summary>
        internal static void ResetLadder()
        {
            EnsureLadder();
            // Rung is a struct, so both slots receive independent default values: level 0 and not
            // dead.
            _ladder[0] = _ladder[1] = new Rung();
            _crashNoteDe = null;
            _uiText = null;
            _chosen = null;
            SaveLadder();
            Plugin.Log.LogInfo("[Forge] Licht backen: Absturz-Leiter zurückgesetzt (beide Backends Stufe 0).");
        }

        // Written just before a pass runs and taken down when the bake ends (in any way it ends), so
        // after a hard crash the marker is still there for the next editor start to find.
        internal static void Arm(Plan p, string map)
        {
            // Set before the marker is written, so the quitting handler removes it on a normal
            // quit during a bake.
            _armed = true;
            if (!_quitHooked)
            {
                _quitHooked = true;
                // Application.quitting fires on a normal quit, so only an abrupt end leaves the
                // marker behind. The null plan means the ladder itself is not touched.
                Application.quitting += () => { if (_armed) Disarm(null, false); };
            }
            WriteAttempt(p, 0, map);
        }

        internal static void Progress(Plan p, int section, string map)
        {
            // Ignored unless armed. The marker keeps every field and only updates "at" to the
            // current section.
            if (_armed) WriteAttempt(p, section, map);
        }

        /// <summary>
        /// Writes a single "key=value;" record that Fields later parses. Only level, sections, rays
        /// and at are read back as numbers. backend is found by substring, and map and time appear
        /// only in the log line.
        /// </summary>
        private static void WriteAttempt(Plan p, int at, string map)
        {
            try
            {
                Directory.CreateDirectory(DataPaths.Cache);
                File.WriteAllText(AttemptPath,
                    "backend=" + Name(p.Kind) + ";level=" + p.Level + ";sections=" + p.Sections +
                    ";rays=" + p.Rays + ";at=" + at + ";" +
                    "map=" + map + ";time=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[Forge] Licht backen: Absturz-Merker nicht geschrieben: " + ex.Message); }
        }

        /// <summary>
        /// Only the first Disarm after Arm does anything. A successful bake revives a dead backend
        /// but leaves its level unchanged, so a crashed level is only lowered by ResetLadder.
        /// </summary>
        internal static void Disarm(Plan p, bool success)
        {
            if (!_armed) return;
            _armed = false;
            try { if (File.Exists(AttemptPath)) File.Delete(AttemptPath); }
            catch (Exception ex) { Plugin.Log.LogWarning("[Forge] Licht backen: Absturz-Merker nicht gelöscht: " + ex.Message); }
            if (success && p != null && p.Kind != Kind.None)
            {
                // Any non-hardware kind maps to the compute slot.
                int b = p.Kind == Kind.Hardware ? 0 : 1;
                if (_ladder[b].Dead)
                {
                    _ladder[b].Dead = false;
                    SaveLadder();
                }
            }
        }

        /// <summary>
        /// Parses "key=value;..." into a case-insensitive map that keeps only integer values. Parts
        /// without '=', with '=' first, or with non-numeric values are dropped, and for a repeated
        /// key the last one wins. Example: "backend=compute;level=2;at=3" gives {level:2, at:3}.
        /// </summary>
        private static Dictionary<string, int> Fields(string raw)
        {
            var d = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (string part in raw.Split(';'))
            {
                int eq = part.IndexOf('=');
                int v;
                if (eq > 0 && int.TryParse(part.Substring(eq + 1).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out v))
                    d[part.Substring(0, eq).Trim()] = v;
            }
            return d;
        }

        private static int Get(Dictionary<string, int> d, string key, int fallback)
        {
            int v;
            return d.TryGetValue(key, out v) ? v : fallback;
        }

        // Whether the compute kernels run here: present in the DLL, readable as a Unity asset bundle, and
        // supported on this device.
        internal static bool KernelsReady(out string why)
        {
            // Loading is tried once per session, and a failure is remembered just like a success.
            if (!_kernelTried) LoadKernels();
            why = null;
            if (_kernels != null) return true;
            // The codes come from Fail: 1 means the resource is missing, 2 means the bundle did
            // not load, and 4 means a kernel is unsupported on this device. Codes 3 and 5 fall to
            // the default, which shows the stored detail text.
            switch (_kernelErrorCode)
            {
                case 1: why = Loc.Tr("Compute-Kernel fehlen in dieser DLL (urtkernels.bundle).",
                    "Compute kernels are missing from this DLL (urtkernels.bundle)."); break;
                case 2: why = Loc.Tr("Compute-Kernel lassen sich nicht laden (andere Unity-Fassung als 6000.3.15f1?).",
                    "Compute kernels fail to load (Unity version other than 6000.3.15f1?)."); break;
                case 4: why = Loc.Tr("Compute-Kernel laufen nicht auf " + SystemInfo.graphicsDeviceType + ".",
                    "Compute kernels don't run on " + SystemInfo.graphicsDeviceType + "."); break;
                default: why = Loc.Tr("Compute-Kernel unvollständig: ", "Compute kernels incomplete: ") + _kernelErrorDe; break;
            }
            return false;
        }

        private static bool _kernelTried;
        private static string _kernelErrorDe;
        private static int _kernelErrorCode;

        /// <summary>
        /// Reads the embedded resource into memory, loads it as an asset bundle, and indexes its
        /// compute shaders by name. It then checks that every KernelNames entry exists and that its
        /// kernel 0 is supported. _kernels is assigned only when all checks pass.
        /// </summary>
        private static void LoadKernels()
        {
            _kernelTried = true;
            try
            {
                byte[] data;
                using (var s = typeof(LightBakeCompute).Assembly.GetManifestResourceStream("urtkernels.bundle"))
                {
                    if (s == null) { Fail(1, "urtkernels.bundle fehlt in der DLL"); return; }
                    using (var ms = new MemoryStream()) { s.CopyTo(ms); data = ms.ToArray(); }
                }
                // The bundle is kept in a static field for the rest of the session.
                _bundle = AssetBundle.LoadFromMemory(data);
                if (_bundle == null) { Fail(2, "urtkernels.bundle lädt nicht"); return; }

                var map = new Dictionary<string, ComputeShader>(StringComparer.OrdinalIgnoreCase);
                foreach (ComputeShader cs in _bundle.LoadAllAssets<ComputeShader>())
                    if (cs != null) map[cs.name] = cs;

                var missing = new List<string>();
                var useless = new List<string>();
                foreach (string name in KernelNames)
                {
                    ComputeShader cs;
                    if (!map.TryGetValue(name, out cs)) { missing.Add(name); continue; }
                    bool ok = false;
                    // Only kernel index 0 of each shader is checked, and an exception counts as
                    // unsupported.
                    try { ok = cs.IsSupported(0); } catch (Exception) { }
                    if (!ok) useless.Add(name);
                }
                // Missing kernels are reported ahead of unsupported ones.
                if (missing.Count > 0) { Fail(3, "es fehlen " + string.Join(", ", missing)); return; }
                if (useless.Count > 0)
                    Fail(4, "auf " + SystemInfo.graphicsDeviceType + " nicht lauffähig: " + string.Join(", ", useless));
                else
                {
                    _kernels = map;
                    Plugin.Log.LogInfo("[Forge] Licht backen: Compute-Kernel geladen (" + KernelNames.Length + "/" +
                        KernelNames.Length + " aus urtkernels.bundle, " + data.Length / 1024 + " KB, " +
                        SystemInfo.graphicsDeviceType + ").");
                }
            }
            catch (Exception ex) { Fail(5, ex.Message); }
        }

        /// <summary>
        /// Records the error code and detail text and clears _kernels, so KernelsReady reports
        /// false.
        /// </summary>
        private static void Fail(int code, string de)
        {
            _kernelErrorCode = code;
            _kernelErrorDe = de;
            _kernels = null;
            Plugin.Log.LogWarning("[Forge] Licht backen: Compute-Kernel nicht nutzbar – " + de + ".");
        }

        /// <summary>
        /// A per-frame cache for calls that pass no explicit want. The value -1 never matches a
        /// real frame count.
        /// </summary>
        private static int _chosenFrame = -1;
        private static Choice _chosen;

        internal static Choice Choose(string want = null)
        {
            // An explicit want always recomputes and never overwrites the cache, so a one-off
            // query does not change what the per-frame status shows.
            if (want == null && _chosenFrame == Time.frameCount && _chosen != null) return _chosen;
            Choice c = ChooseNow(want);
            if (want == null)
            {
                _chosen = c;
                _chosenFrame = Time.frameCount;
            }
            return c;
        }

        // The backend the setting (or an explicit want) leads to on this device: hardware needs DXR,
        // compute needs the bundled kernels; a dead backend stays off; auto prefers hardware.
        private static Choice ChooseNow(string want)
        {
            // A want that does not normalize falls back to the configured Setting.
            string w = Normalize(want) ?? Setting;
            var c = new Choice { Want = w, Kind = Kind.None };
            if (w == Off)
            {
                c.WhyNot = Loc.Tr("Backen ist ausgeschaltet ([Light] Backend = off) – das Licht kommt aus der Offenheit.",
                    "Baking is switched off ([Light] Backend = off) – lighting comes from openness.");
                return c;
            }
            string hwWhy = null, csWhy = null;
            // Both flags are required for hardware. The dead check runs only on cards that pass
            // them, so the reason shown is the first one that applies.
            bool hw = SystemInfo.supportsRayTracing && SystemInfo.supportsRayTracingShaders;
            if (!hw) hwWhy = Loc.Tr("Die Grafikkarte kann kein Hardware-Raytracing (DXR).", "The graphics card has no hardware ray tracing (DXR).");
            else if (DeadOf(Kind.Hardware)) { hw = false; hwWhy = DeadText("Hardware"); }
            // KernelsReady, and with it the bundle load, runs only on devices that report compute
            // shader support.
            bool cs = SystemInfo.supportsComputeShaders;
            if (!cs) csWhy = Loc.Tr("Die Grafikkarte kann keine Compute-Shader.", "The graphics card has no compute shaders.");
            else if (!KernelsReady(out string why)) { cs = false; csWhy = why; }
            else if (DeadOf(Kind.Compute)) { cs = false; csWhy = DeadText("Compute"); }

            // An explicit hardware or compute want never falls back to the other backend. Auto
            // tries hardware first, then compute, and when both fail WhyNot joins the two reasons.
            if (w == Hardware) { if (hw) c.Kind = Kind.Hardware; else c.WhyNot = hwWhy; }
            else if (w == Compute) { if (cs) c.Kind = Kind.Compute; else c.WhyNot = csWhy; }
            else if (hw) c.Kind = Kind.Hardware;
            else if (cs) c.Kind = Kind.Compute;
            else c.WhyNot = hwWhy + " " + csWhy;

            if (c.Kind == Kind.Hardware)
            {
                // A card outside the tested kind bakes in small passes.
                c.NoteDe = HardwareRiskDe();
                // Careful is set only when HardwareRiskDe gave a reason, and MakePlan then uses
                // the smaller careful dispatch limit.
                c.Careful = c.NoteDe != null;
            }
            if (c.Kind != Kind.None)
            {
                // The level comes from the ladder for the chosen kind only. When nothing is
                // chosen, Level stays 0.
                c.Level = LevelOf(c.Kind);
                // The crash note is appended whichever backend it concerns.
                if (CrashNoteDe != null) c.NoteDe = c.NoteDe == null ? CrashNoteDe : c.NoteDe + "; " + CrashNoteDe;
            }
            return c;
        }

        private static string DeadText(String backend)
        {
            // The English text lowercases the backend name, while the German text uses it as
            // given.
            return Loc.Tr(
                backend + "-Bake ist zuletzt selbst auf der vorsichtigsten Stufe abgestürzt und bleibt aus. " +
                "Leiter zurücksetzen (Karte › Offenheit / Licht) oder anderes Backend wählen.",
                "The " + backend.ToLowerInvariant() + " bake crashed even on its most careful level and " +
                "stays off. Reset the ladder (Map › Openness / Lighting) or pick another backend.");
        }

        /// <summary>
        /// Returns a German reason text when hardware baking looks risky on this card, or null. The
        /// checks run in order: vendor ID, reported memory, memory below 7500 MB, and "GTX" in the
        /// device name.
        /// </summary>
        internal static string HardwareRiskDe()
        {
            if (SystemInfo.graphicsDeviceVendorID != 0x10DE)
                return "nicht NVIDIA (eine RX 6700 XT hing beim Bake am Stück)";
            int mem = SystemInfo.graphicsMemorySize;
            if (mem <= 0) return "die Grafikkarte meldet keinen Speicher";
            // The text speaks of 8 GB but the threshold is 7500 MB, so a card reporting 7900 MB
            // passes.
            if (mem < 7500) return "weniger als 8 GB Grafikspeicher";
            if ((SystemInfo.graphicsDeviceName ?? "").IndexOf("GTX", StringComparison.OrdinalIgnoreCase) >= 0)
                return "GTX-Karte, Raytracing ohne RT-Kerne";
            return null;
        }

        /// <summary>
        /// The result of ChooseNow. When Kind is None, WhyNot holds the reason and Level stays 0.
        /// </summary>
        internal sealed class Choice
        {
            internal Kind Kind;
            internal string Want;      // what Setting asks for (auto / hardware / compute / off)
            /// <summary>
            /// Can be true only for hardware.
            /// </summary>
            internal bool Careful;
            /// <summary>
            /// Joins the hardware risk text and the crash note with "; ", whichever of them are
            /// present.
            /// </summary>
            internal string NoteDe;
            internal int Level;
            internal string WhyNot;
        }

        internal static string Name(Kind k)
        {
            switch (k)
            {
                case Kind.Hardware: return Hardware;
                case Kind.Compute: return Compute;
                default: return Off;
            }
        }

        /// <summary>
        /// Built by MakePlan, then read by the bake and by Arm, Progress, Disarm, Remember and
        /// DescribeDe.
        /// </summary>
        internal sealed class Plan
        {
            internal Kind Kind;
            internal bool Careful;
            internal int Level;        // ladder level, 0 .. MaxLevel
            internal int Rays;         // halved per level, never below FewestRays
            internal int[] Edges;      // Sections + 1 cut positions, in the bake axis' voxel cells
            /// <summary>
            /// Extra metres added on both sides of each section's range when selecting meshes. It
            /// is 0 when there is a single section.
            /// </summary>
            internal float Border;
            /// <summary>
            /// SectionBounds, Overlaps and DescribeDe treat 0 as X and every other value as Z.
            /// MakePlan always sets 2.
            /// </summary>
            internal int Axis = 2;
            internal long NeedMb;      // memory for ALL candidate meshes at once, no matter how they're cut
            internal long BudgetMb;    // what is allowed: this share of the graphics memory
            /// <summary>
            /// The largest per-section estimate, counting each unique mesh overlapping that
            /// section's bordered range once.
            /// </summary>
            internal long MostSectionMb;
            internal long Tris, Verts;
            internal int Unique;
            internal long MaxDispatchVoxels;   // no pass may light up more than this
            internal float TargetSeconds;      // what a compute pass is meant to take
            /// <summary>
            /// Edges must be set before this is read.
            /// </summary>
            internal int Sections { get { return Edges.Length - 1; } }
        }

        internal sealed class LastBake
        {
            internal string Kind, PlanDe, When;
            internal int Sections, Level, Rays, Dispatches;
            internal double Seconds, Slowest; // seconds over everything, and the slowest single pass
        }

        /// <summary>
        /// Null until the first Remember.
        /// </summary>
        internal static LastBake Last { get; private set; }

        // 0 = use the formula, otherwise a minimum number of passes for the next bake -- does not change
        // the ladder. Consumed by MakePlan, so one test bake only.
        internal static int TestSections;

        // Called right after a bake with the actual outcome rather than the estimate.
        internal static void Remember(Plan p, int dispatches, double seconds, double slowest)
        {
            if (p == null) return;
            Last = new LastBake
            {
                Kind = Name(p.Kind),
                PlanDe = DescribeDe(p),
                When = DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture),
                Sections = p.Sections,
                Level = p.Level,
                Rays = p.Rays,
                Dispatches = dispatches,
                Seconds = seconds,
                Slowest = slowest,
            };
        }

        /// <summary>
        /// Builds a one-line German summary. The dispatch limit is shown in whole thousands, so
        /// 1,048,576 becomes "1048 Tsd.". The target time is added only for compute, so 0.12 s
        /// becomes "120 ms".
        /// </summary>
        internal static string DescribeDe(Plan p)
        {
            var sb = new StringBuilder();
            sb.Append(p.Kind == Kind.Compute ? "Compute" : "Hardware");
            if (p.Careful) sb.Append(" (vorsichtig)");
            sb.Append(", Stufe " + p.Level + ", " + p.Rays + " Strahlen, " +
                      p.Unique + " Meshes / " + p.Tris.ToString("N0") + " Dreiecke ≈ " +
                      p.NeedMb + " MB (Budget " + p.BudgetMb + " MB)");
            if (p.Sections > 1)
                sb.Append(", " + p.Sections + " Abschnitte entlang " + (p.Axis == 0 ? "X" : "Z") +
                          " mit " + p.Border.ToString("0", CultureInfo.InvariantCulture) +
                          " m Rand, größter " + p.MostSectionMb + " MB");
            sb.Append(", Dispatch ≤ " + (p.MaxDispatchVoxels / 1000) + " Tsd. Voxel");
            if (p.Kind == Kind.Compute)
                sb.Append(" und ≈ " + (p.TargetSeconds * 1000f).ToString("0", CultureInfo.InvariantCulture) + " ms");
            return sb.ToString();
        }

        /// <summary>
        /// Keyed by Unity instance ID and kept until ResetMeshCheck.
        /// </summary>
        private static readonly Dictionary<int, bool> _vertexBuffers = new Dictionary<int, bool>();

        internal static void ResetMeshCheck()
        {
            _vertexBuffers.Clear();
        }

        // Whether a mesh has a position vertex buffer on the GPU; remembered per mesh until ResetMeshCheck.
        internal static bool HasVertexBuffer(Mesh mesh)
        {
            // A null mesh returns false and is not cached.
            if (mesh == null) return false;
            int id = mesh.GetInstanceID();
            bool has;
            if (_vertexBuffers.TryGetValue(id, out has)) return has;
            has = false;
            try
            {
                if (mesh.vertexCount > 0)
                {
                    // The result is -1 when the mesh has no position attribute, which leaves the
                    // answer false.
                    int stream = mesh.GetVertexAttributeStream(VertexAttribute.Position);
                    if (stream >= 0)
                        using (GraphicsBuffer buffer = mesh.GetVertexBuffer(stream)) has = buffer != null;
                }
            }
            catch (Exception) { has = false; }
            // False results, including those from exceptions, are cached too, so each mesh is
            // probed at most once until ResetMeshCheck.
            _vertexBuffers[id] = has;
            return has;
        }

        // ------------------------------------------------------------------ sizes (arithmetic, testable)

        internal struct Cand
        {
            internal Mesh Mesh;
            internal int Sub;
            /// <summary>
            /// Min and Max are read only on the bake axis (x or z), by Overlaps and Split.
            /// </summary>
            internal Matrix4x4 Matrix;
            internal Vector3 Min, Max;
            /// <summary>
            /// Candidates sharing a Key are counted once by CountUnique, however many copies exist.
            /// </summary>
            internal long Key;
            internal int Tris, Verts;
        }

        /// <summary>
        /// Sums counts for the first candidate of each Key that passes take, and a null take
        /// accepts all candidates. Example: three candidates with Key 7 and 100 triangles each give
        /// unique 1 and tris 100.
        /// </summary>
        private static void CountUnique(List<Cand> cands, Func<Cand, bool> take, out long tris, out long verts, out int unique)
        {
            tris = 0; verts = 0; unique = 0;
            var seen = new HashSet<long>();
            foreach (Cand c in cands)
            {
                if (take != null && !take(c)) continue;
                if (!seen.Add(c.Key)) continue;
                unique++;
                tris += c.Tris;
                verts += c.Verts;
            }
        }

        // What the geometry occupies in the acceleration structure, roughly, rounded up to MB.
        internal const long BytesPerTriangle = 84, BytesPerVertex = 12;
        /// <summary>
        /// Structure bytes per triangle, used only against MostBvhBytes when MakePlan works out the
        /// minimum section count.
        /// </summary>
        internal const long BvhPerTriangle = 64;
        /// <summary>
        /// Example: 8192 MB of graphics memory gives a budget of (long)(8192 × 0.33) = 2703 MB.
        /// </summary>
        private const float Share = 0.33f;       // share of the graphics memory a bake may use
        /// <summary>
        /// 1536 MiB, used as a per-section ceiling for BVH bytes.
        /// </summary>
        const long MostBvhBytes = 1536L << 20;   // 1.5 GB of structure per section
        internal const int MostSections = 32;
        internal const int FewestRays = 16;
        /// <summary>
        /// A marker found at this level marks the backend dead, and MakePlan clamps levels to it.
        /// </summary>
        internal const int MaxLevel = 5;

        const long ComputeDispatchVoxels = 3_000_000;
        /// <summary>
        /// Hardware allows 1,048,576 voxels per dispatch, and the careful limit is 262,144.
        /// </summary>
        const long HardwareDispatchVoxels = 1 << 20, CarefulDispatchVoxels = 64 * 64 * 64;
        /// <summary>
        /// The target seconds per compute pass at level 0, halved for each level above it.
        /// </summary>
        const float ComputeSeconds = 0.12f;

        /// <summary>
        /// Example: origin.z 0, spacing 2, Edges[i] 40, Edges[i+1] 80, Border 150 give lo = 80 −
        /// 150 = −70 and hi = 160 + 150 = 310. A single section is unbounded.
        /// </summary>
        internal static void SectionBounds(Plan p, int i, Vector3 origin, float spacing, out float lo, out float hi)
        {
            float o = p.Axis == 0 ? origin.x : origin.z;
            lo = o + p.Edges[i] * spacing - p.Border;
            hi = o + p.Edges[i + 1] * spacing + p.Border;
            if (p.Sections == 1) { lo = float.NegativeInfinity; hi = float.PositiveInfinity; }
        }

        /// <summary>
        /// The check is inclusive, so bounds 10..20 overlap a range starting at 20.
        /// </summary>
        internal static bool Overlaps(in Cand c, int axis, float lo, float hi)
        {
            float mn = axis == 0 ? c.Min.x : c.Min.z, mx = axis == 0 ? c.Max.x : c.Max.z;
            return mx >= lo && mn <= hi;
        }

        /// <summary>
        /// Works out ray count, section cuts and dispatch limits. The section count starts from
        /// memory and structure needs, doubles per level, and then grows one at a time until the
        /// largest section fits the budget or a cap is hit.
        /// </summary>
        internal static Plan MakePlan(Choice choice, List<Cand> cands, int3 res, Vector3 origin, float spacing, int rays,
                                      float minBorder = 0f)
        {
            var p = new Plan { Kind = choice.Kind, Careful = choice.Careful, Level = Mathf.Clamp(choice.Level, 0, MaxLevel) };
            // Rays halve per level but never drop below min(rays, FewestRays). With 256 rays,
            // level 3 gives max(16, 32) = 32 and level 5 gives max(16, 8) = 16. A request of 8
            // stays 8.
            p.Rays = Mathf.Max(Mathf.Min(rays, FewestRays), rays >> p.Level);
            CountUnique(cands, null, out p.Tris, out p.Verts, out p.Unique);
            p.NeedMb = Mb(p.Tris, p.Verts);

            // When the device reports no graphics memory, 2048 MB is assumed.
            int gMb = SystemInfo.graphicsMemorySize; p.BudgetMb = (long)((gMb > 0 ? gMb : 2048) * Share);
            p.Axis = 2;
            // The length is the grid's cell count along Z, the only axis cut here.
            int length = res.z;
            // Fewest sections that satisfy both the memory budget and the structure ceiling, doubled per
            // level, at least TestSections, at most MostSections and one per 8 cells.
            int min = (int)Math.Max(1, (p.NeedMb + p.BudgetMb - 1) / Math.Max(1, p.BudgetMb));
            // 30M triangles × 64 bytes = 1.92e9, against a ceiling of 1,610,612,736, gives at
            // least 2 sections.
            min = Math.Max(min, (int)((p.Tris * BvhPerTriangle + MostBvhBytes - 1) / MostBvhBytes));
            int testMin = TestSections; TestSections = 0;
            // Example: min 3 at level 2 gives 12, capped at min(32, length / 8). With length 200
            // the cap is 25, so 12 stands. Any length below 16 forces 1.
            int sections = Mathf.Clamp(Math.Max(min << p.Level, testMin), 1,
                                       Mathf.Min(MostSections, Mathf.Max(1, length / 8)));
            if (testMin > 0)
                Plugin.Log.LogInfo("[Forge] Licht backen: Test – mindestens " + testMin + " Abschnitte erzwungen.");
            while (true)
            {
                p.Edges = Split(cands, sections, p.Axis, length, origin, spacing);
                // The border is a quarter of a section's length in metres, clamped to 150–300 and
                // raised to minBorder. For 400 cells at 2 m in 4 sections, 800 / 4 × 0.25 = 50,
                // which clamps to 150.
                p.Border = sections > 1 ? Mathf.Max(minBorder, Mathf.Clamp(length * spacing / sections * 0.25f,
                                          150f, 300f)) : 0f;
                p.MostSectionMb = 0;
                for (int i = 0; i < p.Sections; i++)
                {
                    float lo, hi;
                    SectionBounds(p, i, origin, spacing, out lo, out hi);
                    int axis = p.Axis;
                    long t, v; int u;
                    // The lambda captures per-iteration copies of axis, lo and hi.
                    CountUnique(cands, c => Overlaps(in c, axis, lo, hi), out t, out v, out u);
                    p.MostSectionMb = Math.Max(p.MostSectionMb, Mb(t, v));
                }
                // Stops at the first count where the largest section fits the budget, or at
                // MostSections, or at one section per 8 cells.
                if (p.Sections == 1 || p.MostSectionMb <= p.BudgetMb || sections >= MostSections || sections >= length / 8)
                    break;
                sections++;   // cut smaller along the same axis
            }

            long dispatch = p.Kind == Kind.Compute ? ComputeDispatchVoxels
                          : p.Careful ? CarefulDispatchVoxels : HardwareDispatchVoxels;
            if (p.Kind == Kind.Compute)   // software shaders are the slow ones
            {
                // Compute caps voxels at 15% of graphics memory divided by 256, with a floor of
                // 65,536. For 2048 MB, 307 MB gives 321,912,832 / 256 = 1,257,472, which beats
                // 3,000,000. For 8192 MB the 3,000,000 limit stays.
                long byMemory = (long)((gMb > 0 ? gMb : 2048) * 0.15f) << 20;
                dispatch = Math.Min(dispatch, Math.Max(65536L, byMemory / 256));
            }
            // Halved per level with a floor of 4096. Hardware at level 2 gets 1,048,576 >> 2 =
            // 262,144.
            p.MaxDispatchVoxels = Math.Max(4096, dispatch >> p.Level);
            // At level 3, 0.12 / 8 = 0.015 is raised to the 0.02 floor.
            p.TargetSeconds = Mathf.Max(0.02f, ComputeSeconds / (1 << p.Level));
            return p;
        }

        // Cuts at equal work, not at equal length: every mesh spreads its triangle count over the bins it
        // covers, each bin also gets a floor of the average, and the cuts fall where the running sum
        // reaches each section's share.
        private static int[] Split(List<Cand> cands, int sections, int axis, int length, Vector3 origin, float spacing)
        {
            // cuts[0] stays 0 and the last entry is the full length, so there are sections + 1
            // edges.
            var cuts = new int[sections + 1];
            cuts[sections] = length;
            if (sections == 1) return cuts;

            const int bins = 96;
            var weight = new double[bins];
            // The world size is at least 1 m, which keeps the bin division finite.
            float o = axis == 0 ? origin.x : origin.z, size = Mathf.Max(1f, length * spacing);
            foreach (Cand c in cands)
            {
                float mn = axis == 0 ? c.Min.x : c.Min.z, mx = axis == 0 ? c.Max.x : c.Max.z;
                // Bins are clamped, so meshes beyond the grid add their weight to the edge bins.
                int a = Mathf.Clamp(Mathf.FloorToInt((mn - o) / size * bins), 0, bins - 1);
                int b = Mathf.Clamp(Mathf.FloorToInt((mx - o) / size * bins), 0, bins - 1);
                // Example: 960 triangles spanning bins 10..19 add 96 to each of those bins.
                double share = (double)c.Tris / (b - a + 1);
                for (int i = a; i <= b; i++) weight[i] += share;
            }

            double occupiedTotal = 0;
            foreach (double w in weight) occupiedTotal += w;
            // The floor is at least 1, so empty stretches still take some share and the total is
            // never zero.
            double floor = Math.Max(1, occupiedTotal / bins);
            double total = 0;
            for (int i = 0; i < bins; i++) { weight[i] += floor; total += weight[i]; }

            double seen = 0; int next = 1;
            for (int i = 0; i < bins && next < sections; i++)
            {
                seen += weight[i];
                // A cut falls at the end of bin i once the running sum reaches next/sections of
                // the total. With 4 sections, cuts land where the sum first reaches 1/4, 1/2 and
                // 3/4 of it.
                while (next < sections && seen * sections >= total * next)
                {
                    // The bin end is converted to cells. With length 200 and bin 47, 200 × 48 / 96
                    // = 100.
                    int cut = (int)((long)length * (i + 1) / bins);
                    // The clamp keeps the cuts strictly increasing and leaves at least one cell
                    // for each remaining section.
                    cuts[next] = Mathf.Clamp(cut, cuts[next - 1] + 1, length - (sections - next));
                    next++;
                }
            }
            // Places any cuts the bin loop did not reach, one cell after the previous cut but
            // within the same upper clamp.
            while (next < sections)
            {
                cuts[next] = Mathf.Clamp(cuts[next - 1] + 1, cuts[next - 1] + 1, length - (sections - next));
                next++;
            }
            return cuts;
        }

        /// <summary>
        /// Rounds up to whole MiB. 1M triangles and 600k vertices come to 91,200,000 bytes, which
        /// rounds to 87 MB.
        /// </summary>
        private static long Mb(long tris, long verts) { return (tris * BytesPerTriangle + verts * BytesPerVertex + (1 << 20) - 1) >> 20; }

        private static AssetBundle _bundle;
        /// <summary>
        /// Set only by LoadKernels, to the full map on success or null through Fail.
        /// </summary>
        private static Dictionary<string, ComputeShader> _kernels;

        // ------------------------------------------------------------------ status line

        private static int _uiSig = -1, _uiLoc = -1;
        private static string _uiText, _uiWant;
        /// <summary>
        /// Called every frame. It rebuilds the text only when the signature, Loc.Version or the
        /// Want reference changes.
        /// </summary>
        internal static string UiText()
        {
            Choice c = Choose();
            // Cheap signature and render once: this is called every frame.
            int sig = (((int)c.Kind * 2 + (c.Careful ? 1 : 0)) * 8 + c.Level) * 8 + (c.Want?.Length ?? 0);
            sig = sig * 4 + (_ladder[0].Dead ? 2 : 0) + (_ladder[1].Dead ? 1 : 0);
            if (_uiText != null && sig == _uiSig && _uiLoc == Loc.Version && ReferenceEquals(c.Want, _uiWant))
                return _uiText;
            _uiSig = sig; _uiLoc = Loc.Version; _uiWant = c.Want;
            string what;
            switch (c.Kind)
            {
                case Kind.Hardware: what = Loc.Tr("Hardware (DXR)", "Hardware (DXR)") + (c.Careful ? Loc.Tr(", vorsichtig", ", careful") : ""); break;
                case Kind.Compute: what = Loc.Tr("Compute (ohne DXR)", "Compute (no DXR)"); break;
                default: what = Loc.Tr("keins", "none"); break;
            }
            _uiText = what;
            // The chosen setting is mentioned only when it differs from auto.
            if (c.Want != Auto) _uiText += Loc.Tr(" · eingestellt: " + c.Want, " · set: " + c.Want);
            if (c.Level > 0) _uiText += Loc.Tr(" · Stufe " + c.Level + " nach Absturz", " · level " + c.Level + " after a crash");
            return _uiText;
        }

        /// <summary>
        /// The numeric values feed the UiText signature, with None at 0.
        /// </summary>
        internal enum Kind
        {
            None,
            Hardware,
            Compute
        }

        /// <summary>
        /// The default value means level 0 and alive, which is also the clean state SaveLadder
        /// treats as needing no file.
        /// </summary>
        private struct Rung
        {
            internal int Level;
            internal bool Dead;
        }
    }
}
