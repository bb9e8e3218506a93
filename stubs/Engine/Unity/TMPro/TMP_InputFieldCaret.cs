// Stand-in for TMP_InputField's caret and selection look (held, not drawn).
using UnityEngine;

namespace TMPro
{
    public partial class TMP_InputField
    {
        public int caretWidth { get; set; } = 1;
        public Color selectionColor { get; set; } = new Color(0.65882f, 0.80784f, 1f, 0.75294f);
    }
}
