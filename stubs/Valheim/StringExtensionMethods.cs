// Stand-in for the game's StringExtensionMethods (a stable, deterministic string hash).
public static class StringExtensionMethods
{
    // FNV-1a over the UTF-16 code units: the same string gives the same int in every run and process.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint h = 2166136261;
            foreach (char c in str)
            {
                h = (h ^ (uint)(c & 0xFF)) * 16777619u;
                h = (h ^ (uint)(c >> 8)) * 16777619u;
            }
            return (int)h;
        }
    }
}
