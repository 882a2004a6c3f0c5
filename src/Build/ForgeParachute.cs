using System.Collections.Generic;
using Photon.Pun;
using LorviNex.Generation;
using LorviNex.Net;
using UnityEngine;
using UnityEngine.SceneManagement;
using LorviNex.Format;

namespace LorviNex.Build
{
    /// <summary>Abwurfkiste: wartet Spec.Delay (+ Offset) unsichtbar in Spec.Height über dem Boden, sinkt
    /// dann mit Spec.Speed herab, auf Wunsch am Fallschirm, und landet auf Ground.</summary>
    internal sealed class ForgeParachute : MonoBehaviour
    {
        internal DropSpec Spec;
        internal Vector3 Ground;
        internal float Offset;

        private GameObject _chute;
        private Rigidbody _body;
        private bool _wasKinematic;
        private bool _landed;
        /// <summary>Sobald die Runuhr einmal lief, zählt nur noch sie.</summary>
        private bool _runClock;
        private bool _initialized;

        private static int _readyScene;
        private static float _readyAt = -1f;
        private static int _readyFrame = -1;
        /// <summary>
        /// One shared value per frame: every crate reads the same time, so crates with the same
        /// delay fall in step.
        /// </summary>
        private static float _sinceReady;

        /// <summary>Zeit seit Runstart; solange die Runuhr noch nicht läuft, die Zeit seit Ende der
        /// Wartephase (SinceReady).</summary>
        private float Clock()
        {
            var t = RunManager.Instance != null ? RunManager.Instance.TimeSinceRunStarted : 0f;
            // Run time below 0.05 s counts as "not yet started".
            if (t > 0.05f)
                _runClock = true;
            return _runClock ? t : SinceReady();
        }

        /// <summary>Sekunden seit Ende der Wartephase in der aktiven Szene; einmal pro Frame berechnet
        /// und von allen Kisten geteilt.</summary>
        private static float SinceReady()
        {
            int frame = Time.frameCount;
            if (_readyFrame == frame) return _sinceReady;
            _readyFrame = frame;
            int scene = (int)SceneManager.GetActiveScene().handle;
            // A new active scene drops the old start mark, so the countdown starts again there.
            if (scene != _readyScene) { _readyScene = scene; _readyAt = -1f; }
            if (LevelWaiting())
            {
                // Solange gewartet wird, steht die Uhr auf null.
                _readyAt = -1f;
                _sinceReady = 0f;
                return 0f;
            }
            // The end of waiting is marked the first time this runs after waiting stops.
            if (_readyAt < 0f) _readyAt = Time.timeSinceLevelLoad;
            return _sinceReady = Time.timeSinceLevelLoad - _readyAt;
        }

        /// <summary>Wartet, solange gebaut oder geladen wird oder der Raum noch in der Ladephase ist.</summary>
        private static bool LevelWaiting()
        {
            if (RuntimeGenerator.InBuild || ForgeLoad.Busy || ForgeLoad.HoldSpawn) return true;
            // Offline or outside a room there is no loading phase to wait for.
            if (PhotonNetwork.OfflineMode || !PhotonNetwork.InRoom) return false;
            var room = SessionState.Room;
            return room != null && room.IsPmf && room.Phase == SessionPhase.Loading;
        }

        private void Start()
        {
            if (RuntimeGenerator.InBuild) return;
            Init();
            Apply();
        }

        private void LateUpdate()
        {
            if (RuntimeGenerator.InBuild) return;
            // Init may not have run in Start if a build was in progress then, so LateUpdate
            // catches up.
            if (!_initialized) Init(); // Start kam nie dran
            Apply();
        }

        private void Init()
        {
            _initialized = true;
            // Während des Falls kinematisch; beim Landen zurück auf den alten Stand.
            _body = GetComponent<Rigidbody>();
            // Kinematic while falling so physics does not fight the set position; Land restores
            // the original setting.
            if (_body != null) { _wasKinematic = _body.isKinematic; _body.isKinematic = true; }
            if (Spec != null && Spec.Chute) _chute = Chutes.Attach(transform, Spec.ChuteScale);
        }

        private void Apply()
        {
            if (Spec == null || _landed) return;
            // While motion is paused, the crate sits at its landing spot with the parachute
            // hidden.
            if (ForgeMotion.Paused) { transform.position = Ground; if (_chute != null) _chute.SetActive(false); return; }
            // Height and speed have lower limits so that a zero or negative value cannot make the
            // crate never fall or land at once.
            float h = Mathf.Max(1f, Spec.Height);
            float spd = Mathf.Max(0.5f, Spec.Speed);
            // With Delay 3, Offset 1 and a clock of 5, t = 1; the height is h - t*spd, so 20 m at
            // 5 m/s lands after 4 s of falling.
            float t = Clock() - (Spec.Delay + Offset);
            if (t <= 0f)
            {
                // Wartet oben, unsichtbar und ohne Schirm.
                transform.position = Ground + Vector3.up * h;
                if (_chute != null) _chute.SetActive(false);
                SetVisible(false);
                return;
            }
            SetVisible(true);
            if (_chute != null && !_chute.activeSelf) _chute.SetActive(true); // erst im Flug
            float y = h - t * spd;
            if (y > 0f) transform.position = Ground + Vector3.up * y;
            else Land();
        }

