using System.Collections.Generic;
using LorviNex.Teams;
using UnityEngine;

namespace LorviNex.Npc;

// HUD der ForgeNpc-NPCs: eigener OnGUI-Behälter ohne GUI-Layout. Oben mittig die Wellenleiste, darunter die Zähleranzeige
// (CounterHud) und die Bossbalken, über den Köpfen verletzter NPCs kleine Trefferleisten.
internal sealed class NpcHud : MonoBehaviour
{
    private const float MaxDistance = 40f;  // Welt-Meter, bis zu denen die Leiste gezeichnet wird
    private const float ShowAfterHit = 8f;  // Sekunden, in denen die Leiste nach einem Treffer bleibt

    private readonly HashSet<int> _bossesAlive = new(); // Bosse des laufenden Kampfs für die Besiegt-Meldung
    private string _bossDown;                            // Name des zuletzt besiegten Bosses
    private float _bossDownAt = -99f;                    // Zeit der Besiegt-Meldung (Anzeige blendet kurz ein und aus)

    // Bosse des Kampfs einzeln oben mittig: Name und Energiebalken, nach dem Tod einen Moment lang die Besiegt-Meldung.
    // Ein Boss erscheint, sobald er verletzt ist, kämpft oder der Spieler nahe genug ist.
    private void DrawBosses(NpcManager m, float top)
    {
        float s = TeamUi.UiScale; // Anzeige einheitlich skaliert
        var player = Character.localCharacter; // für die Reichweite
        float y = top; // Stapel von oben, unter der Zähleranzeige
        // The set only tracks bosses seen alive, so the defeat banner fires once per boss, and a
        // boss that is already dead when first seen never triggers it.
        foreach (ForgeNpc npc in m.AllRaw)
        {
            if (npc == null || npc.Type == null || !npc.IsBoss)
                continue;
            string label = string.IsNullOrEmpty(npc.Type.Name) ? npc.Type.Id : npc.Type.Name;
            if (npc.St == ForgeNpc.State.Dead)
            {
                // Remove returns true only on the first dead frame after being alive, so
                // _bossDownAt is not reset every frame while the corpse stays in the list.
                if (_bossesAlive.Remove(npc.Id))
                {
                    _bossDown = label;
                    _bossDownAt = Time.time;
                }
                continue;
            }
            // Runs on every OnGUI event, even non-Repaint ones, so the alive set stays current
            // even when nothing is drawn.
            _bossesAlive.Add(npc.Id);
            float dist = player != null ? Vector3.Distance(player.Center, npc.transform.position) : 0f;
            // A boss is shown if hurt, in combat, or the player is within Aggro + 5 m; with no
            // local player the distance counts as 0, so every boss counts as near.
            bool active = npc.Hp < npc.MaxHp || npc.St is ForgeNpc.State.Chase or ForgeNpc.State.Attack or ForgeNpc.State.Hurt
                          || dist <= npc.Type.Aggro + 5f; // unverletzt aber in seinem Revier: Leiste ab Aggro + 5 m
            // Bosses beyond 90 m are hidden even when active, and drawing happens only on Repaint
            // so the stack is not laid out twice.
            if (!active || dist > 90f || Event.current.type != EventType.Repaint)
                continue;
            // Balken mittig, Name darüber
            float barW = Mathf.Min(620f * s, Screen.width - 40f); // Rand von 20 px je Seite
            float barH = 16f * s;
            float barX = (Screen.width - barW) * 0.5f;
            var bnStyle = TeamUi.Style(Mathf.RoundToInt(17f * s), TextAnchor.LowerCenter, bold: true, wrap: false);
            string name = label + (npc.Enraged ? Loc.Tr("  ·  WÜTEND", "  ·  ENRAGED") : "");
            TeamUi.Shadowed(new Rect(0, y, Screen.width, 24f * s), name, bnStyle, npc.Enraged ? new Color(1f, 0.55f, 0.35f) : Color.white, 2f);
            y += 26f * s;
            // Max(1, MaxHp) prevents a division by zero; e.g. Hp 30 of MaxHp 120 gives a
            // quarter-width bar.
            float frac = Mathf.Clamp01(npc.Hp / Mathf.Max(1f, npc.MaxHp));
            TeamUi.Fill(new Rect(barX - 3f, y - 3f, barW + 6f, barH + 6f), new Color(0, 0, 0, 0.65f), barH * 0.5f + 3f);
            // A non-empty fill is at least barH wide, so the rounded ends never turn into a
            // sliver; at zero HP only the background shows.
            if (frac > 0f)
                TeamUi.Fill(new Rect(barX, y, Mathf.Max(barH, barW * frac), barH), npc.Enraged ? new Color(0.95f, 0.35f, 0.15f) : new Color(0.85f, 0.15f, 0.20f), barH * 0.5f);
            y += barH + 14f * s;
        }

        // _bossDownAt starts at -99, so the banner stays hidden until the first defeat.
        float fade = Time.time - _bossDownAt;
        if (_bossDown != null && fade < 3.5f && Event.current.type == EventType.Repaint)
        {
            // Fades in over 0.25 s, holds, then fades out from 2.8 s to 3.5 s; e.g. at 3.15 s
            // alpha is 0.5.
            float alpha = fade < 0.25f ? fade / 0.25f : fade > 2.8f ? 1f - (fade - 2.8f) / 0.7f : 1f;
            var style = TeamUi.Style(Mathf.RoundToInt(60f * s), TextAnchor.MiddleCenter, bold: true, wrap: false);
            TeamUi.Shadowed(new Rect(0, Screen.height * 0.36f, Screen.width, 100f * s),
                Loc.Tr($"{_bossDown} BESIEGT!", $"{_bossDown} DEFEATED!").ToUpperInvariant(), style, new Color(1f, 0.85f, 0.35f, alpha), 4f);
        }
    }

