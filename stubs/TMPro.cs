// Stand-in for TextMesh Pro's text components and font assets; not TMPro's code.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro;

public class TMP_FontAsset : Object { }

public enum TextAlignmentOptions { Left, Center, Right }

public class TMP_Text : Graphic
{
    /// <summary>
    /// Setting text only stores the string; TextMesh Pro would also regenerate the text mesh.
    /// </summary>
    public string text { get; set; } = "";
    public float fontSize { get; set; } = 36;
    public bool richText { get; set; } = true;
    public TextAlignmentOptions alignment { get; set; }
    public TMP_FontAsset font { get; set; }
    public RectTransform rectTransform => transform as RectTransform;
}

public class TextMeshProUGUI : TMP_Text { }

public static class TMP_Settings { public static TMP_FontAsset defaultFontAsset; }
