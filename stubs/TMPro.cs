// Stand-in for TextMeshPro (TMPro): text components that hold what they show.
using UnityEngine;

namespace TMPro
{
    /// <summary>
    /// Only Center is defined here, whereas TextMeshPro's enum also has values such as Left and
    /// Right.
    /// </summary>
    public enum TextAlignmentOptions { Center }

    public class TMP_FontAsset : Object
    {
    }

    public class TMP_Text : UnityEngine.EventSystems.UIBehaviour
    {
        public string text { get; set; }
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; }
        public Color color { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public bool raycastTarget { get; set; }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
