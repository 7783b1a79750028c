// Stand-in for TextMesh Pro: not the real TMPro.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>
    /// Only two of TextMesh Pro's alignment values exist here, under the same numbers.
    /// </summary>
    public enum TextAlignmentOptions { TopLeft = 257, Left = 4097 }
    public enum TextOverflowModes { Ellipsis = 1 }

    public partial class TMP_FontAsset : ScriptableObject { }

    /// Text settings only; no glyph layout happens (nothing renders).
    public abstract partial class TMP_Text : Graphic
    {
        [field: SerializeField] public TMP_FontAsset font { get; set; }
        [field: SerializeField] public string text { get; set; } = string.Empty;
        [field: SerializeField] public float fontSize { get; set; } = 36f;
        [field: SerializeField] public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        [field: SerializeField] public bool enableWordWrapping { get; set; } = true;
        [field: SerializeField] public TextOverflowModes overflowMode { get; set; }
    }

    public partial class TextMeshProUGUI : TMP_Text { }
}
