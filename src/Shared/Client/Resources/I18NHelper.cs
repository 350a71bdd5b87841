/*
 * Looks up text by key for a process-wide current language, falling back first to English and then
 * to the key itself. Only an English table exists, so SetLanguageFromLocale ends at "en" for every
 * locale. For example, "de-DE" yields "de", which has no table, so "en" is kept.
 */
using System.Globalization;

namespace Shared.Client.Resources;

public static class I18NHelper
{
    private const string DefaultLanguage = "en";

    private static readonly Dictionary<string, Dictionary<string, string>> Texts = new()
    {
        [DefaultLanguage] = new Dictionary<string, string>
        {
            ["Exception.ConnectionFail"] = "The connection could not be established.",
            ["Exception.InvalidCert"] = "The certificate is invalid.",
            ["Warning.SignOutAfterIdle"] = "You have been signed out because the device was idle for too long."
        }
    };

    private static string _language = DefaultLanguage;

    /// <summary>
    /// Texts[_language] cannot throw, because _language only ever holds a key of Texts. An unknown
    /// key such as "Warning.Unknown" is returned unchanged.
    /// </summary>
    public static string Localize(string key)
    {
        if (Texts[_language].TryGetValue(key, out var text) || Texts[DefaultLanguage].TryGetValue(key, out text))
        {
            return text;
        }

        return key;
    }

    public static void SetLanguageFromLocale(string locale)
    {
        string language;
        try
        {
            language = CultureInfo.GetCultureInfo(locale ?? DefaultLanguage).TwoLetterISOLanguageName;
        }
        catch (CultureNotFoundException)
        {
            language = DefaultLanguage;
        }

        _language = Texts.ContainsKey(language) ? language : DefaultLanguage;
    }
}
