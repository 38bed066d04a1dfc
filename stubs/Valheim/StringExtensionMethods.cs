// Stand-in for Valheim's StringExtensionMethods (not the game's code): written from RavenIsle's calls.
public static partial class StringExtensionMethods
{
    // A hash that is the same in every run and on every machine (FNV-1a over the characters).
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint h = 2166136261;
            foreach (char c in str)
            {
                h = (h ^ c) * 16777619;
            }
            return (int)h;
        }
    }
}
