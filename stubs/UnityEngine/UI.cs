// Stand-ins for the UI components that the add-on's HUD finds by name: UnityEngine.UI.Image and
// TextMeshPro's TMPro.TextMeshProUGUI. They keep their values; nothing is drawn.
namespace UnityEngine.UI
{
    public class Image : Behaviour
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, Left = 513, Center = 514, Right = 516, Bottom = 1026 }

    public class TextMeshProUGUI : UnityEngine.Behaviour
    {
        public string text { get; set; } = string.Empty;
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; }
        public UnityEngine.Color color { get; set; } = UnityEngine.Color.white;
        public bool raycastTarget { get; set; } = true;
        public bool enableWordWrapping { get; set; } = true;
        public bool enableAutoSizing { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
    }
}
