/*
 * Runs a per-user Windows tray and settings window that drives a locally installed DVR by
 * launching Node scripts and showing their JSON results. Main keeps one instance per user account
 * and then runs the form. The form stores the installation folder and Node path in the current
 * user's registry. Every button, and every tray item except Settings and Quit, goes through
 * Perform. Perform validates and saves settings, asks for confirmation, starts one child process
 * with a filtered environment, and maps the returned "code" to a status message. Perform then may
 * open a folder or an HTTPS dashboard. The busy flag makes these runs one at a time and blocks
 * quitting while one is active.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

internal sealed class DesktopApp : Form {
    /// <summary>
    /// busy is true while Perform runs a child process or the setup dialog. quitting is set only by
    /// the tray Quit item, so FormClosing can tell a real exit from the window's close box, which
    /// only hides the form.
    /// </summary>
    bool busy, quitting;
    const string PreferenceKey = @"Software\SeltaRel\HomeDVRDesktop";
    [STAThread]
    static int Main(string[] args) {
        // The self-test exits with 1 if any check fails, and with 0 otherwise. The first check
        // expects a trailing backslash to be doubled before the closing quote. The other checks
        // expect a relative path and a path with a newline to be rejected.
        if (args.Length == 1 && args[0] == "--self-test") {
            if (Quote(@"C:\with space\") != "\"C:\\with space\\\\\"" || ValidPath("relative") || ValidPath("C:\\bad\npath")) return 1;
            return 0;
        }
        var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
        // The mutex name includes the user's SID under the Local namespace, so each account in
        // each session gets its own single instance.
        using (var singleDesktopInstance = new System.Threading.Mutex(false, "Local\\OdysseyHomeDVRDesktop-" + identity.User.Value)) {
            bool owned;
            // WaitOne(0) does not block. An abandoned mutex means the previous owner exited
            // without releasing it, and it is then held by this process.
            try { owned = singleDesktopInstance.WaitOne(0); }
            catch (System.Threading.AbandonedMutexException) { owned = true; }
            // A second instance exits silently with code 0 and shows no window.
            if (!owned) return 0;
            try { Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); Application.Run(new DesktopApp()); }
            finally { singleDesktopInstance.ReleaseMutex(); }
        }
        return 0;
    }
    /// <summary>
    /// Accepts only a drive-letter path such as C:\ or C:/, with at least three characters. It
    /// rejects UNC paths, double quotes and control characters including DEL (127). Null or empty
    /// input returns false.
    /// </summary>
    internal static bool ValidPath(string value) {
        return !string.IsNullOrEmpty(value) && value.Length >= 3 && char.IsLetter(value[0]) && value[1] == ':' && (value[2] == '\\' || value[2] == '/') && Path.IsPathRooted(value) && !value.StartsWith(@"\\") && value.IndexOf('"') < 0 && !value.Any(c => c < ' ' || c == 127);
    }
    /// <summary>
    /// Quotes one argument using the Windows command-line backslash rules. A run of backslashes is
    /// written as-is before an ordinary character. Before a double quote the run is doubled plus
    /// one. At the end it is doubled, so the closing quote stays a real quote. Example: a\"b gives
    /// "a\\\"b", and C:\dir\ gives "C:\dir\\".
    /// </summary>
    internal static string Quote(string value) {
        var result = new StringBuilder("\"");
        // Counts pending backslashes so they can be emitted once the following character is known.
        var backslashes = 0;
        foreach (var current in value) {
            if (current == '\\') backslashes++;
            else if (current == '"') { result.Append('\\', backslashes * 2 + 1); result.Append(current); backslashes = 0; }
            else { result.Append('\\', backslashes); backslashes = 0; result.Append(current); }
        }
        result.Append('\\', backslashes * 2);
        return result.Append('"').ToString();
    }
    readonly NotifyIcon tray = new NotifyIcon();
    readonly TextBox home = new TextBox(), node = new TextBox(), storage = new TextBox(), origin = new TextBox(), retention = new TextBox { Text = "30" };
    readonly Label status = new Label();
    /// <summary>
    /// controls holds the form's inputs and buttons, and actions holds tray menu entries. Perform
    /// disables both lists while it works.
    /// </summary>
    readonly List<Control> controls = new List<Control>();
    readonly List<ToolStripItem> actions = new List<ToolStripItem>();
    DesktopApp() {
        Text = "Odyssey Home DVR"; ClientSize = new Size(760, 700); MinimumSize = new Size(640, 640); AutoScaleMode = AutoScaleMode.Dpi; Font = new Font("Segoe UI", 10F); BackColor = SystemColors.Window;
        // The grid has two columns: fields and labels stretch in column 0, and Choose... buttons
        // size to fit in column 1. Rows 0–11 are filled in pairs below.
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(20), ColumnCount = 2, RowCount = 12 }; layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize)); Controls.Add(layout);
        var ownerActions = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Padding = new Padding(20, 12, 20, 12), BackColor = SystemColors.Window };
        // Each pair is a button caption and the action ID passed to Perform. The caption also
        // serves as the key for DVRText.
        foreach (var action in new string[][] { new[] { "Dashboard", "overview" }, new[] { "Recordings", "recordings" }, new[] { "Sharing", "shares" }, new[] { "Start DVR", "start" }, new[] { "Stop DVR", "stop" } }) {
            // Copied into a loop-local so each click handler captures its own ID.
            var actionID = action[1];
            var button = DVRText.Bind(new Button { AutoSize = true, Padding = new Padding(10, 6, 10, 6), Margin = new Padding(0, 0, 10, 8) }, action[0]);
            button.Click += async (s, e) => await Perform(actionID);
            ownerActions.Controls.Add(button);
            controls.Add(button);
        }
        Controls.Add(ownerActions);

        // These defaults stand unless the registry has saved values. Registry read failures are
        // ignored, and the defaults remain.
        home.Text = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\OdysseyHomeDVR";
        node.Text = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\nodejs\node.exe";
        try {
            using (var key = Registry.CurrentUser.OpenSubKey(PreferenceKey)) {
                if (key != null) { home.Text = key.GetValue("Home", home.Text) as string; node.Text = key.GetValue("Node", node.Text) as string; }
            }
        } catch { }
        var bundledNode = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"resources\bundle\runtime\bin\node.exe");
        // Before any installation exists (no installation.json in the folder), the Node runtime
        // shipped beside the executable is preferred when present.
        if (!System.IO.File.Exists(Path.Combine(home.Text, "installation.json")) && System.IO.File.Exists(bundledNode)) node.Text = bundledNode;
        // Storage is derived from the installation folder only once, at startup. Later edits to
        // the folder field do not update it.
        storage.Text = Path.Combine(home.Text, "data");
        AddPath(layout, 0, "Installation folder", home, true);
        AddPath(layout, 2, "Node executable", node, false);
        AddPath(layout, 4, "Recording storage (first install)", storage, true);
        layout.Controls.Add(DVRText.Bind(new Label { AutoSize = true, MaximumSize = new Size(600, 0) }, "Trusted HTTPS origin (existing TLS proxy)"), 0, 6); origin.Dock = DockStyle.Fill; layout.Controls.Add(origin, 0, 7); layout.SetColumnSpan(origin, 2); controls.Add(origin);
        layout.Controls.Add(DVRText.Bind(new Label { AutoSize = true, MaximumSize = new Size(600, 0) }, "Retention days (first install)"), 0, 8); retention.Dock = DockStyle.Fill; layout.Controls.Add(retention, 0, 9); controls.Add(retention);
        // This local panel shadows the actions field. That is why the tray loop below writes
        // this.actions explicitly.
        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true };
        foreach (var action in new string[][] { new[] { "Install DVR", "install" }, new[] { "TLS / Account", "setup" }, new[] { "Save", "save" }, new[] { "Configuration Folder", "configuration" }, new[] { "Refresh Status", "status" } }) {
            var actionID = action[1];
            var button = DVRText.Bind(new Button { AutoSize = true }, action[0]); button.Click += async (s, e) => await Perform(actionID); actions.Controls.Add(button); controls.Add(button);
        }
        layout.Controls.Add(actions, 0, 10); layout.SetColumnSpan(actions, 2);
        status.Text = DVRText.Get("Service status unknown"); status.Dock = DockStyle.Fill; status.AutoSize = true; status.MaximumSize = new Size(650, 0); layout.Controls.Add(status, 0, 11); layout.SetColumnSpan(status, 2);
        var menu = new ContextMenuStrip();
        // The tray menu has further entries beyond the window buttons, including check, upgrade
        // and repair. Upgrade and repair are the maintenance actions handled separately in
        // Perform.
        foreach (var action in new string[][] { new[] { "Dashboard", "overview" }, new[] { "Recordings", "recordings" }, new[] { "Shared Links", "shares" }, new[] { "Start DVR", "start" }, new[] { "Stop DVR...", "stop" }, new[] { "Check Configuration", "check" }, new[] { "Refresh Status", "status" }, new[] { "Update DVR...", "upgrade" }, new[] { "Repair Interrupted Update...", "repair" } }) {
            var current = DVRText.Bind(menu.Items.Add(action[0]), action[0]);
            string actionID = action[1];
            current.Click += async (s, e) => await Perform(actionID);
            this.actions.Add(current);
        }
        menu.Items.Add(new ToolStripSeparator()); DVRText.Bind(menu.Items.Add("Settings...", (Image)null, (s, e) => Reveal()), "Settings...");
        // While busy, Quit only shows the window, where FormClosing's busy message would explain
        // the wait. Otherwise quitting lets the close go through.
        DVRText.Bind(menu.Items.Add("Quit Desktop App", (Image)null, (s, e) => { if (busy) { Reveal(); } else { quitting = true; Close(); } }), "Quit Desktop App");
        var language = DVRText.Bind(new ToolStripMenuItem(), "Language");
        // Language changes are ignored while busy. After a choice, only the tray menu items are
        // re-applied.
        DVRText.Bind(language.DropDownItems.Add("Automatic"), "Automatic").Click += (s, e) => {
            if (busy) return;
            DVRText.Choose("Automatic"); DVRText.Apply(menu.Items);
        };
        foreach (var candidate in DVRText.Languages) {
            var selectedLanguage = candidate.locale;
            string native;
            // If the locale is not a known culture, the entry's own language name is used as the
            // label.
            try { native = CultureInfo.GetCultureInfo(selectedLanguage).NativeName; } catch { native = candidate.language; }
            language.DropDownItems.Add(native).Click += (s, e) => { if (busy) return; DVRText.Choose(selectedLanguage); DVRText.Apply(menu.Items); };
        }
        menu.Items.Add(language); this.actions.Add(language);
        DVRText.Apply(this);
        tray.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Application; tray.Text = "Odyssey Home DVR"; tray.ContextMenuStrip = menu; tray.Visible = true; tray.DoubleClick += (s, e) => Reveal();
        // While busy, closing is refused with a message. A user close otherwise hides the form to
        // the tray. Other reasons, such as a system shutdown, or a close after Quit, proceed.
        FormClosing += (s, e) => { if (busy) { e.Cancel = true; status.Text = DVRText.Get("Wait for the current action before quitting."); } else if (!quitting && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); } };
    }
    /// <summary>
    /// Places the label at row and the field at row+1, with a Choose... button beside it. The
    /// folder flag picks a folder dialog or a node.exe file dialog.
    /// </summary>
    void AddPath(TableLayoutPanel layout, int row, string title, TextBox field, bool folder) {
        layout.Controls.Add(DVRText.Bind(new Label { AutoSize = true, MaximumSize = new Size(600, 0) }, title), 0, row);
        field.Dock = DockStyle.Fill; layout.Controls.Add(field, 0, row + 1);
        var browse = DVRText.Bind(new Button { AutoSize = true }, "Choose..."); browse.Click += (s, e) => {
            if (folder) using (var dialog = new FolderBrowserDialog()) { if (dialog.ShowDialog() == DialogResult.OK) field.Text = dialog.SelectedPath; }
            else using (var dialog = new OpenFileDialog { Filter = DVRText.Get("Node executable") + "|node.exe", CheckFileExists = true }) { if (dialog.ShowDialog() == DialogResult.OK) field.Text = dialog.FileName; }
        };
        layout.Controls.Add(browse, 1, row + 1); controls.Add(field); controls.Add(browse);
    }
    void Reveal() { Show(); WindowState = FormWindowState.Normal; Activate(); }
    /// <summary>
    /// Both paths must pass ValidPath, and the Node file must exist, before anything is written. On
    /// failure the window is shown with the reason, and false stops the caller.
    /// </summary>
    bool Save() {
        if (!ValidPath(home.Text) || !ValidPath(node.Text) || !System.IO.File.Exists(node.Text)) { status.Text = DVRText.Get("Choose an absolute local installation and Node 22+ executable."); Reveal(); return false; }
        try { using (var key = Registry.CurrentUser.CreateSubKey(PreferenceKey)) { key.SetValue("Home", home.Text); key.SetValue("Node", node.Text); } }
        catch { status.Text = DVRText.Get("Desktop preferences could not be saved for this account."); Reveal(); return false; }
        return true;
    }
    /// <summary>
    /// Runs one action end to end. It checks settings and confirmation, runs the child process on a
    /// worker thread, then interprets the result on the UI thread.
    /// </summary>
    async System.Threading.Tasks.Task Perform(string action) {
        if (busy) return;
        // Maintenance actions always run the bundled runtime and skip Save, so they work even if
        // the saved Node path is invalid.
        bool maintenance = action == "upgrade" || action == "repair";
        var bundled = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"resources\bundle\runtime\bin\node.exe");
        if (maintenance) {
            if (!ValidPath(home.Text) || !System.IO.File.Exists(bundled)) { status.Text = DVRText.Get("Open the complete bundle to update or repair this installation."); Reveal(); return; }
            // Button2 (Cancel) is the default, so pressing Enter does not start a replacement.
            if (MessageBox.Show(this, DVRText.Get("Stop DVR and close account setup first. Application/runtime files may be replaced; configuration and recordings are preserved. No service starts automatically."), action == "upgrade" ? DVRText.Get("Update DVR?") : DVRText.Get("Repair Interrupted Update?"), MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.OK) return;
        }
        else if (!Save()) return;
        if (action == "setup") {
            // Only tray items are disabled here. The modal dialog owned by this form already
            // blocks the form's own controls.
            busy = true; actions.ForEach(item => item.Enabled = false);
            try { using (var window = new SetupWindow(node.Text, home.Text, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "resources", "desktop"))) window.ShowDialog(this); }
            finally { busy = false; actions.ForEach(item => item.Enabled = true); }
            return;
        }
        // Save already ran above, so save only reports it.
        if (action == "save") { status.Text = DVRText.Get("Desktop settings saved. Service unchanged."); return; }
        if ((action == "install" || action == "start") && MessageBox.Show(this, action == "install" ? DVRText.Get("Install bundled runtime and server for this account? Existing installations are not replaced. DVR stays stopped. HTTPS proxy and account authorization are separate.") : DVRText.Get("DVR listens on all network interfaces at port 3000. Its configured HTTPS gateway also starts when present. No firewall or router rules will be changed."), action == "install" ? DVRText.Get("Install DVR?") : DVRText.Get("Start DVR?"), MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.OK) return;
        if (action == "stop" && MessageBox.Show(this, DVRText.Get("Active recordings may be interrupted. Saved recordings are retained."), DVRText.Get("Stop DVR?"), MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.OK) return;
        // From here until results are read, every control and tray item stays disabled.
        busy = true; controls.ForEach(item => item.Enabled = false); actions.ForEach(item => item.Enabled = false);
        status.Text = DVRText.Get("Working...");
        var executable = maintenance ? bundled : node.Text;
        var directory = home.Text;
        // Serialized on the UI thread because the text boxes must not be read from the worker
        // thread. Only install uses it.
        string installRequest = new JavaScriptSerializer().Serialize(new { home = directory, storage = storage.Text, origin = origin.Text, retentionDays = retention.Text });
        var result = await System.Threading.Tasks.Task.Run(() => {
            try {
                string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"resources\desktop\controller.mjs");
                var service = new[] { "start", "stop", "status" };
                if (service.Contains(action)) script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"resources\desktop\service.mjs");
                // Install passes just the script path and reads its request from stdin. Other
                // actions pass script, action, --home and the folder, each quoted. For example,
                // "configuration" becomes "…\controller.mjs" "inspect" "--home" "C:\…". The
                // service script handles start, stop and status.
                var arguments = action == "install" ? Quote(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"resources\desktop\install.mjs")) : string.Join(" ", new[] { script, action == "configuration" ? "inspect" : action, "--home", directory }.Select(Quote).ToArray());
                if (maintenance) arguments = string.Join(" ", new[] { Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"resources\desktop\update.mjs"), action, "--home", directory }.Select(Quote).ToArray());
                var startInfo = new ProcessStartInfo(executable, arguments) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
                var allowed = new HashSet<string>(new[] { "PATH", "HOME", "USER", "USERPROFILE", "LOCALAPPDATA", "APPDATA", "SYSTEMROOT", "WINDIR", "COMSPEC", "PATHEXT", "TEMP", "TMP", "LANG", "LC_ALL", "DOCKER_HOST", "DOCKER_CONTEXT", "DOCKER_CONFIG", "DOCKER_TLS_VERIFY", "DOCKER_CERT_PATH" }, StringComparer.OrdinalIgnoreCase);
                // Every variable not in the allow-list is removed before launch. Keys are compared
                // case-insensitively.
                foreach (var key in startInfo.EnvironmentVariables.Keys.Cast<string>().ToArray()) if (!allowed.Contains(key)) startInfo.EnvironmentVariables.Remove(key);
                using (var process = Process.Start(startInfo)) {
                    if (action == "install") process.StandardInput.Write(installRequest);
                    // Stdin is always closed, so a script waiting on input sees end of file.
                    process.StandardInput.Close();
                    // Both streams are read at once, so a full stderr pipe cannot stall the child
                    // while stdout is read.
                    var output = process.StandardOutput.ReadToEndAsync(); var error = process.StandardError.ReadToEndAsync();
                    // After 200000 ms (200 s) the child is killed, and an empty result follows,
                    // which reports "action_incomplete".
                    if (!process.WaitForExit(200000)) { process.Kill(); return new Dictionary<string, object>(); }
                    System.Threading.Tasks.Task.WaitAll(output, error);
                    // Output longer than 8192 characters, any exception, or invalid JSON all lead
                    // to an empty dictionary.
                    if (output.Result.Length <= 8192) return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(output.Result);
                }
            } catch { }
            return new Dictionary<string, object>();
        });
        busy = false; controls.ForEach(item => item.Enabled = true); actions.ForEach(item => item.Enabled = true);
        object code; object ok;
        // A missing code becomes "action_incomplete". A non-string code becomes null and falls
        // back to the same message below.
        string codeValue = result != null && result.TryGetValue("code", out code) ? code as string : "action_incomplete";
        var messages = new Dictionary<string, string> { { "running", "DVR running and healthy." }, { "started", "DVR started." }, { "stopped", "DVR stopped." }, { "updated_stopped", "DVR updated. Configuration and recordings retained; service stays stopped." }, { "update_repaired_stopped", "Update repaired. Service stays stopped." }, { "update_rolled_back_stopped", "Previous application restored. Configuration and recordings retained." }, { "no_pending_update", "No interrupted update found." }, { "stop_services_first", "Stop both DVR and its TLS gateway before updating." }, { "close_enrollment_first", "Close account setup before updating." }, { "repair_pending_update", "An interrupted update needs Repair before starting DVR." }, { "update_in_progress", "Another update is active. Wait before starting DVR." }, { "insufficient_update_space", "Free disk space for the new runtime and retained rollback files." }, { "gateway_port_unavailable", "The configured HTTPS port is already in use. No unrelated process was stopped." }, { "gateway_unhealthy", "DVR TLS gateway is not healthy. Check its certificate and port." }, { "gateway_configuration_invalid", "TLS gateway could not validate its configuration. Check certificate trust, hostname and permissions." }, { "checked", "Configuration checked. Account/source authorization is separate." }, { "ready", "Ready." }, { "origin_required", "Configure a trusted HTTPS origin while DVR is stopped." }, { "installed_stopped", "DVR installed and stopped. HTTPS proxy and account/source authorization must be ready before use." }, { "existing_installation", "Existing installation preserved. Replacement requires a reviewed upgrade." }, { "storage_not_empty", "Choose empty recording storage for a new installation." }, { "unsafe_storage", "Choose separate private installation and recording folders." }, { "invalid_retention", "Retention must be between 1 and 3650 days." }, { "runtime_check_failed", "Bundled runtime check failed. DVR was not started." }, { "bundle_setup_failed", "Check bundle integrity, HTTPS origin and folder permissions. Existing data was not removed." }, { "stopped_or_unhealthy", "DVR stopped or unhealthy. Run Check Configuration." }, { "installation_not_ready", "Install or repair the companion with its setup package." }, { "configuration_invalid", "Check ownership, Node version and private HTTPS settings." }, { "operator_failed", "Action failed. Check configuration and refresh status before retrying." }, { "action_incomplete", "Action outcome unknown. Refresh status before retrying." } };
        status.Text = codeValue != null && messages.ContainsKey(codeValue) ? DVRText.Get(messages[codeValue]) : DVRText.Get(messages["action_incomplete"]);
        // Follow-up steps run only when "ok" is the boolean true. Any other result shows the
        // window, so the status can be read.
        if (result != null && result.TryGetValue("ok", out ok) && ok is bool && (bool)ok) {
            try {
                object value;
                // After install or upgrade, a valid Node path from the script replaces the field
                // and is saved.
                if ((action == "install" || action == "upgrade") && result.TryGetValue("node", out value) && ValidPath(value as string)) { node.Text = value as string; Save(); }
                // Explorer is started by its full Windows path with the folder quoted. The return
                // skips the URL step.
                if (action == "configuration" && result.TryGetValue("configurationPath", out value) && ValidPath(value as string)) { using (Process.Start(new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"), Quote(value as string)) { UseShellExecute = false })) { } return; }
                Uri uri;
                // Only absolute https URLs with no user info are opened, through
                // DVRText.DashboardURL in the default handler.
                if (result.TryGetValue("url", out value) && Uri.TryCreate(value as string, UriKind.Absolute, out uri) && uri.Scheme == "https" && string.IsNullOrEmpty(uri.UserInfo)) using (Process.Start(new ProcessStartInfo(DVRText.DashboardURL(uri)) { UseShellExecute = true })) { }
            } catch { status.Text = DVRText.Get("Could not open the configured browser or folder."); Reveal(); }
        }
        else Reveal();
    }
    /// <summary>
    /// The tray icon is hidden before disposal, so it is removed from the notification area when
    /// the app exits.
    /// </summary>
    protected override void Dispose(bool disposing) { if (disposing) { tray.Visible = false; tray.Dispose(); } base.Dispose(disposing); }
}
