/*
 * Splits an LDAP-style distinguished name into ordered key/value pairs and extracts the CN values
 * from it.
 */
namespace Shared.Utility;

public static class DistinguishedNameParsing
{
    public static List<string> GetCns(string dn)
    {
        // Keeps every CN in order, so "CN=a,CN=b,DC=c" yields [a, b]; the key match is
        // case-sensitive.
        return ParseDistinguishedName(dn).Where(pair => pair.Key == "CN").Select(pair => pair.Value).ToList();
    }

    public static List<KeyValuePair<string, string>> ParseDistinguishedName(string input)
    {
        if (string.IsNullOrEmpty(input))
            return new List<KeyValuePair<string, string>>();

        var pos = 0;
        var key = "";
        var keyStart = 0;
        var list = new List<KeyValuePair<string, string>>();

        while (pos < input.Length)
        {
            var c = input[pos++];
            switch (c)
            {
                // A backslash skips the next character, so an escaped comma or equals sign stays
                // inside the value. The backslash itself is kept, not unescaped.
                case '\\':
                    pos++;
                    break;
                case '=':
                {
                    var keyLen = pos - keyStart - 1;
                    // Keys are trimmed but values are not, so "CN=a, OU=b" gives (CN, "a") and
                    // (OU, "b").
                    key = input.Substring(keyStart, keyLen).Trim();
                    keyStart = pos;
                    break;
                }
                case ',':
                {
                    var valLen = pos - keyStart - 1;
                    var value = input.Substring(keyStart, valLen);
                    list.Add(new KeyValuePair<string, string>(key, value));
                    keyStart = pos;
                    break;
                }
            }
        }

        {
            // The text after the last comma becomes the final pair, so a name without commas still
            // yields one entry.
            var value = input.Substring(keyStart);
            list.Add(new KeyValuePair<string, string>(key, value));
        }

        return list;
    }
}
