// Stand-in for the game's baked volume light: a lamp whose light the light volume takes in when it
// is baked (a point or spot of colour and intensity reaching its radius). A plain value holder.
using UnityEngine;

public class BakedVolumeLight : MonoBehaviour
{
    public enum LightModes { Point, Spot }

    public LightModes mode;
    public Color color = Color.white;
    public float intensity = 1f;
    public float radius = 10f;
}
