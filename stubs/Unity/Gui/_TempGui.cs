// Stand-in for the Unity engine: temporary smallest declarations of types owned by the engine and core
// parts (Texture, Texture2D, Sprite, Material, Camera, ScriptableObject), until those parts land.
namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
    }

    public class Texture2D : Texture
    {
    }

    public sealed class Sprite : Object
    {
    }

    public class Material : Object
    {
    }

    public sealed class Camera : Behaviour
    {
    }
}
