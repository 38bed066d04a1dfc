// Stand-in for the Unity engine (not Unity's code): written from the game stand-ins' calls.
namespace UnityEngine.UI
{
    // UI graphics draw nothing; they keep what they are given.
    public partial class Graphic : MonoBehaviour
    {
        public Material material { get; set; }
    }

    public partial class MaskableGraphic : Graphic { }

    public partial class RawImage : MaskableGraphic { }
}
