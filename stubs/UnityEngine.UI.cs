// Stand-in for Unity's UI (UnityEngine.UI, UnityEngine.EventSystems): the button and layout types.
using UnityEngine.Events;

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour
    {
    }
}

namespace UnityEngine.UI
{
    public class Button : EventSystems.UIBehaviour
    {
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; private set; } = new ButtonClickedEvent();
        public bool interactable { get; set; } = true;

        internal override Component CloneFor()
        {
            var b = (Button)base.CloneFor();
            b.onClick = (ButtonClickedEvent)onClick.Copy();
            return b;
        }
    }

    public abstract class LayoutGroup : EventSystems.UIBehaviour
    {
    }

    public static class LayoutRebuilder
    {
        // Layout is the engine's; nothing here lays out.
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
        }
    }
}
