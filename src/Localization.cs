/*
 * Returns user-facing texts by key from one of two built-in tables. The table is chosen once, on
 * first use, from the "locale" value under the launcher's registry key, and an unknown or missing
 * locale falls back to ru_RU.
 */
using System.Collections.Generic;

namespace GarlaRel;

/// <summary>Texts in the language named by the launcher registry's "locale" value (ru_RU by default).</summary>
internal static class Localization
{
    private const string DefaultLocale = "ru_RU";

    private static readonly Dictionary<string, Dictionary<string, string>> Texts = new()
    {
        [DefaultLocale] = new Dictionary<string, string>
        {
            ["drive_select_title"] = "Выбор диска",
            ["drive_select_description"] = "Выберите диск, на который будет установлена игра:",
            ["cancel"] = "Отмена",
            ["game_file_list_exception"] = "Не удалось получить список файлов игры."
        },
        ["en_US"] = new Dictionary<string, string>
        {
            ["drive_select_title"] = "Select drive",
            ["drive_select_description"] = "Choose the drive to install the game on:",
            ["cancel"] = "Cancel",
            ["game_file_list_exception"] = "Could not get the list of game files."
        }
    };

    /// <summary>
    /// Runs in the static initializer, so a locale change is seen only by a new AppDomain. A null
    /// locale becomes "", which matches no table, so a missing value and "de_DE" both give the
    /// ru_RU texts.
    /// </summary>
    private static readonly Dictionary<string, string> Current = Texts.TryGetValue(ReadLocale() ?? "", out var texts)
        ? texts
        : Texts[DefaultLocale];

    public static string Get(string key)
    {
        // A missing key returns the key itself instead of throwing; for example,
        // Get("no_such_key") yields "no_such_key".
        return Current.TryGetValue(key, out var text) ? text : key;
    }

    private static string ReadLocale()
    {
        // The null-conditional covers Open yielding no key. A value that is absent or not a string
        // reads as null.
        using (var key = LauncherRegistry.Open())
            return key?.GetValue("locale") as string;
    }
}
