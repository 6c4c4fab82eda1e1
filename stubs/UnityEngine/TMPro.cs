// Stand-in for Unity's TextMeshPro text (namespace TMPro), written from the plug-in's calls: the plug-in imports the
// namespace, and the game's own screens show text through it.
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_Text : MaskableGraphic
    {
        [UnityEngine.SerializeField] private string m_text = "";

        public virtual string text { get => m_text; set => m_text = value ?? ""; }
        public float fontSize { get; set; } = 36f;
    }

    public class TextMeshProUGUI : TMP_Text { }
}
