// Stand-in for TextMeshPro (Il2CppTMPro) text components and font assets: the text and its settings are held, nothing is drawn.
using UnityEngine;
using UnityEngine.UI;

namespace Il2CppTMPro;

public enum TextAlignmentOptions { TopLeft = 257, Top = 258, Center = 514 }

/// A font asset; only its name matters without rendering.
public class TMP_FontAsset : ScriptableObject { }

public abstract class TMP_Text : MaskableGraphic
{
    // The stand-in font's line height as a multiple of the point size (a typical sans face).
    const float LineHeight = 1.2f;

    string _text = string.Empty;
    float _fontSize = 36f;

    /// Set when the text or its size changes; cleared by the next mesh update.
    public bool havePropertiesChanged;

    public string text { get => _text; set { if (_text != value) havePropertiesChanged = true; _text = value ?? string.Empty; } }
    public float fontSize { get => _fontSize; set { if (_fontSize != value) havePropertiesChanged = true; _fontSize = value; } }
    public TMP_FontAsset font { get; set; }
    public Material fontSharedMaterial { get; set; }
    public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
    public bool enableWordWrapping { get; set; } = true;

    /// Height the laid-out text needs: one line per line break, at the font size.
    public float preferredHeight => _text.Length == 0 ? 0f : (_text.Split('\n').Length) * _fontSize * LineHeight;

    /// The layout pass; with no mesh to build it only marks the text as laid out.
    public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false) => havePropertiesChanged = false;
}

/// Text in the world (a mesh renderer in the game).
public class TextMeshPro : TMP_Text { }

/// Text on a UI canvas.
public class TextMeshProUGUI : TMP_Text { }
