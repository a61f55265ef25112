// Stand-in for TextMesh Pro (Unity.TextMeshPro.dll), which no package registry serves: the text object that
// Omicron sets up on its cockpit screens. It holds what is set on it; nothing is drawn.
using UnityEngine;

namespace TMPro
{
    public class TextMeshPro : MonoBehaviour
    {
        public string text;
        public bool enableAutoSizing;
        public float fontSizeMax;
        public float fontSizeMin;
        public Color32 color;
        public TMP_FontAsset font;
        public TextOverflowModes overflowMode;
        public TextAlignmentOptions alignment;

        // A text object is laid out in a RectTransform.
        public void Awake() { gameObject.AddComponent<RectTransform>(); }
    }

    public class TMP_FontAsset : Object { }

    public enum TextOverflowModes { Overflow, Truncate }

    public enum TextAlignmentOptions { Left, Center }
}
