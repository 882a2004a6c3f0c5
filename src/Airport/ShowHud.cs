using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using LorviNex.Generation;
using LorviNex.Net;
using LorviNex.Teams;
using UnityEngine;

namespace LorviNex.Airport
{
    /// The on-screen part of the show list: a name card before each map and the final standings at the
    /// end. It is drawn while the session runs and the local character is spawned, unless the editor,
    /// the workshop panel, a loading screen or the end screen is up.
    ///
    /// The card shows the map that comes next (or the one we are on) and a countdown; without a start
    /// time it says that a wait is happening. The final card lists the overall wins after the last map.
    ///
    /// Sizes follow TeamUi.UiScale like the other forge panels; the cards are centred at the top.
    internal sealed class ShowHud : MonoBehaviour
    {
        void Awake() { useGUILayout = false; }

        private object _rankFor;
        private bool _rankMaster;
        private List<LobbyPlaylist.Total> _rank;

        private string _head, _leftLine;
        private int _headIndex = -1, _headCount = -1, _headLang = -1, _leftSecs = int.MinValue, _leftLang = -1;

        void OnGUI()
        {
            // Drawing only on Repaint; the cards take no input.
            if (Event.current.type != EventType.Repaint) return;
            if (!PhotonNetwork.InRoom || SessionState.Room.Phase != SessionPhase.Running) return;

            // Other screens own the view here: the card would say "map 2 of 5" over the end screen.
            if (Editor.EditorMode.Active || WorkshopPanel.IsOpen || LoadingScreenHandler.loading
                || ForgeLoad.Busy || Teams.TeamUi.EndScreenOpen) return;

            // Before spawn there is no card, so it doesn't cover the loading into the expedition.
            if (Character.localCharacter == null) return;       // not spawned in the expedition yet

            // A failed read means no show list in this room, so nothing is drawn.
            if (!LobbyPlaylist.Read(out bool listed, out bool finished, out int current, out var titles)) return;

            // The start time and whether wins are counted come separately from the list.
            LobbyPlaylist.ReadExtra(out double nextAt, out bool countWins, out _);

            // The final card takes precedence over the next-map card.
            if (finished) { DrawFinal(countWins); return; }
            // An index outside the title list draws no card instead of throwing.
            if (listed && current >= 0 && current < titles.Length) DrawNext(current, titles, nextAt);
        }

        // ------------------------------------------------------------------ scaled drawing

        private static void Begin(out float sw, out Matrix4x4 before)
        {
            before = GUI.matrix;
            float s = Teams.TeamUi.UiScale;
            GUI.matrix = Matrix4x4.Scale(new Vector3(s, s, 1f));
            sw = Screen.width / s;
        }

        private void DrawNext(int index, string[] titles, double nextAt)
        {
            Begin(out float sw, out var before);
            try
            {
                const float w = 520f;
                float x = (sw - w) * 0.5f;
                float y = 18f;
                Teams.TeamUi.Fill(new Rect(x, y, w, 116f), Teams.TeamUi.PanelColor, 12f);

                // The header is rebuilt only when the index, list length or language changes,
                // avoiding a string per frame.
                if (_head == null || index != _headIndex || titles.Length != _headCount || _headLang != Loc.Version)
                { _head = Loc.Tr($"SHOW · KARTE {index + 1}/{titles.Length}", $"SHOW · MAP {index + 1}/{titles.Length}"); _headIndex = index; _headCount = titles.Length; _headLang = Loc.Version; }
                Teams.TeamUi.Text(new Rect(x + 18f, y + 12f, w - 36f, 18f), _head,
                                  Teams.TeamUi.Style(12, TextAnchor.MiddleLeft, bold: true), Editor.EditorUi.Pal.Accent);
                Teams.TeamUi.Text(new Rect(x + 18f, y + 34f, w - 36f, 34f), titles[index] ?? "",
                                  Teams.TeamUi.Style(24, TextAnchor.MiddleLeft, true), Editor.EditorUi.Pal.Text);

                double now;
                // If network time can't be read, now is 0, so any positive start time shows a
                // countdown.
                try { now = PhotonNetwork.Time; } catch { now = 0d; }
                string left;
                Color col = Editor.EditorUi.Pal.Muted;
                // A start time of 0 or one already passed means no start is set, and the waiting
                // line shows.
                if (nextAt > 0 && nextAt > now)
                {
                    // Rounds up: 4.1 s left shows as 5 s; 5 s or less turns the line to the accent
                    // colour.
                    int secs = Mathf.CeilToInt((float)(nextAt - now));
                    if (_leftLine == null || secs != _leftSecs || _leftLang != Loc.Version)
                    { _leftLine = Loc.Tr("Start in " + Teams.TeamUi.Clock(secs), "Starts in " + Teams.TeamUi.Clock(secs)); _leftSecs = secs; _leftLang = Loc.Version; }
                    left = _leftLine;
                    col = secs <= 5 ? Editor.EditorUi.Pal.Accent : Editor.EditorUi.Pal.Text;
                }
                else left = Loc.Tr("Gleich geht’s los – warte, bis alle die Karte haben …", "Starting soon – waiting until everyone has the map …");

                Teams.TeamUi.Text(new Rect(x + 18f, y + 74f, w - 36f, 28f), left,
                                  Teams.TeamUi.Style(18, TextAnchor.MiddleLeft, bold: true), col);
            }
            finally { GUI.matrix = before; }
        }

