using UnityEngine;
using UnityEngine.EventSystems;

namespace LorviNex.Airport
{
    // Knows one thing: the cursor entered, so say so to whoever subscribed.
    internal sealed class SignHoverKick : MonoBehaviour, IPointerEnterHandler, IEventSystemHandler
    {
        /// <summary>
        /// Raised on every pointer entry; a null subscriber list is allowed and then nothing
        /// happens.
        /// </summary>
        internal System.Action Enter;

        public void OnPointerEnter(PointerEventData eventData)
        {
            // A throwing subscriber is swallowed so it cannot break the event system's pointer
            // dispatch.
            try { Enter?.Invoke(); } catch { }
        }
    }
}
