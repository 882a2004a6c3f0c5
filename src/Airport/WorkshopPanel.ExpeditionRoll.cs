/*
 * Draws the random-expedition controls of the workshop panel and runs the online calls behind
 * them: rolling workshop, vanilla or mixed stage lists, loading a shared code, publishing the
 * current plan and moving plans to the trash. RollBox stacks three panels and hands button presses
 * to RollDice, LoadCode or PublishExpedition through Later. Those calls set _xpOnlineBusy, which
 * greys out the roll, load and publish buttons, and their callbacks return through
 * OnlineRunner.OnMain to clear it. Rolled or loaded results reach _xp.Stages through TakeRolled
 * and StageOfRolled. ExpeditionForBridge applies the same settings and actions from a JSON object.
 */
using System;
using System.Linq;
using LorviNex.Expedition;
using LorviNex.Format;
using LorviNex.Online;
using UnityEngine;
namespace LorviNex.Airport;

internal sealed partial class WorkshopPanel : MonoBehaviour
{
    // ==========================================================================
    // Expedition würfeln
    // ==========================================================================

    private float RollBox(float x, float y, float w)
    {
        // The starting y is kept so the method can return the height of all three panels: 64 + 10
        // + 60 + 10 + 60 = 204.
        var by = y;
        var box = new Rect(x, y, w, 64f);
        Fill(box, Ws.Panel, 12f);
        Label(new Rect(box.x + Gap, box.y, 160f, box.height), Loc.Tr("Zufall", "Random"), St(F.Title, 18, Ws.Text));
        var xx = box.x + 120f;
        Label(new Rect(xx, box.y, 80f, box.height), Loc.Tr("Anzahl", "Count"), St(F.Body, 13, Ws.Muted));
        xx += 64f;
        // The count stays between 1 and 32, the same range RollDice and ExpeditionForBridge clamp
        // to.
        if (Button(new Rect(xx, box.y + 16f, 32f, 32f), "", Btn.Ghost, Icon.ChevL)) _xpRollCount = Mathf.Max(1, _xpRollCount - 1);
        Label(new Rect(xx + 34f, box.y, 36f, box.height), _xpRollCount.ToString(), St(F.Title, 18, Ws.Text, TextAnchor.MiddleCenter));
        if (Button(new Rect(xx + 72f, box.y + 16f, 32f, 32f), "", Btn.Ghost, Icon.ChevR)) _xpRollCount = Mathf.Min(32, _xpRollCount + 1);
        xx += 130f;
        Label(new Rect(xx, box.y, 70f, box.height), Loc.Tr("Größen", "Sizes"), St(F.Body, 13, Ws.Muted));
        xx += 60f;
        // Each size button toggles its entry in _xpRollSizes. RollDice passes the set to the roll
        // call as a list, including when it is empty.
        foreach (var sz in BiomeRules.Sizes)
        {
            var on = _xpRollSizes.Contains(sz);
            if (Button(new Rect(xx, box.y + 16f, 46f, 32f), sz, on ? Btn.Secondary : Btn.Neutral)) {if (on)_xpRollSizes.Remove(sz);else _xpRollSizes.Add(sz);}
            xx += 50f;
        }
        // The hint takes whatever width is left after the size buttons, so more sizes leave less
        // room for the text.
        Label(new Rect(xx + 14f, box.y, box.xMax - xx - 30f, box.height),
            Loc.Tr("Gilt für jeden Wurf; Größen nur für Workshop-Biome (Vanilla-Biome sind L).", "Applies to every roll; sizes only for workshop biomes (vanilla biomes are L)."), St(F.Body, 12, Ws.Muted, TextAnchor.MiddleLeft, true));

        var roll = new Rect(x, box.yMax + 10f, w, 60f);
        Fill(roll, Ws.Panel, 12f);
        Label(new Rect(roll.x + Gap, roll.y, 160f, roll.height), Loc.Tr("Würfeln", "Roll"), St(F.Title, 18, Ws.Text));
        var rx = roll.x + 140f;
        // Vanilla and mixed rolls need the game catalog, so both buttons stay disabled while it
        // reports no levels.
        var vanillaOk = VanillaCatalog.LevelCount > 0;
        var rollText = Loc.Tr("Würfle …", "Rolling …");
        if (Button(new Rect(rx, roll.y + 12f, 200f, 36f), _xpOnlineBusy ? rollText : Loc.Tr("Online würfeln", "Roll online"), Btn.Blue, Icon.Spark, !_xpOnlineBusy)) Later(() => RollDice(0));
        rx += 210f;
        if (Button(new Rect(rx, roll.y + 12f, 200f, 36f), Loc.Tr("Vanilla würfeln", "Roll vanilla"), Btn.Blue, Icon.Mountain, !_xpOnlineBusy && vanillaOk)) Later(() => RollDice(1));
        rx += 210f;
        if (Button(new Rect(rx, roll.y + 12f, 200f, 36f), Loc.Tr("Gemischt würfeln", "Roll mixed"), Btn.Blue, Icon.Layers, !_xpOnlineBusy && vanillaOk)) Later(() => RollDice(2));
        rx += 222f;
        // The hide toggle is not tied to the busy flag and only flips a display setting on the
        // plan.
        if (Button(new Rect(rx, roll.y + 12f, 230f, 36f), _xp.HideStages ? Loc.Tr("Biome verborgen", "Biomes hidden") : Loc.Tr("Biome verbergen", "Hide biomes"), _xp.HideStages ? Btn.Primary : Btn.Neutral, _xp.HideStages ? Icon.Eye : Icon.EyeOff)) _xp.HideStages = !_xp.HideStages;
        rx += 244f;
        Label(new Rect(rx, roll.y, roll.xMax - rx - Gap, roll.height),
            _xp.HideStages ? Loc.Tr("Die Leiste zeigt nur „?“ – welche Biome kommen, siehst du erst unterwegs.", "The bar shows only “?” – you see which biomes come on the way.") : Loc.Tr("Vanilla = Tageskarten des Spiels, gemischt = beides.", "Vanilla = the game's daily maps, mixed = both."), St(F.Body, 12, Ws.Muted, TextAnchor.MiddleLeft, true));

        var code = new Rect(x, roll.yMax + 10f, w, 60f);
        Fill(code, Ws.Panel, 12f);
        Label(new Rect(code.x + Gap, code.y, 160f, code.height), Loc.Tr("Workshop", "Workshop"), St(F.Title, 18, Ws.Text));
        var xw = code.x + 140f;
        Label(new Rect(xw, code.y, 60f, code.height), Loc.Tr("Code", "Code"), St(F.Body, 13, Ws.Muted));
        _xpCode = Field(new Rect(xw + 50f, code.y + 12f, 170f, 36f), _xpCode, "xp_code", "XXXX-XXXX");
        // Loading needs at least six characters after trimming, so "AB12-CD" qualifies and "AB12"
        // does not.
        if (Button(new Rect(xw + 230f, code.y + 12f, 150f, 36f), Loc.Tr("Code laden", "Load code"), Btn.Secondary, Icon.Download, !_xpOnlineBusy && _xpCode.Trim().Length >= 6)) Later(LoadCode);
        // A stored online record for this plan id turns the button into an update that shows the
        // revision. PublishExpedition then passes that record's online id.
        var plan = string.IsNullOrWhiteSpace(_xp.Id) ? null : ExpeditionComposer.ReadOnline(_xp.Id);
        // Publishing needs at least one stage, and every stage must be a workshop or vanilla
        // stage. A stage of any other kind, such as MapLocal, blocks it, which the label beside
        // the button explains.
        var publishable = _xp.Stages.Count > 0 && _xp.Stages.All(s => s.Kind is "workshop" or "vanilla") && !_xpOnlineBusy && !GuestView;
        var pubRect = new Rect(code.xMax - 250f, code.y + 12f, 232f, 36f);
        if (Button(pubRect,
            plan != null ? Loc.Tr($"Aktualisieren (Rev. {plan.Rev})", $"Update (rev. {plan.Rev})") : Loc.Tr("Veröffentlichen", "Publish"),
            Btn.Green, Icon.Upload, publishable)) Later(PublishExpedition);
        Label(new Rect(xw + 400f, code.y, pubRect.x - xw - 410f, code.height),
            _xp.Stages.Any(s => s.Kind == MapLocal) ? Loc.Tr("Veröffentlichen geht erst, wenn alle Biome veröffentlicht sind.", "Publishing needs all biomes to be published.") : Loc.Tr("Gewürfelte Expeditionen bekommen einen Code – Freunde laden damit dieselbe Liste (auch mit Vanilla-Biomen).", "Rolled expeditions get a code – friends load the same list with it (vanilla biomes included)."),
            St(F.Body, 12, Ws.Muted, TextAnchor.MiddleLeft, true));
        return code.yMax - by;
    }

