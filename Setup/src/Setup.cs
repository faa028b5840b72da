/*
 * Shows a fixed confirmation dialog and, only on Install, unpacks the embedded desktop.zip
 * resource into a new GUID-named folder under LocalApplicationData. Each archive entry is checked
 * for bad path segments, symlink mode bits, cumulative size and containment before it is written.
 * After extraction the app's executable must be present; then a Start menu shortcut is made
 * through the WScript.Shell COM object and the app is started. Every failure from folder creation
 * onward falls into a single catch that reports an error and returns exit code 1.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

internal static class Setup
{
    [STAThread] static int Main()
    {
        Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
        using (Form form = new Form()) {
            form.Text = "Odyssey Home DVR Setup"; form.ClientSize = new Size(560, 260); form.FormBorderStyle = FormBorderStyle.FixedDialog;
            form.MaximizeBox = false; form.MinimizeBox = false; form.StartPosition = FormStartPosition.CenterScreen;
            form.AutoScaleMode = AutoScaleMode.Dpi; form.Font = new Font("Segoe UI", 10F); form.BackColor = SystemColors.Window;
            using (TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24), ColumnCount = 1 }) {
                root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); form.Controls.Add(root);
                root.Controls.Add(new Label { Text = "Odyssey Home DVR", Font = new Font("Segoe UI", 20F, FontStyle.Bold), AutoSize = true }, 0, 0);
                root.Controls.Add(new Label { Text = "Unsigned beta - install for " + Environment.UserName, AutoSize = true, MaximumSize = new Size(500, 0), Margin = new Padding(0, 16, 0, 8) }, 0, 1);
                root.Controls.Add(new Label { Text = "The server stays stopped until you finish setup and choose Start DVR.", AutoSize = true, MaximumSize = new Size(500, 0) }, 0, 2);
                using (FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.RightToLeft }) {
                    Button cancel = new Button { Text = "Cancel", AutoSize = true, Padding = new Padding(12, 6, 12, 6) };
                    Button install = new Button { Text = "Install", AutoSize = true, Padding = new Padding(12, 6, 12, 6) };
                    actions.Controls.Add(cancel); actions.Controls.Add(install);
                    root.Controls.Add(actions, 0, 3); cancel.DialogResult = DialogResult.Cancel; install.DialogResult = DialogResult.OK; form.AcceptButton = install; form.CancelButton = cancel;
                    // Any result other than OK, including Esc or closing the window, exits with 0
                    // before the disk is touched.
                    if (form.ShowDialog() != DialogResult.OK) return 0;
                }
            }
        }
        // A fresh 32-hex-digit GUID per run puts each install beside earlier versions rather than
        // into them.
        string target = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OdysseyHomeDVRDesktop", "versions", Guid.NewGuid().ToString("N"));
        try {
            // Walks from the target's parent up to the root, where GetDirectoryName yields null.
            // Any existing ancestor that is a reparse point, such as a junction or symlink, aborts
            // the install.
            for (string directory = Path.GetDirectoryName(target); !string.IsNullOrEmpty(directory); directory = Path.GetDirectoryName(directory)) if (Directory.Exists(directory) && (File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) throw new IOException();
            Directory.CreateDirectory(target);
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("desktop.zip")) using (ZipArchive archive = new ZipArchive(stream)) {
                long total = 0; foreach (ZipArchiveEntry entry in archive.Entries) {
                    string[] parts = entry.FullName.Replace('\\', '/').TrimEnd('/').Split('/');
                    // Rejects empty, "." or ".." segments, names ending in a space or dot, and
                    // invalid filename characters. It also rejects entries whose Unix mode, held
                    // in the high 16 bits of ExternalAttributes, has the symlink file type 0xA000.
                    if (parts.Any(part => string.IsNullOrEmpty(part) || part == "." || part == ".." || part.EndsWith(" ") || part.EndsWith(".") || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) || ((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000) throw new IOException();
                    // Sums the declared uncompressed sizes against a 2 GiB cap (2L << 30). The
                    // checked addition turns an overflow into an exception, which the catch below
                    // handles.
                    total = checked(total + entry.Length); if (total > 2L << 30) throw new IOException();
                    // Compares against target plus a separator, ignoring case, so that a sibling
                    // such as target + "x" does not pass.
                    string destination = Path.GetFullPath(Path.Combine(target, Path.Combine(parts))); if (!destination.StartsWith(target + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException();
                    // A trailing "/" marks a directory entry. CreateNew throws if the file already
                    // exists, so a duplicate entry name aborts the install.
                    if (entry.FullName.EndsWith("/")) Directory.CreateDirectory(destination); else { Directory.CreateDirectory(Path.GetDirectoryName(destination)); using (Stream input = entry.Open()) using (FileStream output = new FileStream(destination, FileMode.CreateNew)) input.CopyTo(output); }
                }
            }
            // The executable must sit at the archive root.
            string exe = Path.Combine(target, "OdysseyHomeDVR.exe"); if (!File.Exists(exe)) throw new IOException();
            // The first 8 GUID characters give each version its own Start menu entry.
            string link = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Odyssey Home DVR QA " + Path.GetFileName(target).Substring(0, 8) + ".lnk");
            object shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
            object shortcut = shell.GetType().InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { link });
            shortcut.GetType().InvokeMember("TargetPath", BindingFlags.SetProperty, null, shortcut, new object[] { exe });
            shortcut.GetType().InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, shortcut, new object[] { target });
            shortcut.GetType().InvokeMember("Save", BindingFlags.InvokeMethod, null, shortcut, null);
            // Starts the executable directly without waiting for it, and setup then exits.
            ProcessStartInfo info = new ProcessStartInfo(exe); info.UseShellExecute = false; Process.Start(info);
            MessageBox.Show("Desktop installed. Use its settings window to install the bundled server. This unsigned QA installer does not configure HTTPS, accounts, startup tasks or firewall rules.", "Odyssey Home DVR");
            return 0;
        } catch {
            // Files already extracted stay in the new folder, and earlier version folders are
            // never touched.
            MessageBox.Show("Installation did not complete. No existing server or recordings were removed.", "Odyssey Home DVR Setup", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }
}
