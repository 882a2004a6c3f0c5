/*
 * Draws a small health bar above each other remote player in team PvP, with health tracked in
 * Update and painted through IMGUI in OnGUI. Both share the _tracks dictionary, keyed by Photon
 * owner actor number. OnGUI draws only players that Update has already recorded, so a bar appears
 * one frame after a player is first seen. Update clears every track whenever Active turns false,
 * so no old trail carries over.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using LorviNex.Launch;
using LorviNex.Net;
using Photon.Pun;
using UnityEngine;

namespace LorviNex.Teams
{
    // Eine kleine Lebensanzeige über anderen Spielern in PvP-Fassungen (Teams,
    // Jeder gegen jeden), gemalt in Unitys IMGUI: kein Prefab, kein RPC. Jeder
    // Client liest die Beschwerden der Figuren selbst. Der Rahmen trägt die
    // Teamfarbe, ein heller Nachzieh-Streifen zeigt, ob ein Treffer saß.
    internal sealed class PvpHealthBars : MonoBehaviour
    {
        internal static ConfigEntry<bool> Show;

        private const float MaxDistance = 80f;
        private const float TrailSeconds = 0.9f;

        [PmfBoot(101)]
        internal static void Boot(BootContext ctx)
        {
            // Binding happens only while Show is null, so a second boot reuses the entry; the
            // component check below keeps one instance per host.
            ConfigFile cfg = ctx?.Config ?? Plugin.Instance?.Config;
            if (cfg != null && Show == null)
                Show = cfg.Bind("Teams", "PvpHealthBars", true,
                    "Lebensbalken über anderen Spielern im PvP (Teams, Jeder gegen jeden) – zeigt, ob ein Treffer saß.");
            GameObject host = ctx?.Host;
            if (host == null)
            {
                host = new GameObject("LorviNex_PvpHealthBars");
                UnityEngine.Object.DontDestroyOnLoad(host);
            }
            if (host.GetComponent<PvpHealthBars>() == null) host.AddComponent<PvpHealthBars>();
        }

        // Zu sehen, solange die Anzeige eingeschaltet ist, eine laufende Sitzung
        // außerhalb des Flughafens besteht, Teamregeln aktiv sind und die
        // Einstellung Teamspiel vorsieht.
        private static bool Active
        {
            get
            {
                if (Show != null && !Show.Value) return false;
                if (Plugin.Enabled != null && !Plugin.Enabled.Value) return false;
                if (!PhotonNetwork.InRoom || !ForgeSession.Active
                    || SessionState.Room.Phase == SessionPhase.Empty
                    || LorviNex.Airport.AirportLayout.InAirport) return false;
                if (!TeamRules.Active) return false;
                TeamConfig cfg = TeamState.Config;
                return cfg != null && cfg.IsTeamPlay
                    && Character.localCharacter != null
                    && !LoadingScreenHandler.loading;
            }
        }

        // Lebenskraft 0..1 aus der Summe der Beschwerden; -1 für Tote,
        // 0 für Bewusstlose.
        private static float HealthOf(Character c)
        {
            if (c == null || c.data == null || c.data.dead) return -1;
            if (c.data.passedOut || c.data.fullyPassedOut) return 0;
            CharacterAfflictions af = c.refs?.afflictions;
            if (af == null) return 1;
            // Example: statusSum 0.3 gives 0.7; any sum of 1 or more clamps to 0 and draws an
            // empty bar, like a passed-out player.
            return Mathf.Clamp01(1f - af.statusSum);
        }

        // Je Spieler ein Nachzieh-Stand: ein Treffer hält den alten Wert 0,25 s,
        // danach sinkt der Streifen in TrailSeconds auf den neuen Wert.
        private void Update()
        {
            if (!Active)
            {
                if (_tracks.Count > 0) _tracks.Clear();
                return;
            }
            float now = Time.unscaledTime;
            foreach (Character ch in Character.AllCharacters)
            {
                if (ch == null || ch.IsLocal || ch.isBot || ch.photonView == null) continue;
                float h = HealthOf(ch);
                if (h < 0) continue;
                int owner = ch.photonView.OwnerActorNr;
                if (!_tracks.TryGetValue(owner, out Track tr))
                {
                    // A newly seen player starts with the trail equal to health and skips the hit
                    // test, so joining mid-fight shows no false hit.
                    _tracks[owner] = new Track { Shown = h, Trail = h };
                    continue;
                }
                // A drop of more than 0.005 counts as a hit, and the trail is raised to the
                // previous shown value. Example: health goes from 0.8 to 0.5, and the trail holds
                // at 0.8 for 0.25 s. It then falls by 1/0.9 per second and reaches 0.5 about 0.27
                // s later.
                if (h < tr.Shown - 0.005f) { tr.Trail = Mathf.Max(tr.Trail, tr.Shown); tr.HitAt = now; }
                tr.Shown = h;
                if (now - tr.HitAt > 0.25f)
                    tr.Trail = Mathf.MoveTowards(tr.Trail, h, Time.unscaledDeltaTime / TrailSeconds);
                // Healing never leaves the trail below the bar.
                if (tr.Trail < h) tr.Trail = h;
            }
        }

        private void Awake()
        {
            // No GUILayout calls are made, so Unity can skip the layout pass for OnGUI.
            useGUILayout = false;
        }

        private void OnGUI()
        {
            // Only the repaint event draws, so each bar is filled once per frame.
            if (Event.current.type != EventType.Repaint || !Active) return;
            Camera cam = Camera.main;
            if (cam == null) return;
            Vector3 camPos = cam.transform.position;
            float s = TeamUi.UiScale;
            TeamConfig cfg = TeamState.Config;
            bool teams = cfg != null && cfg.Mode == "teams";
            int myTeam = TeamRules.TeamOf(Character.localCharacter);
            float now = Time.unscaledTime;

            foreach (Character ch in Character.AllCharacters)
            {
                if (ch == null || ch.IsLocal || ch.isBot || ch.photonView == null) continue;
                // Verkleidete Spieler bekommen keinen Balken.
                if (MatchDisguise.Hides(ch)) continue;
                if (!_tracks.TryGetValue(ch.photonView.OwnerActorNr, out Track tr)) continue;
                float hp = HealthOf(ch);
                if (hp < 0) continue;
                Vector3 head = ch.Head + Vector3.up * 0.75f;
                float dist = Vector3.Distance(camPos, head);
                if (dist > MaxDistance) continue;
                Vector3 sp = cam.WorldToScreenPoint(head);
                // A point behind the camera has non-positive depth and would otherwise project
                // mirrored onto the screen.
                if (sp.z <= 0f) continue;
                // Terrain between the camera and the head hides the bar; triggers are ignored.
                if (Physics.Linecast(camPos, head, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore)) continue;

                // Opacity stays 1 up to 12 m and falls to 0.6 at 80 m. Width shrinks from 96 at 4
                // m to 56 at 80 m before UI scaling, so a player at 42 m gets a width of 76.
                float fade = Mathf.Lerp(1f, 0.6f, Mathf.InverseLerp(12f, MaxDistance, dist));
                float w = Mathf.Lerp(96f, 56f, Mathf.InverseLerp(4f, MaxDistance, dist)) * s;
                float h = 9f * s;
                float x = sp.x - w * 0.5f;
                // GUI coordinates grow downward while screen points grow upward, hence the flip.
                float y = Screen.height - sp.y;

                // Rahmen in der Teamfarbe, ohne Teams schwarz; eigenes Team füllt blau.
                int team = TeamRules.TeamOf(ch);
                // Outside team mode no one counts as own team, so every bar uses the red-to-green
                // fill.
                bool mine = teams && team >= 0 && team == myTeam;
                Color tc = teams && team >= 0 ? TeamUi.TeamColor(team) : new Color(0, 0, 0, 1);
                TeamUi.Fill(new Rect(x - 3f, y - 3f, w + 6f, h + 6f), new Color(tc.r * 0.55f, tc.g * 0.55f, tc.b * 0.55f, 0.75f * fade), h * 0.5f + 3f);
                TeamUi.Fill(new Rect(x - 1f, y - 1f, w + 2f, h + 2f), new Color(0f, 0f, 0f, 0.7f * fade), h * 0.5f + 1f);
                // Nachzieh-Streifen: was von der letzten Höhe noch über der
                // gezeigten liegt, leuchtet nach dem Treffer hell auf.
                if (tr.Trail > hp + 0.002f)
                {
                    // The trail starts fully white and dims to 55 % alpha over 0.6 s after the
                    // hit.
                    float hot = Mathf.Clamp01(1f - (now - tr.HitAt) / 0.6f);
                    TeamUi.Fill(new Rect(x + w * hp, y, w * (tr.Trail - hp), h),
                        new Color(1f, 1f, 1f, Mathf.Lerp(0.55f, 1f, hot) * fade), h * 0.5f);
                }
                if (hp > 0f)
                {
                    Color fill = mine
                        ? new Color(0.35f, 0.75f, 1f)
                        : Color.Lerp(new Color(0.92f, 0.22f, 0.18f), new Color(0.35f, 0.85f, 0.3f), hp);
                    // The width never falls below the height, which keeps the rounded end visible
                    // at very low health.
                    TeamUi.Fill(new Rect(x, y, Mathf.Max(h, w * hp), h),
                        new Color(fill.r, fill.g, fill.b, fade), h * 0.5f);
                }
            }
        }

        private readonly Dictionary<int, Track> _tracks = new Dictionary<int, Track>();

        // Gezeigter Wert, Nachzieh-Stand und Zeitpunkt des letzten Treffers je Spieler.
        private sealed class Track
        {
            /// <summary>
            /// These defaults are replaced on first sighting; HitAt at -10 keeps the hold and the
            /// glow off until a real hit.
            /// </summary>
            internal float Shown = 1f;
            internal float Trail = 1f;
            internal float HitAt = -10f;
        }
    }
}
