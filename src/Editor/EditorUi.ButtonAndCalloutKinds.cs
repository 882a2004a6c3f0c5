using UnityEngine;

namespace LorviNex.Editor;

internal sealed partial class EditorUi : MonoBehaviour
{
    /// <summary>
    /// Button looks used by the editor UI.
    /// </summary>
    internal enum Btn
    {
        Normal, Active, Primary, Danger, Ghost,
        // Names some pieces use for the same looks.
        Secondary = Normal, Accent = Primary, Warn = Danger
    }

    // Warning is Warn under its long name.
    internal enum CalloutKind { Info, Warn, Error, Ok, Warning = Warn }

    internal enum DragKind { None, Prefab, Hazard, Entry }

    /// <summary>
    /// One help-list row: a key label paired with the text describing what it does.
    /// </summary>
    private struct HpEntry
    {
        internal string Keys;
        internal string Text;
    }
}
