/*
 * Checks that the drive selection dialog preselects the drive of a given game path, and that its
 * accept button closes it with OK and reports that drive. The test needs at least one ready fixed
 * drive.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace GarlaRel.Tests;

public class DriveSelectionDialogTests
{
    [Fact]
    public void PreselectsTheDriveOfTheGamePathAndOkReturnsIt()
    {
        var drives = DriveInfo.GetDrives()
            .Where(d => d.DriveType == DriveType.Fixed && d.IsReady)
            .Select(d => d.RootDirectory.FullName)
            .ToList();
        // Last picks a drive other than the first when there are several, so a default selection
        // of index 0 cannot pass by chance.
        var drive = drives.Last(d => Path.GetPathRoot(d) == d);

        using var dialog = new DriveSelectionDialog(Path.Combine(drive, "GarlaRel"));
        Assert.Equal(drives.IndexOf(drive), dialog.Controls.OfType<ListBox>().Single().SelectedIndex);

        // Clicking from Shown lets the modal ShowDialog return without a user.
        dialog.Shown += (_, __) => ((Button)dialog.AcceptButton).PerformClick();
        Assert.Equal(DialogResult.OK, dialog.ShowDialog());
        Assert.Equal(drive, dialog.SelectedDrive);
    }
}
