/*
 * Moves maps, assets and items into a workshop trash folder rather than deleting them, and records
 * each move with WorkshopTrash so it can be restored. Run is the coroutine entry point. When asked
 * to act online on content that is not a download, it first unpublishes, and stops before touching
 * anything local if that fails. Otherwise it calls the local delegate (LocalMap, LocalAsset or
 * LocalItem) and merges the online result into the Outcome. DeleteMap refuses maps that are still
 * in use, moves the folder, and then removes the entry from WorkshopLibrary. For downloads it also
 * moves the sibling revision folders.
 */
using System;
using System.Collections;
using System.IO;
using LorviNex.Editor;
using LorviNex.Online;
using UnityEngine;

namespace LorviNex.Airport
{
    /// <summary>
    /// Löschen einer Karte oder eines Werkzeugs. Beides nie blank: der Ordner wandert
    /// in den Workshop-Papierkorb und lässt sich über <see cref="WorkshopTrash"/>
    /// wiederherstellen.
    /// </summary>
    internal static class WorkshopDelete
    {
        /// <summary>Karten- bzw. Download-Papierkorb, beide über <see cref="WorkshopTrash"/>
        /// restaurierbar.</summary>
        internal static string MapTrashDir => Path.Combine(WorkshopAssets.TrashDir, "_karten");
        internal static string NetTrashDir => Path.Combine(WorkshopAssets.TrashDir, "_net");
        /// <summary>
        /// Local time with second resolution, so two deletions of the same folder name within one
        /// second give the same path; the random suffixes below handle that collision.
        /// </summary>
        private static string Stamp() => DateTime.Now.ToString("yyyyMMdd_HHmmss");

        /// <summary>
        /// Normalizes to an absolute path with no trailing separator so that plain string
        /// comparison works. An invalid path comes back unchanged, and null becomes "".
        /// </summary>
        private static string Full(string p)
        {
            try { return Path.GetFullPath(p ?? "").TrimEnd('\\', '/'); }
            catch { return p ?? ""; }
        }

