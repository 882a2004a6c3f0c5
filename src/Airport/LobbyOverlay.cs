/*
 * Shows a centred overlay for a lobby join run by JoinFlow: the confirmation prompt, the current
 * step, progress of the active map download, and, on failure, the error with retry, code entry and
 * close buttons. Each OnGUI call runs Body twice, first with draw false to measure the height and
 * then with draw true to paint inside a panel of that height, so every y increment must happen in
 * both passes. Update separately feeds the running download into LoadOverlay's rows whenever that
 * overlay is visible. The forced flag, the typed code and the row buffer are static and shared by
 * all of these paths.
 */
using System.Collections.Generic;
using UnityEngine;
using LorviNex.Editor;
using LorviNex.Generation;
using LorviNex.Net;
using LorviNex.Online;
using LorviNex.Teams;

namespace LorviNex.Airport
{
    /// <summary>The visible side of <see cref="JoinFlow"/>: resolving, map download and join, all
    /// in one place, plus the confirmation prompt.
    /// Own <c>OnGUI</c> instead of piggybacking on the panel's progress area; it stays hidden while
    /// the workshop window is open.</summary>
    internal sealed class LobbyOverlay : MonoBehaviour
    {
        /// <summary>
        /// Attach sets this, and OnDestroy clears it only while it still points at the component
        /// being destroyed.
        /// </summary>
        internal static LobbyOverlay Instance { get; private set; }

        /// <summary>The fixed result hangs around so a fast success is not invisible.</summary>
        const float InRoomLinger = 6f;
        /// <summary>
        /// Width in unscaled GUI units; Body insets 20 on each side, so text gets 520.
        /// </summary>
        const float W = 560f;
        /// <summary>
        /// Set by Show and cleared only by the Hide button; without it, the overlay appears only
        /// while a confirmation is pending.
        /// </summary>
        static bool _forced;

        /// <summary>
        /// The first attached component wins, and later calls do nothing even with a different
        /// host; an existing component on the host is reused rather than duplicated.
        /// </summary>
        internal static void Attach(GameObject host)
        {
            if (host == null || Instance != null) return;
            LobbyOverlay existing = host.GetComponent<LobbyOverlay>();
            Instance = existing != null ? existing : host.AddComponent<LobbyOverlay>();
        }

        /// <summary>Open the progress view on demand – pressing Show per lobby should bring it back.</summary>
        internal static void Show() { _forced = true; }

        void OnDestroy() { if (Instance == this) Instance = null; }

        /// <summary>
        /// Holds the code typed in the failure view across frames; RetryWithCode reads it trimmed.
        /// </summary>
        static string _code = "";
        /// <summary>
        /// Whether there is anything to show. A pending confirmation overrides the stage and Idle
        /// hides the overlay; InRoom and Canceled linger on the unscaled real-time clock, and every
        /// other stage, Failed included, stays until the stage changes. Example: Canceled with
        /// StageSince 100 is still shown at 102.5 and hidden at 103.
        /// </summary>
        static bool Active()
        {
            JoinStage s = JoinFlow.Stage;
            if (JoinFlow.AwaitingConfirm) return true;
            if (s == JoinStage.Idle) return false;
            if (s == JoinStage.InRoom) return Time.realtimeSinceStartup - JoinFlow.StageSince < InRoomLinger || JoinFlow.HoldingSync;
            if (s == JoinStage.Canceled) return Time.realtimeSinceStartup - JoinFlow.StageSince < 3f;
            return true;   // Resolving/Downloading/Leaving/Connecting/Failed
        }

        /// <summary>The join's own job while it runs, else the manager's running job, else the join's own.</summary>
        static DownloadJob Job()
        {
            DownloadJob own = JoinFlow.Download;
            // State below Done counts as still running, which relies on the order of JobState's
            // members.
            if (own != null && own.State < JobState.Done) return own;
            DownloadJob shared = MapDownloader.Current;
            if (shared != null && shared.State < JobState.Done) return shared;
            // Falls back to the join's own job even when it is finished, so the last state can
            // still be shown; this can be null.
            return own;
        }

