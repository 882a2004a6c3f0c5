using UnityEngine;

// Kiosk props carry a ForgeKiosk component. The game's Character drives
// any IInteractible under the crosshair, so hover, cast and finish all run
// through the game's own interaction system.
namespace LorviNex.Airport
{
    /// <summary>
    /// Constant interaction: the player holds for InteractTime and only Interact_CastFinished acts.
    /// </summary>
    public sealed class ForgeKiosk : MonoBehaviour, IInteractibleConstant
    {
        // The two desks share one component; the mode picks what they open.
        public const string Forge = "forge";
        /// <summary>
        /// "edit" and "play" pick their own prompt and name; any other value uses the terminal
        /// texts.
        /// </summary>
        public string Mode = Forge;
        public string Label = ""; // custom prop: text shown on the prompt

        MaterialPropertyBlock _mpb;
        MeshRenderer[] _renderers;
        /// <summary>
        /// Collected once, inactive children included, so later-added renderers won't get the glow.
        /// </summary>
        MeshRenderer[] Renderers =>
            _renderers ?? (_renderers = GetComponentsInChildren<MeshRenderer>(true));

        public float InteractTime = 0.4f;

        public bool holdOnFinish => false;
        public bool IsInteractible(Character interactor) => true;
        public bool IsConstantlyInteractable(Character interactor) => true;
        public float GetInteractTime(Character interactor) => InteractTime;

        // Constant one-shot: nothing should happen at cast start/cancel/release.
        public void Interact(Character interactor) { }
        public void CancelCast(Character interactor) { }
        public void ReleaseInteract(Character interactor) { }

        public Vector3 Center() => transform.position;
        public Transform GetTransform() => transform;

        public string GetInteractionText() =>
            // A guest in a room only gets to view the lobby.
            TerminalGuard.GuestLocked ? Loc.Tr("Lobby ansehen", "View lobby")
                : Mode == "edit" ? Loc.Tr("Werkstatt betreten", "Enter the editor")
                : Mode == "play" ? Loc.Tr("Karte wählen", "Choose a map")
                : Loc.Tr("Terminal benutzen", "Use terminal");
        /// <summary>
        /// An empty Label falls back to the mode's default name; a non-empty one goes through
        /// DefaultLabel first.
        /// </summary>
        public string GetName() =>
            string.IsNullOrEmpty(Label) ? (Mode == "edit" ? Loc.Tr("Mechaniker-Eingang", "Mechanic entrance")
                : Mode == "play" ? Loc.Tr("Peak-Workshop-Schalter", "Peak Workshop desk")
                : Loc.Tr("Peak-Workshop-Terminal", "Peak Workshop terminal")) : (DefaultLabel(Label) ?? Label);

        // The default labels the prop stamped once when it was authored are
        // detected and shown in the player's language; anything else is a
        // label the author typed and stays verbatim.
        static string DefaultLabel(string label)
        {
            // Trimmed so a stamped default with stray spaces still counts as a default label.
            switch (label.Trim())
            {
                case "Peak-Workshop-Terminal": case "Peak Workshop terminal": return Loc.Tr("Peak-Workshop-Terminal", "Peak Workshop terminal");
                case "Peak-Workshop-Schalter": case "Peak Workshop desk": return Loc.Tr("Peak-Workshop-Schalter", "Peak Workshop desk");
                case "Mechaniker-Eingang": case "Mechanic entrance": return Loc.Tr("Mechaniker-Eingang", "Mechanic entrance");
                default: return null;
            }
        }

        // Same constant as the game's own props: the glow lights up while
        // the crosshair rests on the desk.
        public void HoverEnter()
        {
            // Created on first hover; HoverExit does nothing until then because no glow was ever
            // set.
            _mpb = _mpb ?? new MaterialPropertyBlock();
            _mpb.SetFloat(Item.PROPERTY_INTERACTABLE, 1f);
            foreach (var r in Renderers)
            {
                // Renderers cached earlier may since have been destroyed, so nulls are skipped.
                if (r != null) { r.SetPropertyBlock(_mpb); }
            }
        }

        public void HoverExit()
        {
            if (_mpb == null) { return; }
            _mpb.SetFloat(Item.PROPERTY_INTERACTABLE, 0f);
            foreach (var r in Renderers)
            {
                if (r != null) { r.SetPropertyBlock(_mpb); }
            }
        }

        public void Interact_CastFinished(Character interactor)
        {
            // Without the panel there is nothing to open, so finishing the cast does nothing.
            if (WorkshopPanel.Instance == null) { return; }
            // A guest, or anyone in a multiplayer lobby, gets the lobby's map
            // selection instead of the forge.
            if (TerminalGuard.GuestLocked || LobbyStart.Multiplayer)
            {
                // Mode is ignored on this path: both desks open the same lobby section.
                WorkshopPanel.Instance.OpenSection("lobby/mine");
            }
            else
            {
                WorkshopPanel.Instance.Open(Mode);
            }
        }
    }
}