    // Wellenleiste oben mittig, beim Phasenwechsel kurz ein großes Banner
    private static void DrawWaves(NpcManager m)
    {
        float s = TeamUi.UiScale;
        // Rounds up and never goes negative, so the last partial second shows as 1 s rather than
        // 0.
        int secs = Mathf.CeilToInt(Mathf.Max(0f, m.WaveEnds - Time.time));
        string total = m.WaveTotal > 0 ? $" / {m.WaveTotal}" : "";
        string line = m.Phase switch
        {
            NpcManager.WavePhase.Countdown => Loc.Tr($"Welle 1 beginnt in {secs} s", $"Wave 1 starts in {secs} s"),
            NpcManager.WavePhase.Pause => Loc.Tr($"Pause · Welle {m.Wave + 1} in {secs} s", $"Break · wave {m.Wave + 1} in {secs} s"),
            NpcManager.WavePhase.Won => Loc.Tr("Alle Wellen überstanden!", "All waves survived!"),
            _ => Loc.Tr($"WELLE {m.Wave}{total}  ·  {m.WaveLeft} übrig", $"WAVE {m.Wave}{total}  ·  {m.WaveLeft} left"),
        };
        var style = TeamUi.Style(Mathf.RoundToInt(20f * s), TextAnchor.MiddleCenter, bold: true, wrap: false);
        // The bar is at least 260 px scaled, otherwise text width plus 24 px padding on each side.
        float w = Mathf.Max(260f * s, GuiText.Size(style, line).x + 48f * s); // Leiste mittig oben: Breite nach der Schrift
        float h = 40f * s;
        var box = new Rect((Screen.width - w) * 0.5f, 18f * s, w, h);
        // Leiste abgerundet, farbige Linie unten nach der Phase
        Color color = m.Phase switch
        {
            NpcManager.WavePhase.Fight => new Color(0.92f, 0.30f, 0.20f),
            NpcManager.WavePhase.Won => new Color(0.35f, 0.80f, 0.35f),
            _ => new Color(0.98f, 0.70f, 0.20f),
        };
        TeamUi.Fill(box, new Color(0, 0, 0, 0.55f), h * 0.5f);
        TeamUi.Fill(new Rect(box.x, box.yMax - 3f * s, box.width, 3f * s), color, 1.5f * s);
        TeamUi.Shadowed(box, line, style, Color.white, 2f);

        // Wellenwechsel- / Siegmeldung, kurz ein- und ausgeblendet
        float fp = Time.time - m.PhaseSince;
        // The countdown has no phase banner; other phases show one for 2.8 s after the phase
        // change.
        if (fp > 2.8f || m.Phase == NpcManager.WavePhase.Countdown)
            return;
        string banner = m.Phase == NpcManager.WavePhase.Fight ? Loc.Tr($"WELLE {m.Wave}", $"WAVE {m.Wave}")
            : m.Phase == NpcManager.WavePhase.Pause ? Loc.Tr("WELLE GESCHAFFT", "WAVE CLEARED")
            : m.Phase == NpcManager.WavePhase.Won ? Loc.Tr("SIEG!", "VICTORY!") : null;
        if (banner == null)
            return;
        // Fades in over 0.25 s and out between 2.2 s and 2.8 s, using the same color as the phase
        // line.
        float bannerAlpha = fp < 0.25f ? fp / 0.25f : fp > 2.2f ? 1f - (fp - 2.2f) / 0.6f : 1f;
        var bStyle = TeamUi.Style(Mathf.RoundToInt(72f * s), TextAnchor.MiddleCenter, bold: true, wrap: false);
        TeamUi.Shadowed(new Rect(0, Screen.height * 0.28f, Screen.width, 110f * s), banner, bStyle, new Color(color.r, color.g, color.b, bannerAlpha), 4f);
    }

