// Stand-in for Unity's engine and TextMesh Pro, which no registry serves: the
// empty MonoBehaviour base and the text widget of the game's disconnect dialog.
namespace UnityEngine
{
    public class MonoBehaviour
    {
    }
}

namespace TMPro
{
    public class TMP_Text
    {
        public string text { get; set; }
    }
}
