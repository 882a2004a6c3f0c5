/*
 * Eight join stages; Idle is zero, so a fresh value starts there.
 */
namespace LorviNex.Net
{
    internal enum JoinStage { Idle, Resolving, Downloading, Leaving, Connecting, InRoom, Failed, Canceled }
}
