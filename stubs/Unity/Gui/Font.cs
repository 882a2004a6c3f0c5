// Stand-in for the Unity engine: Font, a font asset. No glyphs are rendered; a font answers that it
// holds every character.
namespace UnityEngine
{
    public sealed class Font : Object
    {
        public Font()
        {
        }

        public Font(string name)
        {
            this.name = name;
        }

        public bool dynamic { get; internal set; } = true;
        public int fontSize { get; internal set; }

        public bool HasCharacter(char c) => true;
    }
}
