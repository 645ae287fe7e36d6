// Stand-in for TextMeshPro (not to be had here): a label that keeps its text; nothing is drawn.
namespace TMPro
{
    public class TextMeshProUGUI : UnityEngine.UI.MaskableGraphic
    {
        public string text = "";
    }
}
