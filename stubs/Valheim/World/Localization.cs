// Stands in for Valheim's Localization: "$token" words in a text replaced from a dictionary of the selected language.
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

public class Localization
{
    internal static Localization s_instance;

    public static Localization instance
    {
        get
        {
            if (s_instance == null) s_instance = new Localization();
            return s_instance;
        }
    }

    private static readonly Regex s_word = new Regex(@"\$([A-Za-z0-9_]+)", RegexOptions.Compiled);

    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();
    private string m_language = "English";

    public string GetSelectedLanguage() => m_language;

    /// <summary>Adds or replaces a word; the key is given without its '$'.</summary>
    public void AddWord(string key, string value) => m_translations[key.TrimStart('$')] = value;

    /// <summary>Replaces every $word with its translation ("[word]" when there is none), including $words inside translations.</summary>
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        string result = text;
        for (int depth = 0; depth < 4 && result.IndexOf('$') >= 0; depth++)
        {
            string next = s_word.Replace(result, m => m_translations.TryGetValue(m.Groups[1].Value, out var t) ? t : "[" + m.Groups[1].Value + "]");
            if (next == result) break;
            result = next;
        }
        return result;
    }

    /// <summary>Localizes the text, then puts each localized word in place of $1, $2, ...</summary>
    public string Localize(string text, params string[] words)
    {
        return Localize(InsertWords(text, words));
    }

    public static string InsertWords(string text, string[] words)
    {
        if (words == null) return text;
        var sb = new StringBuilder(text);
        for (int i = words.Length - 1; i >= 0; i--) sb.Replace("$" + (i + 1), words[i]);
        return sb.ToString();
    }

    /// <summary>The key ZInput binds to a button, by its name ("Space", "J").</summary>
    public string GetBoundKeyString(string bindingName, bool emptyStringOnMissing = false)
        => ZInput.instance.GetBoundKeyString(bindingName, emptyStringOnMissing);
}
