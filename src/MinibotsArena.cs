/*
 * Shows a launcher window that starts the game by relaunching this same executable with --play,
 * and checks for and installs updates in the background. When the form is shown, UpdateService
 * reads a manifest address from updates.json beside the executable, downloads the manifest over
 * HTTPS and compares its version with CurrentVersion. The result comes back through a callback
 * that stores the pending update and enables the button. Installing downloads the new executable
 * to the temp folder and checks its SHA-256 against the manifest. It then writes a cmd script that
 * replaces the running executable after a wait, starts that script and closes the form. Every
 * callback is posted through the owner form's BeginInvoke, so it runs on the UI thread.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace MinibotsDesktop
{
    /// <summary>
    /// Holds the launcher controls; pending and checking are only changed on the UI thread, because
    /// the update callbacks reach the form through BeginInvoke.
    /// </summary>
    internal sealed class LauncherForm : Form
    {
        private readonly Label status;
        private readonly Label updateHeading;
        private readonly Button updateButton;
        /// <summary>
        /// The update found by the last check, or null when nothing newer was found; DownloadUpdate
        /// does nothing while it is null.
        /// </summary>
        private UpdateInfo pending;
        /// <summary>
        /// Stops CheckUpdates from starting a second check while one is still running; the
        /// completion callback clears it.
        /// </summary>
        private bool checking;

        public LauncherForm()
        {
            Text = "Minibots Arena";
            ClientSize = new Size(760, 520);
            MinimumSize = new Size(700, 480);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(12, 23, 34);
            ForeColor = Color.AliceBlue;
            Font = new Font("Segoe UI", 10F);

            var title = new Label { Text = "MINIBOTS ARENA", Font = new Font("Segoe UI", 30F, FontStyle.Bold), ForeColor = Color.FromArgb(225, 181, 129), TextAlign = ContentAlignment.MiddleCenter };
            title.SetBounds(40, 48, 680, 58);
            var subtitle = new Label { Text = "Atraviesa las ruinas. Gobierna el enjambre.", Font = new Font("Segoe UI", 12F), ForeColor = Color.FromArgb(177, 199, 215), TextAlign = ContentAlignment.MiddleCenter };
            subtitle.SetBounds(40, 110, 680, 30);
            var play = new Button { Text = "JUGAR", Font = new Font("Segoe UI", 17F, FontStyle.Bold), BackColor = Color.FromArgb(72, 205, 231), ForeColor = Color.FromArgb(7, 25, 34), FlatStyle = FlatStyle.Flat };
            play.SetBounds(230, 176, 300, 66);
            play.FlatAppearance.BorderSize = 0;
            play.Click += Play;

            var panel = new Panel { BackColor = Color.FromArgb(22, 39, 54) };
            panel.SetBounds(90, 274, 580, 142);
            updateHeading = new Label { Text = "ACTUALIZACIONES", Font = new Font("Segoe UI", 12F, FontStyle.Bold), ForeColor = Color.FromArgb(225, 181, 129) };
            updateHeading.SetBounds(22, 16, 300, 26);
            status = new Label { Text = "Buscando actualizaciones…", Font = new Font("Segoe UI", 10F), ForeColor = Color.FromArgb(210, 225, 237) };
            status.SetBounds(22, 51, 360, 56);
            updateButton = new Button { Text = "DESCARGAR", Enabled = false, Font = new Font("Segoe UI", 9F, FontStyle.Bold), BackColor = Color.FromArgb(44, 75, 94), ForeColor = Color.AliceBlue, FlatStyle = FlatStyle.Flat };
            updateButton.SetBounds(404, 57, 150, 42);
            updateButton.Click += DownloadUpdate;
            panel.Controls.Add(updateHeading); panel.Controls.Add(status); panel.Controls.Add(updateButton);

            var note = new Label { Text = "Texturas opcionales: carpeta Assets junto al juego. Mira LEEME.txt.", ForeColor = Color.FromArgb(145, 168, 184), Font = new Font("Segoe UI", 9F), TextAlign = ContentAlignment.MiddleCenter };
            note.SetBounds(40, 449, 680, 24);
            Controls.Add(title); Controls.Add(subtitle); Controls.Add(play); Controls.Add(panel); Controls.Add(note);
            // The check starts on Shown rather than in the constructor, because its callbacks go
            // through BeginInvoke, which needs the form's window handle to exist.
            Shown += delegate { CheckUpdates(); };
        }

        private void Play(object sender, EventArgs e)
        {
            try
            {
                // Starts a new process of this executable with --play and the application folder
                // as working directory, then closes the launcher; if the start throws, the
                // launcher stays open and shows the error.
                Process.Start(new ProcessStartInfo(Application.ExecutablePath, "--play") { WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory, UseShellExecute = true });
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "No se pudo iniciar el juego: " + ex.Message, "Minibots Arena", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void CheckUpdates()
        {
            if (checking) return;
            // Clears the earlier result first, so the button cannot install a stale update while
            // the new check runs.
            checking = true; pending = null; updateButton.Enabled = false;
            status.Text = "Buscando actualizaciones…";
            UpdateService.CheckForUpdates(this, delegate(UpdateInfo info, string message)
            {
                checking = false; pending = info; status.Text = message;
                // A null info covers no newer version, no configuration and a failed request; in
                // each case the button stays disabled with its download label.
                updateButton.Enabled = info != null; updateButton.Text = info == null ? "DESCARGAR" : "ACTUALIZAR";
            });
        }

        private void DownloadUpdate(object sender, EventArgs e)
        {
            if (pending == null) return;
            updateButton.Enabled = false; status.Text = "Descargando y verificando…";
            // The status callback can arrive after the form has closed, so it writes the text, and
            // enables the button again for another try, only while the form is alive.
            UpdateService.DownloadAndInstall(this, pending, delegate(string message) { if (!IsDisposed) { status.Text = message; updateButton.Enabled = true; } });
        }
    }
}

internal sealed class UpdateInfo
{
    public string version { get; set; }
    public string downloadUrl { get; set; }
    public string sha256 { get; set; }
}

internal static class UpdateService
{
    /// <summary>
    /// Compared against the manifest version and sent in the User-Agent header of the manifest
    /// request.
    /// </summary>
    public const string CurrentVersion = "1.3.0";

    public static void CheckForUpdates(Form owner, Action<UpdateInfo, string> completed)
    {
        // A missing file, unreadable JSON or absent manifestUrl key all leave the address empty,
        // since the catch swallows any error.
        string configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "updates.json");
        string manifestUrl = "";
        try
        {
            if (File.Exists(configPath))
            {
                var values = new JavaScriptSerializer().Deserialize<System.Collections.Generic.Dictionary<string, object>>(File.ReadAllText(configPath));
                if (values != null && values.ContainsKey("manifestUrl")) manifestUrl = Convert.ToString(values["manifestUrl"]);
            }
        }
        catch { }
        if (String.IsNullOrWhiteSpace(manifestUrl) || !manifestUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            owner.BeginInvoke(new MethodInvoker(delegate { completed(null, "No se configuró el sitio de actualizaciones."); }));
            return;
        }
        Task.Factory.StartNew(delegate
        {
            try
            {
                // This setting applies to every later connection the process makes, not just this
                // request.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                string text;
                using (WebClient client = new WebClient()) { client.Headers[HttpRequestHeader.UserAgent] = "MinibotsArena/" + CurrentVersion; client.Encoding = System.Text.Encoding.UTF8; text = client.DownloadString(manifestUrl); }
                var info = new JavaScriptSerializer().Deserialize<UpdateInfo>(text);
                // Each validation failure throws, so the catch below reports it as a failed query,
                // the same as a network error.
                if (info == null || String.IsNullOrWhiteSpace(info.version) || String.IsNullOrWhiteSpace(info.downloadUrl) || String.IsNullOrWhiteSpace(info.sha256)) throw new InvalidDataException("El manifiesto no tiene todos los datos necesarios.");
                if (!info.downloadUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("El enlace de descarga debe usar HTTPS.");
                // Only a strictly greater version is offered: with 1.3.0 current, a manifest
                // version of 1.3.1 compares positive and becomes pending, while 1.3.0 or 1.2.9
                // reports up to date.
                bool newer = CompareVersions(info.version, CurrentVersion) > 0;
                string message = newer ? "Está disponible la versión " + info.version + "." : "Estás al día · versión " + CurrentVersion;
                // The owner may have closed while the request ran, so the callback is skipped once
                // it is disposed.
                owner.BeginInvoke(new MethodInvoker(delegate { if (!owner.IsDisposed) completed(newer ? info : null, message); }));
            }
            catch
            {
                owner.BeginInvoke(new MethodInvoker(delegate { if (!owner.IsDisposed) completed(null, "No se pudo consultar el sitio. Puedes reintentar."); }));
            }
        });
    }

    private static int CompareVersions(string a, string b)
    {
        Version va, vb;
        // If either string fails to parse, the versions count as equal, so a malformed manifest
        // version never offers an update.
        if (!Version.TryParse(a, out va) || !Version.TryParse(b, out vb)) return 0;
        return va.CompareTo(vb);
    }

    public static void DownloadAndInstall(Form owner, UpdateInfo info, Action<string> status)
    {
        Task.Factory.StartNew(delegate
        {
            // A fresh GUID-based name on each run keeps downloads from clashing; the file is
            // deleted on failure or by the update script.
            string temp = Path.Combine(Path.GetTempPath(), "MinibotsArena-" + Guid.NewGuid().ToString("N") + ".exe");
            try
            {
                using (WebClient client = new WebClient()) client.DownloadFile(info.downloadUrl, temp);
                string actual;
                // Hashes the download as lower-case hex without dashes and compares it with the
                // manifest value after its spaces are removed; a mismatch throws before any script
                // is written.
                using (SHA256 sha = SHA256.Create())
                using (FileStream stream = File.OpenRead(temp)) actual = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                if (!String.Equals(actual, info.sha256.Replace(" ", "").ToLowerInvariant(), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("La verificación SHA-256 no coincide.");

                string current = Application.ExecutablePath;
                string script = Path.Combine(Path.GetTempPath(), "MinibotsArena-update-" + Guid.NewGuid().ToString("N") + ".cmd");
                // The script waits two seconds so this process can exit and release its executable
                // before the copy overwrites it. If the copy fails, the script exits without
                // restarting, leaving the downloaded file in place. Otherwise it starts the new
                // executable, then deletes the download and, through %~f0, the script itself. cmd
                // reads the script in the OEM code page, so it is written in that one.
                string text = "@echo off\r\ntimeout /t 2 /nobreak >nul\r\ncopy /y \"" + temp + "\" \"" + current + "\" >nul\r\nif errorlevel 1 exit /b 1\r\nstart \"\" \"" + current + "\"\r\ndel \"" + temp + "\"\r\ndel \"%~f0\"\r\n";
                File.WriteAllText(script, text, System.Text.Encoding.GetEncoding(System.Globalization.CultureInfo.CurrentCulture.TextInfo.OEMCodePage));
                owner.BeginInvoke(new MethodInvoker(delegate
                {
                    status("Actualización verificada. El juego se reiniciará.");
                    MessageBox.Show(owner, "La versión " + info.version + " se descargó y verificó. El juego se reiniciará.", "Minibots Arena", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    // The script runs hidden through cmd /c, and closing the form right after lets
                    // the process exit inside the script's two-second wait.
                    Process.Start(new ProcessStartInfo("cmd.exe", "/c " + Quote(script)) { CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden });
                    owner.Close();
                }));
            }
            catch (Exception ex)
            {
                // Removes a partial or rejected download; a failed delete is ignored so the error
                // message still reaches the user.
                try { if (File.Exists(temp)) File.Delete(temp); } catch { }
                owner.BeginInvoke(new MethodInvoker(delegate { if (!owner.IsDisposed) { status("No se pudo instalar la actualización."); MessageBox.Show(owner, "No se pudo instalar la actualización: " + ex.Message, "Actualizador", MessageBoxButtons.OK, MessageBoxIcon.Warning); } }));
            }
        });
    }

    /// <summary>
    /// Wraps the script path in double quotes for the cmd /c argument.
    /// </summary>
    private static string Quote(string s) { return "\"" + s.Replace("\"", "\\\"") + "\""; }
}
