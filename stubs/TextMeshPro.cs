// Plain stand-in for TextMeshPro (TMPro), which can't be had here: only the members the plug-in
// uses, written from its callers. Texts are plain fields; nothing is laid out or drawn.
using UnityEngine;

namespace TMPro
{
    public class TMP_FontAsset : UnityEngine.Object
    {
        public Material material;
    }

    public enum TextAlignmentOptions
    {
        TopLeft,
        Center
    }

    public enum TextOverflowModes
    {
        Overflow
    }

    public abstract class TMP_Text : MonoBehaviour
    {
        public TMP_FontAsset font;
        public Material fontSharedMaterial;
        public string text;
        public float fontSize;
        public Color color = Color.white;
        public bool richText = true;
        public bool raycastTarget = true;
        public bool enableWordWrapping = true;
        public TextAlignmentOptions alignment;
        public TextOverflowModes overflowMode;
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    public class TextMeshPro : TMP_Text
    {
    }
}
