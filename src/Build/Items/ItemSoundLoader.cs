/*
 * Polls pending audio downloads each frame, decodes each finished one into a clip named after its
 * file, logs failures, disposes the request and hands the path and clip, or null on failure, to
 * ItemSounds.Finished.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

namespace LorviNex.Build.Items;

/// <summary>
/// Eine einzige kleine MonoBehaviour pumpt alle laufenden Sound-Downloads reihum ab und
/// meldet das Ergebnis an ItemSounds.Finished.</summary>
internal sealed class ItemSoundLoader : MonoBehaviour
{
    /// <summary>
    /// Requests are added from outside and removed here once done.
    /// </summary>
    internal readonly List<(UnityWebRequest Request, string Path)> Pending = new();
    internal readonly List<(string Name, System.Action<SFX_Instance> Callback)> Callbacks = new();

    private void Update()
    {
        // Walks backwards so that RemoveAt does not shift entries still to be visited.
        for (var i = Pending.Count - 1; i >= 0; i--)
        {
            var (request, path) = Pending[i];
            if (!request.isDone) continue;
            Pending.RemoveAt(i);

            AudioClip clip = null;
            try
            {
                if (request.result == UnityWebRequest.Result.Success)
                {
                    clip = DownloadHandlerAudioClip.GetContent(request);
                    // For example "sounds/bell.ogg" becomes the clip name "bell".
                    if (clip != null) clip.name = Path.GetFileNameWithoutExtension(path);
                }
                else
                    Plugin.Log.LogWarning($"[Forge] Sound '{Path.GetFileName(path)}': {request.error}");
            }
            catch (System.Exception e) { Plugin.Log.LogWarning($"[Forge] Sound '{Path.GetFileName(path)}': {e.Message}"); }
            // Disposed on every path, including failure, before the result is reported.
            request.Dispose();
            ItemSounds.Finished(path, clip);
        }
    }
}
