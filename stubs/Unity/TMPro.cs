// Stand-in for TextMeshPro's TMP_Text and TextMeshProUGUI, written from what the mod calls.
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_Text : Graphic
    {
        public string text { get; set; } = "";
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; }
        public bool enableAutoSizing { get; set; }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
