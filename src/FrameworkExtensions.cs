using System.IO.Compression;

namespace LauncherSlim;

/// <summary>
/// Members that LauncherForm calls and net48 lacks: TextBox.PlaceholderText and the overwriting
/// ZipFile.ExtractToDirectory overload.
/// </summary>
public static class FrameworkExtensions
{
    extension(TextBox box)
    {
        // A grey label inside the box shows the hint while the box is empty.
        public string PlaceholderText
        {
            set
            {
                var hint = new Label { Text = value, ForeColor = Color.Gray, BackColor = box.BackColor, AutoSize = true, Location = new Point(1, 1), Cursor = Cursors.IBeam, Visible = box.TextLength == 0 };
                hint.Click += (_, _) => box.Focus();
                box.TextChanged += (_, _) => hint.Visible = box.TextLength == 0;
                box.Controls.Add(hint);
            }
        }
    }

    extension(ZipFile)
    {
        public static void ExtractToDirectory(string sourceArchiveFileName, string destinationDirectoryName, bool overwriteFiles)
        {
            using var archive = ZipFile.OpenRead(sourceArchiveFileName);
            foreach (var entry in archive.Entries)
            {
                string path = Path.Combine(destinationDirectoryName, entry.FullName);
                if (entry.Name.Length == 0) { Directory.CreateDirectory(path); continue; }
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                entry.ExtractToFile(path, overwriteFiles);
            }
        }
    }
}