    private void RollDice(int mode)
    {
        // Linear congruential step. + binds tighter than &, so the mask applies to the whole sum
        // and keeps the seed non-negative. In the default unchecked context the multiply wraps.
        // Example: seed 0 becomes 12345.
        _xp.Seed = _xp.Seed * 1103515245 + 12345 & 0x7fffffff;
        var rollN = Mathf.Clamp(_xpRollCount, 1, 32);
        // One generator seeded from the new seed drives slot choice, piece and variant picks, so
        // the same seed and catalog give the same vanilla slots.
        var rng = new System.Random(_xp.Seed);
        var vanilla = new System.Collections.Generic.List<ExpeditionApi.VanillaSlot>();
        if (mode != 0)
        {
            var vanillaSlots = new System.Collections.Generic.List<int>();
            // Vanilla mode makes every slot vanilla. Mixed mode flips a coin per slot.
            if (mode == 1) vanillaSlots.AddRange(Enumerable.Range(0, rollN));
            else
            {
                for (var i = 0; i < rollN; i++) if (rng.Next(2) == 0) vanillaSlots.Add(i);
                // With two or more slots, mixed mode guarantees at least one vanilla and one
                // workshop slot. For example, three slots that all flipped vanilla lose one at
                // random. A single slot keeps its coin result.
                if (rollN >= 2 && vanillaSlots.Count == 0) vanillaSlots.Add(rng.Next(rollN));
                if (rollN >= 2 && vanillaSlots.Count == rollN) vanillaSlots.RemoveAt(rng.Next(vanillaSlots.Count));
            }
            // Only pieces that currently have levels can be drawn. If none do, the roll stops
            // before any online call and the busy flag is left unset.
            var toss = VanillaCatalog.Selectable.Where(p => VanillaCatalog.Levels(p, null).Count > 0).ToList();
            if (toss.Count == 0) {_xpStatus = Loc.Tr("Die Tageskarten des Spiels sind gerade nicht lesbar.", "The game's daily maps can't be read right now."); _xpStatusBad = true; return;}
            var pool = new System.Collections.Generic.List<VanillaCatalog.Piece>();
            foreach (var _ in vanillaSlots)
            {
                // The pool refills only when empty, so pieces repeat only after all have been
                // used. With 3 pieces and 5 slots, the first 3 picks are distinct.
                if (pool.Count == 0) pool.AddRange(toss);
                var pull = rng.Next(pool.Count); var pick = pool[pull]; pool.RemoveAt(pull);
                // The variant is null when a piece has no variants.
                var vs = VanillaCatalog.Variants(pick); var vn = vs.Count > 0 ? vs[rng.Next(vs.Count)] : null;
                // The loop variable is the slot index, so each entry records which stage position
                // it must occupy.
                vanilla.Add(new ExpeditionApi.VanillaSlot { Index = _, Piece = pick.Key, Variant = vn });
            }
        }
        _xpOnlineBusy = true;
        _xpStatus = mode == 1 ? Loc.Tr("Würfle Vanilla-Biome …", "Rolling vanilla biomes …") : Loc.Tr("Würfle im Workshop …", "Rolling in the workshop …");
        _xpStatusBad = false;
        var what = mode == 1 ? Loc.Tr("Vanilla-Biome gewürfelt", "vanilla biomes rolled") : mode == 2 ? Loc.Tr("Biome gemischt gewürfelt", "mixed biomes rolled") : Loc.Tr("Biome gewürfelt", "biomes rolled");
        OnlineRunner.Run(ExpeditionApi.Roll(_xp.Seed, rollN, _xpRollSizes.ToList(), vanilla,
            r => OnlineRunner.OnMain(() =>
            {
                _xpOnlineBusy = false;
                // The server answer counts only if every requested vanilla slot comes back as a
                // vanilla stage at the same index. With no vanilla slots (online mode), All is
                // true and the result goes straight to TakeRolled, which handles null or empty
                // answers.
                if (!vanilla.All(v => r != null && r.Stages is { Count: > 0 } && v.Index < r.Stages.Count && r.Stages[v.Index].Kind == "vanilla"))
                {
                    if (mode == 1)
                    {
                        // For a pure vanilla roll the list is built locally with size L and no
                        // display code. The status suffix is appended after TakeRolled because
                        // TakeRolled overwrites _xpStatus.
                        TakeRolled(new ExpeditionApi.Rolled { Seed = _xp.Seed, Stages = vanilla.Select(v => new ExpeditionApi.Stage { Kind = "vanilla", Piece = v.Piece, Variant = v.Variant, Size = "L" }).ToList() }, what);
                        _xpStatus += Loc.Tr(" · ohne Code (Server kennt Vanilla-Codes noch nicht)", " · without code (server doesn't know vanilla codes yet)");
                    }
                    else {_xpStatus = Loc.Tr("Der Workshop-Server kennt gemischte Würfe noch nicht (Server-Update ausstehend).", "The workshop server doesn't know mixed rolls yet (server update pending)."); _xpStatusBad = true;}
                    return;
                }
                TakeRolled(r, what);
            }),
            e => OnlineRunner.OnMain(() =>
            {
                _xpOnlineBusy = false;
                // In vanilla mode the list already holds one entry per slot, so a failed request
                // falls back to the same locally built list. The other modes report the error.
                if (mode == 1 && vanilla.Count == rollN) {TakeRolled(new ExpeditionApi.Rolled { Seed = _xp.Seed, Stages = vanilla.Select(v => new ExpeditionApi.Stage { Kind = "vanilla", Piece = v.Piece, Variant = v.Variant, Size = "L" }).ToList() }, what); _xpStatus += Loc.Tr(" · ohne Code (Server nicht erreichbar)", " · without code (server unreachable)");}
                else {_xpStatus = ExpeditionApi.Text(e, false); _xpStatusBad = true;}
            })));
    }

