// Stand-in for the game's StringExtensionMethods and Utils: a hash of a string that is the same on
// every run and every machine (FNV-1a over the UTF-16 code units), used for ZDO keys, prefab names,
// RPC names and status effect names; and the prefab-name helper the network views use.

public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261u;
            if (str != null)
            {
                foreach (char c in str)
                {
                    hash ^= (byte)(c & 0xff);
                    hash *= 16777619u;
                    hash ^= (byte)(c >> 8);
                    hash *= 16777619u;
                }
            }
            return (int)hash;
        }
    }
}

public static class Utils
{
    // "Blob(Clone)" and "Blob (1)" both name the prefab "Blob".
    public static string GetPrefabName(string name)
    {
        if (name == null) return "";
        int clone = name.IndexOf("(Clone)", System.StringComparison.Ordinal);
        if (clone >= 0) name = name.Substring(0, clone);
        int copy = name.IndexOf(" (", System.StringComparison.Ordinal);
        if (copy > 0) name = name.Substring(0, copy);
        return name.TrimEnd();
    }

    public static string GetPrefabName(UnityEngine.GameObject go) => go ? GetPrefabName(go.name) : "";
}
