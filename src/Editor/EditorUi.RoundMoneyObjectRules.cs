/*
 * Draws the editor controls for a game spec's round rules, money rules and objective rules with
 * Unity's immediate-mode GUI. Each control starts from the current value read through a spec
 * getter (RoundR, BombR, ObjectR, Combat, MoneyRules). When the control moves past a small
 * threshold, it passes a lambda to GmEdit (or GmEditNow) that changes a single field. Lambdas for
 * the sectioned rules first assign the getter's result to the stored property, for example
 * s.RoundRules = s.RoundR, and then write one field on that property. GmRoundRules always ends
 * with GmLoadout and GmMutators. GmObjectRules skips GmLoadout for hotpotato. GmMoney wraps its
 * controls in a collapsible section that it must close.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorviNex.Build;
using LorviNex.Build.Models;
using LorviNex.Export;
using LorviNex.Format;
using UnityEngine;
using Image = UnityEngine.UI.Image;
using Object = UnityEngine.Object;

namespace LorviNex.Editor;

internal sealed partial class EditorUi : MonoBehaviour
{
	/// <summary>
	/// Shows the round-engine settings: win target, side swap, preparation, round end, maximum
	/// rounds, gear carry-over and per-round gear rotation. After those come the bomb, hostage or
	/// duel extras for the current mode.
	/// </summary>
	void GmRoundRules(GameSpec g)
	{
		RoundRules r = g.RoundR;
		// Integer settings are compared after Mathf.RoundToInt, so drag jitter inside one integer
		// makes no edit. With ToWin 3, a slider value of 3.4 rounds to 3 and changes nothing,
		// while 3.6 rounds to 4 and queues an edit.
		float win = Slider(Loc.Tr("Siege fürs Match", "Wins for match"), r.ToWin, 1, 16);
		Tip(GUILayoutUtility.GetLastRect(), Loc.Tr(
			"Wer zuerst so viele Runden gewinnt, gewinnt das Match.",
			"First to win this many rounds wins the match."));
		// The rounded value is stored in a local before the lambda, so the closure captures the
		// number that was just computed.
		if (Mathf.RoundToInt(win) != r.ToWin) { int v = Mathf.RoundToInt(win); GmEdit(s => { s.RoundRules = s.RoundR; s.RoundRules.ToWin = v; }); }
		// In duel mode the swap slider is hidden unless SwapAfter is already above 0. That lets an
		// existing value still be brought back to 0, and once it is 0 the row stops being drawn.
		if (g.Mode != "duel" || r.SwapAfter > 0)
		{
			float swap = Slider(Loc.Tr("Seiten tauschen", "Swap sides after"), r.SwapAfter, 0, 15);
			Tip(GUILayoutUtility.GetLastRect(), Loc.Tr(
				"Runden, nach denen Angriff und Verteidigung tauschen (samt Spawns, Geld zurück aufs Startgeld). 0 = nie.",
				"Rounds after which attack and defense swap (spawns too, money back to the start amount). 0 = never."));
			if (Mathf.RoundToInt(swap) != r.SwapAfter) { int v = Mathf.RoundToInt(swap); GmEdit(s => { s.RoundRules = s.RoundR; s.RoundRules.SwapAfter = v; }); }
		}
		float prep = Slider(Loc.Tr("Vorbereitung", "Preparation"), r.Prep, 0, 60, "s");
		Tip(GUILayoutUtility.GetLastRect(), Loc.Tr(
			"Kaufzeit vor jeder Runde: alle an ihren Spawns, kein Schaden (mindestens 3 s).",
			"Buy time before each round: everyone at their spawns, no damage (at least 3 s)."));
		// Float settings use a 0.5 threshold and then Mathf.Round to whole seconds. With Prep 10,
		// a slider value of 10.4 is ignored and 10.6 becomes 11.
		if (Mathf.Abs(prep - r.Prep) > 0.5f) { float v = Mathf.Round(prep); GmEdit(s => { s.RoundRules = s.RoundR; s.RoundRules.Prep = v; }); }
		// Only the label depends on HasMoney; both labels edit the same PrepRadius field.
		float rad = Slider(g.HasMoney ? Loc.Tr("Kaufzeit-Umkreis", "Buy radius") : Loc.Tr("Vorbereit.-Umkreis", "Prep radius"), r.PrepRadius, 0, 50, "m");
		Tip(GUILayoutUtility.GetLastRect(), Loc.Tr(
			"So weit darf man sich vom Spawn entfernen (zu den Kauftheken). 0 = eingefroren.",
			"How far you may move from your spawn (to the buy counters). 0 = frozen."));
		if (Mathf.Abs(rad - r.PrepRadius) > 0.5f) { float v = Mathf.Round(rad); GmEdit(s => { s.RoundRules = s.RoundR; s.RoundRules.PrepRadius = v; }); }
		float end = Slider(Loc.Tr("Rundenende", "Round end"), r.End, 2, 15, "s");
		// No tooltip is drawn here. The slider limits the round end to 2–15 s.
		if (Mathf.Abs(end - r.End) > 0.5f) { float v = Mathf.Round(end); GmEdit(s => { s.RoundRules = s.RoundR; s.RoundRules.End = v; }); }
		float max = Slider(Loc.Tr("Höchstens Runden", "Max rounds"), r.Max, 0, 40);
		Tip(GUILayoutUtility.GetLastRect(), Loc.Tr(
			"0 = unbegrenzt. Sonst gewinnt danach, wer mehr Runden hat (Gleichstand = niemand).",
			"0 = unlimited. Otherwise whoever has more rounds wins after that (tie = nobody)."));
		if (Mathf.RoundToInt(max) != r.Max) { int v = Mathf.RoundToInt(max); GmEdit(s => { s.RoundRules = s.RoundR; s.RoundRules.Max = v; }); }
		// The third argument of Toggle is the tooltip text that explains both states.
		bool keep = Toggle(Loc.Tr("Überlebende behalten ihre Ausrüstung", "Survivors keep their gear"), r.Keep,
			Loc.Tr("Wer die Runde überlebt, nimmt alles mit; Ausgefallene starten mit der Startausrüstung. Aus: alle starten jede Runde neu.", "Whoever survives keeps everything; those who went down start with the starting gear. Off: everyone starts fresh each round."));
		if (keep != r.Keep) GmEdit(s => { s.RoundRules = s.RoundR; s.RoundRules.Keep = keep; });
		InCaption(Loc.Tr("Waffen je Runde", "Gear per round"));
		bool rot = Toggle(Loc.Tr("Jede Runde andere Ausrüstung (Rotation)", "Different gear every round (rotation)"), r.Rotation,
			Loc.Tr("Runde 1 bekommt die erste Liste, Runde 2 die zweite … danach von vorn. Alle starten jede Runde neu ausgerüstet; ersetzt die Startausrüstung.", "Round 1 gets the first list, round 2 the second … then it starts over. Everyone is re-equipped every round; replaces the starting gear."));
		// Turning rotation on seeds Loadouts with one list holding the current combat loadout, or
		// an empty list when that loadout is null. Turning it off sets Loadouts to null.
		if (rot != r.Rotation) GmEdit(s => { s.RoundRules = s.RoundR; s.RoundRules.Loadouts = rot ? [new List<string>(g.Combat.Loadout ?? [])] : null; });
		if (r.Rotation)
		{
			// One text row is drawn per round list. Each row shows that round's items joined with
			// ", ".
			for (int i = 0; i < r.Loadouts.Count; i++)
			{
				// idx copies the loop variable so each edit lambda targets its own row.
				int idx = i; string shown = string.Join(", ", r.Loadouts[i] ?? []);
				// The key "gm_rot" plus the index keeps each round's text field distinct.
				string next = TextRow(Loc.Tr($"Runde {i + 1}", $"Round {i + 1}"), shown, "gm_rot" + i);
				if (next != shown)
				{
					// Splits on commas, trims, and drops empty entries. "Dynamite, , Bandages "
					// becomes ["Dynamite", "Bandages"].
					var items = next.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
					// The index is checked against the list held at the time the lambda runs, so a
					// row that has since been removed is not written.
					GmEdit(s => { s.RoundRules = s.RoundR; if (idx < s.RoundRules.Loadouts.Count) s.RoundRules.Loadouts[idx] = items; });
					// Each typed item goes to GmEnsureItem through Later, with n copied per
					// iteration so every callback gets its own name.
					foreach (string one in items) { string n = one; Later(() => GmEnsureItem(n)); }
				}
			}
			Hint(Loc.Tr("Items mit Komma trennen – Spielnamen (Dynamite, Bandages) oder eigene als item:<id>.", "Separate items with commas – game names (Dynamite, Bandages) or custom ones as item:<id>."));
			Rect row2 = Line(26);
			// The left half-button adds a round and is shown only below 20 lists. The new list is
			// a copy of the last round's items.
			if (r.Loadouts.Count < 20 && ButtonAt(new Rect(row2.x, row2.y, row2.width * 0.5f - 2, row2.height), Loc.Tr("+ Runde", "+ Round"), _ghost, IconId.Plus)) GmEdit(s => { s.RoundRules = s.RoundR; s.RoundRules.Loadouts.Add(new List<string>(s.RoundRules.Loadouts.Last())); });
			// The right half-button is shown only while more than one list exists, so rotation
			// always keeps at least one round.
			if (r.Loadouts.Count > 1 && ButtonAt(new Rect(row2.x + row2.width * 0.5f + 2, row2.y, row2.width * 0.5f - 2, row2.height), Loc.Tr("Letzte entfernen", "Remove last"), _ghost, IconId.Trash)) GmEdit(s => { s.RoundRules = s.RoundR; s.RoundRules.Loadouts.RemoveAt(s.RoundRules.Loadouts.Count - 1); });
		}
		if (g.Mode == "bomb")
		{
			InCaption(Loc.Tr("Bombe", "Bomb"));
			BombRules b = g.BombR;
			float plant = Slider(Loc.Tr("Legen", "Plant"), b.Plant, 1, 15, "s");
			// Plant, defuse and kit-defuse times snap to half seconds with Round(x * 2) / 2. For
			// example 3.3 becomes 6.6, then 7, then 3.5. The 0.25 threshold matches that half
			// step.
			if (Mathf.Abs(plant - b.Plant) > 0.25f) { float v = Mathf.Round(plant * 2) / 2; GmEdit(s => { s.BombRules = s.BombR; s.BombRules.Plant = v; }); }
			float df = Slider(Loc.Tr("Entschärfen", "Defuse"), b.Defuse, 1, 20, "s");
			if (Mathf.Abs(df - b.Defuse) > 0.25f) { float v = Mathf.Round(df * 2) / 2; GmEdit(s => { s.BombRules = s.BombR; s.BombRules.Defuse = v; }); }
			float fuse = Slider(Loc.Tr("Zündschnur", "Fuse"), b.Fuse, 10, 120, "s");
			Tip(GUILayoutUtility.GetLastRect(), Loc.Tr("So lange nach dem Legen bis zur Explosion. Solange sie liegt, steht die Rundenuhr.", "Time from planting to the explosion. While it's planted the round clock stops."));
			if (Mathf.Abs(fuse - b.Fuse) > 0.5f) { float v = Mathf.Round(fuse); GmEdit(s => { s.BombRules = s.BombR; s.BombRules.Fuse = v; }); }
			float bradius = Slider(Loc.Tr("Sprengradius", "Blast radius"), b.Radius, 0, 40, "m");
			Tip(GUILayoutUtility.GetLastRect(), Loc.Tr("Wer bei der Explosion so nah steht, ist raus. 0 = niemand.", "Anyone this close when it explodes is out. 0 = nobody."));
			if (Mathf.Abs(bradius - b.Radius) > 0.5f) { float v = Mathf.Round(bradius); GmEdit(s => { s.BombRules = s.BombR; s.BombRules.Radius = v; }); }
			// The text field shows the cached _gmKitText rather than b.Kit, so its contents follow
			// what was typed. The cache is filled from b.Kit only while it is null.
			if (_gmKitText == null) _gmKitText = b.Kit ?? "";
			string kit = TextRow(Loc.Tr("Entschärfer", "Defuse kit"), _gmKitText, "gm_kit");
			Tip(GUILayoutUtility.GetLastRect(), Loc.Tr("Gegenstand im Inventar, der das Entschärfen verkürzt (Name oder item:<id>); leer = keiner.", "Inventory item that shortens defusing (name or item:<id>); empty = none."));
			// A changed kit name updates the cache and is applied through GmEditNow instead of
			// GmEdit.
			if (kit != _gmKitText) { _gmKitText = kit; GmEditNow(s => { s.BombRules = s.BombR; s.BombRules.Kit = kit; }); }
			if (!string.IsNullOrWhiteSpace(b.Kit))
			{
				// Shown only when a kit is named. The upper bound is the current Defuse time, so
				// the slider cannot make kit defusing slower than normal defusing.
				float kd = Slider(Loc.Tr("Mit Entschärfer", "With kit"), b.KitDefuse, 0.5f, b.Defuse, "s");
				if (Mathf.Abs(kd - b.KitDefuse) > 0.25f) { float v = Mathf.Round(kd * 2) / 2; GmEdit(s => { s.BombRules = s.BombR; s.BombRules.KitDefuse = v; }); }
			}
			Muted(Loc.Tr("Ein zufälliger Angreifer trägt die Bombe. Legen: in einer Bombenzone E halten und stillstehen. Entschärfen: Verteidiger an der Bombe E halten. Treffer oder Bewegen bricht ab.", "A random attacker carries the bomb. Plant: hold E inside a bomb site and stand still. Defuse: defenders hold E at the bomb. Getting hit or moving interrupts."));
		}
		if (g.Mode == "hostage")
		{
			InCaption(Loc.Tr("Geiseln", "Hostages"));
			ObjectRules o = g.ObjectR;
			// A value of 0 stands for all hostages, as the tooltip says. The slider allows up to
			// 10.
			float rescue = Slider(Loc.Tr("Retten nötig", "Rescues needed"), o.Rescue, 0, 10);
			Tip(GUILayoutUtility.GetLastRect(), Loc.Tr(
				"So viele Geiseln müssen in die Rettungszone (0 = alle).",
				"This many hostages must reach the rescue zone (0 = all)."));
			int rv = Mathf.RoundToInt(rescue);
			if (rv != o.Rescue) GmEdit(s => { s.ObjectRules = s.ObjectR; s.ObjectRules.Rescue = rv; });
			InCaption(Loc.Tr("Aussehen der Geiseln", "Hostage look"));
			List<string> picks = new() { "" }; // "" = the primitive figure
			// Only figure models with a template and at least 6 clips are offered, listed as
			// "model:" plus the name and sorted. The empty entry was added before sorting and
			// stays first.
			picks.AddRange(ModelLibrary.All.Where(e => e.Figure && e.Template != null && e.Clips >= 6)
				.Select(e => "model:" + e.Name).OrderBy(n => n));
			string cur = o.HostageModel ?? "";
			// The grid has three columns and labels models without the "model:" prefix. Picking
			// the empty entry stores null in HostageModel.
			Grid(picks, 3, n => n.Length == 0 ? Loc.Tr("Einfach", "Simple") : n.Substring("model:".Length),
				n => n == cur, n => GmEdit(s => { s.ObjectRules = s.ObjectR; s.ObjectRules.HostageModel = n.Length == 0 ? null : n; }), true,
				n => n.Length == 0 ? Loc.Tr("Figur aus Grundformen mit Augenbinde", "Figure made of primitives with a blindfold")
					: Loc.Tr("Kniet am Platz (Defeat/SitDown), läuft dem Retter hinterher (Walk/Run) – wird mit der Karte verteilt.", "Kneels at its spot (Defeat/SitDown), follows the rescuer (Walk/Run) – ships with the map."));
			Muted(Loc.Tr("Nur Angreifer tragen Geiseln (hingehen). Wer fällt, lässt sie liegen. Zeit abgelaufen = Verteidiger gewinnen die Runde.", "Only attackers carry hostages (walk up to them). Going down drops them. Time out = the defenders win the round."));
		}
		if (g.Mode == "duel")
		{
			Muted(Loc.Tr("Ein Leben je Runde. Letzte Seite steht = Rundensieg. Spawns: je Team eigene (Teams) bzw. die allgemeinen Punkte.", "One life per round. Last side standing = round win. Spawns: per team (teams) or the shared points."));
		}
		GmLoadout(g);
		GmMutators(g);
	}

	/// <summary>
	/// Draws the money section. Money is on only when MoneyRules is non-null, and off means buy
	/// counters cost nothing.
	/// </summary>
	void GmMoney(GameSpec g)
	{
		MoneyRules m = g.MoneyRules;
		// The section summary, "off" or "$" plus the start amount, is built only during repaint.
		// When BeginSection returns false, the method leaves before any control and without
		// calling EndSection.
		if (!BeginSection("gm.money", Loc.Tr("Geld & Kauftheken", "Money & buy counters"),
			!IsRepaint ? null : m == null ? Loc.Tr("aus", "off") : "$" + m.Start, icon: IconId.Box)) return;
		bool was = m != null;
		bool want = Toggle(Loc.Tr("Geld an", "Money on"), was,
			Loc.Tr("Spieler verdienen Geld (Start, Abschüsse, Runden) und geben es an Kauftheken aus (Interaktion mit Preis).", "Players earn money (start, takedowns, rounds) and spend it at buy counters (interaction with a price)."));
		// Turning money on creates a fresh MoneyRules with its own defaults. Turning it off sets
		// the rules to null.
		if (want != was) GmEdit(s => s.MoneyRules = want ? new MoneyRules() : null);
		// EndSection is called before this early return so the section opened above is still
		// closed.
		if (m == null) { Muted(Loc.Tr("Aus: Kauftheken sind kostenlos.", "Off: buy counters are free.")); EndSection(); return; }
		// Arguments are the German label, the English label, the current value, the slider
		// maximum, the step and a setter that writes the result into the MoneyRules passed in.
		GmMoneyNum("Startgeld", "Start money", m.Start, 10000, 50, (x, v) => x.Start = v);
		GmMoneyNum("Je Abschuss", "Per takedown", m.Kill, 3000, 50, (x, v) => x.Kill = v);
		// Round win, loss, loss-streak and objective payouts are offered only for the "rounds"
		// engine.
		if (g.Engine == "rounds")
		{
			GmMoneyNum("Rundensieg", "Round win", m.Win, 10000, 50, (x, v) => x.Win = v);
			GmMoneyNum("Niederlage", "Round loss", m.Loss, 10000, 50, (x, v) => x.Loss = v);
			GmMoneyNum("Folgebonus", "Loss streak +", m.LossBonus, 3000, 50, (x, v) => x.LossBonus = v,
				"Je weitere Niederlage in Folge kommt so viel dazu.", "Added for each further loss in a row.");
			GmMoneyNum("Niederlage max.", "Loss max", m.LossMax, 10000, 50, (x, v) => x.LossMax = v);
			GmMoneyNum("Je Ziel", "Per objective", m.Objective, 3000, 50, (x, v) => x.Objective = v,
				"Für Bombe legen, Bombe entschärfen und jede gerettete Geisel.", "For planting, defusing and every rescued hostage.");
		}
		// The money cap snaps in steps of 500, up to 50000.
		GmMoneyNum("Höchstens", "At most", m.Max, 50000, 500, (x, v) => x.Max = v);
		Hint(Loc.Tr("Kauftheke: Baustein wählen › Inspektor › Interaktion (E) › „Kauftheke“ – Preis und Aktion give:Itemname.", "Buy counter: select a block › Inspector › Interaction (E) › “Buy counter” – price and action give:item name."));
		EndSection();
	}

	/// <summary>
	/// Draws the objective settings that belong to the current mode, then the shared respawn,
	/// loadout and mutator controls.
	/// </summary>
	void GmObjectRules(GameSpec g)
	{
		ObjectRules o = g.ObjectR;
		CombatRules c = g.Combat;
		// These four modes share the score goal stored in CombatRules.ScoreLimit. Only the tooltip
		// wording differs for ctf.
		if (g.Mode is "ctf" or "treasure" or "confirmed" or "soccer")
		{
			float goal = Slider(Loc.Tr("Punkteziel", "Score goal"), c.ScoreLimit, 0, 100);
			Tip(GUILayoutUtility.GetLastRect(), g.Mode == "ctf"
				? Loc.Tr("Eroberte Flaggen zum Sieg (0 = nur Zeitlimit).", "Captured flags to win (0 = time limit only).")
				: Loc.Tr("Punkte zum Sieg (0 = nur Zeitlimit).", "Points to win (0 = time limit only)."));
			int gv = Mathf.RoundToInt(goal);
			if (gv != c.ScoreLimit) GmEdit(s => { s.CombatRules = s.Combat; s.CombatRules.ScoreLimit = gv; });
		}
		if (g.Mode is "ctf" or "treasure")
		{
			// Both ctf and treasure use ReturnTime, in whole seconds from 3 to 120.
			float ret = Slider(Loc.Tr("Liegt bis Heimkehr", "Returns after"), o.ReturnTime, 3, 120, "s");
			if (Mathf.Abs(ret - o.ReturnTime) > 0.5f) { float v = Mathf.Round(ret); GmEdit(s => { s.ObjectRules = s.ObjectR; s.ObjectRules.ReturnTime = v; }); }
		}
		if (g.Mode == "treasure")
		{
			float resp = Slider(Loc.Tr("Neuer Schatz nach", "New treasure after"), o.Respawn, 0, 120, "s");
			if (Mathf.Abs(resp - o.Respawn) > 0.5f) { float v = Mathf.Round(resp); GmEdit(s => { s.ObjectRules = s.ObjectR; s.ObjectRules.Respawn = v; }); }
		}
		if (g.Mode == "soccer") GmBallRules(g);
		if (g.Mode == "hotpotato")
		{
			float fmin = Slider(Loc.Tr("Zündschnur ab", "Fuse from"), o.FuseMin, 3, 120, "s");
			float fmax = Slider(Loc.Tr("Zündschnur bis", "Fuse up to"), o.FuseMax, 3, 120, "s");
			// Because of the else-if, only one fuse bound is applied per pass. A change to the
			// maximum is picked up on a later pass once the minimum edit has taken effect.
			if (Mathf.Abs(fmin - o.FuseMin) > 0.5f) { float v = Mathf.Round(fmin); GmEdit(s => { s.ObjectRules = s.ObjectR; s.ObjectRules.FuseMin = v; }); }
			else if (Mathf.Abs(fmax - o.FuseMax) > 0.5f) { float v = Mathf.Round(fmax); GmEdit(s => { s.ObjectRules = s.ObjectR; s.ObjectRules.FuseMax = v; }); }
			Muted(Loc.Tr("Die Bombe geht zufällig in diesem Bereich hoch – wer sie hält, ist raus.", "The bomb goes off at random within this range – whoever holds it is out."));
			// PotatoSpeed is stored as a fraction but edited as a percentage. A stored 0.2 shows
			// as 20, and a slider value of 35.4 is saved as 0.35.
			float psp = Slider(Loc.Tr("Tempo des Halters", "Holder speed"), o.PotatoSpeed * 100, 0, 100, "%");
			if (Mathf.Abs(psp - o.PotatoSpeed * 100) > 0.9f) { float v = Mathf.Round(psp) / 100f; GmEdit(s => { s.ObjectRules = s.ObjectR; s.ObjectRules.PotatoSpeed = v; }); }
			Tip(GUILayoutUtility.GetLastRect(), Loc.Tr(
				"Wer die Bombe hält, läuft so viel schneller – sonst holt er niemanden ein. Vorgabe +20 %.",
				"Whoever holds the bomb runs this much faster – otherwise they catch nobody. Default +20 %."));
			float pb = Slider(Loc.Tr("Nicht zurückgeben", "No pass-back"), o.PassBack, 0, 10, "s");
			// Pass-back time snaps to tenths of a second. For example 2.46 becomes 24.6, then 25,
			// then 2.5, with a 0.09 threshold.
			if (Mathf.Abs(pb - o.PassBack) > 0.09f) { float v = Mathf.Round(pb * 10) / 10f; GmEdit(s => { s.ObjectRules = s.ObjectR; s.ObjectRules.PassBack = v; }); }
			Tip(GUILayoutUtility.GetLastRect(), Loc.Tr("So lange kann man die Bombe nicht dem zurückgeben, von dem man sie gerade bekommen hat.", "For this long you can't hand the bomb back to whoever just gave it to you."));
			float pr = Slider(Loc.Tr("Explosionsradius", "Blast radius"), o.PotatoRadius, 0, 15, "m");
			// The blast radius snaps to half metres. The 0.1 threshold means smaller drags are
			// ignored.
			if (Mathf.Abs(pr - o.PotatoRadius) > 0.1f) { float v = Mathf.Round(pr * 2) / 2; GmEdit(s => { s.ObjectRules = s.ObjectR; s.ObjectRules.PotatoRadius = v; }); }
			Tip(GUILayoutUtility.GetLastRect(), Loc.Tr("0 = nur der Halter ist raus. Größer = wer daneben steht, fliegt mit.", "0 = only the holder is out. Larger = whoever stands next to them goes too."));
			bool tick = Toggle(Loc.Tr("Bombe tickt und blinkt (zum Ende schneller)", "Bomb ticks and blinks (faster towards the end)"), o.PotatoTick);
			if (tick != o.PotatoTick) GmEdit(s => { s.ObjectRules = s.ObjectR; s.ObjectRules.PotatoTick = tick; });
		}
		if (g.Mode == "rescue")
		{
			// Rescue mode uses the same Rescue field as hostage mode, with a wider range of 0–30.
			float resc = Slider(Loc.Tr("Retten nötig", "Rescues needed"), o.Rescue, 0, 30);
			Tip(GUILayoutUtility.GetLastRect(), Loc.Tr("0 = alle.", "0 = all of them."));
			int rv = Mathf.RoundToInt(resc);
			if (rv != o.Rescue) GmEdit(s => { s.ObjectRules = s.ObjectR; s.ObjectRules.Rescue = rv; });
		}
		// Every mode except hotpotato gets a respawn delay and the loadout editor.
		if (g.Mode != "hotpotato")
		{
			float rd = Slider(Loc.Tr("Respawn nach", "Respawn after"), c.RespawnDelay, 0, 30, "s");
			// The 0.25 threshold reacts sooner than the whole-second rounding. A move from 5 to
			// 5.3 counts as a change but rounds back to 5.
			if (Mathf.Abs(rd - c.RespawnDelay) > 0.25f) { float v = Mathf.Round(rd); GmEdit(s => { s.CombatRules = s.Combat; s.CombatRules.RespawnDelay = v; }); }
			GmLoadout(g);
		}
		GmMutators(g);
	}
}
