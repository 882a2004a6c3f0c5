using LorviNex.Build.Items;
using UnityEngine;

namespace LorviNex.Net;

/// Update-Schleife für <see cref="LoadSync.Tick"/>.
internal sealed class LoadSyncTicker : MonoBehaviour
{
    /// <summary>
    /// Runs once per rendered frame while this component is enabled on an active object.
    /// </summary>
    void Update() => LoadSync.Tick();
}