        void Update()
        {
            DownloadJob job = Job();
            // Rows are pushed only while a job is running and LoadOverlay is visible.
            if (job == null || job.State >= JobState.Done || !LoadOverlay.Visible) return;
            // Reused buffer, cleared so it holds only this one row.
            Rows.Clear();
            Rows.Add((Loc.Tr("Karte ‚", "Map '") + MapName(job.Ref) + Loc.Tr("‘", "'"), Detail(job.Progress), job.Fraction01));
            LoadOverlay.SetRows(Rows, StepOf(job.Progress, job));
        }

        /// <summary>
        /// Turns off Unity's layout pass, so OnGUI must place everything with explicit Rects, as
        /// Body does.
        /// </summary>
        void Awake() { useGUILayout = false; }

        void OnGUI()
        {
            bool show = _forced || JoinFlow.AwaitingConfirm;
            // The overlay also stays hidden while the workshop panel is open, and once Active
            // turns false.
            if (!(show && !WorkshopPanel.IsOpen && Active())) return;

            using (Loc.UiNumbers())
            {
                float s = TeamUi.UiScale;
                Matrix4x4 prev = GUI.matrix;
                GUI.matrix = Matrix4x4.Scale(new Vector3(s, s, 1f));
                try
                {
                    // Width in scaled units so the centring works under the matrix. Example: s 2
                    // and a 1920-pixel screen give sw 960, so x is (960-560)/2 = 200, which lands
                    // at 400 pixels.
                    float sw = Screen.width / s;
                    // Measuring pass, used only to size the panel before drawing.
                    float h = Body(0f, 0f, false);
                    Rect r = new Rect((sw - W) / 2f, 48f, W, h);
                    OverlayUi.Panel(r);
                    Body(r.x, r.y, true);
                }
                finally { GUI.matrix = prev; }
            }
        }

