using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using LorviNex.Format;
using UnityEngine;
using Steamworks;
using Zorro.Core;

namespace LorviNex.Editor
{
	internal sealed partial class EditorUi : MonoBehaviour
	{
		// Clears the legacy GM keys of the team race.
		private static void GmCleanLegacy(PeakMap map)
		{
			// Teams null means there is nothing to clear; Game may also be null, which leaves
			// Count untouched.
			var t = map.Teams;
			if (t == null) return;
			t.Mode = null; t.Enabled = null; t.Win = null;
			t.KothRule = null; t.KothNeed = null; t.KothDecay = null;
			t.TimeLimit = null; t.TimeWin = null;
			// "Count" stays only for the "teams" lineup.
			if (map.Game != null && map.Game.Lineup != "teams") t.Count = null;
		}

		/// <summary>The GM readiness list.</summary>
		private void GmChecklist()
		{
			// The open-item count of the last laid-out frame goes in the header.
			string open = null;
			// Only the repaint pass computes the summary; on other passes open stays null.
			if (IsRepaint)
			{
				int bad = _gmChecks.Count(c => !c.Ok);
				// Empty list gives an empty string, none failing gives "all set", otherwise the
				// failing count, e.g. 2 failing of 5 shows "2 open".
				open = _gmChecks.Count == 0
					? "" : bad == 0 ? Loc.Tr("alles da", "all set")
					: Loc.Tr($"{bad} offen", $"{bad} open");
			}
			if (!BeginSection("gm.check", Loc.Tr("Was die Karte braucht", "What the map needs"), open,
				true, IconId.Check)) return;
			if (_gmChecks.Count == 0)
				Muted(Loc.Tr("Für diesen Modus braucht die Karte nichts Besonderes.",
					"This mode needs nothing special on the map."));
			foreach (var c in _gmChecks)
			{
				var r = Line(26);
				// A fix button appears for open items that have one, or always when asked;
				// the text stays inside the remaining width and wraps within the row.
				float bw = c.Button != null && (!c.Ok || c.Always) ?
					Mathf.Min(150f, r.width * 0.42f) : 0f;
				float h = HeightOf(c.Ok ? _status : _label, c.Text, r.width - 24 - bw);
				// Grows the row by reserving only the extra height, so a 40-high text in a 26 row
				// takes 14 more.
				if (h > r.height + 1) r.height = Line(h - r.height).yMax - r.y;
				// Centres the 14-high icon within the first 26 units, so wrapped rows keep it on
				// the top line.
				float cy = r.y + (Mathf.Min(r.height, 26) - 14f) * 0.5f;
				Icon(new Rect(r.x, cy, 14, 14), c.Ok ? IconId.Check : c.Error ? IconId.Error : IconId.Info,
					c.Ok ? Pal.Green : c.Error ? Pal.Red : Pal.Accent);
				var tr = new Rect(r.x + HpCapH, r.y, r.width - 24 - bw, r.height);
				Lbl(tr, c.Text, c.Ok ? _status : _label);
				if (c.Tip != null) Tip(tr, c.Tip);
				if (bw > 0 && ButtonAt(new Rect(r.xMax - bw, r.y + 2, bw, 22), c.Button, _button,
					IconId.Plus, c.Tip, TextAnchor.MiddleCenter))
					if (c.Act != null) Later(c.Act);
			}
			EndSection();
		}
	}
}
