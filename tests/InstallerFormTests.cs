/*
 * Drives the setup window end to end and checks what it leaves on disk. Run hosts the form in its
 * own message loop, passes it to a test callback once it is shown, ends on its Close button and
 * returns the final status. The install tests give each run a fresh data folder and read the
 * manifest from the running update server. The environment variable is process-wide, so test
 * parallelization is turned off for the assembly.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Torrirex.WebSetup.Tests
{
    public class InstallerFormTests
    {
        /// <summary>
        /// Reads a private field of the form by reflection; a wrong name leaves GetField returning
        /// null, so GetValue throws, and a wrong type fails the cast.
        /// </summary>
        internal static T Field<T>(InstallerForm form, string name)
        {
            return (T)typeof(InstallerForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)
                .GetValue(form);
        }

        internal static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            return folder;
        }

        // Points LocalApplicationData (XDG_DATA_HOME under Mono) at a new folder, for the form and what it starts.
        internal static string UseNewDataFolder()
        {
            string folder = NewFolder();
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
            return folder;
        }

        // Reads a file of the running stand-in update server (stubs/start).
        internal static byte[] Fetch(string name)
        {
            using (var client = new HttpClient())
            {
                return client.GetByteArrayAsync("https://update.example/win/web/" + name).Result;
            }
        }

        internal static string Sha256Hex(byte[] bytes)
        {
            using (SHA256 sha = SHA256.Create())
            {
                // BitConverter writes uppercase pairs joined by dashes, e.g. {0xAB, 0x01} gives
                // AB-01, which becomes ab01 here.
                return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
            }
        }

        // Runs the form as Program does, in English; onShown runs after the form's own Shown handler.
        // Where the form ends on its Close button, that button is clicked. Returns the last status.
        internal static string Run(Action<InstallerForm> onShown)
        {
            // Fixes the UI culture to English so the texts compared below match, even after a test
            // switched to Spanish.
            Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo("en-US");
            using (var form = new InstallerForm())
            using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
            {
                var status = Field<Label>(form, "statusLabel");
                var button = Field<Button>(form, "cancelButton");
                var watch = Stopwatch.StartNew();
                string lastStatus = null;
                Exception failure = null;
                // Polls every 100 ms: an enabled Close button means the run is over, so it is
                // clicked once and the timer stops; after 60 seconds the loop is ended instead, so
                // a stuck install cannot hang the test.
                timer.Tick += (_, __) =>
                {
                    if (button.Text == "Close" && button.Enabled)
                    {
                        timer.Stop();
                        button.PerformClick();
                    }
                    else if (watch.Elapsed > TimeSpan.FromSeconds(60))
                    {
                        Application.ExitThread();
                    }
                };
                // An exception from the callback, such as a failed assertion, would be lost in the
                // message loop, so it is kept, the loop ended, and it is rethrown after
                // Application.Run returns.
                form.Shown += (_, __) =>
                {
                    try
                    {
                        onShown?.Invoke(form);
                    }
                    catch (Exception error)
                    {
                        failure = error;
                        Application.ExitThread();
                    }
                    timer.Start();
                };
                // Captures the label while the form closes; the fallback reads it directly when no
                // close was seen.
                form.FormClosed += (_, __) => lastStatus = status.Text;
                Application.Run(form);
                if (failure != null)
                {
                    throw failure;
                }
                return lastStatus ?? status.Text;
            }
        }

        [Fact]
        public void WindowOpensInItsLanguageAndClosingItCancels()
        {
            string status = Run(form =>
            {
                Assert.True(form.Visible);
                Assert.Equal("Install Torrirex", form.Text);
                Assert.Equal(64, Field<Image>(form, "brandImage").Width);
                Assert.Equal("Cancel", Field<Button>(form, "cancelButton").Text);
                form.Close();
            });
            Assert.Equal("Installation canceled", status);

            Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo("es-ES");
            using (var form = new InstallerForm())
            {
                Assert.Equal("Instalar Torrirex", form.Text);
            }
        }

        [Fact]
        public void InstallsTheLatestReleaseThenSaysItIsInstalled()
        {
            // With an empty data folder nothing is cached or installed, so the first run must
            // download and verify the package.
            string data = UseNewDataFolder();
            ReleaseManifest manifest = InstallerForm.DeserializeManifest(Fetch("latest.json"));

            Assert.Equal("Installer verified", Run(null));
            string installer = Path.Combine(data, "Torrirex", "InstallerCache", manifest.Version,
                "Torrirex-" + manifest.Version + ".exe");
            Assert.Equal(manifest.PackageSha256, Sha256Hex(File.ReadAllBytes(installer)), true);

            string root = Path.Combine(data, "torrirexprivacybrowser");
            var watch = Stopwatch.StartNew();
            // The installer that the first run starts finishes on its own, so this waits up to 30
            // seconds, checking every 200 ms, before the second run.
            while (InstallerForm.FindInstalledApplicationAtRoot(root, manifest.Version) == null &&
                watch.Elapsed < TimeSpan.FromSeconds(30))
            {
                Thread.Sleep(200);
            }
            Assert.Equal("Torrirex is already installed", Run(null));
        }

        [Fact]
        public void CancelStopsTheInstallationAndLeavesNoPartialFile()
        {
            string data = UseNewDataFolder();
            // Cancel is clicked as soon as the window shows, and no *.partial file may remain
            // anywhere under the data folder.
            Assert.Equal("Installation canceled",
                Run(form => Field<Button>(form, "cancelButton").PerformClick()));
            Assert.Empty(Directory.GetFiles(data, "*.partial", SearchOption.AllDirectories));
        }
    }
}