        /// <summary>Measures (draw = false) or draws the overlay content and returns its height.</summary>
        static float Body(float x, float y, bool draw)
        {
            // Kept so each return reports height as the distance from the start.
            float y0 = y;
            float w = W - 40f;
            x += 20f;
            y += 16f;

            JoinStage st = JoinFlow.Stage;
            bool failed = st == JoinStage.Failed;
            y += OverlayUi.Caps(x, y, w, Loc.Tr("PEAK WORKSHOP · BEITRETEN", "PEAK WORKSHOP · JOINING"),
                failed ? EditorUi.Pal.Red : EditorUi.Pal.Accent, draw);

            if (JoinFlow.AwaitingConfirm)
            {
                y += OverlayUi.Para(x, y, w, JoinFlow.ConfirmText, OverlayUi.Body, EditorUi.Pal.Text, draw) + 14f;
                if (draw)
                {
                    if (OverlayUi.Button(new Rect(x, y, 170f, 36f), Loc.Tr("Ja, weiter", "Yes, continue"), true)) JoinFlow.ConfirmYes();
                    if (OverlayUi.Button(new Rect(x + 180f, y, 130f, 36f), Loc.Tr("Abbrechen", "Cancel"), false)) JoinFlow.Cancel();
                }
                // Button row of 36 plus 18 of bottom padding; no progress or error content follows
                // the prompt.
                return (y + 36f + 18f) - y0;
            }

            TransferProgress p = JoinFlow.Progress;
            DownloadJob job = Job();
            // HoldingSync counts as busy even in the InRoom stage, which gives the dots, the
            // indent and the Cancel button.
            bool busy = st == JoinStage.Resolving || st == JoinStage.Downloading || st == JoinStage.Leaving || st == JoinStage.Connecting || JoinFlow.HoldingSync;

            if (!failed)
            {
                // Step text fallback: typed step, then the localized raw step, then a generic line
                // for the stage.
                string step = p != null ? p.StepText() : "";
                if (string.IsNullOrEmpty(step) && p != null) step = Loc.Tr(p.StepDe, p.StepEn);
                if (string.IsNullOrEmpty(step)) step = StageText(st);
                if (draw && busy) OverlayUi.Dots(x, y + 7f);
                // Leaves room for the animated dots drawn to the left of the text.
                float indent = busy ? 40f : 0f;
                y += OverlayUi.Para(x + indent, y, w - indent, step, OverlayUi.Body, EditorUi.Pal.Text, draw) + 8f;
            }
            // Shown while the stage is Downloading or while the chosen job is still running, which
            // can be the shared manager job during another stage.
            if (job != null && (st == JoinStage.Downloading || job.State < JobState.Done))
            {
                y += OverlayUi.Para(x, y, w, StepOf(job.Progress, job), OverlayUi.Small, EditorUi.Pal.Muted, draw) + 2f;
                string cur = job.Progress?.CurrentFile ?? "";
                if (cur.Length > 0) y += OverlayUi.Para(x, y, w, Loc.Tr("Datei: ", "File: ") + cur, OverlayUi.Small, EditorUi.Pal.Faint, draw) + 2f;
                string det = Detail(job.Progress);
                if (det.Length > 0) y += OverlayUi.Para(x, y, w, det, OverlayUi.Small, EditorUi.Pal.Muted, draw) + 6f;
                if (draw) OverlayUi.Bar(new Rect(x, y, w, 8f), job.Fraction01);
                // Reserves the 8-unit bar plus a 12-unit gap.
                y += 20f;
            }

            if (failed)
            {
                string err = JoinFlow.Error;
                // Error fallback: JoinFlow's own error, then the progress error, then a generic
                // message.
                if (string.IsNullOrEmpty(err) && p != null) err = p.ErrorText();
                if (string.IsNullOrEmpty(err)) err = Loc.Tr("Unbekannter Fehler.", "Unknown error.");
                y += OverlayUi.Marked(x, y, w, err, EditorUi.Pal.Red, draw) + 14f;
                if (JoinFlow.NeedsCode)
                {
                    if (draw)
                    {
                        TeamUi.Text(new Rect(x, y, 60f, 34f), Loc.Tr("Code", "Code"), TeamUi.Style(13, TextAnchor.MiddleLeft, false, true, false), EditorUi.Pal.Muted);
                        _code = OverlayUi.Field(new Rect(x + 60f, y, w - 60f, 34f), _code, 16);
                    }
                    // The field row is counted outside the draw check so both passes agree.
                    y += 44f;
                }
                if (draw)
                {
                    float bx = x;
                    // The label depends on the failure: a code is needed, a "nopkg" error code, or
                    // anything else.
                    string again = JoinFlow.NeedsCode
                        ? Loc.Tr("Mit Code beitreten", "Join with code")
                        : (JoinFlow.ErrorCode == "nopkg" ? Loc.Tr("Trotzdem beitreten", "Join anyway") : Loc.Tr("Erneut versuchen", "Retry"));
                    if (JoinFlow.CanRetry)
                    {
                        // A code-needing failure restarts through the browser path with the typed
                        // code; otherwise a plain retry is made.
                        if (OverlayUi.Button(new Rect(bx, y, 190f, 36f), again, true)) { if (JoinFlow.NeedsCode) RetryWithCode(); else JoinFlow.Retry(); }
                        bx += 200f;
                    }
                    if (OverlayUi.Button(new Rect(bx, y, 130f, 36f), Loc.Tr("Schließen", "Close"), !JoinFlow.CanRetry)) JoinFlow.Dismiss();
                }
                return (y + 36f + 18f) - y0;
            }

            if (draw)
            {
                if (busy)
                {
                    if (OverlayUi.Button(new Rect(x, y, 130f, 34f), Loc.Tr("Abbrechen", "Cancel"), false)) JoinFlow.Cancel();
                }
                else if (OverlayUi.Button(new Rect(x, y, 130f, 34f), Loc.Tr("Ausblenden", "Hide"), false)) { JoinFlow.Dismiss(); _forced = false; }
            }
            return (y + 34f + 18f) - y0;
        }

        /// <summary>
        /// Capacity 1 because Update only ever adds the single map row.
        /// </summary>
        static readonly List<(string, string, float)> Rows = new List<(string, string, float)>(1);

