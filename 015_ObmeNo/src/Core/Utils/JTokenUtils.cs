using Newtonsoft.Json.Linq;

namespace ObmeNo.Core.Utils;

public static class JTokenUtils
{
    /// <summary>
    /// Reads utilitiesData into structures for easier processing.
    /// Returns a dictionary of collections of <see cref="JToken"/> (utilities).
    /// </summary>
    public static Dictionary<string, List<JToken>> GetDictionary(JToken data, params string[] paths)
    {
        Dictionary<string, List<JToken>> result = new Dictionary<string, List<JToken>>();

        // Records that build the same key share one list, in input order; the key concatenates the
        // value at each path, so paths "a","b" on {a:"1",b:"2"} give "12".
        foreach (JToken element in data)
        {
            if (result.ContainsKey(GetKey(element, paths)))
                result[GetKey(element, paths)].Add(element);
            else
                result.Add(GetKey(element, paths), [element]);
        }

        return result;
    }

    public static string GetKey(JToken data, string[] paths)
    {
        // A missing path adds nothing, so a record missing every path keys on the empty string;
        // different splits can also collide, e.g. "1"+"23" and "12"+"3".
        return paths.Aggregate(string.Empty,
            (current, path) => current + data.Value<string>(path));
    }
}
