// Stand-in for Jotunn's extensions (not Jotunn's code): the namespace RavenIsle imports, with its commonest helper.
using UnityEngine;

namespace Jotunn.Extensions
{
    public static partial class GameObjectExtensions
    {
        public static T GetOrAddComponent<T>(this GameObject gameObject) where T : Component
            => gameObject.GetComponent<T>() ?? gameObject.AddComponent<T>();
    }
}