    /// <summary>Löschen einer Expedition muss bestätigt werden.</summary>
    private void AskDeletePlan(ExpeditionPlan p)
    {
        // Plans without a title are shown by their id.
        var name = string.IsNullOrWhiteSpace(p.Title) ? p.Id : p.Title;
        // The online state only changes the dialog wording. Deletion itself handles just the local
        // plan.
        var published = ExpeditionComposer.ReadOnline(p.Id) != null;
        AskConfirm(new ConfirmDlg
        {
            Key = "delete:expedition:" + p.Id,
            TitleDe = "Expedition löschen?", TitleEn = "Delete expedition?",
            BodyDe = $"„{name}“ kommt in den Papierkorb (maps/_workshop/_papierkorb/_expeditionen) und lässt sich von dort wiederherstellen." + (published ? " Die veröffentlichte Fassung im Online-Workshop bleibt bestehen." : ""),
            BodyEn = $"“{name}” goes to the trash (maps/_workshop/_papierkorb/_expeditionen) and can be restored from there." + (published ? " The version published in the online workshop stays." : ""),
            OkDe = "In den Papierkorb", OkEn = "Move to trash", OkIcon = Icon.Trash,
            OnOk = _ => DeletePlan(p)
        });
    }

    private void DeletePlan(ExpeditionPlan p)
    {
        var name = string.IsNullOrWhiteSpace(p.Title) ? p.Id : p.Title;
        // TrashPlan reports failure through its out message, which is shown in both languages.
        if (!ExpeditionComposer.TrashPlan(p, out var err))
        {
            _xpStatus = Loc.Tr("Löschen fehlgeschlagen: " + err, "Deleting failed: " + err);
            _xpStatusBad = true;
            return;
        }
        // If the editor holds the trashed plan, its id is cleared (case-insensitively), so a later
        // publish builds a fresh id from the title instead of reusing the trashed one.
        if (string.Equals(_xp.Id, p.Id, StringComparison.OrdinalIgnoreCase)) _xp.Id = null;
        _xpStatus = Loc.Tr($"„{name}“ liegt jetzt im Papierkorb.", $"“{name}” is now in the trash.");
        _xpStatusBad = false;
    }

