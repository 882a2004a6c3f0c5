/*
 * Outside build mode, and only while segment copies exist, syncs the copies every frame. At most
 * every half second it looks for an unannounced copy of the current base segment that contains the
 * local character, and shows that copy's name once as the hero title.
 */
using LorviNex.Build;
using LorviNex.Editor;
using LorviNex.Expedition;
using LorviNex.Format;
using UnityEngine;
using Zorro.Core;

namespace LorviNex.Generation;

/// <summary>Kündigt den Namen einer Segmentkopie an, sobald der lokale Spieler sie zum ersten Mal betritt.</summary>
internal sealed class SegmentChainWatcher : MonoBehaviour
{
	float _next;

	void Update()
	{
		if (RuntimeGenerator.InBuild)
			return;
		if (SegmentCopier.Copies.Count == 0)
			return;
		// Sync runs every frame; only the containment check below is throttled.
		SegmentCopier.Sync();

		if (Time.unscaledTime < _next)
			return;
		_next = Time.unscaledTime + 0.5f;

		PeakMap map = RuntimeGenerator.ActiveMap;
		Character local = Character.localCharacter;
		MapHandler handler = Singleton<MapHandler>.Instance;
		if (map?.Base?.SegmentNames == null || local == null || handler == null || EditorMode.Active)
			return;

		foreach (SegmentCopier.Copy copy in SegmentCopier.Copies)
		{
			if (copy.Announced || copy.BaseSlot != handler.currentSegment || !SegmentPlacer.Contains(copy.Slot, local.Center, SegmentPlacer.MoveOf(map, copy.Slot), 0f))
				continue;
			// Set even when no name is found, so a copy is only ever handled once.
			copy.Announced = true;
			if (map.Base.SegmentNames.TryGetValue(copy.Key, out var name) && !string.IsNullOrWhiteSpace(name) && GUIManager.instance != null)
				GUIManager.instance.SetHeroTitle(name, null, false);
		}
	}
}