    // Trefferleisten über den Köpfen verletzter oder kürzlich getroffener NPCs; hinter Gelände verdeckt.
    private void Awake() => useGUILayout = false;

    /// <summary>
    /// This early Repaint check means DrawBosses' own Repaint checks always pass here.
    /// </summary>
    private void OnGUI()
    {
        if (Event.current.type != EventType.Repaint)
            return;
        NpcManager m = NpcManager.Instance;
        if (m == null || !m.Running)
            return;
        if (Editor.EditorMode.Active || Airport.WorkshopPanel.IsOpen || LoadingScreenHandler.loading)
            return;
        using var scope = Loc.UiNumbers();
        if (m.Phase != NpcManager.WavePhase.Countdown)
            DrawWaves(m);
        // The counter sits 70 px (scaled) down when the wave bar is drawn, otherwise 18 px; its
        // returned bottom edge becomes the top of the boss stack.
        float top = CounterHud.Draw(m, (m.Phase != NpcManager.WavePhase.Countdown ? 70f : 18f) * TeamUi.UiScale);
        DrawBosses(m, top);
        if (m.Count == 0)
            return;
        var mc = MainCamera.instance;
        var cam = mc != null ? mc.cam : null;
        if (cam == null)
            return;
        float s = TeamUi.UiScale;
        Vector3 eye = cam.transform.position;
        var style = TeamUi.Style(Mathf.RoundToInt(12f * s), TextAnchor.LowerCenter, bold: false, wrap: false);
        foreach (ForgeNpc npc in m.AllRaw)
        {
            if (npc == null || npc.Type == null || !npc.Type.HealthBar || npc.St == ForgeNpc.State.Dead || npc.IsBoss)
                continue; // die Bosse trägt oben die eigene Anzeige
            // The 0.01 tolerance keeps float rounding at full HP from counting as hurt.
            bool hurt = npc.Hp < npc.MaxHp - 0.01f;
            bool recent = Time.time - npc.LastDamaged < ShowAfterHit;
            if (!hurt && !recent)
                continue;
            Vector3 basePos = npc.transform.position;
            Vector3 head = npc.IsZombie && npc.Zombie != null
                ? npc.Zombie.GetComponent<Character>().Head + Build.ForgeUp.At(basePos) * 0.55f // über dem Kopf, egal in welcher Haltung
                : basePos + Build.ForgeUp.At(basePos) * (npc.Height + 0.35f);
            float dist = Vector3.Distance(eye, head);
            if (dist > MaxDistance)
                continue;
            Vector3 sp = cam.WorldToScreenPoint(head);
            // Points behind the camera give a negative z and would otherwise be mirrored onto the
            // screen.
            if (sp.z <= 0f)
                continue;
            if (Physics.Linecast(eye, head, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore))
                continue; // hinter Gelände oder Bauteil: nicht zeichnen
            // Alpha fades from 1 at 10 m to 0.55 at 40 m; width shrinks from 90 px at 4 m to 54 px
            // at 40 m.
            float alpha = Mathf.Lerp(1f, 0.55f, Mathf.InverseLerp(10f, MaxDistance, dist));
            float width = Mathf.Lerp(90f, 54f, Mathf.InverseLerp(4f, MaxDistance, dist)) * s;
            float barH = 8f * s;
            float x = sp.x - width * 0.5f;
            // WorldToScreenPoint counts y from the bottom, but GUI counts from the top.
            float y = Screen.height - sp.y;
            float frac = Mathf.Clamp01(npc.Hp / Mathf.Max(1f, npc.MaxHp));
            Color hpColor = Color.Lerp(new Color(0.92f, 0.22f, 0.18f), new Color(0.35f, 0.85f, 0.3f), frac);
            TeamUi.Fill(new Rect(x - 2f, y - 2f, width + 4f, barH + 4f), new Color(0, 0, 0, 0.6f * alpha), barH * 0.5f + 2f);
            if (frac > 0f)
                TeamUi.Fill(new Rect(x, y, Mathf.Max(barH, width * frac), barH), new Color(hpColor.r, hpColor.g, hpColor.b, alpha), barH * 0.5f);
            if (!string.IsNullOrEmpty(npc.Type.Name))
                TeamUi.Shadowed(new Rect(sp.x - 140f * s, y - 22f * s, 280f * s, 20f * s), npc.Type.Name, style, new Color(1f, 1f, 1f, alpha), 1.5f);
        }
    }
}
