using System;
using Photon.Pun;
using UnityEngine;

namespace LorviNex.Build
{
    /// <summary>
    /// Limits a zone of its Forge parent to an outline: the zone's wind-chill bounds and status-field sizes are on
    /// while the local character is alive inside the zone's height range and (when an outline is set) inside the
    /// outline, and zeroed otherwise. The state is only written when it changes.
    /// </summary>
    [DefaultExecutionOrder(-200)]   // before the field/wind zones read their bounds this frame
    public sealed class ForgeZoneShape : MonoBehaviour
    {
        /// <summary>The outline in scene coordinates (x, z pairs); null or fewer than three points = no outline, only
        /// the height range counts.</summary>
        public float[] Outline;

        /// <summary>The full bounds of the zone – exactly what the wind bounds are while the zone is on.</summary>
        public Bounds Full;

        WindChillZone[] _wind;
        Peak.StatusFieldBounds[] _fields;
        Vector3[] _fieldSizes;
        bool _ready;

        void Awake()
        {
            _wind = GetComponentsInChildren<WindChillZone>(true);
            _fields = GetComponentsInChildren<Peak.StatusFieldBounds>(true);
            _fieldSizes = new Vector3[_fields.Length];
            for (int i = 0; i < _fields.Length; i++) _fieldSizes[i] = _fields[i].size;
            _ready = true;
            // _inside starts true, so this first Set really switches the zone off, and Update only
            // reacts to changes afterwards.
            Set(false);   // off until the local character is found inside
        }

        // The state last written by Set().
        bool _inside = true;

        void Update()
        {
            if (!_ready) return;
            Character me = Character.localCharacter;
            // A dead or missing local character counts as outside, so the zone is off for it.
            bool inside = me != null && !me.data.dead && Contains(me.Center);
            if (inside == _inside) return;
            Set(inside);
        }

        /// <summary>Whether a point lies within the zone's height range and, when an outline is set, inside it.</summary>
        bool Contains(Vector3 p)
        {
            if (p.y < Full.min.y || p.y > Full.max.y) return false;
            // Six floats make three x, z points, the smallest polygon.
            if (Outline == null || Outline.Length < 6) return true;
            return ForgePolygonMask.Contains(Outline, p.x, p.z);
        }

        void Set(bool inside)
        {
            _inside = inside;
            foreach (var wind in _wind)
            {
                if (wind == null) continue;
                // A zero-sized box at the centre contains no point, which turns the wind zone off
                // without disabling the component.
                wind.windZoneBounds = inside ? Full : new Bounds(Full.center, Vector3.zero);
            }
            for (int i = 0; i < _fields.Length; i++)
            {
                if (_fields[i] == null) continue;
                // The sizes read in Awake are the on-state; sizes set by others later are
                // overwritten.
                _fields[i].size = inside ? _fieldSizes[i] : Vector3.zero;
            }
        }
    }
}