    private void PublishExpedition()
    {
        // The author is overwritten with the library name on every publish.
        _xp.Author = WorkshopLibrary.Name;
        // New plans get an id from the sanitized title plus a local timestamp in yyyyMMdd_HHmmss
        // form.
        if (string.IsNullOrWhiteSpace(_xp.Id)) _xp.Id = ExpeditionComposer.SafeId(_xp.Title) + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
        // The plan is saved before publishing. ReadOnline then yields the existing online id, or
        // null for a first publish.
        ExpeditionComposer.SavePlan(_xp);
        var info = ExpeditionComposer.ReadOnline(_xp.Id);
        _xpOnlineBusy = true;
        _xpStatus = Loc.Tr("Veröffentliche …", "Publishing …");
        _xpStatusBad = false;
        // The callbacks use this captured reference rather than reading _xp again when the answer
        // arrives.
        var plan = _xp;
        OnlineRunner.Run(ExpeditionApi.Publish(plan, info?.Id, "public",
            (id, rev) => OnlineRunner.OnMain(() =>
            {
                _xpOnlineBusy = false;
                // Storing the online id and revision under the local id is what lets RollBox show
                // "Update (rev. n)" afterwards.
                ExpeditionComposer.WriteOnline(plan.Id, id, rev);
                _xpStatus = Loc.Tr($"Veröffentlicht: „{plan.Title}“ (Rev. {rev}).", $"Published: “{plan.Title}” (rev. {rev}).");
                _xpStatusBad = false;
                Plugin.Log.LogInfo($"[Forge/Expedition] Veröffentlicht: '{plan.Title}' als {id} Rev. {rev}.");
            }),
            e => OnlineRunner.OnMain(() =>
            {
                _xpOnlineBusy = false;
                _xpStatus = ExpeditionApi.PublishText(e);
                _xpStatusBad = true;
                Plugin.Log.LogWarning($"[Forge/Expedition] Veröffentlichen abgelehnt: {e.Status} {e.Code} {e.Message}");
            })));
    }

