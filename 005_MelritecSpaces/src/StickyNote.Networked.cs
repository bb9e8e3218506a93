using Fusion;
using UnityEngine;

namespace Melritec.Spaces
{
    public partial class StickyNote
    {
        // The note's networked content; TextChanged, ColorChanged and SizeChanged show a new value on every peer.
        [Networked(OnChanged = nameof(TextChanged))]
        public NetworkString<_512> noteText { get; set; }

        [Networked(OnChanged = nameof(ColorChanged))]
        public Color noteColor { get; set; }

        [Networked(OnChanged = nameof(SizeChanged))]
        public uint noteSize { get; set; }
    }
}
