using System.Globalization;
using System.Text;

namespace Serenity.Launcher.Infrastructure;

/// <summary>License keys as the user types or pastes them.</summary>
public static class LicenseKey
{
    /// <summary>
    /// Uppercase letters and digits, groups joined by single hyphens. Spaces and any kind of dash
    /// separate groups; anything else a paste brings along (quotes, dots, invisible characters) is dropped.
    /// </summary>
    public static string Normalize(string key)
    {
        var result = new StringBuilder(key.Length);
        var separated = false;
        foreach (var c in key)
        {
            if (char.IsLetterOrDigit(c))
            {
                if (separated && result.Length > 0) result.Append('-');
                result.Append(char.ToUpperInvariant(c));
                separated = false;
            }
            else if (char.IsWhiteSpace(c) || CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.DashPunctuation)
            {
                separated = true;
            }
        }

        return result.ToString();
    }
}
