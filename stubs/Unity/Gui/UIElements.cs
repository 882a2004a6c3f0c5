// Stand-in for the Unity engine: UnityEngine.UIElements.PanelSettings, the asset that puts a UI Toolkit
// panel on screen. The stand-in game has no UI Toolkit panels, so none is ever loaded.
namespace UnityEngine.UIElements
{
    public class PanelSettings : ScriptableObject
    {
    }
}
