// Stand-in for the Unity engine: GUIContent, the text, image and tooltip shown by an IMGUI control.
namespace UnityEngine
{
    public class GUIContent
    {
        public static GUIContent none = new GUIContent("");

        private static readonly GUIContent s_Text = new GUIContent();
        private static readonly GUIContent s_Image = new GUIContent();
        private static readonly GUIContent s_TextImage = new GUIContent();

        private string m_Text = "";
        private string m_Tooltip = "";

        public GUIContent()
        {
        }

        public GUIContent(string text) : this(text, null, "")
        {
        }

        public GUIContent(Texture image) : this("", image, "")
        {
        }

        public GUIContent(string text, Texture image) : this(text, image, "")
        {
        }

        public GUIContent(string text, string tooltip) : this(text, null, tooltip)
        {
        }

        public GUIContent(Texture image, string tooltip) : this("", image, tooltip)
        {
        }

        public GUIContent(string text, Texture image, string tooltip)
        {
            this.text = text;
            this.image = image;
            this.tooltip = tooltip;
        }

        public GUIContent(GUIContent src)
        {
            m_Text = src.m_Text;
            image = src.image;
            m_Tooltip = src.m_Tooltip;
        }

        public string text
        {
            get => m_Text;
            set => m_Text = value ?? "";
        }

        public Texture image { get; set; }

        public string tooltip
        {
            get => m_Tooltip;
            set => m_Tooltip = value ?? "";
        }

        internal static GUIContent Temp(string t)
        {
            s_Text.m_Text = t ?? "";
            s_Text.m_Tooltip = "";
            return s_Text;
        }

        internal static GUIContent Temp(Texture i)
        {
            s_Image.image = i;
            s_Image.m_Tooltip = "";
            return s_Image;
        }

        internal static GUIContent Temp(string t, Texture i)
        {
            s_TextImage.m_Text = t ?? "";
            s_TextImage.image = i;
            return s_TextImage;
        }

        public override string ToString() => m_Text;
    }
}
