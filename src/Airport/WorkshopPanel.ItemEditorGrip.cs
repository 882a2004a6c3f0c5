/*
 * Positions an item's model relative to the holding hand in the workshop editor. Preview clicks,
 * mouse drags and the grip panel's buttons and sliders all rewrite the look's Offset, Rotation and
 * Scale or its left-hand point. Rotations and scaling go through RotateAround or ScaleAround with
 * the right-hand point as the pivot, so the gripped spot stays under the hand. The click tools
 * form a small state machine in _gripTool that ApplyGripTool advances. A pair-fit result is shown
 * as status rows with repair buttons. FitForBridge runs the same check and repairs on a cloned
 * definition without UI, returning a JSON report and saving only when fixing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorviNex.Build.Items;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
namespace LorviNex.Airport
{
    internal sealed partial class WorkshopPanel : MonoBehaviour
    {
        /// <summary>Klick in die Vorschau: setzt je nach Werkzeug Griff, Spitze, linke Hand oder Mündung.</summary>
        private void ApplyGripTool(ItemDef d, Vector3 hit)
        {
            ItemLook look = d.Look;
            // The hand point is subtracted directly from the clicked point below, so both are
            // taken in the same space.
            Vector3 handR = ItemHold.HandR(d);

            switch (_gripTool)
            {
                case GripTool.Grip:
                    // Shifts the offset by the gap from the clicked point to the hand, so the
                    // clicked spot of the model lands on the hand. For example, hand (0,0,0) and
                    // hit (0.1,0,0) move the model by -0.1 on x.
                    SetOff(look, Off(look) + (handR - hit));
                    // Moves straight on to the tip step. This is the only place _gripTipFollows is
                    // set to true.
                    _gripTool = GripTool.Tip;
                    _gripTipFollows = true;
                    Say(Loc.Tr(
                        "Griff gesetzt. Schritt 2: auf die Spitze klicken – oder „Überspringen“.",
                        "Grip set. Step 2: click the tip – or “Skip”."), false);
                    break;
                case GripTool.Tip:
                    Vector3 dir = hit - handR;
                    // Tip clicks within 3 cm of the grip are rejected because such a short
                    // direction gives no stable orientation. The tool stays on Tip, so the next
                    // click tries again.
                    if (dir.magnitude < 0.03f)
                    {
                        Say(Loc.Tr("Zu nah am Griff – weiter vorn klicken.", "Too close to the grip – click further out."), true);
                        break;
                    }
                    ItemHold.Body body = ItemHold.BodyInItem(d);
                    // Turns the model about the hand so the grip-to-tip direction lines up with
                    // the body's forward axis.
                    RotateAround(look, TipForward(dir, body.Forward, body.Up), handR);
                    _gripTool = GripTool.None;
                    _gripTipFollows = false;
                    // Stores a deadline 2.5 s ahead in real time, which is not affected by
                    // Time.timeScale.
                    _gripTipFlashUntil = Time.realtimeSinceStartup + 2.5f;
                    Say(Loc.Tr(
                        "Spitze zeigt jetzt nach vorn. Mit „Rollen“ die Schneide ausrichten.",
                        "The tip now points forward. Use “Roll” to align the edge."), false);
                    break;
                case GripTool.LeftHand:
                    // Only the left-hand point is stored, rounded to millimetres. The model itself
                    // is not moved.
                    look.HandL = new[] { R3(hit.x), R3(hit.y), R3(hit.z) };
                    _gripTool = GripTool.None;
                    Say(Loc.Tr("Linke Hand gesetzt.", "Left hand set."), false);
                    break;
                case GripTool.Muzzle:
                    // Without a ranged config the click stores nothing, but the tool is still
                    // reset.
                    if (d.RangedCfg != null)
                    {
                        d.RangedCfg.MuzzlePos = new[] { R3(hit.x), R3(hit.y), R3(hit.z) };
                    }
                    _gripTool = GripTool.None;
                    Say(Loc.Tr(
                        "Mündung gesetzt – „Probeschuss“ zeigt, wie es aussieht.",
                        "Muzzle set – “Test shot” shows how it looks."), false);
                    break;
            }
        }

        /// <summary>Dreht so, dass die Spitze genau nach vorn zeigt – erst um die Hochachse,
        /// dann auf dem kürzesten Weg gekippt.</summary>
        internal static Quaternion TipForward(Vector3 dir, Vector3 fwd, Vector3 up)
        {
            // Normalising first keeps the projection thresholds and angles below independent of
            // the input lengths.
            dir = dir.normalized;
            fwd = fwd.normalized;
            up = up.normalized;

            Quaternion yaw = Quaternion.identity;
            // Yaw step: dir and fwd are projected into the plane perpendicular to up, so this
            // first turn only swings the heading about the vertical axis.
            Vector3 a = Vector3.ProjectOnPlane(dir, up);
            Vector3 b = Vector3.ProjectOnPlane(fwd, up);
            // A squared projected length of at most 1e-4 means the vector lies within about 0.57°
            // of up. It then has no usable heading, and yaw stays identity.
            if (a.sqrMagnitude > 1e-4f && b.sqrMagnitude > 1e-4f)
            {
                // The signed angle from dir's heading to fwd's heading about up becomes the yaw.
                // For example, headings 90° apart give a 90° turn about up.
                yaw = Quaternion.AngleAxis(Vector3.SignedAngle(a, b, up), up);
            }

            Vector3 after = yaw * dir;
            // Pitch step: after the yaw, the remaining tilt is removed by the shortest rotation
            // about the axis perpendicular to both vectors.
            Vector3 axis = Vector3.Cross(after, fwd);
            float angle = Vector3.Angle(after, fwd);
            Quaternion pitch;
            // A near-zero cross product means the vectors are parallel or opposite. Only the angle
            // then separates "no turn" from "half turn".
            if (axis.sqrMagnitude > 1e-8f)
            {
                pitch = Quaternion.AngleAxis(angle, axis.normalized);
            }
            else
            {
                // Halber Kreis – die Richtung steht nicht fest.
                pitch = angle > 90f ? Quaternion.AngleAxis(180f, up) : Quaternion.identity;
            }
            // Unity applies the right-hand quaternion first, so this yaws and then pitches.
            return pitch * yaw;
        }

        /// <summary>
        /// Applies a preview drag according to _gripDrag. Move pans the offset in the camera plane,
        /// Rotate turns the model about the hand, and any other mode does nothing.
        /// </summary>
        private void DragModel(ItemDef d, Rect view, Vector2 delta)
        {
            ItemLook look = d.Look;
            Vector3 handR = ItemHold.HandR(d);
            if (_gripDrag == GripDrag.Move)
            {
                // Converts the pixel delta into metres, using a scale measured at the hand point
                // so the model keeps pace with the cursor there.
                float mpp = Viewer.MetersPerPixel(view, handR);
                // The y term is subtracted, so a positive delta.y moves the model along -CamUp.
                SetOff(look, Off(look) + (Viewer.CamRight * delta.x - Viewer.CamUp * delta.y) * mpp);
            }
            else if (_gripDrag == GripDrag.Rotate)
            {
                // Um den Griffpunkt, um die Kameraachsen – immer passend zur Ansicht.
                Quaternion turn = Quaternion.AngleAxis(-delta.x * 0.5f, Viewer.CamUp)
                    * Quaternion.AngleAxis(-delta.y * 0.5f, Viewer.CamRight);
                // Each pixel of drag turns 0.5°: horizontal drags turn about the camera's up,
                // vertical drags about its right.
                RotateAround(look, turn, handR);
            }
        }

        // --- Ausrichten: dreht um den Griffpunkt, damit das Modell in der Hand sitzt ----
        private static Vector3 Off(ItemLook l) { return new Vector3(l.Offset[0], l.Offset[1], l.Offset[2]); }
        /// <summary>
        /// Every offset write passes through here and is rounded to millimetres, so repeated small
        /// drags accumulate rounded values.
        /// </summary>
        private static void SetOff(ItemLook l, Vector3 v) { l.Offset = new[] { R3(v.x), R3(v.y), R3(v.z) }; }
        /// <summary>
        /// The stored Euler degrees become a quaternion so turns can be composed by multiplication.
        /// </summary>
        private static Quaternion Rot(ItemLook l)
        {
            return Quaternion.Euler(l.Rotation[0], l.Rotation[1], l.Rotation[2]);
        }
        private static void SetRot(ItemLook l, Quaternion q)
        {
            // eulerAngles come back in 0..360. Deg folds each one into (-180, 180] and rounds it
            // to 0.1°.
            Vector3 e = q.eulerAngles;
            l.Rotation = new[] { Deg(e.x), Deg(e.y), Deg(e.z) };
        }
        /// <summary>Auf 1 mm runden – weniger Rauschen in der JSON-Datei und im Readout.</summary>
        private static float R3(float v)
        {
            // Example: 0.12345 becomes 0.123.
            return Mathf.Round(v * 1000f) / 1000f;
        }
        private static float Deg(float v)
        {
            // C# % keeps the sign. For example, 350 becomes -10, and -190 stays -190 after % and
            // then becomes 170. 540 becomes 180.
            v %= 360f;
            if (v > 180f) v -= 360f;
            if (v <= -180f) v += 360f;
            return Mathf.Round(v * 10f) / 10f;
        }
        /// <summary>
        /// Rotates the offset about the pivot and turns the stored rotation by the same q, so the
        /// model point at the pivot stays put. For example, pivot at the origin, offset (0,0,1) and
        /// a 90° turn about y give offset (1,0,0).
        /// </summary>
        private static void RotateAround(ItemLook l, Quaternion q, Vector3 pivot)
        {
            SetOff(l, pivot + q * (Off(l) - pivot));
            // q is multiplied on the left, so it acts after the existing rotation, in the parent's
            // axes.
            SetRot(l, q * Rot(l));
        }
        private static void ScaleAround(ItemLook l, float scale, Vector3 pivot)
        {
            // The 0.0001 floor avoids a division by zero when Scale is 0. For example, going from
            // scale 1 to 2 doubles the offset's distance from the pivot, keeping the point under
            // the pivot in place.
            float ratio = scale / Mathf.Max(0.0001f, l.Scale);
            SetOff(l, pivot + (Off(l) - pivot) * ratio);
            l.Scale = scale;
        }

        /// <summary>Modelle in der Spiel-Haltung: bevorzugt das zur Datei (ersetzte Holds zeigen so
        /// das Aussehen, das das Spielitem hatte), danach die allgemein nutzbaren Prefabs.</summary>
        private List<string> GameHoldChoices()
        {
            var list = new List<string>();
            // The model file's own prefab comes first, but only when the file is a game model and
            // that prefab exists.
            string own = GameModels.Is(EditorModelFile) ? GameModels.Prefab(EditorModelFile) : null;
            if (own != null && GameModels.Exists(own))
            {
                list.Add(own);
            }
            // Then each GameHolds prefab that exists and is not yet listed is added. The result
            // can be empty.
            foreach ((string prefab, _, _) in ItemDef.GameHolds)
            {
                if (!list.Contains(prefab) && GameModels.Exists(prefab))
                {
                    list.Add(prefab);
                }
            }
            return list;
        }

        // ---- Einpassen ins Spiel: Hand, Kopf/Körper und verdeckte Fläche ----------------
        private float GripPanel(float x, float y, float w, ItemDef d)
        {
            // Returns the height drawn. iy tracks the running y as each row is laid out.
            float top = y;
            BoxBg("iegrip", x, y, w);
            float ix = x + 20f, iy = y + Gap, iw = w - 40f;
            // Creates a look on demand, so the controls below always have one to edit. This writes
            // to d.
            ItemLook look = d.Look ?? (d.Look = new ItemLook());
            Vector3 handR = ItemHold.HandR(d);
            // The item counts as two-handed when the hold yields a left-hand point. This enables
            // the left-hand tool and the left fit row.
            bool twoHanded = ItemHold.HandL(d).HasValue;

            Caps(new Rect(ix, iy, iw, 16f), Loc.Tr("Haltung in der Hand", "Grip in the hand"));
            iy += 24f;

            float third;
            ItemHold.Body body;
            Vector3 pivot;
            string[] labels;
            Vector3[] axes;
            string[] pos;
            float turn, scl;
            bool centered;
            AssetViewer.Model grMdl;
            // Consumables and wearables only get a hint. The hold picker is shown only when
            // UseKind is not "consume" and Wear is "none".
            if (d.UseKind == "consume")
            {
                Label(new Rect(ix, iy, iw, 20f), Loc.Tr(
                    "Beim Verbrauchen hält man es wie das Vorbild (Riegel, Dose, Verband).",
                    "When consuming it’s held like its model (bar, can, bandage)."), St(F.Hand, 16, Ws.Accent));
                iy += 30f;
            }
            else if (d.Wear != "none")
            {
                Label(new Rect(ix, iy, iw, 20f), d.Wear == "jetpack"
                    ? Loc.Tr("Getragen auf dem Rücken – in der Hand hält man es wie das Spiel-Jetpack.", "Worn on the back – in the hand it's held like the game's jetpack.")
                    : d.Wear == "fannypack"
                    ? Loc.Tr("Getragen am Gürtel – in der Hand hält man es wie die Spiel-Bauchtasche.", "Worn on the belt – in the hand it's held like the game's fanny pack.")
                    : Loc.Tr("Getragen auf dem Rücken – in der Hand hält man es wie den Spiel-Rucksack.", "Worn on the back – in the hand it's held like the game's backpack."),
                    St(F.Hand, 16, Ws.Accent));
                iy += 30f;
            }
            else
            {
                string[] names = ItemDef.Holds;
                var labels2 = names.Select(ItemDef.HoldText).ToList();
                labels2.Add(Loc.Tr("Wie Spiel-Item", "Like a game item"));
                // The extra last segment, at index names.Length, stands for game holds. A hold
                // missing from names gives -1.
                int ownChoice = d.HoldFromGame ? names.Length : Array.IndexOf(names, d.Hold);
                int picked = Segmented(new Rect(ix, iy, iw, 34f), labels2, ownChoice);
                // Only a real named hold is copied here. The extra segment is handled just below.
                if (picked >= 0 && picked < names.Length && names[picked] != d.Hold)
                {
                    d.Hold = names[picked];
                }
                var gameHolds = GameHoldChoices();
                // Switching to game mode takes the first available prefab. With no prefabs,
                // picking it changes nothing.
                if (picked == names.Length && !d.HoldFromGame && gameHolds.Count > 0)
                {
                    d.Hold = "game:" + gameHolds[0];
                }
                iy += 46f;
                if (d.HoldFromGame)
                {
                    // Adds the chip area's height plus 6 px. gPick is checked for >= 0 before use,
                    // so a negative value means no chip was clicked.
                    iy += ChipFlow(new Rect(ix, iy, iw, 70f),
                        gameHolds.Select(ItemDef.GameHoldText).ToList(),
                        i => d.Hold == "game:" + gameHolds[i],
                        out int gPick) + 6f;
                    if (gPick >= 0)
                    {
                        d.Hold = "game:" + gameHolds[gPick];
                    }
                    Label(new Rect(ix, iy, iw, 34f), Loc.Tr(
                        "Hände, Lage und Arme genau wie beim Spiel-Item. Am besten mit dessen Aussehen (Schritt 1 › Aussehen aus dem Spiel) oder einem Modell gleicher Form.",
                        "Hands, position and arms exactly like the game item. Best with its look (step 1 › look from the game) or a model of the same shape."), St(F.Body, 11, Ws.Muted, TextAnchor.UpperLeft, true));
                    iy += 36f;
                }
            }

            // Ergebnis des Paar-Fits mitlaufen lassen (Marker im Vorschau + Spawn-/Wurfposition).
            ItemFit.Result fit = _editFitResult;
            // Fit rows are drawn only with a loaded model file and a valid fit result.
            if (EditorModelFile != null && fit != null && fit.Valid)
            {
                // Gaps are in metres and shown as whole centimetres.
                iy += FitRow(ix, iy, iw, fit.RightOk,
                    fit.RightOk ? Loc.Tr("Rechte Hand greift", "Right hand grips")
                        : Loc.Tr($"Rechte Hand: {fit.GapR * 100f:0} cm Luft – das Item schwebt",
                                 $"Right hand: {fit.GapR * 100f:0} cm gap – the item floats"),
                    Loc.Tr("An die Hand", "Snap to hand"),
                    () =>
                    {
                        // Moves the model so its point nearest the right hand lands on the hand.
                        // handR is captured from this frame.
                        SetOff(look, Off(look) + (handR - fit.NearR));
                    });
                if (twoHanded)
                {
                    iy += FitRow(ix, iy, iw, fit.LeftOk,
                        fit.LeftOk ? Loc.Tr("Linke Hand greift", "Left hand grips")
                            : Loc.Tr($"Linke Hand: {fit.GapL * 100f:0} cm Luft",
                                     $"Left hand: {fit.GapL * 100f:0} cm gap"),
                        Loc.Tr("Hand ans Modell", "Hand to model"),
                        () =>
                        {
                            // Here the left-hand point moves onto the model, instead of the model
                            // moving.
                            look.HandL = new[] { R3(fit.NearL.x), R3(fit.NearL.y), R3(fit.NearL.z) };
                        });
                }
                // When the body isn't clear, the more negative clearance is reported. Head wins if
                // HeadClear is smaller than TorsoClear.
                string bodyText = fit.BodyOk
                    ? Loc.Tr("Frei von Kopf und Körper", "Clear of head and body")
                    : fit.HeadClear < fit.TorsoClear
                        ? Loc.Tr($"Steckt {-fit.HeadClear * 100f:0} cm im Kopf – würde zappeln",
                                 $"{-fit.HeadClear * 100f:0} cm inside the head – would jitter")
                        : Loc.Tr($"Steckt {-fit.TorsoClear * 100f:0} cm im Körper",
                                 $"{-fit.TorsoClear * 100f:0} cm inside the body");
                iy += FitRow(ix, iy, iw, fit.BodyOk, bodyText,
                    Loc.Tr("Vom Körper weg", "Away from body"),
                    () => PushAway(d));
                iy += 8f;
            }

            Caps(new Rect(ix, iy, iw, 16f),
                Loc.Tr("Schnell einstellen – dann in die Vorschau klicken", "Quick setup – then click into the preview"));
            iy += 22f;

            // Klick-Werkzeuge: Griff → Spitze → ggf. zweite Hand.
            third = (iw - 20f) / 3f;
            // Three equal columns with two 10 px gaps. Each button toggles its tool, and clicking
            // the active one returns to None. The click tools need a model file.
            if (Button(new Rect(ix, iy, third, 36f),
                Loc.Tr("1  Griff hier", "1  Grip here"),
                _gripTool == GripTool.Grip ? Btn.Primary : Btn.Ghost, Icon.Person, EditorModelFile != null, 13))
            {
                _gripTool = _gripTool == GripTool.Grip ? GripTool.None : GripTool.Grip;
                // Picking a tool by hand clears _gripTipFollows, which only the grip-to-tip
                // advance sets.
                _gripTipFollows = false;
            }
            if (Button(new Rect(ix + third + 10f, iy, third, 36f), Loc.Tr("2  Spitze hier", "2  Tip here"),
                _gripTool == GripTool.Tip ? Btn.Primary : Btn.Ghost, Icon.Target, EditorModelFile != null, 13))
            {
                _gripTool = _gripTool == GripTool.Tip ? GripTool.None : GripTool.Tip;
                _gripTipFollows = false;
            }
            // Enabled only for two-handed holds.
            if (Button(new Rect(ix + 2f * (third + 10f), iy, third, 36f),
                Loc.Tr("Linke Hand hier", "Left hand here"),
                _gripTool == GripTool.LeftHand ? Btn.Primary : Btn.Ghost, Icon.Person,
                EditorModelFile != null && twoHanded, 13))
            {
                _gripTool = _gripTool == GripTool.LeftHand ? GripTool.None : GripTool.LeftHand;
            }
            iy += 44f;

            if (Button(new Rect(ix, iy, third, 32f), Loc.Tr("Längste Seite nach vorn", "Longest side forward"),
                Btn.Ghost, Icon.Target, EditorModelFile != null, 12))
            {
                LongestForward(d);
            }
            if (Button(new Rect(ix + third + 10f, iy, third, 32f), Loc.Tr("Umdrehen", "Flip around"),
                Btn.Ghost, Icon.Rotate, true, 12))
            {
                // A half turn about the body's up, through the hand.
                RotateAround(look, Quaternion.AngleAxis(180f, ItemHold.BodyInItem(d).Up), handR);
                _gripTipFlashUntil = Time.realtimeSinceStartup + 2.5f;
                Say(Loc.Tr("Um 180° gedreht – der blaue Punkt zeigt, wo jetzt vorn ist.",
                    "Turned 180° – the blue dot shows what’s at the front now."), false);
            }
            if (Button(new Rect(ix + 2f * (third + 10f), iy, third, 32f), Loc.Tr("Zurücksetzen", "Reset"),
                Btn.Ghost, Icon.Home, true, 12))
            {
                // The turn sliders store running totals, so they are zeroed along with the look.
                // Otherwise they would start from angles the model no longer has.
                look.Rotation = new float[3];
                look.Offset = new float[3];
                look.Scale = 1f;
                look.AutoCenter = true;
                look.HandL = null;
                Array.Clear(_ieTurn, 0, 3);
            }
            iy += 44f;

            Caps(new Rect(ix, iy, iw, 16f), Loc.Tr("Feinstellen (dreht und skaliert um den Griff)",
                "Fine-tune (turns and scales around the grip)"));
            iy += 24f;

            // Die Drehwerkzeuge arbeiten um die Hand.
            body = ItemHold.BodyInItem(d);
            pivot = handR;
            labels = new[]
            {
                Loc.Tr("Spitze hoch / runter", "Tip up / down"),
                Loc.Tr("Spitze links / rechts", "Tip left / right"),
                Loc.Tr("Rollen (um die Spitze)", "Roll (around the tip)")
            };
            // Slider axes: tip up/down about the body's lateral axis (the negated cross of up and
            // forward), left/right about up, and roll about forward.
            axes = new[] { -Vector3.Cross(body.Up, body.Forward).normalized, body.Up, body.Forward };
            for (int i = 0; i < 3; i++)
            {
                // _ieTurn holds each slider's total. Only the change since the last value is
                // applied, about the hand. For example, moving from 10° to 25° turns by 15°.
                turn = _ieTurn[i];
                float picked = SliderRowValue(ix, iy, iw, labels[i], turn, -180f, 180f, "ie_turn" + i,
                    t => $"{t:+0;−0;0}°");
                // Changes under 0.05° are ignored, so an unmoved slider causes no rotation.
                if (Mathf.Abs(picked - turn) > 0.05f)
                {
                    RotateAround(look, Quaternion.AngleAxis(picked - turn, axes[i]), pivot);
                    _ieTurn[i] = picked;
                }
                iy += 32f;
            }

            pos = new[]
            {
                Loc.Tr("Links / rechts", "Left / right"),
                Loc.Tr("Runter / hoch", "Down / up"),
                Loc.Tr("Zurück / vor", "Back / forward")
            };
            for (int i = 0; i < 3; i++)
            {
                // Offset sliders edit each component directly, in metres within ±1, with no pivot
                // involved.
                float value = SliderRowValue(ix, iy, iw, pos[i], look.Offset[i], -1f, 1f, "ie_off" + i,
                    t => $"{t * 100f:0} cm");
                if (Mathf.Abs(value - look.Offset[i]) > 0.0005f)
                {
                    // Writes back a copied array with the changed component rounded to
                    // millimetres.
                    float[] o = (float[])look.Offset.Clone();
                    o[i] = R3(value);
                    look.Offset = o;
                }
                iy += 32f;
            }

            // The size slider is logarithmic: -1.5..1.2 covers about ×0.03 to ×15.8.
            scl = Mathf.Log10(look.Scale);
            float s = SliderRowValue(ix, iy, iw, Loc.Tr("Größe", "Size"), scl, -1.5f, 1.2f, "ie_scale",
                t => $"×{Mathf.Pow(10f, t):0.00}");
            // Changes under 0.001 log units are ignored. The factor is rounded to 0.001 and
            // applied about the hand, so the grip stays put.
            if (Mathf.Abs(s - scl) > 0.001f)
            {
                // Runden, damit der Wert in der JSON lesbar bleibt.
                ScaleAround(look, Mathf.Round(Mathf.Pow(10f, s) * 1000f) / 1000f, pivot);
            }
            iy += 34f;

            centered = look.AutoCenter;
            iy += CheckRow(ix, iy, iw, Loc.Tr("Mitte des Modells in den Griff legen (Ausgangslage)",
                "Put the model’s centre into the grip (starting point)"), ref centered);
            look.AutoCenter = centered;

            // Shows the model's bounds times Scale. A diagonal over 3 m is highlighted with a
            // warning.
            grMdl = EditorModelFile != null ? Viewer.Load(EditorModelFile, null) : null;
            if (grMdl != null && grMdl.Error == null)
            {
                Vector3 size = grMdl.Bounds.size * look.Scale;
                Label(new Rect(ix, iy, iw, 20f),
                    Loc.Tr("Größe in der Hand: " + SizeText(size), "Size in the hand: " + SizeText(size))
                        + (size.magnitude > 3f ? Loc.Tr("  – sehr groß für ein Item", "  – very large for an item") : ""),
                    St(F.Body, 12, size.magnitude > 3f ? Ws.Accent : Ws.Faint));
                iy += 24f;
            }

            iy += 10f;
            BoxEnd("iegrip", top, iy);
            return iy - top;
        }

        /// <summary>Zeile im Einpassen-Block: Status + Knopf zum Beheben, wenn etwas nicht passt.</summary>
        private float FitRow(float x, float y, float w, bool ok, string text, string fixLabel, Action fix)
        {
            // Each row uses 40 px: a 34 px row plus 6 px of spacing, whatever its state.
            Rect row = new Rect(x, y, w, 34f);
            Fill(row, ok ? new Color(0.30f, 0.65f, 0.30f, 0.16f) : new Color(0.85f, 0.25f, 0.20f, 0.18f), 8f);
            IconAt(new Rect(row.x + 10f, row.y + 9f, 16f, 16f), ok ? Icon.Check : Icon.Dot,
                ok ? Ws.Green : Ws.Red);
            // The label is narrowed to leave room for the fix button only when that button is
            // shown.
            Label(new Rect(row.x + 34f, row.y, w - (ok ? 44f : 190f), row.height), text, St(F.Body, 13, Ws.Text));
            if (!ok && Button(new Rect(row.xMax - 150f, row.y + 4f, 144f, 26f), fixLabel,
                Btn.Primary, Icon.Wrench, true, 12))
            {
                // The fix is handed to Later rather than run while the row is being drawn.
                Later(fix);
            }
            return 40f;
        }

        /// <summary>Schiebt das Modell nach vorn, bis Kopf und Körper frei sind.</summary>
        private void PushAway(ItemDef d)
        {
            // Uses the editor's loaded model. Without one, or on a load error, nothing happens and
            // no message is shown.
            AssetViewer.Model model = EditorModelFile != null ? Viewer.Load(EditorModelFile, null) : null;
            if (model == null || model.Error != null)
            {
                return;
            }
            PushAway(d, model, EditorModelFile);
            Say(Loc.Tr("Modell nach vorn geschoben – die Hände greifen jetzt weiter hinten.",
                "Model pushed forward – the hands now grip further back."), false);
        }

        /// <summary>Schiebt das Modell in 2-cm-Schritten nach vorn (höchstens 50), bis Kopf und
        /// Körper mindestens 2 cm frei sind.</summary>
        private static void PushAway(ItemDef d, AssetViewer.Model model, string file)
        {
            ItemHold.Body body = ItemHold.BodyInItem(d);
            Vector3 handR = ItemHold.HandR(d);
            Vector3? handL = ItemHold.HandL(d);
            var rule = new ItemFit();
            // Up to 50 passes of 2 cm each, so the model moves at most 1 m. The final move is not
            // re-checked.
            for (int pass = 0; pass < 50; pass++)
            {
                // The fit is rebuilt each pass because the offset changed. The pass number makes
                // each pass's key distinct.
                rule.Build(model, PoseFor(d, model.Bounds), FitKey(file, d) + "#" + pass);
                ItemFit.Result rp = rule.Analyze(handR, handL, body);
                // Stops once both head and torso are at least 2 cm clear.
                if (rp.HeadClear >= 0.02f && rp.TorsoClear >= 0.02f)
                {
                    break;
                }
                SetOff(d.Look, Off(d.Look) + body.Forward * 0.02f);
            }
        }

        /// <summary>Paar-Fit am Modell prüfen, bei Bedarf reparieren und speichern (Bridge, kein UI).</summary>
        internal JObject FitForBridge(WorkshopItems.Entry e, bool fix, bool push = true)
        {
            // Throws when the model can't load. The message uses "?" if no error text exists.
            AssetViewer.Model model = Viewer.Load(e.ModelFile, null);
            if (model == null || model.Error != null)
            {
                throw new InvalidOperationException("Modell ließ sich nicht laden: " + (model?.Error ?? "?"));
            }
            // Works on a clone, so the entry is only changed when fix is set.
            ItemDef d = e.Def.Clone();
            // Converts metres to centimetres with one decimal, e.g. 0.0123 m becomes 1.2. "ok"
            // requires all four checks to pass.
            JObject Report(ItemFit.Result r)
            {
                return new JObject
                {
                    ["valid"] = r.Valid,
                    ["rightHandGapCm"] = Mathf.Round(r.GapR * 1000f) / 10f,
                    ["rightOk"] = r.RightOk,
                    ["leftHand"] = r.HasL,
                    ["leftHandGapCm"] = r.HasL ? (float?)(Mathf.Round(r.GapL * 1000f) / 10f) : null,
                    ["leftOk"] = r.LeftOk,
                    ["headClearCm"] = Mathf.Round(r.HeadClear * 1000f) / 10f,
                    ["torsoClearCm"] = Mathf.Round(r.TorsoClear * 1000f) / 10f,
                    ["bodyOk"] = r.BodyOk,
                    ["ok"] = r.Valid && r.RightOk && r.LeftOk && r.BodyOk,
                };
            }
            // Builds a fresh fit for d's current state. The tag keeps the keys of the before,
            // right, left and after checks distinct.
            ItemFit.Result Check(string tag)
            {
                var rl = new ItemFit();
                rl.Build(model, PoseFor(d, model.Bounds), FitKey(e.ModelFile, d) + tag);
                return rl.Analyze(ItemHold.HandR(d), ItemHold.HandL(d), ItemHold.BodyInItem(d));
            }
            if (d.Look == null)
            {
                d.Look = new ItemLook();
            }
            ItemFit.Result before = Check("#b");
            // Repairs run only after a valid first check, in this order: body push (when allowed),
            // right-hand snap, then left-hand point. Each step uses a fresh check, so it sees the
            // earlier changes.
            if (fix && before.Valid)
            {
                if (!before.BodyOk && push)
                {
                    PushAway(d, model, e.ModelFile);
                }
                ItemFit.Result r = Check("#r");
                if (!r.RightOk)
                {
                    SetOff(d.Look, Off(d.Look) + (ItemHold.HandR(d) - r.NearR));
                }
                ItemFit.Result l = Check("#l");
                if (l.HasL && !l.LeftOk)
                {
                    d.Look.HandL = new[] { R3(l.NearL.x), R3(l.NearL.y), R3(l.NearL.z) };
                }
            }
            // Without fix, the before result is reused as the final one.
            ItemFit.Result after = fix ? Check("#a") : before;
            Vector3 hR = ItemHold.HandR(d);
            Vector3? hL = ItemHold.HandL(d);
            JObject o = new JObject
            {
                ["id"] = e.Id,
                ["hold"] = d.Hold,
                ["check"] = Report(before),
                ["look"] = JObject.FromObject(d.Look),
                ["handR"] = new JArray(R3(hR.x), R3(hR.y), R3(hR.z)),
                ["handL"] = hL.HasValue ? new JArray(R3(hL.Value.x), R3(hL.Value.y), R3(hL.Value.z)) : null,
            };
            if (fix)
            {
                o["after"] = Report(after);
                // Only with fix is the repaired look written back to the entry and saved. The
                // report contains the look either way.
                e.Def.Look = d.Look;
                WorkshopItems.Save(e);
                o["saved"] = true;
            }
            return o;
        }

        /// <summary>Dreht die längste Achse des Modells um den Griffpunkt nach vorn.</summary>
        private void LongestForward(ItemDef d)
        {
            AssetViewer.Model model = EditorModelFile != null ? Viewer.Load(EditorModelFile, null) : null;
            if (model == null || model.Error != null)
            {
                return;
            }
            ItemLook look = d.Look;
            Vector3 size = model.Bounds.size;
            // Takes the bounds axis with the largest extent, with ties going to y and then x. For
            // example, size (0.1, 0.1, 0.8) picks forward.
            Vector3 longest = size.y >= size.x && size.y >= size.z ? Vector3.up
                : size.x >= size.z ? Vector3.right : Vector3.forward;
            Vector3 now = (Rot(look) * longest).normalized;
            Vector3 front = ItemHold.BodyInItem(d).Forward;
            // The axis is negated if it points backward, so the turn stays within 90°. Which end
            // faces forward is not decided, hence the hint about flipping.
            if (Vector3.Dot(now, front) < 0f)
            {
                now = -now;
            }
            RotateAround(look, Quaternion.FromToRotation(now, front), ItemHold.HandR(d));
            _gripTipFlashUntil = Time.realtimeSinceStartup + 2.5f;
            Say(Loc.Tr("Längste Seite zeigt nach vorn – falls verkehrt herum: „Umdrehen“.",
                "The longest side points forward – if it’s backwards: “Flip around”."), false);
        }

        /// <summary>Wie <see cref="SliderRow"/>, gibt aber den neuen Wert zurück.</summary>
        private float SliderRowValue(float x, float y, float w, string label, float value,
            float min, float max, string id, Func<float, string> fmt, bool centered = true)
        {
            // Wraps the ref-based SliderRow so callers can compare the old and new values.
            float v = value;
            SliderRow(x, y, w, label, ref v, min, max, id, fmt, centered);
            return v;
        }
    }
}