        private void Land()
        {
            _landed = true;
            transform.position = Ground;
            if (_body != null) _body.isKinematic = _wasKinematic;
            if (_chute != null) Chutes.Fold(_chute);
            // Disabling the component stops LateUpdate, so once landed the crate is never moved
            // again.
            enabled = false;
        }

        private readonly List<Renderer> _rendererBuf = new List<Renderer>();
        private readonly List<Collider> _colliderBuf = new List<Collider>();
        private void SetVisible(bool on)
        {
            GetComponentsInChildren(true, _rendererBuf);
            foreach (var r in _rendererBuf)
                if (_chute == null || !r.transform.IsChildOf(_chute.transform)) r.enabled = on;
            GetComponentsInChildren(true, _colliderBuf);
            foreach (var c in _colliderBuf)
                if (!c.isTrigger && (_chute == null || !c.transform.IsChildOf(_chute.transform))) c.enabled = on;
        }
    }

    /// <summary>Fallschirm über einer Abwurfkiste. Vorlage: der Parachute im Charakter-Prefab
    /// (Resources "Character"), sonst der Gegenstand „Parachute", sonst ein Parachute in der Szene.
    /// Landen spielt „Die" ab und räumt den Schirm danach ab.</summary>
    internal static class Chutes
    {
        /// <summary>Die gefundene Vorlage, oder null, wenn nichts da ist.</summary>
        private static GameObject _template;
        private static bool _searched;

        private static GameObject Template()
        {
            if (_template != null) return _template;
            // ReferenceEquals tells "never found" from a destroyed template, which compares equal
            // to null in Unity and is searched for again.
            if (_searched && ReferenceEquals(_template, null)) return null; // nichts da – nicht jedes Mal neu suchen
            _searched = true;
            _template = null;
            string via = null; // nur für die Diagnose: woher die Vorlage kam
            // 1) Schirm aus dem Charakter-Prefab
            var characterPrefab = Resources.Load<GameObject>("Character");
            var prefabParachute = characterPrefab != null ? characterPrefab.GetComponentInChildren<Parachute>(true) : null;
            if (prefabParachute != null) { _template = prefabParachute.gameObject; via = "Kuppel aus dem Charakter-Prefab"; }
            // 2) Gegenstand „Parachute" aus dem Katalog
            if (_template == null && ItemCatalog.TryGet("Parachute", out var itemTemplate) && itemTemplate != null)
            { _template = itemTemplate; via = "Gegenstand AUTO-PARACHUTE"; }
            // 3) sonst ein Schirm in der Szene
            if (_template == null)
                foreach (var p in Object.FindObjectsByType<Parachute>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                {
                    if (p != null) { _template = p.gameObject; via = "Kuppel eines Charakters in der Szene"; break; }
                }
            if (_template == null) Plugin.Log.LogWarning("[Forge] Abwurf: kein Fallschirm gefunden – Kisten sinken ohne Schirm.");
            else Plugin.Trace("[Forge] Abwurf: Schirm-Vorlage = " + via + ".");
            return _template;
        }

        /// <summary>Instanz des Schirms über der Kiste; null ohne Vorlage (dann fällt die Kiste ohne Schirm).</summary>
        internal static GameObject Attach(Transform box, float scale)
        {
            var template = Template();
            if (template == null) return null;
            // Created inactive so that no parachute scripts run before they are stripped.
            var b = Measure(box.gameObject);
            var chute = NetViews.InstantiateInactive(template, box);
            chute.name = "Forge_Fallschirm";
            NetViews.StripNetworking(chute);
            // Nur Optik behalten: keine Scripts, keine Physik.
            NetViews.RemoveAll(chute, (Component c) => c is MonoBehaviour || c is Rigidbody || c is Joint);

            // Parachute colliders would otherwise push against or carry the crate they are
            // attached to.
            foreach (var col in chute.GetComponentsInChildren<Collider>(true)) col.enabled = false;
            float size = Mathf.Max(1f, Mathf.Max(b.size.x, b.size.z));
            // Über der Kiste, nach ihrer Breite skaliert.
            chute.transform.localPosition = Vector3.up * (b.size.y * 0.5f + size * 0.9f);
            chute.transform.localRotation = Quaternion.identity;
            chute.transform.localScale = Vector3.one * Mathf.Max(0.1f, scale) * size * 0.5f;
            chute.SetActive(true);
            // Geöffnet zeigen.
            var anim = chute.GetComponentInChildren<Animator>(true);
            // Normalised time 1 jumps straight to the end of "Open", so the canopy shows fully
            // open.
            if (anim != null) { anim.enabled = true; anim.Play("Open", 0, 1f); }
            return chute;
        }

        internal static void Fold(GameObject chute)
        {
            if (chute == null) return;
            var anim = chute.GetComponentInChildren<Animator>(true);
            if (anim != null) anim.SetTrigger("Die");
            // The delay gives "Die" time to play before the object is removed.
            Object.Destroy(chute, 2.5f);
        }

        private static Bounds Measure(GameObject go)
        {
            // With no mesh renderer the result is a 1 m cube at the crate, so the parachute size
            // still comes out as 1.
            bool first = false;
            var bounds = new Bounds(go.transform.position, Vector3.one);
            foreach (var mr in go.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (!first) { bounds = mr.bounds; first = true; }
                else bounds.Encapsulate(mr.bounds);
            }
            return bounds;
        }
    }
}
