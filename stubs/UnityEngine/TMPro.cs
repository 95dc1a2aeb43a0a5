// Stand-in for TextMesh Pro's text components (TMP_Text, TextMeshProUGUI): plain replacement storing
// the text; nothing is drawn. The engine cannot be had here.
using UnityEngine.UI;

namespace TMPro
{
    public abstract class TMP_Text : Graphic
    {
        public virtual string text { get; set; } = "";
        public bool richText { get; set; } = true;
    }

    public class TextMeshProUGUI : TMP_Text { }
}
