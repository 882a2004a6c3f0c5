// Stand-in for the game's interaction: what the crosshair rests on (IInteractible, and
// IInteractibleConstant for things that are held for a time) and the local player's Interaction
// that finds it by a ray from the camera and runs the interaction when interact is pressed.
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>Something a character can interact with.</summary>
public interface IInteractible
{
    bool IsInteractible(Character interactor);
    void Interact(Character interactor);
    void HoverEnter();
    void HoverExit();
    Vector3 Center();
    Transform GetTransform();
    string GetInteractionText();
    string GetName();
}

/// <summary>An interaction that is held for a time and acts when the cast finishes.</summary>
public interface IInteractibleConstant : IInteractible
{
    bool holdOnFinish { get; }
    bool IsConstantlyInteractable(Character interactor);
    float GetInteractTime(Character interactor);
    void Interact_CastFinished(Character interactor);
    void CancelCast(Character interactor);
    void ReleaseInteract(Character interactor);
}

/// <summary>The local player's interaction with what the crosshair rests on.</summary>
public class Interaction : MonoBehaviour
{
    public static Interaction instance;

    public IInteractible currentHovered;
    public IInteractibleConstant currentHeldInteractible;
    public float currentInteractableHeldTime;
    public float currentConstantInteractableTime;
    public bool readyToInteract = true;
    public CharacterInteractible bestCharacter;
    public bool hasValidTargetCharacter;
    public float distance = 3f;

    private void Awake() => instance = this;

    private void OnDestroy() { if (instance == this) instance = null; }

    private void Update()
    {
        var me = Character.localCharacter;
        if (me == null) return;
        IInteractible found = null;
        DoInteractableRaycasts(out found);
        if (!ReferenceEquals(found, currentHovered))
        {
            currentHovered?.HoverExit();
            currentHovered = found;
            currentHovered?.HoverEnter();
        }
        bestCharacter = currentHovered as CharacterInteractible;
        hasValidTargetCharacter = bestCharacter != null && bestCharacter.character != null;
        DoInteraction(currentHovered);
    }

    /// <summary>Finds what the character looks at (a ray from the camera).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoInteractableRaycasts(out IInteractible interactableResult)
    {
        interactableResult = null;
        var me = Character.localCharacter;
        if (me == null) return;
        Vector3 from = MainCamera.instance != null ? MainCamera.instance.transform.position : me.Head;
        if (Physics.Raycast(from, me.data.lookDirection, out RaycastHit hit, distance) && hit.collider != null)
            interactableResult = hit.collider.GetComponentInParent<IInteractible>();
    }

    /// <summary>Runs the interaction while interact is pressed (held ones until their time is up).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoInteraction(IInteractible interactable)
    {
        var me = Character.localCharacter;
        if (me == null || me.input == null) return;
        if (interactable == null || (interactable is Object o && o == null) || !interactable.IsInteractible(me))
        {
            CancelHeld(me);
            return;
        }
        if (interactable is IInteractibleConstant constant && constant.IsConstantlyInteractable(me))
        {
            if (!me.input.interactIsPressed || !readyToInteract) { CancelHeld(me); return; }
            if (currentHeldInteractible != constant)
            {
                CancelHeld(me);
                currentHeldInteractible = constant;
                currentInteractableHeldTime = 0f;
                constant.Interact(me);
            }
            currentInteractableHeldTime += Time.deltaTime;
            currentConstantInteractableTime = constant.GetInteractTime(me);
            if (currentInteractableHeldTime >= currentConstantInteractableTime)
            {
                constant.Interact_CastFinished(me);
                if (!constant.holdOnFinish) readyToInteract = false;
                currentHeldInteractible = null;
                currentInteractableHeldTime = 0f;
            }
            return;
        }
        if (me.input.interactWasPressed && readyToInteract) interactable.Interact(me);
        if (!me.input.interactIsPressed) readyToInteract = true;
    }

    void CancelHeld(Character me)
    {
        if (currentHeldInteractible != null) currentHeldInteractible.CancelCast(me);
        currentHeldInteractible = null;
        currentInteractableHeldTime = 0f;
        if (me.input != null && !me.input.interactIsPressed) readyToInteract = true;
    }
}
