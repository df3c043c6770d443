/*
 * Tests when the launcher decides to update, by serving a copy of its own executable from
 * LoopbackCdn, and which command lines put it in update-helper mode. The updater calls run in a
 * FreshDomain so they read the server's address. The "Machine state" collection keeps these tests
 * from running in parallel with StartTests.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace GarlaRel.Tests;

[Collection("Machine state")]
public class LauncherSelfUpdaterTests
{
    [Theory]
    [InlineData("same", false)]
    [InlineData("longer", true)]
    [InlineData("changed", true)]
    public void NeedsUpdateWhenTheServedBuildDiffersFromTheRunningOne(string served, bool expected)
    {
        using var server = new LoopbackCdn();
        // The served copy is identical, one byte longer, or has its last byte flipped. The flipped
        // copy shows that a build of the same length but different content still counts as an
        // update.
        var build = File.ReadAllBytes((string)FreshDomain.Run(CurrentExePath));
        if (served == "longer")
            build = build.Concat(new byte[] { 0 }).ToArray();
        else if (served == "changed")
            build[build.Length - 1] ^= 0xFF;
        server.Cdn.Files[LauncherSelfUpdater.LauncherObjectKey] = build;

        Assert.Equal(expected, (bool)FreshDomain.Run(NeedsUpdate));
    }

    private static object CurrentExePath() => LauncherSelfUpdater.GetCurrentExePath();

    private static object NeedsUpdate() => LauncherSelfUpdater.NeedsUpdateAsync().GetAwaiter().GetResult();

    [Theory]
    [InlineData(new string[0], false)]
    [InlineData(new[] { "--apply-updates", "1", "x" }, false)]
    [InlineData(new[] { "--apply-update", "1" }, false)]
    [InlineData(new[] { "--apply-update", "not-a-pid", "x" }, true)]
    public void UpdateHelperModeTakesOnlyItsOwnArguments(string[] args, bool expected)
    {
        // Only the exact "--apply-update" switch followed by two more arguments enters helper
        // mode, and it returns true even when the pid does not parse.
        Assert.Equal(expected, LauncherSelfUpdater.TryRunUpdateHelper(args));
    }
}
