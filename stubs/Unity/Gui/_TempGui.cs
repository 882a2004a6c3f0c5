// Stand-in for the Unity engine: temporary smallest declaration of Camera, owned by the engine part,
// until that part lands.
namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
    }
}