        /// <summary>Relativer Pfad unter MapsRoot (mit /), "" wenn außerhalb.</summary>
        internal static string RelOf(string dir)
        {
            string root = Full(EditorSession.MapsRoot()), d = Full(dir);
            // Appending the separator stops a sibling such as Maps2 from matching root Maps, and
            // the root itself yields "". Example: root C:\Maps and dir C:\Maps\alpine\v1 give
            // "alpine/v1".
            if (!d.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return "";
            return d.Substring(root.Length + 1).Replace('\\', '/');
        }

        /// <summary>Nicht löschen, wenn die Karte noch gebraucht wird: lokale Lobby-Wahl
        /// oder der Ordner ist aktuell im Editor/Flug geladen.</summary>
        internal static (string de, string en)? MapInUse(WorkshopLibrary.Entry e)
        {
            if (e == null || string.IsNullOrEmpty(e.Dir)) return null;
            string rel = RelOf(e.Dir);
            // Normalized like RelOf output. The rel.Length check below means a folder outside
            // MapsRoot never matches, even when no lobby map is set.
            string wahl = (Launch.LaunchPlan.ActiveMapId ?? "").Replace('\\', '/').Trim('/');
            if (rel.Length > 0 && string.Equals(rel, wahl, StringComparison.OrdinalIgnoreCase))
                return ("Das ist die gewählte Lobby-Karte. Wähle erst eine andere Karte für die Lobby.",
                        "This is the selected lobby map. Choose a different lobby map first.");
            string laddir = EditorSession.MapDir;
            if (!string.IsNullOrEmpty(laddir) && string.Equals(Full(laddir), Full(e.Dir),
                StringComparison.OrdinalIgnoreCase))
                return ("Die Karte ist gerade geladen (aktueller Flug/Editor). Lade erst eine andere Karte.",
                        "The map is loaded right now (current flight/editor). Load a different map first.");
            return null;
        }

        /// <summary>Verschiebt den Kartenordner in den Workshop-Papierkorb
        /// (Unterordner _karten; Downloads in _net) und protokolliert es — restaurierbar,
        /// nie blank löschen.</summary>
        internal static bool DeleteMap(WorkshopLibrary.Entry e, out string target,
            out string errDe, out string errEn)
        {
            target = null; errDe = errEn = null;
            // Any failure here returns before anything is moved, and target stays null.
            if (e == null || string.IsNullOrEmpty(e.Dir) || !Directory.Exists(e.Dir))
            { errDe = "Kartenordner nicht gefunden."; errEn = "Map folder not found."; return false; }
            var use = MapInUse(e);
            if (use != null) { errDe = use.Value.de; errEn = use.Value.en; return false; }
            try
            {
                // Uses the normalized path, so a trailing slash on Dir does not make GetFileName
                // return "".
                string leaf = Path.GetFileName(Full(e.Dir));
                // Example with stamp S: a download "abc@3" goes to _net/abc@3_S, while an own map
                // "alpine" goes to _karten/alpine/S/alpine and keeps its original folder name as
                // the last segment.
                if (e.Downloaded)
                    target = Path.Combine(NetTrashDir, leaf + "_" + Stamp());
                else
                    target = Path.Combine(MapTrashDir, leaf, Stamp(), leaf);
                // Directory.Move needs the parent to exist and the target to be absent, hence this
                // step and the check that follows.
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                // On a collision, six hex characters of a new Guid are appended.
                if (Directory.Exists(target)) target += "_" + Guid.NewGuid().ToString("N").Substring(0, 6);
                Directory.Move(e.Dir, target);
                WorkshopTrash.Record(e.Downloaded ? "download" : "map", target, e.Dir,
                    // Download: NetId; eigene Karte: Id.
                    e.Downloaded ? e.NetId : e.Id, e.Title, e.Downloaded ? "map" : null,
                    false, false);
                // OlderRevisionsToTrash catches its own exceptions, so a failure there does not
                // turn this deletion into an error.
                if (e.Downloaded) { MapStore.ForgetFilesUnder(e.Dir); OlderRevisionsToTrash(e); }
                // Unity's bool conversion is false for both null and destroyed objects.
                if (e.Thumb)
                { // Vorschaubild mit ausbauen (Karte gelöscht, Bild sonst verwaist im Speicher).
                    UnityEngine.Object.Destroy(e.Thumb);
                    e.Thumb = null;
                }
                WorkshopLibrary.Entries.Remove(e);
                // Bumped after the entry is removed, so the library's Version counter reflects the
                // change.
                WorkshopLibrary.Version++;
                Plugin.Log.LogInfo($"[Forge] Workshop: Karte '{e.Id}'"
                    + (e.Downloaded ? " (Download)" : "") + $" in den Papierkorb verschoben ({target}).");
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[Forge] Workshop: Karte '{e.Id}' löschen fehlgeschlagen: " + ex.Message);
                errDe = "Verschieben in den Papierkorb fehlgeschlagen: " + ex.Message;
                errEn = "Moving to the trash failed: " + ex.Message;
                target = null; return false;
            }
        }

        /// <summary>Beim Löschen eines Downloads gleich die übrigen lokalen Revisionen
        /// mit ausbauen.</summary>
        private static void OlderRevisionsToTrash(WorkshopLibrary.Entry e)
        {
            try
            {
                // Revisions are expected as sibling folders named "<NetId>@<rev>" in the same
                // parent folder.
                string parent = Path.GetDirectoryName(Full(e.Dir));
                if (string.IsNullOrEmpty(parent) || string.IsNullOrEmpty(e.NetId)
                    || !Directory.Exists(parent)) return;
                foreach (var d in Directory.GetDirectories(parent, e.NetId + "@*"))
                {
                    // For NetId "abc", a folder "abc@def@2" cuts at the last '@' to "abc@def",
                    // which does not equal the id and is skipped.
                    string dn = Path.GetFileName(d);
                    // nur echte Revisionen: „id@rev“ wobei id exakt passt
                    if (!string.Equals(dn.Substring(0, dn.LastIndexOf('@')), e.NetId,
                        StringComparison.OrdinalIgnoreCase)) continue;
                    // A temporary entry with only Dir set lets MapInUse check the lobby choice and
                    // the loaded map. Revisions still in use stay where they are.
                    if (MapInUse(new WorkshopLibrary.Entry { Dir = d }) != null) continue;
                    string t = Path.Combine(NetTrashDir, dn + "_" + Stamp());
                    if (Directory.Exists(t)) t += "_" + Guid.NewGuid().ToString("N").Substring(0, 6);
                    Directory.Move(d, t);
                    WorkshopTrash.Record("download", t, d, e.NetId, e.Title, "map", false, false);
                    MapStore.ForgetFilesUnder(d);
                    Plugin.Log.LogInfo($"[Forge] Workshop: ältere Revision des Downloads '{e.NetId}' ebenfalls in den Papierkorb ({t}).");
                }
            }
            catch (Exception ex)
            {
                // The try wraps the whole loop, so one failed move stops the revisions that
                // remain.
                Plugin.Log.LogWarning($"[Forge] Workshop: ältere Revisionen von '{e.NetId}' nicht verschoben: " + ex.Message);
            }
        }

        /// <summary>
        /// Result handed to Run's callback. Messages default to "" rather than null.
        /// </summary>
        internal sealed class Outcome
        {
            internal bool Ok, Unpublished;
            internal string De = "", En = "", Target = "", OnlineId = "";
        }

        /// <summary>Löschen mit Online-Aktion: war der Eintrag veröffentlicht und kein
        /// Download, wird ZUERST <c>/unpublish</c> erledigt — scheitert das, bleibt alles
        /// unverändert. Danach der lokale Löschweg.
        /// <paramref name="done"/> bekommt das Ergebnis, ggf. mit
        /// <c>Unpublished=true</c>.</summary>
        internal static IEnumerator Run(string kind, string dir, bool downloaded,
            bool alsoOnline, Func<Outcome> local, Action<Outcome> done)
        {
            var o = new Outcome();
            // A null link, whether the content was never published or is a download, goes straight
            // to the local step.
            var link = alsoOnline && !downloaded ? MapPublisher.ReadLink(dir) : null;
            if (link != null)
            {
                ApiError err = null;
                // Waits for the unpublish coroutine; its callback fills err when the request
                // fails.
                yield return ContentManage.Unpublish(kind, link.Id, dir, e => err = e);
                if (err != null)
                {
                    PmfApi.Describe(err, out var de, out var en);
                    o.De = "Online entfernen fehlgeschlagen – lokal wurde nichts gelöscht: " + de;
                    o.En = "Removing it online failed – nothing was deleted locally: " + en;
                    done?.Invoke(o);
                    yield break;
                }
                o.Unpublished = true;
                o.OnlineId = link.Id;
            }
            // The local step runs only after a successful unpublish or when there was no online
            // step. If it then fails, r still reports Unpublished=true with Ok=false.
            var r = local();
            r.Unpublished = o.Unpublished;
            r.OnlineId = o.OnlineId;
            done?.Invoke(r);
        }

        // --- lokale Löschwege für Run ---
        internal static Outcome LocalMap(WorkshopLibrary.Entry e)
        {
            bool ok = DeleteMap(e, out string target, out var de, out var en);
            return new Outcome { Ok = ok, De = de ?? "", En = en ?? "", Target = target ?? "" };
        }
        internal static Outcome LocalAsset(WorkshopAssets.Item a)
        {
            // The single error text is used for both the German and English messages.
            bool ok = WorkshopAssets.Remove(a, out string err); // Entfernen-Weg (Papierkorb)
            // The publisher link is forgotten only after the removal succeeded.
            if (ok) ContentPublisher.Forget(a.Dir);
            return new Outcome { Ok = ok, De = err ?? "", En = err ?? "",
                Target = ok ? (a.Downloaded ? NetTrashDir : WorkshopAssets.TrashDir) : "" };
        }
        internal static Outcome LocalItem(WorkshopItems.Entry e)
        {
            bool ok = WorkshopItems.Remove(e, out string err);
            if (ok) ContentPublisher.Forget(e.Dir);
            return new Outcome { Ok = ok, De = err ?? "", En = err ?? "",
                Target = ok ? (e.Downloaded ? NetTrashDir : WorkshopItems.TrashDir) : "" };
        }
    }
}
