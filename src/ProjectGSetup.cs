/*
 * Installs a launcher by unpacking the zip embedded as the manifest resource "payload.zip" into a
 * folder, then writing a Windows shell shortcut to SDGO-Launcher.exe through COM. Main either runs
 * one of several two-argument command-line modes that install without showing a window, or builds
 * a WinForms dialog whose drive list, folder box and destination label update one another through
 * event handlers. The Install button and --verify-parent-to pass the chosen path through
 * ResolveInstallFolder first, while the other modes use the path as given. Errors caught by Main,
 * the Install button and the shortcut step are written by LogError to one fixed file in the temp
 * folder.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

/// <summary>Project G Thailand GUI installer. It only installs the launcher; the launcher downloads the game.</summary>
class ProjectGSetup
{
    /// <summary>
    /// Keeps the full path if it already holds SDGO-Launcher.exe or if its last folder is named
    /// "Project G Thailand" or "ProjectGThailand" in any case, and otherwise appends "Project G
    /// Thailand". For example, "D:\Games" becomes "D:\Games\Project G Thailand". Calling it again
    /// on that result returns the same path, because the appended name matches the second test.
    /// </summary>
    static string ResolveInstallFolder(string selected)
    {
        // GetFullPath throws on empty or invalid text, and the folder TextChanged handler catches
        // this to show a prompt instead of a destination.
        string full = Path.GetFullPath(selected);
        // The trailing separator is trimmed so that GetFileName returns the last folder name
        // instead of an empty string.
        string name = Path.GetFileName(full.TrimEnd(Path.DirectorySeparatorChar));
        if (File.Exists(Path.Combine(full, "SDGO-Launcher.exe")) ||
            string.Equals(name, "Project G Thailand", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(name, "ProjectGThailand", StringComparison.OrdinalIgnoreCase)) return full;
        return Path.Combine(full, "Project G Thailand");
    }

    static void Extract(string target)
    {
        // The root ends with exactly one separator, so the prefix check below cannot accept a
        // sibling folder. For example, "C:\GamesX\a" does not start with "C:\Games\".
        string root = Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        Directory.CreateDirectory(root);
        // The root itself is rejected if it is a link (reparse point), before anything is written
        // into it.
        if ((File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0) throw new IOException("Choose a normal installation folder.");
        using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))
        using (var zip = new ZipArchive(s, ZipArchiveMode.Read))
            foreach (ZipArchiveEntry e in zip.Entries)
            {
                // Entry names use '/', which is converted here, and GetFullPath collapses "..", so
                // an entry such as "../x" resolves outside the root and fails the next check.
                string output = Path.GetFullPath(Path.Combine(root, e.FullName.Replace('/', Path.DirectorySeparatorChar)));
                if (!output.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new IOException("Invalid installer path.");
                string folder = Path.GetDirectoryName(output);
                // Walks up from the entry's folder until the path is shorter than the root without
                // its separator, so every existing directory from the root down to the file is
                // tested for being a link.
                for (string scan = folder; scan != null && scan.Length >= root.TrimEnd(Path.DirectorySeparatorChar).Length; scan = Path.GetDirectoryName(scan))
                    if (Directory.Exists(scan) && (File.GetAttributes(scan) & FileAttributes.ReparsePoint) != 0) throw new IOException("Linked folders cannot be used.");
                if (File.Exists(output) && (File.GetAttributes(output) & FileAttributes.ReparsePoint) != 0) throw new IOException("Linked files cannot be used.");
                Directory.CreateDirectory(folder);
                // An existing launcher-config.json is kept on reinstall, while every other file is
                // overwritten by File.Create.
                if (e.FullName.EndsWith("launcher-config.json") && File.Exists(output)) continue;
                using (Stream input = e.Open()) using (var file = File.Create(output)) input.CopyTo(file);
            }
    }

    /// <summary>
    /// Without shortcutPath, the shortcut goes to the desktop as "Project G Thailand.lnk". Its
    /// target and icon are the launcher executable in root, and root is also its working directory.
    /// </summary>
    static void Shortcut(string root, string shortcutPath = null)
    {
        string shortcut = shortcutPath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Project G Thailand.lnk");
        // Creates the shortcut's parent folder first, since Save does not create it.
        Directory.CreateDirectory(Path.GetDirectoryName(shortcut));
        // Creating the COM class produces a shell link instance; the cast asks it for the
        // IShellLinkW interface declared below.
        var link = (IShellLinkW)new ShellLinkObject();
        try
        {
            link.SetPath(Path.Combine(root, "SDGO-Launcher.exe")); link.SetWorkingDirectory(root);
            link.SetIconLocation(Path.Combine(root, "SDGO-Launcher.exe"), 0); link.SetDescription("Project G Thailand");
            ((System.Runtime.InteropServices.ComTypes.IPersistFile)link).Save(shortcut, true);
        }
        finally { Marshal.FinalReleaseComObject(link); }
    }

    /// <summary>
    /// Extraction errors go to the caller. A shortcut error is logged and returned as its base
    /// exception message, and null is returned on full success, so callers can treat a missing
    /// shortcut as a partial success.
    /// </summary>
    static string InstallFiles(string root, string shortcutPath = null)
    {
        Extract(root);
        try { Shortcut(root, shortcutPath); return null; }
        catch (Exception shortcutError) { LogError(shortcutError); return shortcutError.GetBaseException().Message; }
    }

    /// <summary>
    /// The WinForms dialogs and the COM shell link object are used from this thread, which
    /// therefore runs in a single-threaded apartment.
    /// </summary>
    [STAThread]
    static void Main(string[] args)
    {
        try
        {
            // Each mode requires exactly two arguments with an exact match on the first one.
            if (args.Length == 2 && args[0] == "--extract-to") { Extract(args[1]); return; }
            if (args.Length == 2 && args[0] == "--verify-parent-to") {
                string parentTarget = ResolveInstallFolder(args[1]);
                // These verification modes put the shortcut inside the install folder instead of
                // on the desktop.
                string parentResult = InstallFiles(parentTarget, Path.Combine(parentTarget, "Project G Thailand.lnk"));
                if (parentResult != null) throw new IOException(parentResult);
                return;
            }
            if (args.Length == 2 && args[0] == "--verify-install-to") {
                string result = InstallFiles(args[1], Path.Combine(args[1], "Project G Thailand.lnk"));
                if (result != null) throw new IOException(result);
                return;
            }
            // Puts the shortcut under a path named after the launcher executable. This mode
            // succeeds only when InstallFiles reports a shortcut error.
            if (args.Length == 2 && args[0] == "--verify-shortcut-failure") { string result = InstallFiles(args[1], Path.Combine(args[1], "SDGO-Launcher.exe", "shortcut.lnk")); if (result == null) throw new Exception("Expected shortcut failure"); return; }

            Application.EnableVisualStyles();
            Form form = new Form { Text = "Project G Thailand — Setup 2.0.9", ClientSize = new Size(720, 420), AutoScaleMode = AutoScaleMode.Dpi, FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false, StartPosition = FormStartPosition.CenterScreen, BackColor = Color.FromArgb(15,25,40), ForeColor = Color.White, Font = new Font("Segoe UI", 11) };
            form.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            var logo = new PictureBox { SizeMode=PictureBoxSizeMode.Zoom, Size=new Size(300,80), Location=new Point(26,0) };
            using (Stream ls = Assembly.GetExecutingAssembly().GetManifestResourceStream("project-g-logo.png")) using (Image logoImage = Image.FromStream(ls)) logo.Image = new Bitmap(logoImage);
            var hint = new Label { Text = "Install the launcher. Download the latest game from the launcher.", AutoSize = true, Location = new Point(28,83) };
            var driveLabel = new Label { Text = "เลือกไดรฟ์ / Install drive", AutoSize = true, Location = new Point(29,125) };
            var drive = new ComboBox { Name="InstallDrive", DropDownStyle=ComboBoxStyle.DropDownList, Location=new Point(270,121), Width=418 };
            // Skips drives that are not ready and CD-ROM drives. Errors from a single drive are
            // swallowed so they do not stop the list.
            foreach (DriveInfo d in DriveInfo.GetDrives()) try { if (d.IsReady && d.DriveType != DriveType.CDRom) drive.Items.Add(d.Name); } catch(IOException) { } catch(UnauthorizedAccessException) { }
            // Preselects the drive holding local application data. The SelectedIndexChanged
            // handler is not attached yet, so the folder box keeps its default from the next
            // lines.
            drive.SelectedItem = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
            var pathLabel = new Label { Text = "โฟลเดอร์ / Folder", AutoSize = true, Location = new Point(29,177) };
            var folder = new TextBox { Name="InstallFolder", Text=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ProjectGThailand"), Location=new Point(29,209), Width=540 };
            var destination = new Label { Name="InstallDestination", Text="", Location=new Point(29,258), Size=new Size(660,62), AutoEllipsis=true, ForeColor=Color.FromArgb(185,204,220) };
            folder.TextChanged += (s,e) => { try { destination.Text = "Install to: " + ResolveInstallFolder(folder.Text); } catch { destination.Text = "Choose an installation folder."; } };
            // Sets the preview once by hand, because TextChanged fires only on later edits.
            destination.Text = "Install to: " + ResolveInstallFolder(folder.Text);
            // Picking a drive sets the folder to "<drive>Games", which fires TextChanged. For
            // example, "E:\" gives the folder "E:\Games" and the preview "E:\Games\Project G
            // Thailand".
            drive.SelectedIndexChanged += (s,e) => { if (drive.SelectedItem != null) folder.Text = Path.Combine((string)drive.SelectedItem, "Games"); };
            var browse = new Button { Text="Browse…", Location=new Point(579,207), Size=new Size(110,34) };
            browse.Click += (s,e) => { using (FolderBrowserDialog dlg = new FolderBrowserDialog { SelectedPath = folder.Text }) if (dlg.ShowDialog() == DialogResult.OK) folder.Text = dlg.SelectedPath; };
            var go = new Button { Text="ติดตั้ง / Install && open launcher", Location=new Point(349,343), Size=new Size(340,48), BackColor=Color.FromArgb(232,206,156), ForeColor=Color.FromArgb(15,25,40), FlatStyle=FlatStyle.Flat };
            // The button is disabled during the install to block repeat clicks. A shortcut failure
            // only shows a notice and the launcher still starts, while any other failure is logged
            // and shown, then the button is re-enabled.
            go.Click += (s,e) => { try { go.Enabled=false; string root = ResolveInstallFolder(folder.Text); string installResult = InstallFiles(root); if (installResult != null) MessageBox.Show("Launcher installed. Desktop shortcut could not be created.\nOpen SDGO-Launcher.exe in:\n" + root + "\n\n" + installResult, "Project G Thailand", MessageBoxButtons.OK, MessageBoxIcon.Information); System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Path.Combine(root, "SDGO-Launcher.exe")) { WorkingDirectory=root, UseShellExecute=true }); form.Close(); } catch (Exception ex) { LogError(ex); MessageBox.Show(ex.GetBaseException().Message + "\n\nDetails: " + Path.Combine(Path.GetTempPath(), "ProjectG-Setup-error.txt"), "Installation error"); go.Enabled=true; } };
            // "--smoke-test" may appear anywhere in args. BeginInvoke defers Close until the Shown
            // handler has returned.
            if (Array.IndexOf(args, "--smoke-test") >= 0) form.Shown += (s,e)=>form.BeginInvoke(new Action(form.Close));
            // For each listed drive, checks both the resolved path and the preview text. It then
            // saves a screenshot to args[1] plus ".png" and a summary to args[1]. Any failure sets
            // exit code 1, and the form always closes.
            if (args.Length == 2 && args[0] == "--verify-drive-ui") form.Shown += (s,e)=>form.BeginInvoke(new Action(()=>{ try {
                if (drive.Items.Count == 0) throw new IOException("No available installation drives.");
                foreach (string chosenDrive in drive.Items) { drive.SelectedItem = chosenDrive; folder.Text = Path.Combine(chosenDrive, "Games"); string expected = Path.Combine(chosenDrive, "Games", "Project G Thailand"); if (ResolveInstallFolder(folder.Text) != expected || destination.Text != "Install to: " + expected) throw new Exception("Drive selection destination mismatch."); }
                using (Bitmap shot = new Bitmap(form.ClientSize.Width, form.ClientSize.Height)) { form.DrawToBitmap(shot, new Rectangle(Point.Empty, form.ClientSize)); shot.Save(args[1] + ".png"); } File.WriteAllText(args[1], "Drive picker, destination preview and game subfolder verified for " + drive.Items.Count + " drives.");
            } catch (Exception ex) { LogError(ex); Environment.ExitCode = 1; } finally { form.Close(); } })); form.Controls.AddRange(new Control[] { logo, hint, driveLabel, drive, pathLabel, folder, destination, browse, go });
            Application.Run(form);
        }
        catch (Exception ex) { LogError(ex); Environment.ExitCode = 1; if (args.Length == 0) MessageBox.Show(ex.GetBaseException().Message + "\n\nDetails: " + Path.Combine(Path.GetTempPath(), "ProjectG-Setup-error.txt"), "Installation error"); }
    }
    /// <summary>
    /// Overwrites the same file on each call, so only the latest error is kept. A failure to write
    /// is ignored so the original error still gets reported.
    /// </summary>
    static void LogError(Exception error) { try { File.WriteAllText(Path.Combine(Path.GetTempPath(), "ProjectG-Setup-error.txt"), error.ToString()); } catch {} }

    /// <summary>
    /// The Guid is the shell link class ID, which lets "new" create the COM object.
    /// </summary>
    [ComImport, Guid("00021401-0000-0000-C000-000000000046")] class ShellLinkObject {}
    /// <summary>
    /// Methods are called by their position in the interface table, so every method, including
    /// unused ones, must stay declared in this order.
    /// </summary>
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("000214F9-0000-0000-C000-000000000046")]
    interface IShellLinkW
    {
        void GetPath([Out,MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder path, int length, IntPtr data, uint flags);
        void GetIDList(out IntPtr list); void SetIDList(IntPtr list);
        void GetDescription([Out,MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder text, int length); void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string text);
        void GetWorkingDirectory([Out,MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder path, int length); void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string path);
        void GetArguments([Out,MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder args, int length); void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string args);
        void GetHotkey(out short key); void SetHotkey(short key); void GetShowCmd(out int command); void SetShowCmd(int command);
        void GetIconLocation([Out,MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder path, int length, out int index); void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string path, int index);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string path, uint reserved); void Resolve(IntPtr window, uint flags); void SetPath([MarshalAs(UnmanagedType.LPWStr)] string path);
    }
}