    private void LoadCode()
    {
        _xpOnlineBusy = true;
        _xpStatus = Loc.Tr("Lade Code …", "Loading code …");
        _xpStatusBad = false;
        OnlineRunner.Run(ExpeditionApi.ByCode(_xpCode,
            r => OnlineRunner.OnMain(() =>
            {
                _xpOnlineBusy = false;
                TakeRolled(r, Loc.Tr("Biome geladen", "biomes loaded"));
            }),
            e => OnlineRunner.OnMain(() =>
            {
                _xpOnlineBusy = false;
                // Failures show the API's error text for this request. A successful answer goes
                // through TakeRolled like a roll.
                _xpStatus = ExpeditionApi.Text(e, true);
                _xpStatusBad = true;
            })));
    }

    private void TakeRolled(ExpeditionApi.Rolled r, string what)
    {
        // An empty or missing answer leaves the current stages, seed and code untouched.
        if (r?.Stages == null || r.Stages.Count == 0) {_xpStatus = Loc.Tr("Keine Biome bekommen.", "Got no biomes."); _xpStatusBad = true; return;}
        _xp.Seed = r.Seed;
        _xp.Stages = r.Stages.Select(StageOfRolled).ToList();
        // The display form of the code wins over the raw code. With neither, the code is empty and
        // left out of the status.
        _xpCode = string.IsNullOrEmpty(r.Display) ? r.Code ?? "" : r.Display;
        // Unavailable stages stay in the list but are counted. For example, 5 stages with 1
        // unavailable give "5 biomes rolled · code … · 1 no longer available" and mark the status
        // bad.
        var missing = r.Stages.Count(s => s.Status == "unavailable");
        _xpStatus = Loc.Tr($"{r.Stages.Count} {what}", $"{r.Stages.Count} {what}") + (_xpCode.Length > 0 ? Loc.Tr($" · Code {_xpCode}", $" · code {_xpCode}") : "") + (missing > 0 ? Loc.Tr($" · {missing} nicht mehr verfügbar", $" · {missing} no longer available") : "");
        _xpStatusBad = missing > 0;
    }

