// Stand-in for the Unity engine (not Unity's code): written from the game stand-ins' calls.
namespace UnityEngine.UI
{
    // UI graphics draw nothing; they keep what they are given.
    public partial class Graphic : MonoBehaviour
    {
        public Material material { get; set; }
    }

    public partial class MaskableGraphic : Graphic { }

    // The share of its texture it shows, 0..1.
    public partial class RawImage : MaskableGraphic
    {
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }
}
