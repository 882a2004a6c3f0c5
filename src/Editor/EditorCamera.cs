/*
 * An editor camera on its own GameObject takes over from a game camera and hands control back when
 * destroyed. Each Update runs one of two modes. The free perspective mode has right-mouse look,
 * middle-mouse orbit around Pivot and key flight. The orthographic axis views have scroll zoom,
 * drag pan and key pan. Orientation is kept as _yaw and _pitch in a level frame that UpFrame
 * rotates onto a possibly gravity-derived Up. Any code that sets transform.rotation directly must
 * call SyncAngles afterwards, or the next mouse input snaps back to stale angles.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;
using LorviNex.Build;

namespace LorviNex.Editor
{
    internal sealed class EditorCamera : MonoBehaviour
    {
        /// <summary>
        /// Frei is the perspective mode; every other value is an orthographic view along one axis
        /// of the up frame.
        /// </summary>
        internal enum View { Frei, Oben, Unten, Vorne, Hinten, Links, Rechts }

        internal Camera Cam { get; private set; }
        internal float speed = 25f;
        internal float boost = 5f;
        /// <summary>
        /// Degrees of yaw or pitch per pixel of mouse delta.
        /// </summary>
        internal float lookSpeed = 0.12f;
        /// <summary>
        /// Centre for orbiting and for the axis views; key movement and panning shift it together
        /// with the camera.
        /// </summary>
        internal Vector3 Pivot;
        /// <summary>
        /// Half the visible height in world units; scrolling keeps it in 5..900, Frame in 5..3000.
        /// </summary>
        internal float OrthoSize = 160f;
        internal View CurrentView = View.Frei;

        /// <summary>
        /// UpFrame rotates world up onto Up; while _tilted is false both stay at their defaults and
        /// Level skips the multiply.
        /// </summary>
        internal Vector3 Up { get; private set; } = Vector3.up;
        internal Quaternion UpFrame { get; private set; } = Quaternion.identity;
        private bool _tilted;

        private const float UpSmoothTime = 0.25f;
        private const float UpMaxDegPerSec = 240f;
        /// <summary>
        /// Set by key movement in one frame and read by the next Update to decide whether the
        /// forward direction is carried with a changing up.
        /// </summary>
        private bool _moved;
        private const float CarryDegPerSec = 90f;

        private float _yaw;
        private float _pitch;

        private Camera _gameCamera;
        private bool _ctrlLatch;

        /// <summary>
        /// Frei falls through to the fixed "3D" label.
        /// </summary>
        internal static string ViewLabel(View view) => view switch
        {
            View.Oben => Loc.Tr("Oben", "Top"),
            View.Unten => Loc.Tr("Unten", "Bottom"),
            View.Vorne => Loc.Tr("Vorne", "Front"),
            View.Hinten => Loc.Tr("Hinten", "Back"),
            View.Links => Loc.Tr("Links", "Left"),
            View.Rechts => Loc.Tr("Rechts", "Right"),
            _ => "3D",
        };

        internal static EditorCamera Create(Camera gameCamera)
        {
            var go = new GameObject("LorviNex_EditorCamera");
            var cam = go.AddComponent<EditorCamera>();
            cam._gameCamera = gameCamera;
            var c = go.AddComponent<Camera>();
            if (gameCamera != null)
            {
                c.CopyFrom(gameCamera);
                go.transform.SetPositionAndRotation(gameCamera.transform.position, gameCamera.transform.rotation);
                gameCamera.enabled = false;
            }
            // Depth 100 draws over lower-depth cameras; the far plane must reach axis views placed
            // 1500 units out and framing distances up to 4000.
            c.depth = 100f;
            c.farClipPlane = Mathf.Max(c.farClipPlane, 6000f);
            cam.Cam = c;
            // Angles are seeded from the copied rotation so the first mouse look continues from
            // it.
            cam.SyncAngles();
            cam.Pivot = go.transform.position + go.transform.forward * 30f;
            return cam;
        }

        internal void Destroy()
        {
            if (_gameCamera != null) _gameCamera.enabled = true;
            // The this != null check uses Unity's destroyed-object comparison, so a second call
            // does nothing further.
            if (this != null && gameObject != null) Destroy(gameObject);
        }

        private void SyncAngles()
        {
            // The tilt is removed before reading Euler angles so yaw and pitch live in the level
            // frame; pitch is mapped to -180..180, e.g. 350 becomes -10.
            Quaternion level = _tilted ? Quaternion.Inverse(UpFrame) * transform.rotation : transform.rotation;
            Vector3 e = level.eulerAngles;
            _yaw = e.y;
            _pitch = e.x > 180f ? e.x - 360f : e.x;
        }

        private Quaternion Level(Quaternion local) => _tilted ? UpFrame * local : local;

        internal static bool FollowsGravity
        {
            get => UiPrefs.CameraGravity;
            set
            {
                if (UiPrefs.CameraGravity == value) return;
                UiPrefs.CameraGravity = value;
                var rig = EditorMode.Instance?.CameraRig;
                // Only an axis view is rebuilt at once; free view adapts gradually through
                // FollowUp in Update.
                if (rig != null && rig.CurrentView != View.Frei) rig.SetView(rig.CurrentView);
            }
        }

        internal static Vector3 UpTargetAt(Vector3 p)
            => FollowsGravity && ForgeEffectZone.HasPlanets ? ForgeUp.GravityAt(p) : Vector3.up;

        private void SetUp(Vector3 up)
        {
            // The threshold is about 0.057 degrees, so near-vertical ups count as untilted and
            // keep the identity frame.
            _tilted = Vector3.Dot(up, Vector3.up) < 0.9999995f;
            Up = _tilted ? up.normalized : Vector3.up;
            UpFrame = _tilted ? Quaternion.FromToRotation(Vector3.up, Up) : Quaternion.identity;
        }

        private void SnapUp(Vector3 at) => SetUp(UpTargetAt(at));

        private void FollowUp(Vector3 at, bool carry)
        {
            Vector3 target = UpTargetAt(at);
            if (target == Up) return;
            // Atan2 of the cross length and the dot gives the angle reliably all the way to 180
            // degrees.
            float chaseDeg = Mathf.Atan2(Vector3.Cross(Up, target).magnitude, Vector3.Dot(Up, target)) * Mathf.Rad2Deg;
            float dt = Time.unscaledDeltaTime;
            // Exponential chase capped per second: at dt 1/60 the fraction is about 0.065, so a 90
            // degree gap gives 5.8 degrees, capped to 4; gaps under 0.05 degrees close at once.
            float step = chaseDeg < 0.05f ? chaseDeg : Mathf.Min(chaseDeg * (1f - Mathf.Exp(-dt / UpSmoothTime)), UpMaxDegPerSec * dt);
            Vector3 axis = Vector3.Cross(Up, target);
            // When Up and target are opposite the cross product vanishes, so an axis perpendicular
            // to Up is taken from forward, then from the camera's up.
            if (axis.sqrMagnitude < 1e-10f) axis = Vector3.ProjectOnPlane(transform.forward, Up);
            if (axis.sqrMagnitude < 1e-10f) axis = Vector3.ProjectOnPlane(transform.up, Up);
            axis.Normalize();

            Vector3 fwd = transform.forward;
            // Carrying turns forward along with the up change, at most 90 degrees per second;
            // otherwise forward stays fixed in world space and is only re-expressed.
            if (carry) fwd = Quaternion.AngleAxis(Mathf.Min(step, CarryDegPerSec * dt), axis) * fwd;
            // Landing exactly on target once the step covers the gap stops an endless approach.
            SetUp(step >= chaseDeg ? target : Quaternion.AngleAxis(step, axis) * Up);

            Vector3 local = Quaternion.Inverse(UpFrame) * fwd;
            // Yaw is kept when forward is nearly along Up, where atan2 would give an arbitrary
            // value.
            if (local.x * local.x + local.z * local.z > 1e-6f) _yaw = Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg;
            _pitch = Mathf.Clamp(-Mathf.Asin(Mathf.Clamp(local.y, -1f, 1f)) * Mathf.Rad2Deg, -89f, 89f);
            transform.rotation = Level(Quaternion.Euler(_pitch, _yaw, 0f));
        }

        internal void SetView(View view)
        {
            CurrentView = view;
            // Free view returns to perspective at least 30 units from Pivot.
            if (view == View.Frei) { Cam.orthographic = false; LookAt(Pivot, Mathf.Max(30f, OrthoSize)); return; }
            Cam.orthographic = true;
            Cam.orthographicSize = OrthoSize;
            Vector3 dir = view switch
            {
                View.Oben => Vector3.up, View.Unten => Vector3.down,
                View.Vorne => Vector3.back, View.Hinten => Vector3.forward,
                View.Links => Vector3.left, _ => Vector3.right,
            };
            // Top and bottom views use forward as reference up, since world up would be parallel
            // to the view direction.
            Vector3 refUp = Mathf.Abs(dir.y) > 0.9f ? Vector3.forward : Vector3.up;
            SnapUp(Pivot);
            dir = UpFrame * dir;
            refUp = UpFrame * refUp;
            // Orthographic size ignores distance, so 1500 only places the camera far enough out
            // for clipping.
            transform.SetPositionAndRotation(Pivot + dir * 1500f, Quaternion.LookRotation(-dir, refUp));
            SyncAngles();
        }

        private void UpdateOrtho(Keyboard keyboard, Mouse mouse)
        {
            float scroll = mouse.scroll.ReadValue().y;
            if (Mathf.Abs(scroll) > 0.01f && !EditorUi.IsOverPanel(mouse.position.ReadValue()))
            {
                // Each notch scales by 0.88 or 1.14, e.g. 160 becomes 140.8 when scrolling up.
                OrthoSize = Mathf.Clamp(OrthoSize * (scroll > 0 ? 0.88f : 1.14f), 5f, 900f);
                Cam.orthographicSize = OrthoSize;
            }
            if (mouse.middleButton.isPressed || mouse.rightButton.isPressed)
            {
                Vector2 delta = mouse.delta.ReadValue();
                // The screen height spans 2 * OrthoSize, e.g. 160 on 1080 pixels gives about 0.296
                // units per pixel; the negated pan makes the scene follow the drag.
                float worldPerPixel = OrthoSize * 2f / Mathf.Max(1, Screen.height);
                Vector3 pan = -transform.right * (delta.x * worldPerPixel) - transform.up * (delta.y * worldPerPixel);
                transform.position += pan;
                Pivot += pan;
            }
            if (EditorUi.TextFieldFocused || CtrlBlocksMove(keyboard)) return;
            Vector3 move = Vector3.zero;
            if (keyboard.wKey.isPressed) move += transform.up;
            if (keyboard.sKey.isPressed) move -= transform.up;
            if (keyboard.dKey.isPressed) move += transform.right;
            if (keyboard.aKey.isPressed) move -= transform.right;
            if (move.sqrMagnitude < 0.001f) return;
            float sp = keyboard.leftShiftKey.isPressed || keyboard.rightShiftKey.isPressed ? boost : 1f;
            // Pan speed scales with zoom, 0.9 * OrthoSize units per second, so crossing the view
            // takes about the same time at any zoom.
            Vector3 step = move.normalized * (OrthoSize * 0.9f) * sp * Time.unscaledDeltaTime;
            transform.position += step;
            Pivot += step;
        }

        /// <summary>
        /// While Ctrl is held movement is blocked; after release it stays blocked until every
        /// movement key is up, so a key pressed with Ctrl does not start moving the camera.
        /// </summary>
        private bool CtrlBlocksMove(Keyboard k)
        {
            if (k.leftCtrlKey.isPressed || k.rightCtrlKey.isPressed) { _ctrlLatch = true; return true; }
            if (!_ctrlLatch) return false;
            if (k.wKey.isPressed || k.aKey.isPressed || k.sKey.isPressed || k.dKey.isPressed || k.qKey.isPressed || k.eKey.isPressed)
                return true;
            _ctrlLatch = false;
            return false;
        }

        private void Update()
        {
            Keyboard keyboard = Keyboard.current;
            Mouse mouse = Mouse.current;
            if (keyboard == null || mouse == null) return;
            if (Airport.WorkshopPanel.IsOpen) return;
            if (CurrentView != View.Frei) { UpdateOrtho(keyboard, mouse); return; }

            // While only orbiting, up is followed at Pivot instead of at the camera.
            bool carry = !mouse.rightButton.isPressed && mouse.middleButton.isPressed;
            FollowUp(carry ? Pivot : transform.position, _moved && !carry);
            _moved = false;

            if (mouse.rightButton.isPressed)
            {
                Vector2 delta = mouse.delta.ReadValue();
                _yaw += delta.x * lookSpeed;
                _pitch = Mathf.Clamp(_pitch - delta.y * lookSpeed, -89f, 89f);
                transform.rotation = Level(Quaternion.Euler(_pitch, _yaw, 0f));
            }
            else if (mouse.middleButton.isPressed)
            {
                Vector2 delta = mouse.delta.ReadValue();
                float distance = Vector3.Distance(transform.position, Pivot);
                _yaw += delta.x * lookSpeed * 1.5f;
                _pitch = Mathf.Clamp(_pitch - delta.y * lookSpeed * 1.5f, -89f, 89f);
                Quaternion rotation = Level(Quaternion.Euler(_pitch, _yaw, 0f));
                transform.rotation = rotation;
                // The camera is placed behind Pivot along the new forward at the old distance, so
                // orbiting keeps the range.
                transform.position = Pivot - rotation * Vector3.forward * distance;
            }

            if (EditorUi.TextFieldFocused || CtrlBlocksMove(keyboard)) return;
            Vector3 move = Vector3.zero;
            if (keyboard.wKey.isPressed) move += transform.forward;
            if (keyboard.sKey.isPressed) move -= transform.forward;
            if (keyboard.dKey.isPressed) move += transform.right;
            if (keyboard.aKey.isPressed) move -= transform.right;
            // Vertical flight uses Up, not the camera's own up, so it follows the gravity-derived
            // direction even when pitched.
            if (keyboard.eKey.isPressed || keyboard.spaceKey.isPressed) move += Up;
            if (keyboard.qKey.isPressed) move -= Up;
            if (move.sqrMagnitude < 0.001f) return;
            float sp = keyboard.leftShiftKey.isPressed || keyboard.rightShiftKey.isPressed ? boost : 1f;
            Vector3 step = move.normalized * speed * sp * Time.unscaledDeltaTime;
            transform.position += step;
            Pivot += step;
            _moved = true;
        }

        internal void SetPose(Vector3 pos, Vector3? lookAt)
        {
            transform.position = pos;
            SnapUp(pos);
            // Targets closer than 0.01 units are treated like no target, because LookRotation
            // needs a nonzero direction.
            if (lookAt.HasValue && (lookAt.Value - pos).sqrMagnitude > 1e-4f)
            {
                Vector3 dir = lookAt.Value - pos;
                transform.rotation = Quaternion.LookRotation(dir,
                    Mathf.Abs(Vector3.Dot(dir.normalized, Up)) > 0.999f ? UpFrame * Vector3.forward : Up);
                Pivot = lookAt.Value;
            }
            else if (_tilted) transform.rotation = Quaternion.LookRotation(transform.forward, Up);
            SyncAngles();
        }

        internal void LookAt(Vector3 target, float distance = 40f)
        {
            SnapUp(target);
            // The offset lies behind, to the right and above in the level frame, rotated by
            // UpFrame and scaled to distance.
            Vector3 off = UpFrame * new Vector3(0.6f, 0.55f, -0.6f).normalized * distance;
            transform.position = target + off;
            transform.LookAt(target, Up);
            SyncAngles();
            Pivot = target;
        }

        internal void Frame(Bounds box, float margin = 1.2f)
        {
            float radius = Mathf.Max(2f, box.extents.magnitude);
            if (Cam != null && Cam.orthographic) { Pivot = box.center; OrthoSize = Mathf.Clamp(radius * margin, 5f, 3000f); SetView(CurrentView); return; }
            float vFov = Cam != null ? Cam.fieldOfView : 60f;
            // Holds the aspect ratio, defaulting to 16/9 without a camera or with a degenerate
            // aspect.
            float hFov = Cam != null && Cam.aspect > 0.1f ? Cam.aspect : 16f / 9f;
            float vTan = vFov * 0.5f * Mathf.Deg2Rad;
            // Half horizontal angle from half vertical angle and aspect.
            float hTan = Mathf.Atan(Mathf.Tan(vTan) * hFov);
            float tan = Mathf.Max(0.05f, Mathf.Min(vTan, hTan));
            // The bounding sphere fits when the distance is radius / sin(half angle): at 60
            // degrees and 16/9, radius 10 gives 10 / 0.5 * 1.2 = 24.
            LookAt(box.center, Mathf.Clamp(radius / Mathf.Sin(tan) * margin, 8f, 4000f));
        }

        internal Vector3 GroundAhead(float fallbackDistance = 30f)
        {
            if (Physics.Raycast(new Ray(transform.position, transform.forward), out RaycastHit ray, 3000f, EditorTools.GroundMask, QueryTriggerInteraction.Ignore))
                return ray.point;
            Vector3 point = transform.position + transform.forward * fallbackDistance;
            // The fallback point is projected along ForgeUp.GravityAt regardless of
            // FollowsGravity, casting from 300 units above over 2000 units; with no hit the raw
            // point is returned.
            Vector3 up = ForgeUp.GravityAt(point);
            if (Physics.Raycast(point + up * 300f, -up, out ray, 2000f, EditorTools.GroundMask, QueryTriggerInteraction.Ignore))
                return ray.point;
            return point;
        }
    }
}
