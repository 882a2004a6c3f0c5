/*
 * Nine job states from Queued, the zero default, through to Canceled.
 */
namespace LorviNex.Online
{
    internal enum JobState { Queued, Manifest, Planning, Downloading, Verifying, Installing, Done, Failed, Canceled }
}
