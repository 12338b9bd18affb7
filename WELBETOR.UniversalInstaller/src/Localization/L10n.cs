using System.Globalization; using System.Resources;
namespace WELBETOR.UniversalInstaller.Localization;
/// <summary>Runtime language of the tool (Strings resources). The override "en" selects English. Any other value, including none, selects German.</summary>
public static class L10n
{
    private static readonly ResourceManager Res = new("WELBETOR.UniversalInstaller.Properties.Strings", typeof(L10n).Assembly);

    /// <param name="overrideCode">"de", "en" or null/empty.</param>
    public static void ApplyLanguage(string? overrideCode)
    {
        // Unknown codes fall through to German, and matching ignores case, so "EN" also selects
        // English.
        var culture = (overrideCode ?? "").ToLowerInvariant() switch
        {
            "en" => new CultureInfo("en-US"),
            "de" => new CultureInfo("de-DE"),
            _ => new CultureInfo("de-DE")
        };
        // Both cultures are set so that resource lookup and number or date formatting use the same
        // language.
        CultureInfo.CurrentUICulture = culture;
        CultureInfo.CurrentCulture = culture;
    }

    /// <summary>
    /// A missing resource yields the key itself, so the interface shows the key rather than null.
    /// TryGet lets callers tell the two cases apart.
    /// </summary>
    public static string Get(string key) => Res.GetString(key, CultureInfo.CurrentUICulture) ?? key;
    public static string? TryGet(string key) => Res.GetString(key, CultureInfo.CurrentUICulture);
    public static string Format(string key, params object?[] args) => string.Format(CultureInfo.CurrentCulture, Get(key), args);
}
