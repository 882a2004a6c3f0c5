/*
 * Runs the NPC editor page of the workshop panel: it opens the editor for a new or existing NPC,
 * copies the stored type specs into working fields, and draws the editor each frame.
 * StartNpcEditor fills the shared state that every drawing method reads: _ne, _neHelpers,
 * _neModel, _neBodySrc, _neView and the text fields. The DrawNpcEditor methods lay out numbered
 * steps on the right and a preview with a profile card on the left. Archetype helpers map a kind
 * string to a label, icon, colour and preset values, and ArchetypeOf reads a kind back from a
 * spec. Clicks that change the model preview are queued through Later.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Newtonsoft.Json;
using LorviNex.Build;
using LorviNex.Build.Models;
using LorviNex.Editor;
using LorviNex.Format;
using UnityEngine;
using UnityEngine.InputSystem;

namespace LorviNex.Airport
{
    internal sealed partial class WorkshopPanel : MonoBehaviour
    {
        // Tabelle mit Kopfzeile: erste Spalte breiter, die übrigen teilen sich den Rest.
        private float MsTable(float x, float y, float w, string[] head, List<string[]> rows)
        {
            // The first column gets at least 160 px or 22% of the width, and the rest minus a 16
            // px margin is split evenly among the other headers; for w=1000 and four headers,
            // firstW=220 and colW=(1000-220-16)/3≈254.7.
            float firstW = Mathf.Max(160f, w * 0.22f);
            float colW = (w - firstW - 16f) / (head.Length - 1);
            float top = y;
            // The header band is 30 px high, and the rows start 32 px below the top, which leaves
            // a 2 px gap.
            Fill(new Rect(x, y, w, 30f), Ws.Inset, 6f);
            for (int i = 0; i < head.Length; i++)
            {
                Caps(i == 0 ? new Rect(x + 12f, y + 7f, firstW, 16f) : new Rect(x + firstW + (i - 1) * colW, y + 7f, colW - 4f, 16f), head[i], null);
            }
            y += 32f;
            foreach (string[] row in rows)
            {
                Label(new Rect(x + 12f, y, firstW, 30f), row[0], St(F.Body, 13, Ws.Text, TextAnchor.MiddleLeft, false, false));
                // Cell i sits in the same column slot as header i, so each row lines up under its
                // header.
                for (int i = 1; i < row.Length; i++)
                {
                    Label(new Rect(x + firstW + (i - 1) * colW, y, colW - 4f, 30f), row[i], St(F.Body, 13, Ws.Text, TextAnchor.MiddleLeft, false, false));
                }
                y += 30f;
                Fill(new Rect(x, y, w, 1f), Ws.LineSoft, 0f);
            }
            // Returns the total drawn height, which is 32 plus 30 per row; three rows give 122.
            return y - top;
        }

        private static T NeClone<T>(T o)
        {
            // Deep copies through a JSON round trip with the NeJson settings, so the editor works
            // on separate objects and the stored entry stays as it was until it is saved.
            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(o, NeJson), NeJson);
        }

        internal void OpenNpcCreator(string assetId = null)
        {
            OpenFromEditor(null);
            // OpenFromEditor can leave the panel closed, and in that case no editor is started.
            if (!_open) return;
            StartNpcEditor(null, string.IsNullOrEmpty(assetId) ? null : WorkshopAssets.Find(assetId), false);
        }

        internal void NpcEditorForBridge(string id, string assetId)
        {
            if (!_open) Open(_mode);
            // The NPC list is invalidated first so that Find sees the current entries before the
            // one to edit is looked up.
            WorkshopNpcs.Invalidate();
            StartNpcEditor(string.IsNullOrEmpty(id) ? null : WorkshopNpcs.Find(id), string.IsNullOrEmpty(assetId) ? null : WorkshopAssets.Find(assetId), false);
        }

        private void StartNpcEditor(WorkshopNpcs.Entry edit, WorkshopAssets.Item model, bool viewOnly = false)
        {
            // Does nothing when assets are not allowed, and the current page stays as it was.
            if (!AssetsAllowed) return;
            // View-only applies only to an existing entry; a new NPC is always editable.
            _viewOnly = viewOnly && edit != null;
            // History is pushed only when coming from another page, so restarting the editor while
            // already on it adds no extra back step.
            if (_page != Page.NpcEdit) PushHistory();
            _section = Section.Npcs;
            _page = Page.NpcEdit;
            // Clears the selections of the other workshop editors and the transient state of this
            // one, such as search queries, the preview and the dialog stash.
            _map = null;
            _asset = null;
            _item = null;
            _npc = edit;
            _neEntry = edit;
            _neView = null;
            _neItemFor = "";
            _neItemQ = "";
            _neFigQ = "";
            _neDlgStash = null;
            // An existing entry with at least one type is edited as a copy: its main type goes
            // into _ne, and every other type is cloned into _neHelpers, with the main one excluded
            // by reference.
            if (edit != null && edit.Data?.Types != null && edit.Data.Types.Count > 0)
            {
                NpcTypeSpec main = edit.Main;
                _ne = NeClone(main);
                _neHelpers = edit.Data.Types.Where(t => !ReferenceEquals(t, main)).Select(NeClone<NpcTypeSpec>).ToList();
                _neTitle = edit.Title;
                _neDesc = edit.Data.Description ?? "";
                _neCat = edit.Category;
                _neCatTouched = true;
                _neTags = string.Join(", ", edit.Data.Tags ?? new List<string>());
                // Body source 1 stands for the game's zombie and 0 for an animated model figure.
                _neBodySrc = _ne.Body == "zombie" ? 1 : 0;
                // Model bodies carry a "model:" prefix, which is stripped to find the asset; for
                // example "model:abc" looks up "abc".
                _neModel = ModelLibrary.IsModel(_ne.Body) ? WorkshopAssets.Find(_ne.Body.Substring("model:".Length)) : null;
                _nePickModel = false;
            }
            else
            {
                // A new NPC starts as a zombie body with the fighter preset and shows the figure
                // picker; a given model is applied right away through PickFigure.
                _ne = new NpcTypeSpec { Id = "npc", Name = "", Body = "zombie" };
                _neHelpers = new List<NpcTypeSpec>();
                _neTitle = "";
                _neDesc = "";
                _neTags = "";
                _neCatTouched = false;
                ApplyArchetype(_ne, "fighter");
                _neBodySrc = 0;
                _neModel = null;
                _nePickModel = true;
                if (model != null) PickFigure(model);
            }
            _scroll = Vector2.zero;
            GUIUtility.keyboardControl = 0;
        }

        private void PickFigure(WorkshopAssets.Item a)
        {
            _neModel = a;
            _nePickModel = false;
            _neBodySrc = 0;
            // Switching the figure resets the animation mapping, because its clip names belong to
            // the previous model, and drops the preview so it is rebuilt for the new file.
            _ne.Body = a.Prefab;
            _ne.Anims = null;
            _neView = null;
            // The asset title is used only when no title has been entered yet.
            if (string.IsNullOrWhiteSpace(_neTitle)) _neTitle = a.Title;
        }

        // Die Modelldatei der gewählten Figur (null beim Zombie des Spiels).
        private string NeBodyFile
        {
            get
            {
                // The zombie has no model file, so it returns null and the preview shows a painted
                // thumbnail. Otherwise a picked asset's file comes first, then the file resolved
                // from the saved entry's folder and body.
                if (_neBodySrc == 1) return null;
                if (_neModel?.File != null) return _neModel.File;
                if (_neEntry == null) return null;
                return WorkshopNpcs.ModelFile(_neEntry.Dir, _ne.Body);
            }
        }

        private static string ArchetypeName(string a)
        {
            // Any unknown kind string falls back to the fighter, and the other archetype helpers
            // use the same fallback.
            switch (a)
            {
                case "shooter": return Loc.Tr("Schütze", "Shooter");
                case "boss": return Loc.Tr("Boss", "Boss");
                case "guard": return Loc.Tr("Wächter", "Guard");
                case "talker": return Loc.Tr("Gesprächspartner", "Talker");
                case "wanderer": return Loc.Tr("Wanderer", "Wanderer");
                case "pet": return Loc.Tr("Haustier", "Pet");
                default: return Loc.Tr("Kämpfer", "Fighter");
            }
        }

        private static string ArchetypeSub(string a)
        {
            switch (a)
            {
                case "shooter": return Loc.Tr("hält Abstand, schießt", "keeps distance, shoots");
                case "boss": return Loc.Tr("großer Balken, Wut, Helfer", "big bar, rage, helpers");
                case "guard": return Loc.Tr("friedlich, wehrt sich", "peaceful, fights back");
                case "talker": return Loc.Tr("redet, tauscht, schenkt", "talks, trades, gives");
                case "wanderer": return Loc.Tr("streift friedlich umher", "roams peacefully");
                case "pet": return Loc.Tr("folgt dir, hilft im Kampf", "follows you, helps in fights");
                default: return Loc.Tr("jagt Spieler, schlägt zu", "hunts players, strikes");
            }
        }

        private static Icon ArchetypeIcon(string a)
        {
            switch (a)
            {
                case "shooter": return Icon.Target;
                case "boss": return Icon.Flame;
                case "guard": return Icon.Flag;
                case "talker": return Icon.User;
                case "wanderer": return Icon.Mountain;
                case "pet": return Icon.Heart;
                default: return Icon.Sword;
            }
        }

        private static Color ArchetypeColor(string a)
        {
            switch (a)
            {
                case "boss": return Ws.Red;
                case "shooter": return Ws.Blue;
                case "talker":
                case "wanderer":
                case "guard":
                    // Talker, wanderer and guard share the same gold tone.
                    return new Color(0.85f, 0.7f, 0.3f);
                case "pet": return Ws.Green;
                default: return Ws.Accent;
            }
        }

        private static string ArchetypeOf(NpcTypeSpec t)
        {
            // The order of checks decides the kind. A boss spec wins over everything, and brain
            // "pet" or "ranged" wins over faction. A neutral melee NPC that keeps a dialog reads
            // back as a talker and not as a guard.
            if (t.Boss != null) return "boss";
            if (t.Brain == "pet") return "pet";
            if (t.Brain == "ranged") return "shooter";
            if (t.Faction == "hostile") return "fighter";
            if (t.Brain == "wander") return "wanderer";
            if (t.Brain == "idle" || t.Dialog != null) return "talker";
            return "guard";
        }

        private static bool NeCanTalk(string a)
        {
            // These are the kinds that keep their dialog; shooter, boss and fighter lose it in
            // ApplyArchetype.
            return a == "talker" || a == "wanderer" || a == "pet" || a == "guard";
        }

        // Setzt Fraktion, Verhalten und Grundwerte passend zur gewählten Art.
        private static void ApplyArchetype(NpcTypeSpec t, string a)
        {
            // Boss and ranged data are cleared first so only the boss and shooter cases add them
            // again. Fields a case does not set, such as Cooldown for a guard, keep their earlier
            // values.
            t.Boss = null;
            t.Ranged = null;
            if (!NeCanTalk(a)) t.Dialog = null;
            switch (a)
            {
                case "shooter":
                    t.Faction = "hostile";
                    t.Brain = "ranged";
                    t.Hp = 70f;
                    t.Damage = 10f;
                    t.Speed = 3.8f;
                    t.Cooldown = 1.6f;
                    t.Ranged = new NpcRangedSpec { Projectile = "arrow", Range = 24f, KeepAway = 8f, Speed = 30f, Gravity = 0.5f };
                    // Aggro range lies 6 beyond the shooting range, so it is 24+6=30 for the
                    // preset.
                    t.Aggro = t.Ranged.Range + 6f;
                    t.Knockback = 6f;
                    t.HealthBar = true;
                    break;
                case "boss":
                    t.Faction = "hostile";
                    t.Brain = "melee";
                    t.Hp = 600f;
                    t.Damage = 25f;
                    t.Speed = 3.2f;
                    t.Cooldown = 1.8f;
                    // A boss is at least 1.6 in scale, and a larger scale is kept.
                    t.Scale = Mathf.Max(t.Scale, 1.6f);
                    t.AttackRange = 2.4f;
                    t.Knockback = 18f;
                    t.Aggro = 22f;
                    t.HealthBar = true;
                    t.Boss = new NpcBossSpec();
                    break;
                case "guard":
                    t.Faction = "neutral";
                    t.Brain = "melee";
                    t.Hp = 120f;
                    t.Damage = 15f;
                    t.Speed = 4f;
                    t.HealthBar = true;
                    break;
                case "talker":
                    t.Faction = "neutral";
                    t.Brain = "idle";
                    t.Hp = 100f;
                    t.Damage = 10f;
                    t.HealthBar = false;
                    // A talker without a dialog gets a chat template addressed by the NPC's name,
                    // or by "a wanderer" when the name is blank.
                    if (t.Dialog == null)
                        t.Dialog = EditorUi.DlgTemplate("chat", string.IsNullOrWhiteSpace(t.Name) ? Loc.Tr("ein Wanderer", "a wanderer") : t.Name, null, null);
                    break;
                case "wanderer":
                    t.Faction = "neutral";
                    t.Brain = "wander";
                    t.Hp = 100f;
                    t.Damage = 10f;
                    t.Speed = 3.5f;
                    t.HealthBar = false;
                    break;
                case "pet":
                    t.Faction = "friendly";
                    t.Brain = "pet";
                    t.Hp = 100f;
                    t.Damage = 12f;
                    t.Speed = 6f;
                    t.Follow = 2.5f;
                    t.PetFights = true;
                    t.HealthBar = true;
                    break;
                default:
                    t.Faction = "hostile";
                    t.Brain = "melee";
                    t.Hp = 100f;
                    t.Damage = 15f;
                    t.Speed = 4f;
                    t.Cooldown = 1.4f;
                    t.AttackRange = 1.7f;
                    t.Aggro = 16f;
                    t.Knockback = 12f;
                    t.HealthBar = true;
                    break;
            }
        }

        private float DrawNpcEditor(float x, float y, float w)
        {
            // Starts the editor lazily from the selected NPC if no working spec exists yet.
            if (_ne == null) StartNpcEditor(_npc, null, false);
            _lockInput = _viewOnly;
            try
            {
                return DrawNpcEditorCore(x, y, w);
            }
            finally
            {
                // Input is unlocked in finally, even if drawing throws, so other pages are never
                // left locked.
                _lockInput = false;
            }
        }

        // Links die Vorschau mit Steckbrief (mitlaufend beim Scrollen), rechts die Schritte.
        private float DrawNpcEditorCore(float x, float y, float w)
        {
            NpcTypeSpec t = _ne;
            bool editing = _neEntry != null;
            Label(new Rect(x, y, w, 44f), _viewOnly ? Loc.Tr("NPC ANSEHEN", "VIEW NPC") : editing ? Loc.Tr("NPC BEARBEITEN", "EDIT NPC") : Loc.Tr("NPC ERSTELLEN", "CREATE NPC"), St(F.Title, 32, Ws.Text, TextAnchor.MiddleLeft, false, false));
            Label(new Rect(x, y + 44f, w, 22f), _viewOnly
                    ? Loc.Tr("Nur ansehen – so funktioniert „" + TerminalText.Esc(_neTitle) + "“: Figur, Art, Werte, Animationen, Beute, Gespräch. Ändern kann nur, wer ihn veröffentlicht hat.", "View only – this is how “" + TerminalText.Esc(_neTitle) + "” works: figure, kind, values, animations, loot, talk. Only whoever published it can change it.")
                    : Loc.Tr("Figur wählen, Art festlegen, Werte und Animationen prüfen, Beute und Gespräch dazu – fertig. Danach in Karten setzen oder veröffentlichen.", "Pick a figure, choose its kind, check values and animations, add loot and talk – done. Then place it in maps or publish it."),
                St(F.Body, 14, _viewOnly ? Ws.Accent : Ws.Muted, TextAnchor.MiddleLeft, false, false));
            y += 84f;

            // The left column is half the width, clamped to 460–820 px, and the right gets the
            // rest minus a 28 px gap; for w=1200, leftW is 600 and rightW is 572.
            float leftW = Mathf.Clamp(w * 0.5f, 460f, 820f);
            float rightW = w - leftW - 28f;
            float rightX = x + leftW + 28f;
            float ry = y;
            // Step numbers count up only for the steps that are shown, so numbering stays
            // continuous. The zombie hides the animations step, hostile NPCs hide talk, and
            // view-only hides save.
            int n = 1;
            ry += Step("ne1", rightX, ry, rightW, n++, Loc.Tr("Figur", "Figure"), NeStepFigure) + Gap;
            ry += Step("ne2", rightX, ry, rightW, n++, Loc.Tr("Art", "Kind"), NeStepKind) + Gap;
            ry += Step("ne3", rightX, ry, rightW, n++, Loc.Tr("Werte", "Values"), NeStepValues) + Gap;
            if (_neBodySrc == 0)
                ry += Step("ne4", rightX, ry, rightW, n++, Loc.Tr("Animationen", "Animations"), NeStepAnims) + Gap;
            ry += Step("ne5", rightX, ry, rightW, n++, Loc.Tr("Beute", "Loot"), NeStepLoot) + Gap;
            if (t.Faction != "hostile")
                ry += Step("ne6", rightX, ry, rightW, n++, Loc.Tr("Gespräch", "Talk"), NeStepTalk) + Gap;
            ry += Step("ne7", rightX, ry, rightW, n++, Loc.Tr("Angaben", "Details"), NeStepMeta) + Gap;
            if (!_viewOnly)
                ry += Step("ne8", rightX, ry, rightW, n++, Loc.Tr("Speichern", "Save"), NeStepSave) + Gap;

            // The left column follows the scroll offset plus 16 px, but it never goes above the
            // page start and never moves so low that its bottom would pass the right column. It
            // uses the height measured in the previous frame.
            float ly = Mathf.Clamp(_scroll.y + 16f, y, Mathf.Max(y, ry - _neLeftH));
            float leftTop = ly;
            Rect view = new Rect(x, ly, leftW, Mathf.Round(leftW * 0.72f));
            string body = NeBodyFile;
            if (body != null)
            {
                _neView = ViewerBlock(view, body, null, null, t.Scale);
                string animFrom = NeAnimSourceFile;
                if (_neView != null && _neView.Error == null)
                {
                    // Animations are borrowed again when their source file differs from the one
                    // already borrowed, compared case-insensitively. If no source remains but
                    // borrowed clips are still loaded, forgetting them is queued with Later.
                    if (animFrom != null && !string.Equals(_neView.BorrowedFrom, animFrom, StringComparison.OrdinalIgnoreCase))
                    {
                        _neBorrowMsg = Viewer.Borrow(_neView, animFrom, out _neBorrowMatched, out _neBorrowBones);
                    }
                    else if (animFrom == null && _neView.BorrowedFrom != null)
                    {
                        string file = _neView.File;
                        Later(() => Viewer.Forget(file));
                    }
                }
            }
            else
            {
                _neView = null;
                Shadow(view, 14f, 1.4f, 5f);
                if (_neBodySrc == 1)
                {
                    string key = t.Faction;
                    // The zombie thumbnail is cached per faction, and the old texture is destroyed
                    // before a new one is painted so textures do not pile up.
                    if (_neZombieTex == null || _neZombieKey != key)
                    {
                        if (_neZombieTex != null) Destroy(_neZombieTex);
                        _neZombieTex = WorkshopNpcs.PaintedThumb(t);
                        _neZombieKey = key;
                    }
                    Image(view, _neZombieTex, 14f, ScaleMode.ScaleAndCrop, 1f);
                    Label(new Rect(view.x + 18f, view.yMax - 40f, view.width - 36f, 28f), Loc.Tr("Pilz-Zombie des Spiels – sieht aus wie ein Pfadfinder mit Pilzbefall", "The game's mushroom zombie – looks like an infected scout"), St(F.Hand, 17, new Color(1f, 1f, 1f, 0.8f), TextAnchor.MiddleLeft, false, false));
                }
                else
                {
                    Fill(view, Ws.Studio, 14f);
                    IconAt(new Rect(view.center.x - 40f, view.center.y - 60f, 80f, 80f), Icon.Person, new Color(1f, 1f, 1f, 0.22f));
                    Label(new Rect(view.x, view.center.y + 30f, view.width, 26f), Loc.Tr("Rechts eine Figur wählen", "Pick a figure on the right"), St(F.Hand, 18, Ws.Muted, TextAnchor.MiddleCenter, false, false));
                }
            }
            ly = view.yMax + 14f;
            // The role bar is shown only when the preview has loaded clips.
            if (_neView != null && _neView.Clips.Count > 0)
                ly += RolePreviewBar(x, ly, leftW) + 14f;
            ly += NpcProfileCard(x, ly, leftW, t) + 16f;
            // Stores this frame's left height for the next frame's sticky clamp, and returns the
            // bottom of whichever column is taller.
            _neLeftH = ly - leftTop;
            return Mathf.Max(y + _neLeftH, ry);
        }

        private static string RoleName(string r)
        {
            switch (r)
            {
                case "walk": return Loc.Tr("Gehen", "Walk");
                case "run": return Loc.Tr("Rennen", "Run");
                case "attack": return Loc.Tr("Angriff", "Attack");
                case "hit": return Loc.Tr("Treffer", "Hit");
                case "death": return Loc.Tr("Tod", "Death");
                case "talk": return Loc.Tr("Reden", "Talk");
                default: return Loc.Tr("Ruhe", "Idle");
            }
        }

        // Eine Reihe Chips je Rolle; ein Klick spielt den zugeordneten Clip in der Vorschau ab.
        private float RolePreviewBar(float x, float y, float w)
        {
            Caps(new Rect(x, y, w, 16f), Loc.Tr("So bewegt er sich – anklicken zum Abspielen", "How it moves – click to play"), null);
            y += 22f;
            string[] roles = LorviNex.Npc.ForgeNpc.RoleNames;
            // The chips share the width evenly after 6 px gaps; with seven roles and w=600, each
            // chip is (600-36)/7≈80.6 px.
            float chipW = (w - 6f * (roles.Length - 1)) / roles.Length;
            string playing = _neView.ClipName;
            for (int i = 0; i < roles.Length; i++)
            {
                string role = roles[i];
                // The role's clip is resolved from the NPC's own mapping, the model's clips and a
                // default clip. A null result draws a faint chip that does nothing when clicked.
                string clip = LorviNex.Npc.ForgeNpc.RoleClip(role, _neView.Clips, _ne.Anims, ModelAnimations.DefaultClip(_neView.Clips));
                Rect r = new Rect(x + i * (chipW + 6f), y, chipW, 34f);
                bool active = clip != null && clip == playing;
                Color? tint = clip != null ? (Color?)null : Ws.Faint;
                if (Chip(r, RoleName(role), active, tint, Icon.None) && clip != null)
                {
                    // The model and clip index are taken into locals so the deferred call uses
                    // this frame's preview even if _neView changes before it runs.
                    AssetViewer.Model model = _neView;
                    int idx = model.Clips.IndexOf(clip);
                    Later(() => Viewer.SetClip(model, idx));
                }
            }
            // The fixed height covers the caption, the 34 px chips and spacing.
            return 62f;
        }

        private float NpcProfileCard(float x, float y, float w, NpcTypeSpec t)
        {
            float top = y;
            Label(new Rect(x, y, w, 30f), Loc.Tr("STECKBRIEF", "PROFILE"), St(F.Title, 20, Ws.Text, TextAnchor.MiddleLeft, false, false));
            y += 36f;
            y += StatTiles(x, y, w, NpcStats(t)) + 14f;
            // Traits are worked out over the main type together with its helper types.
            var all = new List<NpcTypeSpec> { t };
            all.AddRange(_neHelpers);
            string traits = NpcTraits(t, all);
            GUIStyle style = St(F.Body, 14, Ws.Text, TextAnchor.UpperLeft, true, false);
            float h = Height(style, traits, w);
            Label(new Rect(x, y, w, h), traits, style);
            y += h;
            return y - top;
        }

        private float NeStepFigure(float bx, float by, float bw)
        {
            float top = by;
            // A negative result means no segment was clicked this frame.
            int src = Segmented(new Rect(bx, by, Mathf.Min(bw, 460f), 34f), new[] { Loc.Tr("Animierte Figur", "Animated figure"), Loc.Tr("Pilz-Zombie des Spiels", "Game's mushroom zombie") }, _neBodySrc, null);
            if (src >= 0 && src != _neBodySrc)
            {
                _neBodySrc = src;
                if (src == 1)
                {
                    _ne.Body = "zombie";
                    _ne.Anims = null;
                    // Switching to the zombie drops the animations and turns a shooter into a
                    // fighter, because the zombie cannot shoot. Switching back restores the prefab
                    // only if a model was picked earlier.
                    if (_ne.Brain == "ranged") ApplyArchetype(_ne, "fighter");
                }
                else if (_neModel != null)
                {
                    _ne.Body = _neModel.Prefab;
                }
            }
            by += 46f;
            // The zombie has no model options, and climbing is the only setting offered for it.
            if (_neBodySrc == 1)
            {
                by += NoteText(bx, by, bw, Loc.Tr("Der Zombie des Spiels: wacht auf, jagt, springt an und beißt. Er braucht kein eigenes Modell und keine Herkunftsangabe. Schießen kann er nicht.", "The game's zombie: wakes up, hunts, lunges and bites. It needs no model and no origin. It can't shoot."));
                bool climb = _ne.Climb;
                by += CheckRow(bx, by, bw, Loc.Tr("Darf klettern", "May climb"), ref climb);
                _ne.Climb = climb;
                return by - top;
            }
            // A figure summary is shown when not picking and either a picked asset or a resolvable
            // model file exists; otherwise the picker appears.
            if (!_nePickModel && (_neModel != null || NeBodyFile != null))
            {
                // Without an asset, the name is the body with the "model:" prefix cut off, and
                // Math.Min keeps a body shorter than the prefix from throwing by giving an empty
                // name.
                string name = _neModel?.Title ?? _ne.Body.Substring(Math.Min(_ne.Body.Length, "model:".Length));
                string sub = _neModel != null
                    ? Loc.Tr(string.Format("{0} Animationen", _neModel.Clips), string.Format("{0} animations", _neModel.Clips))
                    : Loc.Tr("aus dem Paket", "from the package");
                ModelRowInfo(bx, by, bw, name, sub, ThumbFor(_neModel), _neModel != null ? Loc.Tr("von " + TerminalText.Esc(_neModel.Creator), "by " + TerminalText.Esc(_neModel.Creator)) : "");
                if (Button(new Rect(bx + bw - 170f, by + 14f, 170f, 34f), Loc.Tr("Andere Figur", "Other figure"), Btn.Secondary, Icon.Person, true, 13, false, false))
                    Later(() => _nePickModel = true);
                by += 72f;
                if (_neModel != null && !_neModel.Animated)
                    by += NpcFitness(_neModel, bx, by, bw);
                if (_neModel != null && !_neModel.OriginOk)
                    by += NoteText(bx, by, bw, Loc.Tr("⚠ Diese Figur hat keine vollständige Herkunft (wer, Quelle, Lizenz). Speichern und in eigenen Karten nutzen geht – veröffentlichen erst, wenn sie beim 3D-Asset nachgetragen ist.", "⚠ This figure has no complete origin (who, source, license). Saving and using it in your maps works – publishing only once it's added on the 3D asset."));
                float scale = _ne.Scale;
                by += SliderRow(bx, by, bw, Loc.Tr("Größe", "Size"), ref scale, 0.3f, 3f, "ne_scale", v => string.Format("{0:0.0}×", v), false);
                // Size is rounded to one decimal after the slider, so 1.26 becomes 1.3.
                _ne.Scale = Mathf.Round(scale * 10f) / 10f;
                // The borrow panel shows when animations are already borrowed, or when a rigged
                // model has fewer than two clips of its own.
                if (_ne.AnimFrom != null || (_neModel != null && _neModel.Clips < 2 && Rigged(_neModel)))
                    by += NeBorrowUi(bx, by + 8f, bw) + 8f;
                return by - top;
            }
            by += FigurePicker(bx, by, bw);
            by += 6f;
            // Uploading runs through Later, outside the current GUI pass, and the picker stays
            // below it for when the upload is done.
            if (Button(new Rect(bx, by, 280f, 36f), Loc.Tr("Neue Figur hochladen (3D-Asset)", "Upload a new figure (3D asset)"), Btn.Ghost, Icon.Upload, true, 13, false, false))
                Later(StartUpload);
            by += 42f;
            return by - top;
        }
    }
}
