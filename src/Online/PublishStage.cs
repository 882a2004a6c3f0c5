/*
 * Eleven publish stages, Checking to Canceled; Checking is zero and the default.
 */
namespace LorviNex.Online
{
    internal enum PublishStage { Checking, Optimizing, Downscaling, Packing, Hashing,
        Creating, Uploading, Finalizing, Done, Failed, Canceled }
}
