using NoQuarter.Net;

namespace NoQuarter.Server;

/// <summary>Display names on one server: the ones that pose as the server, and one name per session.</summary>
public static class Identity
{
    /// <summary>
    /// A name that reads as a reserved one once separators go and look-alike digits are read as
    /// letters: "S.e.r.v.e.r", "Adm1n", "h0st".
    /// </summary>
    public static bool LooksReserved(string name)
    {
        var letters = new System.Text.StringBuilder();
        foreach (char c in name ?? "")
        {
            char l = char.ToLowerInvariant(c);
            l = l switch { '0' => 'o', '1' => 'i', '3' => 'e', '4' => 'a', '5' => 's', '7' => 't', _ => l };
            if (char.IsLetter(l)) letters.Append(l);
        }
        return PlayerNames.IsReserved(letters.ToString());
    }

    /// <summary>The name as it is, or with " 2", " 3"… after it while taken, cut to fit the name length.</summary>
    public static string UniqueName(string name, Func<string, bool> taken)
    {
        if (!taken(name)) return name;
        for (int n = 2; ; n++)
        {
            string suffix = " " + n;
            string head = name.Length + suffix.Length > Limits.PlayerNameMaxChars
                ? name.Substring(0, Limits.PlayerNameMaxChars - suffix.Length).TrimEnd()
                : name;
            string candidate = head + suffix;
            if (!taken(candidate)) return candidate;
        }
    }
}