    private static ExpeditionPlanStage StageOfRolled(ExpeditionApi.Stage s)
    {
        // Vanilla stages are resolved against the local catalog for a localized title. Unknown
        // pieces keep the server's key and title. Size is fixed to L.
        if (s.Kind == "vanilla")
        {
            var piece = VanillaCatalog.Find(s.Piece);
            var title = piece != null ? Loc.Tr(piece.De, piece.En) + " · " + VanillaCatalog.Pretty(s.Variant) : s.Title;
            return new ExpeditionPlanStage { Kind = "vanilla", Piece = piece?.Key ?? s.Piece, Variant = s.Variant, Title = title, Size = "L" };
        }
        // Every kind other than "vanilla" becomes a workshop stage with the server's id, package,
        // title and size.
        return new ExpeditionPlanStage { Kind = "workshop", Id = s.Id, Pkg = s.Pkg, Title = s.Title, Size = s.Size };
    }

    internal void ExpeditionForBridge(Newtonsoft.Json.Linq.JObject x)
    {
        if (x == null) return;
        // Switches to the planner page first when another page is open.
        if (_page != Page.Expedition) StartExpeditionPlanner();
        // Clearing runs before the other keys, so one message can clear, configure and roll.
        if (x.Value<bool?>("clear") == true) {_xp.Stages.Clear(); _xpStatus = "";}
        if (x["count"] != null) _xpRollCount = Mathf.Clamp(x.Value<int>("count"), 1, 32);
        if (x["hide"] != null) _xp.HideStages = x.Value<bool>("hide");
        if (x["query"] != null) _xpPoolQuery = x.Value<string>("query") ?? "";
        // A sizes array replaces the pool size filter wholesale. These are the pool sizes, not the
        // roll sizes.
        if (x["sizes"] is Newtonsoft.Json.Linq.JArray ses) {_xpPoolSizes.Clear(); foreach (var s in ses) _xpPoolSizes.Add(s.ToString());}
        // Origin and sort are clamped to 0..2.
        if (x["origin"] != null) _xpPoolOrigin = Mathf.Clamp(x.Value<int>("origin"), 0, 2);
        if (x["sort"] != null) _xpPoolSort = Mathf.Clamp(x.Value<int>("sort"), 0, 2);
        // A move needs exactly two entries, source and target.
        if (x["move"] is Newtonsoft.Json.Linq.JArray mv && mv.Count == 2) MoveStageTo((int)mv[0], (int)mv[1]);
        if (x["code"] != null) _xpCode = x.Value<string>("code") ?? "";
        // Loading runs after any new code is applied, so one message can set and load a code.
        if (x.Value<bool?>("loadCode") == true) LoadCode();
        var del = x.Value<string>("deletePlan");
        if (del != null)
        {
            // The plan id is matched case-insensitively, and deletion still goes through the
            // confirmation dialog.
            var p = ExpeditionComposer.Plans().FirstOrDefault(q => string.Equals(q.Id, del, StringComparison.OrdinalIgnoreCase));
            if (p != null) AskDeletePlan(p);
        }
        var roll = x.Value<string>("roll");
        // The roll comes last. "vanilla" maps to mode 1 and "mixed" to mode 2. Any other string,
        // such as "online", maps to mode 0.
        if (roll != null) RollDice(roll == "vanilla" ? 1 : roll == "mixed" ? 2 : 0);
    }
}
