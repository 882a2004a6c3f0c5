/*
 * Declares plain data holders for publishing local content online: a job record whose stage and
 * cancel flag track one upload, the metadata and source descriptors that feed it, the result of a
 * pre-upload check, and a link record written as JSON. Beyond two computed properties these types
 * hold no logic. The work of checking, listing, generating and packing files sits in the delegates
 * a source carries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LorviNex.Online
{
    internal sealed class PublishJob
    {
        /// <summary>
        /// The field is readonly and always starts as an upload tracker, so callers can change its
        /// contents but never swap in another instance.
        /// </summary>
        internal readonly TransferProgress Progress = new TransferProgress(TransferKind.Upload);
        internal PublishStage Stage;
        internal PublishCheck Check;
        internal MapRef Result;
        /// <summary>
        /// Marked volatile so a read of the flag sees the latest write, even though no lock guards
        /// it.
        /// </summary>
        internal volatile bool CancelRequested;
        internal string Error = "";
        internal List<string> Warnings  = new List<string>();
        internal string MapDir = "";
        internal string Visibility = "public";
        internal string Kind = "map";
        internal string ErrorCode = "";
        internal JObject ServerReply;
        internal bool Duplicate;
        /// <summary>
        /// False only for Done, Failed and Canceled, and true for every other stage. For example,
        /// Stage = Failed gives false.
        /// </summary>
        internal bool Running => Stage != PublishStage.Done && Stage != PublishStage.Failed && Stage != PublishStage.Canceled;
    }

    internal sealed class PublishMeta
    {
        public string Title = "";
        public string Description = "";
        public string Visibility = "public";
        public string License = "";
        public string Changelog = "";
        public List<string> Tags = new List<string>();
    }

    internal sealed class PublishSource
    {
        internal string Kind = "map";
        internal int LocalRevisionForLink;

        internal string Dir = "";
        internal string LocalId = "";
        internal string DesiredId;
        internal string Title = "";
        internal string Description = "";
        internal List<string> Tags = new List<string>();
        internal int LocalRevision = 1;

        /// <summary>
        /// Given the upload limits and a string, returns the PublishCheck for this source.
        /// </summary>
        internal Func<UploadLimits, string, PublishCheck> Check;
        internal Func<string, List<(string relPath, FileInfo file)>> Files;
        internal Func<string, Dictionary<string, byte[]>> Generated;
        /// <summary>
        /// Takes the generated entries and a flag, and returns a zip path together with a cid.
        /// </summary>
        internal Func<Dictionary<string, byte[]>, bool, (string zipPath, string cid)> Finish;
    }

    internal sealed class PublishCheck
    {
        internal bool Ok;
        internal long UnpackedBytes;
        internal long PackedEstimate;
        internal long LargestFileBytes;
        internal string LargestFile = "";
        internal int FileCount;
        /// <summary>
        /// Each problem pairs a code with two message strings.
        /// </summary>
        internal readonly List<(string code, string de, string en)> Problems =
            new List<(string, string, string)>();
        internal readonly List<(string rel, int w, int h)> OversizeTextures   = new List<(string, int, int)>();
        internal readonly List<(string rel, string why, string whyEn, long bytes)> UnoptimizedModels =
            new List<(string, string, string, long)>();
        internal readonly List<(string de, string en)> Notes            = new List<(string, string)>();
    }

    internal sealed class OnlineLink
    {
        [JsonProperty("id")] public string Id = "";
        [JsonProperty("pkg")] public string Pkg = "";
        [JsonProperty("rev")] public int Rev;
        [JsonProperty("visibility")] public string Visibility = "public";
        /// <summary>
        /// True only when Visibility is "unlisted" in any letter case, so "public" gives false.
        /// JsonIgnore keeps this property out of the JSON.
        /// </summary>
        [JsonIgnore] internal bool Private => string.Equals(Visibility, "unlisted", StringComparison.OrdinalIgnoreCase);
        [JsonProperty("localRevision")] public int LocalRevision;
        [JsonProperty("downscaled")] public bool Downscaled;
        /// <summary>
        /// With DefaultValueHandling.Ignore this field is left out of the written JSON while it is
        /// null. OnlineRev below is likewise dropped while it is zero.
        /// </summary>
        [JsonProperty("installed", DefaultValueHandling = DefaultValueHandling.Ignore)] public string Installed;
        [JsonProperty("cid", DefaultValueHandling = DefaultValueHandling.Ignore)] public string Cid;
        [JsonProperty("source", DefaultValueHandling = DefaultValueHandling.Ignore)] public string Source;
        [JsonProperty("onlineId", DefaultValueHandling = DefaultValueHandling.Ignore)] public string OnlineId;
        [JsonProperty("onlineRev", DefaultValueHandling = DefaultValueHandling.Ignore)] public int OnlineRev;
        [JsonProperty("localCid")] public string LocalCid = "";
        [JsonProperty("uploadCid")] public string UploadCid = "";
        [JsonProperty("title")] public string Title = "";
        [JsonProperty("publishedAt")] public string PublishedAt = "";
        [JsonProperty("installedAt", DefaultValueHandling = DefaultValueHandling.Ignore)] public string InstalledAt;
    }
}