        private static readonly Color[] Medal =
        {
            new Color(1.00f, 0.80f, 0.25f),
            new Color(0.80f, 0.82f, 0.86f),
            new Color(0.80f, 0.52f, 0.30f),
        };

        private void DrawFinal(bool countWins)
        {
            object seq = SessionState.RoomValue("pmf.show");
            bool master = PhotonNetwork.IsMasterClient;
            // The ranking is recomputed when the room's "pmf.show" value is a different object, or
            // when master status changes; the comparison is by reference.
            if (_rank == null || seq != _rankFor || master != _rankMaster)
            { _rank = LobbyPlaylist.Ranking(); _rankFor = seq; _rankMaster = master; }
            var rank = _rank;

            Begin(out float sw, out var before);
            try
            {
                // Only the top three rows are drawn, and none when wins aren't counted. Example: 3
                // rows give a panel of 62 + 102 + 10 = 174 units.
                int rows = countWins ? Mathf.Min(3, rank.Count) : 0;
                const float w = 520f;
                float h = 62f + rows * 34f + (rows > 0 ? 10f : 0f);
                float x = (sw - w) * 0.5f;
                float y = 18f;
                Teams.TeamUi.Fill(new Rect(x, y, w, h), Teams.TeamUi.PanelColor, 12f);
                Teams.TeamUi.Text(new Rect(x + 18f, y + 12f, w - 36f, 18f), Loc.Tr("SHOW VORBEI", "SHOW OVER"),
                                  Teams.TeamUi.Style(12, TextAnchor.MiddleLeft, bold: true), Editor.EditorUi.Pal.Accent);
                Teams.TeamUi.Text(new Rect(x + 18f, y + 30f, w - 36f, 28f), countWins ? Loc.Tr("Endstand", "Final standings") : Loc.Tr("Danke fürs Mitspielen!", "Thanks for playing!"),
                                  Teams.TeamUi.Style(20, TextAnchor.MiddleLeft, true), Editor.EditorUi.Pal.Text);

                y += 66f;
                for (int i = 0; i < rows; i++)
                {
                    var t = rank[i];
                    int place = LobbyPlaylist.PlaceOf(rank, i);
                    // Places past third are clamped to the bronze colour; PlaceOf may give tied
                    // entries the same place.
                    var col = Medal[Mathf.Clamp(place - 1, 0, 2)];
                    Teams.TeamUi.Fill(new Rect(x + 18f, y + 3f, 28f, 28f), col, 14f);
                    Teams.TeamUi.Text(new Rect(x + 18f, y + 3f, 28f, 28f), GuiText.Int(place),
                                      Teams.TeamUi.Style(15, TextAnchor.MiddleCenter, bold: true), new Color(0.12f, 0.10f, 0.08f));
                    Teams.TeamUi.Text(new Rect(x + 58f, y, w - 200f, 34f), t.Name ?? "?",
                                      Teams.TeamUi.Style(18, TextAnchor.MiddleLeft, bold: true), Editor.EditorUi.Pal.Text);
                    Teams.TeamUi.Text(new Rect(x + w - 150f, y, 132f, 34f), t.Wins == 1 ? Loc.Tr("1 Sieg", "1 win") : Loc.Tr($"{t.Wins} Siege", $"{t.Wins} wins"),
                                      Teams.TeamUi.Style(16, TextAnchor.MiddleRight, bold: true), col);
                    y += 34f;
                }
            }
            finally { GUI.matrix = before; }
        }
    }
}
