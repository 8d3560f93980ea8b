/*
 * Extend copies every property of one JObject into another and overwrites keys that share a name.
 * ToSnakeCase lowercases each ASCII capital and puts an underscore before it.
 */
using Newtonsoft.Json.Linq;





namespace APIConnector { 
public static class JTokenUtils
{
    public static void Extend(this JObject thiz, JObject t)
    {
        foreach (var kv in t)
        {
            thiz[kv.Key] = kv.Value;
        }
    }

    public static string ToSnakeCase(this string thiz)
    {
        string ret = "";
        foreach (char c in thiz)
        {
            if (c >= 'A' && c <= 'Z')
            {
                // For example, "minVersion" gives "min_version", and a leading capital gives a
                // leading underscore, so "Id" gives "_id".
                ret += "_" + (char)(c - 'A' + 'a');
            }
            else
            {
                ret += c + "";
            }
        }
        return ret;
    }
}
}
