using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using Xunit;

// Windows Forms under Mono runs one UI at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MinibotsDesktop.Tests
{
    /// <summary>
    /// The update site's stand-in (stubs/update-site/serve) on a free port over a temporary folder.
    /// </summary>
    public sealed class UpdateSite : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "minibots-site-" + Guid.NewGuid().ToString("N"));
        public readonly int Port;
        private readonly Process server;

        public UpdateSite()
        {
            Directory.CreateDirectory(Folder);
            // Binding to port 0 makes the system choose a free port; the listener is stopped at
            // once so the server script can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start(); Port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "stubs"))) root = Path.GetDirectoryName(root.TrimEnd('/'));
            server = Process.Start(new ProcessStartInfo("bash", "\"" + Path.Combine(root, "stubs", "update-site", "serve") + "\" \"" + Folder + "\" " + Port) { UseShellExecute = false });
            // The server may take a while to start; connections are retried every 200 ms, and the
            // last SocketException is rethrown after 60 seconds.
            var deadline = DateTime.UtcNow.AddSeconds(60);
            while (true)
            {
                try { using (var client = new TcpClient("localhost", Port)) break; }
                catch (SocketException) { if (DateTime.UtcNow > deadline) throw; System.Threading.Thread.Sleep(200); }
            }
        }

        public string Url(string file, string scheme = "https") { return scheme + "://localhost:" + Port + "/" + file; }

        public void Publish(string version, string downloadUrl, string sha256)
        {
            // A null hash leaves the sha256 field out of the manifest entirely, rather than
            // writing it empty.
            string json = "{ \"version\": \"" + version + "\", \"downloadUrl\": \"" + downloadUrl + "\"" + (sha256 == null ? "" : ", \"sha256\": \"" + sha256 + "\"") + " }";
            File.WriteAllText(Path.Combine(Folder, "manifest.json"), json);
        }

        public void Dispose()
        {
            // Kill throws if the server has already exited; that is ignored so the folder is still
            // deleted.
            try { server.Kill(); } catch { }
            Directory.Delete(Folder, true);
        }
    }

    public sealed class LauncherTests : IClassFixture<UpdateSite>
    {
        private const string Unconfigured = "No se configuró el sitio de actualizaciones.";
        private const string Unreachable = "No se pudo consultar el sitio. Puedes reintentar.";
        private static readonly string Config = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "updates.json");
        private readonly UpdateSite site;

        public LauncherTests(UpdateSite site) { this.site = site; }

        private void Configure(string manifestUrl)
        {
            // With no updates.json the launcher should report that no update site is configured.
            if (manifestUrl == null) File.Delete(Config);
            else File.WriteAllText(Config, "{ \"manifestUrl\": \"" + manifestUrl + "\" }");
        }

        /// <summary>
        /// The update check answers through the message loop, so it is pumped here; the test fails
        /// after 30 seconds.
        /// </summary>
        private static void Pump(Func<bool> done)
        {
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (!done())
            {
                Assert.True(DateTime.UtcNow < deadline, "Se agotó el tiempo de espera.");
                Application.DoEvents();
                System.Threading.Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Depth-first search that returns the first match, including controls nested inside
        /// panels.
        /// </summary>
        private static T Find<T>(Control root, Func<T, bool> match) where T : Control
        {
            foreach (Control child in root.Controls)
            {
                var hit = child as T;
                if (hit != null && match(hit)) return hit;
                hit = Find(child, match);
                if (hit != null) return hit;
            }
            return null;
        }

        /// <summary>Shows the launcher and waits until its update check has answered.</summary>
        private static LauncherForm ShowChecked(out Label status, out Button update)
        {
            var form = new LauncherForm();
            form.Show();
            // The status label is recognised only by its initial text, so it must be found before
            // any messages are pumped.
            Label found = Find<Label>(form, l => l.Parent is Panel && l.Text == "Buscando actualizaciones…");
            Pump(() => found.Text != "Buscando actualizaciones…");
            status = found;
            update = Find<Button>(form, b => b.Parent is Panel);
            return form;
        }

        [Fact]
        public void LauncherWithoutUpdatesJsonReportsNoSite()
        {
            Configure(null);
            Label status; Button update;
            using (ShowChecked(out status, out update))
            {
                Assert.Equal(Unconfigured, status.Text);
                Assert.False(update.Enabled);
            }
        }

        [Fact]
        public void LauncherOffersNewerVersion()
        {
            Configure(site.Url("manifest.json"));
            site.Publish("1.4.0", site.Url("game.exe"), "ab");
            Label status; Button update;
            using (ShowChecked(out status, out update))
            {
                Assert.Equal("Está disponible la versión 1.4.0.", status.Text);
                Assert.True(update.Enabled);
                Assert.Equal("ACTUALIZAR", update.Text);
            }
        }

        /// <summary>
        /// The current version is 1.3.0. 1.10.0 must count as newer, so parts compare as numbers,
        /// not text. An unparsable version counts as not newer. A missing hash or a plain-http
        /// download gives the unreachable message, and a plain-http manifest counts as
        /// unconfigured.
        /// </summary>
        [Theory]
        [InlineData("https", "1.10.0", "https", "ab", "Está disponible la versión 1.10.0.")]
        [InlineData("https", "1.3.0", "https", "ab", null)]
        [InlineData("https", "uno", "https", "ab", null)]
        [InlineData("https", "1.4.0", "https", null, Unreachable)]
        [InlineData("https", "1.4.0", "http", "ab", Unreachable)]
        [InlineData("http", "1.4.0", "https", "ab", Unconfigured)]
        public void CheckForUpdatesRules(string manifestScheme, string version, string downloadScheme, string sha256, string expected)
        {
            Configure(site.Url("manifest.json", manifestScheme));
            site.Publish(version, site.Url("game.exe", downloadScheme), sha256);
            UpdateInfo info = null; string message = null;
            using (var owner = new Form())
            {
                owner.Show();
                UpdateService.CheckForUpdates(owner, delegate(UpdateInfo i, string m) { info = i; message = m; });
                Pump(() => message != null);
            }
            // A null expectation is a version that is not newer: nothing pending, current version shown.
            Assert.Equal(expected ?? "Estás al día · versión 1.3.0", message);
            // Only an available update yields UpdateInfo; every other outcome passes null.
            Assert.Equal(expected != null && expected.StartsWith("Está disponible"), info != null);
        }

        [Fact]
        public void MismatchedDownloadIsRejectedAndDeleted()
        {
            File.WriteAllBytes(Path.Combine(site.Folder, "game.exe"), new byte[] { 1, 2, 3 });
            Configure(site.Url("manifest.json"));
            // 64 hex digits are shaped like a SHA-256 hash but differ from the hash of the three
            // served bytes.
            site.Publish("1.4.0", site.Url("game.exe"), new string('0', 64));
            // Downloaded files found in the temp folder before the click must be the same ones
            // found after it, showing the rejected file was deleted.
            string[] before = Directory.GetFiles(Path.GetTempPath(), "MinibotsArena-*.exe");
            Label status; Button update;
            using (LauncherForm form = ShowChecked(out status, out update))
            {
                string box = null;
                // The message box blocks PerformClick in its own modal loop; this timer runs
                // inside that loop to record the box's title and close it.
                var closer = new Timer { Interval = 100 };
                closer.Tick += delegate
                {
                    Form shown = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form);
                    if (shown != null) { box = shown.Text; shown.Close(); }
                };
                closer.Start();
                update.PerformClick();
                Pump(() => box != null);
                closer.Dispose();
                Assert.Equal("Actualizador", box);
                Assert.Equal("No se pudo instalar la actualización.", status.Text);
            }
            Assert.Equal(before, Directory.GetFiles(Path.GetTempPath(), "MinibotsArena-*.exe"));
        }
    }
}
