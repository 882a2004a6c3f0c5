using System.Collections.Generic;
using UnityEngine;

namespace LorviNex.Build
{
    /// <summary>
    /// Buchführung der vom Forge kopierten Netze eines Objekts: wird das Objekt zerstört,
    /// werden auch die Kopien zerstört.
    /// </summary>
    internal sealed class ForgeOwnedMeshes : MonoBehaviour
    {
        private void OnDestroy()
        {
            // Destroyed meshes compare equal to null and are skipped; only copies the record made
            // are ever listed here.
            foreach (var mesh in Meshes) if (mesh != null) Destroy(mesh);
        }

        internal readonly List<Mesh> Meshes = new List<Mesh>();
    }
}
