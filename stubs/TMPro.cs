// Stand-in for TextMesh Pro: a text element keeps its text and colour; nothing is rendered.
using UnityEngine;

namespace TMPro
{
    public class TMP_Text : MonoBehaviour
    {
        public string text;
        public Color color;
    }
}
