/*
 * Four map sources: None, Room, Pending and Local; None is the zero default.
 */
namespace LorviNex.Net
{
    internal enum MapSource { None, Room, Pending, Local }
}
