// Stand-in for Jotunn's extensions (not Jotunn's code): the namespace RavenIsle imports.
namespace Jotunn.Extensions
{
    public static partial class GameObjectExtensions { }
}
