using System;
using System.Collections;
using System.Collections.Concurrent;
using UnityEngine;

namespace LorviNex.Online
{
    /// <summary>
    /// Carrier of the online coroutines (requests, downloads, uploads) and the way back to the main
    /// thread: callbacks from worker threads queue their work with <see cref="OnMain"/>, and it runs in
    /// the next Update. One instance, created by the start; a second one removes itself.
    /// </summary>
    internal sealed class OnlineRunner : MonoBehaviour
    {
        private static readonly ConcurrentQueue<Action> Pending = new ConcurrentQueue<Action>();

        internal static OnlineRunner Instance { get; private set; }

        /// <summary>Starts <paramref name="routine"/> on the runner; null when there is no runner (nothing runs).</summary>
        internal static Coroutine Run(IEnumerator routine)
        {
            if (routine == null || Instance == null) return null;
            return Instance.StartCoroutine(routine);
        }

        /// <summary>Runs <paramref name="action"/> on the main thread, in the runner's next Update.</summary>
        internal static void OnMain(Action action)
        {
            if (action != null) Pending.Enqueue(action);
        }

        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(this);
                return;
            }
            Instance = this;
        }

        private void Update()
        {
            // Only what was queued before this frame runs now; work queued by an action waits for
            // the next frame.
            int n = Pending.Count;
            while (n-- > 0 && Pending.TryDequeue(out var action))
            {
                try { action(); }
                catch (Exception e) { Plugin.Log.LogWarning("[Online] Rückruf auf dem Hauptthread: " + e); }
            }
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }
    }
}