        static void RetryWithCode()
        {
            PendingJoin p = JoinFlow.Pending;
            string id = p != null ? p.LobbyId : null;
            id = id ?? "";
            string lobby = id;
            // Without a lobby id there is nothing to rejoin with a code, so this falls back to a
            // plain retry.
            if (lobby.Length == 0) { JoinFlow.Retry(); return; }
            // Rebuilds a minimal LobbyInfo from the pending join, with an empty name when no map
            // title is known.
            JoinFlow.FromBrowser(new LobbyInfo { LobbyId = lobby,
                Name = (p != null ? p.Map?.Title : null) ?? "",
                Map = p != null ? p.Map : null }, _code.Trim());
        }

        static string StageText(JoinStage s)
        {
            switch (s)
            {
                case JoinStage.Resolving: return Loc.Tr("Lobby suchen …", "Looking up lobby …");
                case JoinStage.Downloading: return Loc.Tr("Karte laden …", "Loading map …");
                case JoinStage.Leaving: return Loc.Tr("Aktuellen Raum verlassen …", "Leaving current room …");
                case JoinStage.Connecting: return Loc.Tr("Beitreten …", "Joining …");
                case JoinStage.InRoom: return Loc.Tr("Im Raum – warte auf den Host", "In the room – waiting for the host");
                case JoinStage.Canceled: return Loc.Tr("Abgebrochen.", "Canceled.");
                case JoinStage.Failed: return Loc.Tr("Beitritt fehlgeschlagen.", "Join failed.");
            }
            // Idle and any stage not listed give an empty string.
            return "";
        }

        static string StepOf(TransferProgress p, DownloadJob job)
        {
            string s = p?.StepText() ?? "";
            if (string.IsNullOrEmpty(s) && p != null) s = Loc.Tr(p.StepDe, p.StepEn);
            if (!string.IsNullOrEmpty(s)) return s;
            // A null job is treated as Queued, so some text always appears.
            JobState st = job != null ? job.State : JobState.Queued;
            switch (st)
            {
                case JobState.Queued: return Loc.Tr("Warteschlange …", "Queued …");
                case JobState.Manifest: return Loc.Tr("Dateiliste holen …", "Fetching file list …");
                case JobState.Planning: return Loc.Tr("Vorhandene Dateien prüfen …", "Checking local files …");
                case JobState.Downloading: return Loc.Tr("Herunterladen …", "Downloading …");
                case JobState.Verifying: return Loc.Tr("Prüfen …", "Verifying …");
                case JobState.Installing: return Loc.Tr("Installieren …", "Installing …");
            }
            return "";
        }

        static string Detail(TransferProgress p)
        {
            if (p == null) return "";
            // Typed detail text wins over the assembled pieces.
            string typed = p.DetailText();
            if (!string.IsNullOrEmpty(typed)) return typed;
            List<string> bits = new List<string>(4);
            if (p.BytesTotal > 0) bits.Add(Mb(p.BytesDone) + "/" + Mb(p.BytesTotal));
            if (p.SpeedBps > 0.0) bits.Add(Mb((long)p.SpeedBps) + "/s");
            // A negative ETA is left out. Example: 5242880 of 10485760 bytes at 1048576 B/s with
            // ETA 4.2 gives "5.0 MB/10.0 MB · 1.0 MB/s · 5 s left".
            if (p.EtaSeconds >= 0.0) bits.Add(Loc.Tr("noch ", "") + Mathf.CeilToInt((float)p.EtaSeconds) + Loc.Tr(" s", " s left"));
            if (p.FilesTotal > 0) bits.Add(p.FilesDone + "/" + p.FilesTotal + " " + Loc.Tr("Dateien", "files"));
            if (p.FilesSkipped > 0) bits.Add(p.FilesSkipped + Loc.Tr(" schon vorhanden", " already present"));
            return string.Join(" · ", bits);
        }

        /// <summary>
        /// Divides by 1048576 (2^20) and shows one decimal.
        /// </summary>
        static string Mb(long b) { return (b / 1048576.0).ToString("0.0") + " MB"; }
        /// <summary>
        /// Uses the title, else the id, else "?" for a null reference.
        /// </summary>
        static string MapName(MapRef r) { return r != null ? (string.IsNullOrEmpty(r.Title) ? r.Id : r.Title) : "?"; }
    }
}
