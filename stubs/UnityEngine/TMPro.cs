// Stand-in for the TextMeshPro text components used by the game's UI.
using System;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64 }

    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028
    }

    public class TMP_Text : MaskableGraphic
    {
        private string m_text = "";
        public string text { get => m_text; set => m_text = value ?? ""; }
        public FontStyles fontStyle;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public float fontSize = 36f;
    }

    public class TextMeshProUGUI : TMP_Text { }

    // Focus is set by whoever drives the stand-in (plumbing setter).
    public class TMP_InputField : Selectable
    {
        public bool isFocused { get; set; }
    }
}
