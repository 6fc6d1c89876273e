using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// The game's strings, from Resources/Strings/en.json. A key with no string reads as itself.
/// </summary>
public static class L10n
{
    private static Dictionary<string, string> _strings;

    private static Dictionary<string, string> Strings =>
        _strings ??= JsonConvert.DeserializeObject<Dictionary<string, string>>(Resources.Load<TextAsset>("Strings/en").text);

    public static string Get(string key)
    {
        return Strings.TryGetValue(key, out var text) ? text : key;
    }

    /// <summary>The string with its {0}, {1}… placeholders filled in.</summary>
    public static string Get(string key, params object[] args)
    {
        return string.Format(Get(key), args);
    }
}
