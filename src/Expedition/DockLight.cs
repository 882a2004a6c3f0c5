using Unity.Mathematics;
using UnityEngine;

namespace LorviNex.Expedition;

/// <summary>
/// Setzt die eigene Lichtkarte als globale Shader-Textur und stellt beim Zerstören die zuvor gesetzte wieder her.
/// </summary>
/// <remarks>
/// Pro Frame wird geprüft, ob jemand anderes die globale Lichtkarte ersetzt hat; deren Werte
/// werden dann gemerkt und die eigene Karte wieder gesetzt. Die eigene Textur gehört dem
/// Bauteil allein und wird beim Zerstören freigegeben.
/// </remarks>
internal sealed class DockLight : MonoBehaviour
{
    private static readonly int LightMapId = Shader.PropertyToID("_LightMap");
    private static readonly int GridOffsetId = Shader.PropertyToID("_GridOffset");
    private static readonly int GridResId = Shader.PropertyToID("_GridRes");
    private static readonly int RaySpacingId = Shader.PropertyToID("_RaySpacing");

    private Texture3D _tex;
    private Vector3 _readOffset;
    private int3 _res;
    private float _spacing;
    private Texture _mapTex;
    private Vector4 _mapOffset, _mapRes;
    private float _mapSpacing;

    /// <summary>Nimmt eine gemischte Lichtkarte in Besitz; das Bauteil gibt sie beim Entladen frei.</summary>
    internal void Init(Texture3D tex, Vector3 readOffset, int3 res, float spacing)
    {
        _tex = tex;
        _readOffset = readOffset;
        _res = res;
        _spacing = spacing;
        Remember();
        Apply();
    }

    private void Remember()
    {
        Texture current = Shader.GetGlobalTexture(LightMapId);
        // Remember runs from Init and also whenever LateUpdate sees a foreign map; skipping our
        // own texture keeps the saved previous state from being overwritten with ours.
        if (current == _tex) return; // unsere eigene Karte ist gesetzt
        _mapTex = current;
        _mapOffset = Shader.GetGlobalVector(GridOffsetId);
        _mapRes = Shader.GetGlobalVector(GridResId);
        _mapSpacing = Shader.GetGlobalFloat(RaySpacingId);
    }

    private void Apply()
    {
        // Before Init, or after OnDestroy, there is no texture and the shader globals stay as they
        // are.
        if (_tex == null) return;
        Shader.SetGlobalTexture(LightMapId, _tex);
        // Die gemeinsame Verschiebung der Plattform einrechnen.
        Shader.SetGlobalVector(GridOffsetId, _readOffset + PlatformDock.Shift);
        Shader.SetGlobalVector(GridResId, new Vector4(_res.x, _res.y, _res.z));
        Shader.SetGlobalFloat(RaySpacingId, _spacing);
    }

    /// <summary>Steht nach dem Update eine andere Karte global, wird sie gemerkt und die eigene wieder gesetzt.</summary>
    private void LateUpdate()
    {
        if (_tex == null) return;
        // Another component may have set its own map during Update; it is stored as the one to
        // restore, so the last foreign map set wins.
        if (Shader.GetGlobalTexture(LightMapId) != _tex) Remember(); // fremde Karte wurde gesetzt
        Apply();
    }

    private void OnDestroy()
    {
        if (_tex == null) return;
        // Nur zurückgeben, solange die eigene Karte noch gesetzt ist.
        if (Shader.GetGlobalTexture(LightMapId) == _tex && _mapTex != null)
        {
            Shader.SetGlobalTexture(LightMapId, _mapTex);
            Shader.SetGlobalVector(GridOffsetId, _mapOffset);
            Shader.SetGlobalVector(GridResId, _mapRes);
            Shader.SetGlobalFloat(RaySpacingId, _mapSpacing);
        }
        // The texture belongs only to this component and is freed even when the global state was
        // not handed back.
        Destroy(_tex);
        _tex = null;
    }
}
