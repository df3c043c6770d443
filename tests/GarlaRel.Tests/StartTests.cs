/*
 * Runs the real entry point, the registry migration and the texts against the current user's
 * launcher registry key. The constructor saves the key's values, and Dispose deletes the key and
 * writes them back. The start test drives Main end to end in a FreshDomain, using a LoopbackCdn
 * and a timer that presses OK in the drive dialog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace GarlaRel.Tests;

/// <summary>The start, the registry and the texts share the launcher's registry key and the address settings.</summary>
[Collection("Machine state")]
public class StartTests : IDisposable
{
    private const string LegacyKeyPath = "LUXURY MTA";
    /// <summary>
    /// xUnit creates a new instance for each test, so every test restores its own snapshot.
    /// </summary>
    private readonly Dictionary<string, object> _savedValues = new Dictionary<string, object>();

    public StartTests()
    {
        using var key = LauncherRegistry.Open();
        foreach (var name in key?.GetValueNames() ?? new string[0])
            _savedValues[name] = key.GetValue(name);
    }

    public void Dispose()
    {
        // Deleting first removes values a test added. The key is recreated only if it held values,
        // so a key that was absent stays absent.
        Registry.CurrentUser.DeleteSubKeyTree(LauncherRegistry.KeyPath, false);
        if (_savedValues.Count == 0)
            return;
        using var key = LauncherRegistry.Create();
        foreach (var value in _savedValues)
            key.SetValue(value.Key, value.Value);
    }

    [Fact]
    public void StartCleansUpChoosesTheDriveAndDownloadsTheListedFiles()
    {
        // A fake leftover helper next to the assembly, which the start must delete.
        var leftover = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GarlaRel.update.exe");
        File.WriteAllText(leftover, "old helper");
        var name = "start-test-" + Guid.NewGuid().ToString("N") + ".txt";
        var content = Encoding.UTF8.GetBytes("a file the start downloads");
        using var server = new LoopbackCdn();
        server.Cdn.Files["game/" + name] = content;
        // The manifest lists only this one file, so Main makes exactly one download. The random
        // name keeps it from matching a file already in the game folder.
        server.Cdn.Files["api/files.json"] = Encoding.UTF8.GetBytes($"[{{\"key\":\"game/{name}\",\"size\":{content.Length}}}]");

        var exitCode = FreshDomain.Run(StartAndPressOk);

        string gameRoot;
        // The game folder is read back from the registry, where Main stored it. Because the file
        // lands on a real drive, it is deleted in finally.
        using (var key = LauncherRegistry.Open())
            gameRoot = (string)key.GetValue("gamePath");
        var downloaded = Path.Combine(gameRoot, name);
        try
        {
            Assert.Equal(0, exitCode);
            Assert.False(File.Exists(leftover));
            Assert.Equal("GarlaRel", Path.GetFileName(gameRoot));
            Assert.Equal(content, File.ReadAllBytes(downloaded));
        }
        finally
        {
            File.Delete(downloaded);
        }
    }

    private static object StartAndPressOk()
    {
        // A WinForms timer ticks on the thread whose message loop runs the modal dialog, so it can
        // find the dialog among the open forms once it appears.
        var timer = new Timer { Interval = 100 };
        timer.Tick += (_, __) =>
        {
            var dialog = Application.OpenForms.OfType<DriveSelectionDialog>().FirstOrDefault();
            if (dialog == null)
                return;
            // Stopping before the click keeps later ticks from pressing any other dialog.
            timer.Stop();
            ((Button)dialog.AcceptButton).PerformClick();
        };
        timer.Start();
        // ExecuteAssembly runs Main inside this fresh domain and returns its exit code boxed as an
        // int.
        return AppDomain.CurrentDomain.ExecuteAssembly(typeof(Program).Assembly.Location);
    }

    [Theory]
    [InlineData(null, "ru_RU")]
    [InlineData("en_US", "en_US")]
    public void MigrateOldKeyMovesTheLegacyValuesAndKeepsOrSetsTheLocale(string? currentLocale, string expectedLocale)
    {
        // Starts without a current key, so only the migration, plus the preset locale in the
        // second case, decides the result.
        Registry.CurrentUser.DeleteSubKeyTree(LauncherRegistry.KeyPath, false);
        using (var legacy = Registry.CurrentUser.CreateSubKey(LegacyKeyPath))
        {
            legacy.SetValue("gamePath", @"D:\GarlaRel");
            legacy.SetValue("launches", 7, RegistryValueKind.DWord);
            legacy.SetValue("language", "en");
        }
        if (currentLocale != null)
        {
            using var current = LauncherRegistry.Create();
            current.SetValue("locale", currentLocale);
        }

        // Expected result: gamePath and the DWORD count are copied, "language" is not carried
        // over, an existing locale is kept and a missing one becomes ru_RU, and the legacy key is
        // removed.
        LauncherRegistry.MigrateOldKey();

        using var key = LauncherRegistry.Open();
        Assert.Equal(@"D:\GarlaRel", key.GetValue("gamePath"));
        Assert.Equal(7, key.GetValue("launches"));
        Assert.Null(key.GetValue("language"));
        Assert.Equal(expectedLocale, key.GetValue("locale"));
        Assert.Null(Registry.CurrentUser.OpenSubKey(LegacyKeyPath));
    }

    [Theory]
    [InlineData("ru_RU", "Отмена")]
    [InlineData("en_US", "Cancel")]
    [InlineData("de_DE", "Отмена")]
    public void TextsFollowTheRegistryLocale(string locale, string cancelText)
    {
        // Written before the fresh domain starts, so Localization picks its table from this value.
        // "de_DE" has no table and gets the ru_RU texts.
        using (var key = LauncherRegistry.Create())
            key.SetValue("locale", locale);

        var texts = (string[])FreshDomain.Run(ReadTexts);

        // An unknown key comes back as itself in every locale.
        Assert.Equal(new[] { cancelText, "no_such_key" }, texts);
    }

    private static object ReadTexts() => new[] { Localization.Get("cancel"), Localization.Get("no_such_key") };
}
