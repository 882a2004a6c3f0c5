using System;
using System.Collections.Generic;
using UnityEngine;

namespace LorviNex.Online
{
    /// <summary>
    /// One download/install of a map or content package, run by <see cref="MapDownloader"/>. The
    /// progress is created once as a Download transfer; the callbacks run once when the job ends.
    /// </summary>
    internal sealed class DownloadJob
    {
        internal MapRef Ref;
        internal JobState State;
        internal readonly TransferProgress Progress = new TransferProgress(TransferKind.Download);
        internal readonly List<Action<DownloadJob>> Callbacks = new List<Action<DownloadJob>>();
        /// <summary>The coroutine on the OnlineRunner; null when none could be started.</summary>
        internal Coroutine Routine;
        /// <summary>The revision's manifest, once it is fetched.</summary>
        internal Manifest Manifest;
        /// <summary>Set from the main thread, read by the worker loops.</summary>
        internal volatile bool CancelRequested;
        /// <summary>Test switch: reuse no local files, download everything.</summary>
        internal bool NoLocal;
        /// <summary>The folder the content was installed into; "" until it is installed.</summary>
        internal string InstalledDir = "";
        internal string Error = "";

        /// <summary>"kind:id" of the content.</summary>
        internal string Id => (Ref?.Kind ?? "") + ":" + (Ref?.Id ?? "");

        internal bool Finished => State == JobState.Done || State == JobState.Failed || State == JobState.Canceled;

        /// <summary>Share of the work done, 0 to 1.</summary>
        internal float Fraction01 => Progress.Fraction01;
    }
}
