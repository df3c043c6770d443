/*
 * A fixed-size modal dialog that lists the ready fixed drives and lets the user pick one by
 * double-click or OK, after which SelectedDrive holds the chosen root directory and the dialog
 * result is OK. The constructor builds the controls, fills the list, and preselects the drive
 * whose root matches the root of the optional current path. If nothing matches, the first entry is
 * selected. Cancel closes with DialogResult.Cancel and leaves SelectedDrive null.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Linq;

namespace GarlaRel;

internal sealed class DriveSelectionDialog : Form
{
    private readonly ListBox _drives;

    public string SelectedDrive { get; private set; }

    public DriveSelectionDialog(string currentPath = null)
    {
        Text = Localization.Get("drive_select_title");
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        ClientSize = new System.Drawing.Size(380, 245);
        Font = new System.Drawing.Font("Segoe UI", 9f);

        var prompt = new Label
        {
            AutoSize = true,
            Left = 12,
            Top = 12,
            Text = Localization.Get("drive_select_description")
        };

        _drives = new ListBox
        {
            Left = 12,
            Top = 38,
            Width = 356,
            Height = 145,
            IntegralHeight = false
        };
        _drives.DoubleClick += (_, __) => AcceptSelection();

        // OK uses DialogResult.None, so pressing it does not close the dialog by itself;
        // AcceptSelection closes it only when an item is selected.
        var ok = new Button
        {
            Text = "OK",
            Left = 212,
            Top = 198,
            Width = 75,
            DialogResult = DialogResult.None
        };
        ok.Click += (_, __) => AcceptSelection();

        var cancel = new Button
        {
            Text = Localization.Get("cancel"),
            Left = 293,
            Top = 198,
            Width = 75,
            DialogResult = DialogResult.Cancel
        };

        Controls.Add(prompt);
        Controls.Add(_drives);
        Controls.Add(ok);
        Controls.Add(cancel);
        AcceptButton = ok;
        CancelButton = cancel;

        string currentRoot = null;
        // Path.GetPathRoot can throw on a malformed path. Any failure leaves currentRoot null, so
        // no drive matches and the first one is preselected.
        try
        {
            currentRoot = string.IsNullOrWhiteSpace(currentPath) ? null : Path.GetPathRoot(currentPath);
        }
        catch { }

        // Removable, network and optical drives are skipped, and only drives that are ready are
        // kept. VolumeLabel is read below only for these ready drives.
        var drives = DriveInfo.GetDrives()
            .Where(d => d.DriveType == DriveType.Fixed && d.IsReady)
            .ToArray();

        foreach (var drive in drives)
        {
            // Example: a drive labelled "Data" at D:\ shows as "Data (D:)", while an unlabelled
            // drive shows its bare name, such as "C:\".
            var label = string.IsNullOrWhiteSpace(drive.VolumeLabel)
                ? drive.Name
                : $"{drive.VolumeLabel} ({drive.Name.TrimEnd('\\')})";
            _drives.Items.Add(new DriveItem(label, drive.RootDirectory.FullName));
        }

        if (_drives.Items.Count > 0)
        {
            var selectedIndex = 0;
            for (var i = 0; i < _drives.Items.Count; i++)
            {
                var item = (DriveItem)_drives.Items[i];
                // The comparison ignores case, so a current path of "c:\games" has root "c:\" and
                // still selects the entry whose path is "C:\".
                if (string.Equals(item.Path, currentRoot, StringComparison.OrdinalIgnoreCase))
                {
                    selectedIndex = i;
                    break;
                }
            }

            _drives.SelectedIndex = selectedIndex;
        }
    }

    private void AcceptSelection()
    {
        // Does nothing when no item is selected, such as when the list is empty.
        if (!(_drives.SelectedItem is DriveItem item)) return;

        SelectedDrive = item.Path;
        DialogResult = DialogResult.OK;
        Close();
    }

    private sealed class DriveItem
    {
        public DriveItem(string text, string path)
        {
            Text = text;
            Path = path;
        }

        public string Text { get; }
        public string Path { get; }

        /// <summary>
        /// The ListBox displays items through ToString, so the user sees the label while Path is
        /// kept for SelectedDrive.
        /// </summary>
        public override string ToString() => Text;
    }
}
