using System;
using UnityEngine;

namespace LorviNex.Build
{
    /// <summary>
    /// Mindestabstand nur zu den eigenen Geschwistern: den Bausteinen, die derselbe Streuer schon
    /// gesetzt hat (Kinder seines Transforms), die Abstände je Achse mit axisMultipliers gewichtet.
    /// Ersetzt PSC_SameTypeDistance ohne findAllSpawners.
    /// </summary>
    [Serializable]
    public class ForgeSameTypeDistance : PSC_SameTypeDistance
    {
        public override bool CheckConstraint(PropSpawner.SpawnData spawnData)
        {
            Transform own = spawnData.spawnerTransform;
            if (own == null || minDistance <= 0f) return true;
            float min2 = minDistance * minDistance;
            for (int i = 0; i < own.childCount; i++)
            {
                Vector3 d = own.GetChild(i).position - spawnData.pos;
                d = Vector3.Scale(d, axisMultipliers);
                if (d.sqrMagnitude < min2) return false;
            }
            return true;
        }
    }
}
