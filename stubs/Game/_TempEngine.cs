// TEMPORARY: the smallest declaration of the engine's Animator, owned by the unity-engine area, until
// that area provides it; delete this file then.
namespace UnityEngine
{
    public class Animator : Behaviour { }
}
