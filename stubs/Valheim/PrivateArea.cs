// Stand-in for Valheim's PrivateArea (not the game's code): written from RavenIsle's calls.
using UnityEngine;

public partial class PrivateArea : MonoBehaviour
{
    // A ward keeps out everyone but its owner and those it permits; the only player here builds every ward, so access is always granted.
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        return true;
    }
}
