using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace LorviNex.Online
{
    /// <summary>
    /// Preview images of catalogue entries: GET /{kind}s/{id}/thumb?rev=N, kept on disk under
    /// cache/thumbs (one file per kind, id and revision) and in memory as textures. <see cref="Get"/>
    /// is called while drawing: it answers at once and starts the fetch in the background; until the
    /// image is there (or when there is none) it returns null. Main thread.
    /// </summary>
    internal static class ThumbCache
    {
        /// <summary>Textures kept in memory; beyond that the oldest are released.</summary>
        private const int MaxTextures = 200;
        /// <summary>A preview image larger than this is not accepted.</summary>
        private const long MaxBytes = 4L * 1024 * 1024;
        /// <summary>After a failed fetch the same image is not asked for again for this long.</summary>
        private const float RetrySeconds = 60f;

        private sealed class Entry
        {
            internal Texture2D Texture;
            internal bool Loading;
            internal float FailedAt = -1f;
        }

        private static readonly Dictionary<string, Entry> Entries = new Dictionary<string, Entry>();
        private static readonly Queue<string> Order = new Queue<string>();

        private static string Dir => Path.Combine(DataPaths.Cache, "thumbs");

        /// <summary>The preview of <paramref name="kind"/>/<paramref name="id"/> at revision
        /// <paramref name="rev"/> (0 = latest), or null while it loads or when there is none.</summary>
        internal static Texture2D Get(string kind, string id, int rev)
        {
            if (string.IsNullOrEmpty(id)) return null;
            string key = ContentManage.Plural(kind) + "_" + SafeName(id) + "_" + rev;
            if (Entries.TryGetValue(key, out var e))
            {
                if (e.Texture != null || e.Loading) return e.Texture;
                if (e.FailedAt >= 0f && Time.realtimeSinceStartup - e.FailedAt < RetrySeconds) return null;
            }
            else
            {
                e = new Entry();
                Entries[key] = e;
                Order.Enqueue(key);
                Trim();
            }

            string file = Path.Combine(Dir, key + ".img");
            if (File.Exists(file))
            {
                e.Texture = Load(file);
                if (e.Texture != null) return e.Texture;
            }
            // No runner, nothing online: ask again later.
            if (OnlineRunner.Instance == null || !OnlineConfig.IsEnabled) { e.FailedAt = Time.realtimeSinceStartup; return null; }
            e.Loading = true;
            OnlineRunner.Run(Fetch(e, "/" + ContentManage.Plural(kind) + "/" + Uri.EscapeDataString(id) + "/thumb" + (rev > 0 ? "?rev=" + rev : ""), file));
            return null;
        }

        private static IEnumerator Fetch(Entry e, string path, string file)
        {
            ApiError err = null;
            yield return PmfApi.Download(path, file, null, null, null, null, x => err = x,
                                         session: PmfSession.Valid, maxBytes: MaxBytes);
            e.Loading = false;
            if (err == null) e.Texture = Load(file);
            if (e.Texture == null)
            {
                e.FailedAt = Time.realtimeSinceStartup;
                // "None" is an answer too: the entry simply has no preview.
                if (err != null && err.Code != "not_found") Plugin.Trace("[Online] Vorschaubild " + path + ": " + err);
            }
        }

        private static Texture2D Load(string file)
        {
            try
            {
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (ImageConversion.LoadImage(tex, File.ReadAllBytes(file))) return tex;
                UnityEngine.Object.Destroy(tex);
            }
            catch (Exception ex) { Plugin.Trace("[Online] Vorschaubild " + file + " unlesbar: " + ex.Message); }
            try { File.Delete(file); } catch { }
            return null;
        }

        private static void Trim()
        {
            // Entries still loading go to the back; each entry is looked at once at most.
            for (int tries = Order.Count; Order.Count > MaxTextures && tries > 0; tries--)
            {
                string old = Order.Dequeue();
                if (!Entries.TryGetValue(old, out var e)) continue;
                if (e.Loading) { Order.Enqueue(old); continue; }
                if (e.Texture != null) UnityEngine.Object.Destroy(e.Texture);
                Entries.Remove(old);
            }
        }

        private static string SafeName(string id)
        {
            var chars = id.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
                if (!char.IsLetterOrDigit(chars[i]) && chars[i] != '-' && chars[i] != '_') chars[i] = '_';
            return new string(chars);
        }
    }
}
