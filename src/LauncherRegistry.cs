/*
 * Wraps the per-user registry key that holds launcher settings and moves values over from an older
 * key. MigrateOldKey copies every old value except "language", keeping each value's kind. It then
 * removes any "language" value from the new key, sets "locale" to "ru_RU" when absent, and deletes
 * the old key tree.
 */
using Microsoft.Win32;

namespace GarlaRel;

/// <summary>Launcher settings stored at HKEY_CURRENT_USER\SOFTWARE\Luxury Launcher (language omitted).</summary>
public static class LauncherRegistry
{
    public const string KeyPath = @"SOFTWARE\Luxury Launcher";

    private const string OldKeyPath = "LUXURY MTA";

    /// <summary>
    /// Open returns null when the key does not exist, whereas Create opens or creates it for
    /// writing.
    /// </summary>
    public static RegistryKey Open()
    {
        return Registry.CurrentUser.OpenSubKey(KeyPath);
    }

    public static RegistryKey Create()
    {
        return Registry.CurrentUser.CreateSubKey(KeyPath);
    }

    /// <summary>Copy values from legacy LUXURY MTA key and remove it once.</summary>
    public static void MigrateOldKey()
    {
        using (var old = Registry.CurrentUser.OpenSubKey(OldKeyPath))
        {
            using (var fresh = Create())
            {
                if (old != null && fresh != null)
                {
                    foreach (string name in old.GetValueNames())
                    {
                        if (name == "language")
                            continue;
                        fresh.SetValue(name, old.GetValue(name), old.GetValueKind(name));
                    }
                }

                fresh?.DeleteValue("language", false);
                if (fresh?.GetValue("locale") == null)
                    fresh?.SetValue("locale", "ru_RU", RegistryValueKind.String);
            }
        }

        // Failures are ignored, and the false argument keeps a missing old key from throwing.
        try
        {
            Registry.CurrentUser.DeleteSubKeyTree(OldKeyPath, false);
        }
        catch { }
    }
}
