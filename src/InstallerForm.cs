/*
 * Downloads, authenticates and launches the Torrirex installer from a Windows Forms window that
 * starts working as soon as it is shown. It fetches a JSON manifest and its base64 RSA signature
 * over HTTPS from one allowed host and checks the signature against an embedded public key. Only
 * then does it parse the manifest and validate its fields. If the signed version is already
 * installed the form only reports it. Otherwise it reuses a cached installer whose size and
 * SHA-256 match, or streams the package to a .partial file while hashing it and renames that file
 * only after both checks pass. The shared CancellationTokenSource, the completed flag and
 * partialPath tie the cancel button, form closing and cleanup to the single running pipeline.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

[assembly: InternalsVisibleTo("Torrirex.WebSetup.Tests")]

namespace Torrirex.WebSetup
{
    /// <summary>
    /// UI updates stay on the UI thread: the pipeline is an async handler started from Shown, its
    /// awaits resume on the form's context, and download progress comes back through
    /// Progress&lt;T&gt;.
    /// </summary>
    internal sealed class InstallerForm : Form
    {
        /// <summary>
        /// The signature is fetched from this URL with ".sig" appended, and both URLs must pass
        /// EnsureTrustedUri.
        /// </summary>
        private const string ManifestUrl = "https://update.example/win/web/latest.json";
        /// <summary>
        /// Only HTTPS URIs whose host equals this name, ignoring case, are downloaded, and that
        /// includes the package URL taken from the manifest.
        /// </summary>
        private const string AllowedHost = "update.example";
        /// <summary>
        /// Must equal the manifest's KeyId exactly (ordinal comparison). A mismatch raises
        /// CryptographicException even though the signature itself has already verified.
        /// </summary>
        private const string ExpectedKeyId =
            "rsa-sha256:a16bbe01bdac34aaec3b8d8d9dfc2a04e7111900a7f09e63cffaad28203373f7";
        /// <summary>
        /// Base64 of the RSA public key in the XML form that RSACryptoServiceProvider.FromXmlString
        /// reads; it is decoded again on every verification.
        /// </summary>
        private const string PublicKeyXmlBase64 =
            "PFJTQUtleVZhbHVlPjxNb2R1bHVzPmpTZkpQVEcrdnAzd1gzbGpRUkJsT2NHaVNPUVd2UEV4dXJxMGZ2M3IyVG0zdXVaQTJ1ZHR0SlYwdWEzN25TQWlzUmpJWjMvOVpxYytrdDBkWU9wc0tyYmYzRlpuWWJ0WHpVbXIrNC9mTGIwMXZSREdYNnhEMFQvcGplZDhWd0NhY05KWERlcFladUpldmltNEY4a2gvSlJKdjhaTGl2aWIzRHBibngrM1BUczYvT0RWLzZZb3IyaEZHeEhIdlhDWlpiM013TVJSSUttQi90TVlzdHlBVlROcGEyZmJIL3QxSHhXMncvczBLUzgwa2VxQXBiazFSd1ZhMUFlbXJScUI3c2lOdGRyL1VKVnZqbXJza0VnN2hzY2N0blB1OGVDaWZxNUNzbGFNVjZqTUk2R2duODBTb0kzTTlTelkrWUdPWXVLRnJUeEhOdDN4WWFwbE16ODRldz09PC9Nb2R1bHVzPjxFeHBvbmVudD5BUUFCPC9FeHBvbmVudD48L1JTQUtleVZhbHVlPg==";
        /// <summary>
        /// Caps on the manifest and signature bodies, 64 KiB and 16 KiB. DownloadSmallFileAsync
        /// enforces them both from Content-Length and while reading.
        /// </summary>
        private const int MaxManifestBytes = 64 * 1024;
        private const int MaxSignatureBytes = 16 * 1024;
        /// <summary>
        /// Inclusive bounds on the signed PackageSize: at least 1 MiB and at most 2 GiB (2147483648
        /// bytes).
        /// </summary>
        private const long MinPackageBytes = 1024L * 1024L;
        private const long MaxPackageBytes = 2147483648L;
        /// <summary>
        /// Embedded resource name. When the resource is absent, the application icon is used as the
        /// brand image instead.
        /// </summary>
        private const string BrandImageResourceName = "Torrirex.WebSetup.Brand.png";
        /// <summary>
        /// Folder under LocalApplicationData and the executable name that FindInstalledApplication
        /// probes for an existing install.
        /// </summary>
        private const string InstalledRootName = "torrirexprivacybrowser";
        private const string InstalledExecutableName = "Torrirex Privacy Browser.exe";

        /// <summary>
        /// Passed to every download and hashing step. The button or the first close attempt cancels
        /// it, and Dispose releases it.
        /// </summary>
        private readonly CancellationTokenSource cancellation;
        private readonly Label statusLabel;
        private readonly Label detailLabel;
        private readonly Label versionLabel;
        private readonly ProgressBar progressBar;
        private readonly Button cancelButton;
        private readonly Image brandImage;
        /// <summary>
        /// Set before a download starts and cleared once the file is renamed, so TryDeletePartial
        /// never removes a finished installer.
        /// </summary>
        private string partialPath;
        /// <summary>
        /// Once true, the cancel button and the window's close box close the form instead of
        /// requesting cancellation.
        /// </summary>
        private bool completed;

        public InstallerForm()
        {
            cancellation = new CancellationTokenSource();

            Text = Localization.Text("Instalar Torrirex", "Install Torrirex");
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            MinimizeBox = true;
            ClientSize = new Size(548, 330);
            BackColor = Color.FromArgb(245, 248, 252);
            Font = new Font("Segoe UI", 9.5f, FontStyle.Regular, GraphicsUnit.Point);
            // The extracted icon is cloned and the original is disposed when the using block ends,
            // so the form owns a separate copy.
            using (Icon applicationIcon = LoadApplicationIcon())
            {
                Icon = (Icon)applicationIcon.Clone();
            }
            // Kept in a field because the PictureBox does not dispose its image; Dispose releases
            // it with the form.
            brandImage = LoadBrandImage();

            var header = new Panel
            {
                Dock = DockStyle.Top,
                Height = 104,
                BackColor = Color.FromArgb(20, 32, 52)
            };
            Controls.Add(header);

            var brand = new PictureBox
            {
                AccessibleName = Localization.Text("Logo de Torrirex", "Torrirex logo"),
                Image = brandImage,
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.Transparent
            };
            brand.SetBounds(22, 20, 64, 64);
            header.Controls.Add(brand);

            var name = new Label
            {
                Text = "Torrirex Privacy Browser",
                AutoSize = true,
                Font = new Font("Segoe UI Semibold", 16f, FontStyle.Bold),
                ForeColor = Color.White
            };
            name.Location = new Point(96, 25);
            header.Controls.Add(name);

            var tagline = new Label
            {
                Text = Localization.Text("Instalación segura y verificada", "Secure and verified installation"),
                AutoSize = true,
                ForeColor = Color.FromArgb(180, 200, 222)
            };
            tagline.Location = new Point(98, 60);
            header.Controls.Add(tagline);

            statusLabel = new Label
            {
                Text = Localization.Text("Conectando con Torrirex…", "Connecting to Torrirex…"),
                AutoSize = false,
                Font = new Font("Segoe UI Semibold", 12f, FontStyle.Bold),
                ForeColor = Color.FromArgb(24, 37, 56)
            };
            statusLabel.SetBounds(28, 130, 492, 28);
            Controls.Add(statusLabel);

            detailLabel = new Label
            {
                Text = Localization.Text("Comprobando la versión disponible", "Checking the available version"),
                AutoSize = false,
                ForeColor = Color.FromArgb(91, 105, 124)
            };
            detailLabel.SetBounds(28, 164, 492, 24);
            Controls.Add(detailLabel);

            // Shows a marquee while nothing measurable is happening; the pipeline switches to
            // Continuous when real progress exists. A maximum of 1000 gives tenth-of-a-percent
            // steps.
            progressBar = new ProgressBar
            {
                Minimum = 0,
                Maximum = 1000,
                Style = ProgressBarStyle.Marquee,
                MarqueeAnimationSpeed = 24
            };
            progressBar.SetBounds(28, 201, 492, 18);
            Controls.Add(progressBar);

            versionLabel = new Label
            {
                Text = Localization.Text(
                    "La descarga será validada antes de ejecutarse",
                    "The download will be verified before it runs"),
                AutoSize = false,
                ForeColor = Color.FromArgb(91, 105, 124)
            };
            versionLabel.SetBounds(28, 231, 350, 24);
            Controls.Add(versionLabel);

            cancelButton = new Button
            {
                Text = Localization.Text("Cancelar", "Cancel"),
                FlatStyle = FlatStyle.Flat,
                FlatAppearance = { BorderColor = Color.FromArgb(190, 200, 214) },
                BackColor = Color.White,
                ForeColor = Color.FromArgb(39, 52, 70)
            };
            cancelButton.SetBounds(414, 270, 106, 34);
            cancelButton.Click += OnCancelClick;
            Controls.Add(cancelButton);

            FormClosing += OnFormClosing;
            // Shown fires after the window is visible, so network work starts once the UI has
            // painted. BeginInstallationAsync handles its own exceptions.
            Shown += async (_, __) => await BeginInstallationAsync();
        }

        /// <summary>
        /// Falls back to a clone of the shared system icon, so callers can dispose the result
        /// without disposing SystemIcons.Application.
        /// </summary>
        private static Icon LoadApplicationIcon()
        {
            Icon icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            return icon ?? (Icon)SystemIcons.Application.Clone();
        }

        private static Image LoadBrandImage()
        {
            using (Stream imageStream = typeof(InstallerForm).Assembly
                .GetManifestResourceStream(BrandImageResourceName))
            {
                if (imageStream != null)
                {
                    // The two true arguments ask for embedded color management and validation of
                    // the image data.
                    using (Image image = Image.FromStream(imageStream, true, true))
                    {
                        // An image loaded from a stream needs that stream to stay open. Copying it
                        // into a new Bitmap lets both the stream and the source image be disposed.
                        return new Bitmap(image);
                    }
                }
            }

            // Reached when GetManifestResourceStream returns null because the resource is not
            // embedded.
            using (Icon applicationIcon = LoadApplicationIcon())
            {
                return applicationIcon.ToBitmap();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Only the objects created outside Controls are released here; the base Form
                // disposes its child controls.
                cancellation.Dispose();
                brandImage.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Runs the whole install as one sequence. An exception from any step ends in one of the
        /// two catch blocks, which mark the form completed and turn the button into Close.
        /// </summary>
        private async Task BeginInstallationAsync()
        {
            try
            {
                SetStatus(Localization.Text("Buscando la versión más reciente…", "Checking for the latest version…"),
                    Localization.Text("Descargando el manifiesto seguro", "Downloading the secure manifest"));
                var manifestUri = new Uri(ManifestUrl, UriKind.Absolute);
                EnsureTrustedUri(manifestUri);
                byte[] manifestBytes = await DownloadSmallFileAsync(manifestUri, MaxManifestBytes,
                    cancellation.Token);
                // Appending .sig keeps the signature on the same scheme and host, and
                // DownloadSmallFileAsync still checks it.
                var signatureUri = new Uri(ManifestUrl + ".sig", UriKind.Absolute);
                string signature = Encoding.ASCII.GetString(
                    await DownloadSmallFileAsync(signatureUri, MaxSignatureBytes, cancellation.Token)).Trim();

                SetStatus(Localization.Text("Verificando autenticidad…", "Verifying authenticity…"),
                    Localization.Text("Validando la firma criptográfica de Torrirex", "Validating Torrirex's cryptographic signature"));
                // The signature is checked over the raw bytes before any JSON parsing, so the
                // deserializer and validator only ever see authenticated content.
                VerifyManifestSignature(manifestBytes, signature);
                ReleaseManifest manifest = DeserializeManifest(manifestBytes);
                ValidateManifest(manifest);

                // Receives the already-validated version, so the format check inside
                // FindInstalledApplicationAtRoot passes for any manifest that reached this point.
                string installedApplication = FindInstalledApplication(manifest.Version);
                if (!string.IsNullOrEmpty(installedApplication))
                {
                    // Set before the UI changes so that the re-enabled Close button and the
                    // window's close box both just close the form.
                    completed = true;
                    SetStatus(Localization.Text("Torrirex ya está instalado", "Torrirex is already installed"),
                        Localization.Text("Tienes la versión más reciente (" + manifest.Version + ").",
                            "You have the latest version (" + manifest.Version + ")."));
                    progressBar.Style = ProgressBarStyle.Continuous;
                    progressBar.Value = progressBar.Maximum;
                    versionLabel.Text = Localization.Text(
                        "No necesitas descargar ni instalar nada.",
                        "Nothing needs to be downloaded or installed.");
                    cancelButton.Text = Localization.Text("Cerrar", "Close");
                    cancelButton.Enabled = true;
                    return;
                }

                versionLabel.Text = Localization.Text("Versión ", "Version ") + manifest.Version +
                    Localization.Text(" · origen verificado", " · verified source");

                var packageUri = new Uri(manifest.PackageUrl, UriKind.Absolute);
                // One cache folder per version. The version already matched the validation regex,
                // so it is a single path segment of digits, letters, dots and dashes.
                string cacheDirectory = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Torrirex", "InstallerCache", manifest.Version);
                Directory.CreateDirectory(cacheDirectory);
                string installerPath = Path.Combine(cacheDirectory,
                    "Torrirex-" + manifest.Version + ".exe");
                // Stored in the field before any download so both catch blocks can delete a
                // leftover partial file.
                partialPath = installerPath + ".partial";
                bool usingCachedInstaller = false;

                // A saved installer is reused only if its length and SHA-256 equal the signed
                // values. Otherwise it is deleted and downloaded again.
                if (File.Exists(installerPath))
                {
                    SetStatus(Localization.Text("Comprobando descarga existente…", "Checking existing download…"),
                        Localization.Text("Verificando SHA-256", "Verifying SHA-256"));
                    usingCachedInstaller = await VerifyPackageFileAsync(installerPath, manifest,
                        cancellation.Token);
                    if (!usingCachedInstaller)
                    {
                        File.Delete(installerPath);
                    }
                }

                if (!usingCachedInstaller)
                {
                    // The download opens the partial file with FileMode.CreateNew, which throws if
                    // the file exists, so a leftover from an earlier run must be removed first.
                    if (File.Exists(partialPath))
                    {
                        File.Delete(partialPath);
                    }

                    SetStatus(
                        Localization.Text("Descargando Torrirex ", "Downloading Torrirex ") +
                        manifest.Version + "…",
                        Localization.Text("Preparando descarga segura", "Preparing secure download"));
                    progressBar.Style = ProgressBarStyle.Continuous;
                    progressBar.Value = 0;
                    // Created on the UI thread, Progress<T> captures its synchronization context,
                    // so UpdateProgress runs there even though reports come from the download
                    // loop.
                    var progress = new Progress<DownloadProgress>(UpdateProgress);
                    await DownloadAndVerifyPackageAsync(packageUri, partialPath, manifest, progress,
                        cancellation.Token);
                    // Runs only after size and hash passed, and installerPath was either absent or
                    // deleted above, so the move has no target to collide with. Clearing
                    // partialPath afterwards keeps the catch blocks from touching the verified
                    // file.
                    File.Move(partialPath, installerPath);
                    partialPath = null;
                }

                SetStatus(Localization.Text("Instalador verificado", "Installer verified"),
                    usingCachedInstaller
                        ? Localization.Text("Reutilizando la descarga guardada de Torrirex ",
                            "Reusing the saved Torrirex ") + manifest.Version +
                          Localization.Text("", " download")
                        : Localization.Text("Abriendo Torrirex ", "Opening Torrirex ") + manifest.Version);
                progressBar.Style = ProgressBarStyle.Continuous;
                progressBar.Value = progressBar.Maximum;
                // Disabled so the user cannot request cancellation during the pause between
                // launching the installer and closing the form.
                cancelButton.Enabled = false;

                var startInfo = new ProcessStartInfo
                {
                    FileName = installerPath,
                    UseShellExecute = true
                };
                // The installer starts as a separate process through the shell; this form does not
                // wait for it to exit.
                Process.Start(startInfo);
                // Marked completed before the delay so the Close call below, and any close by the
                // user, pass OnFormClosing without being cancelled.
                completed = true;
                await Task.Delay(700);
                Close();
            }
            catch (OperationCanceledException)
            {
                // HttpClient's timeout also ends here, because it surfaces as
                // TaskCanceledException, which derives from OperationCanceledException.
                TryDeletePartial();
                completed = true;
                SetStatus(Localization.Text("Instalación cancelada", "Installation canceled"),
                    Localization.Text("No se realizó ningún cambio en el equipo", "No changes were made to this PC"));
                progressBar.Style = ProgressBarStyle.Continuous;
                progressBar.Value = 0;
                cancelButton.Text = Localization.Text("Cerrar", "Close");
                cancelButton.Enabled = true;
            }
            catch (Exception error)
            {
                // Removes any partial download. FriendlyError turns the exception type into the
                // detail text shown under the status.
                TryDeletePartial();
                completed = true;
                progressBar.Style = ProgressBarStyle.Continuous;
                progressBar.Value = 0;
                SetStatus(Localization.Text("No se pudo instalar Torrirex", "Torrirex couldn't be installed"),
                    FriendlyError(error));
                cancelButton.Text = Localization.Text("Cerrar", "Close");
                cancelButton.Enabled = true;
            }
        }

        private static string FindInstalledApplication(string expectedVersion)
        {
            string root = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                InstalledRootName);
            // The standard install root is LocalApplicationData\torrirexprivacybrowser.
            return FindInstalledApplicationAtRoot(root, expectedVersion);
        }

        internal static string FindInstalledApplicationAtRoot(string root, string expectedVersion)
        {
            if (string.IsNullOrWhiteSpace(root) || !Regex.IsMatch(expectedVersion ?? "",
                @"^\d+\.\d+\.\d+(?:-[0-9A-Za-z.-]+)?$"))
            {
                return null;
            }

            string installedExecutable = Path.Combine(root, InstalledExecutableName);
            string updater = Path.Combine(root, "Update.exe");
            string versionedExecutable = Path.Combine(
                root,
                "app-" + expectedVersion,
                InstalledExecutableName);
            if (!File.Exists(installedExecutable) || !File.Exists(updater) ||
                !File.Exists(versionedExecutable))
            {
                return null;
            }

            try
            {
                string installedVersion = FileVersionInfo.GetVersionInfo(installedExecutable).FileVersion;
                return VersionsMatch(installedVersion, expectedVersion)
                    ? installedExecutable
                    : null;
            }
            catch
            {
                return null;
            }
        }

        private static bool VersionsMatch(string installedVersion, string expectedVersion)
        {
            Match installed = Regex.Match(installedVersion ?? "", @"^(\d+)\.(\d+)\.(\d+)");
            Match expected = Regex.Match(expectedVersion ?? "", @"^(\d+)\.(\d+)\.(\d+)");
            if (!installed.Success || !expected.Success)
            {
                return false;
            }

            for (int index = 1; index <= 3; index++)
            {
                if (!string.Equals(installed.Groups[index].Value,
                    expected.Groups[index].Value, StringComparison.Ordinal))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Before completion this only requests cancellation. The pipeline's catch block then
        /// updates the UI and sets completed, so the next click closes the form.
        /// </summary>
        private void OnCancelClick(object sender, EventArgs args)
        {
            if (completed)
            {
                Close();
                return;
            }
            cancellation.Cancel();
        }

        /// <summary>
        /// InvalidDataException messages are shown as they stand, because the checks in this class
        /// build them from localized text. Other exception types get fixed localized messages, so
        /// their own text is not displayed.
        /// </summary>
        private static string FriendlyError(Exception error)
        {
            // Non-200 responses are thrown as HttpRequestException by the download helpers, so
            // they also get the connection message.
            if (error is HttpRequestException || error is System.Net.WebException)
            {
                return Localization.Text(
                    "Comprueba tu conexión e inténtalo nuevamente.",
                    "Check your connection and try again.");
            }
            if (error is CryptographicException)
            {
                return Localization.Text(
                    "La actualización no superó la verificación criptográfica.",
                    "The update failed cryptographic verification.");
            }
            if (error is InvalidDataException)
            {
                return error.Message;
            }
            return Localization.Text(
                "Ocurrió un error inesperado. Inténtalo nuevamente.",
                "An unexpected error occurred. Try again.");
        }

        private void SetStatus(string status, string detail)
        {
            statusLabel.Text = status;
            detailLabel.Text = detail;
        }

        /// <summary>
        /// Ignores reports without a positive total. Example: 52,428,800 of 104,857,600 bytes gives
        /// a ratio of 0.5, a bar value of 500, and detail text of 50.0 MB of 100.0 MB at 50
        /// percent, formatted for the current culture.
        /// </summary>
        private void UpdateProgress(DownloadProgress progress)
        {
            if (progress.Total <= 0)
            {
                return;
            }
            double ratio = Math.Max(0.0, Math.Min(1.0, (double)progress.Received / progress.Total));
            progressBar.Value = Math.Min(progressBar.Maximum, (int)(ratio * progressBar.Maximum));
            detailLabel.Text = string.Format(CultureInfo.CurrentCulture,
                Localization.Text("{0:N1} MB de {1:N1} MB · {2:P0}", "{0:N1} MB of {1:N1} MB · {2:P0}"),
                progress.Received / 1048576.0, progress.Total / 1048576.0, ratio);
        }

        /// <summary>
        /// Redirects are not followed, so a 3xx reply fails the status check instead of leading to
        /// another host. With decompression off, the bytes that are checked are exactly the bytes
        /// the server sent. Each download creates and disposes its own client.
        /// </summary>
        private static HttpClient CreateHttpClient()
        {
            var handler = new HttpClientHandler
            {
                AllowAutoRedirect = false,
                AutomaticDecompression = System.Net.DecompressionMethods.None
            };
            var client = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(30) };
            client.DefaultRequestHeaders.UserAgent.ParseAdd("PririVik/1.0");
            return client;
        }

        /// <summary>
        /// Buffers a whole small response in memory and rejects it when Content-Length or the
        /// running total exceeds maximumBytes. Example with 65536: a body of exactly 65536 bytes is
        /// accepted, and one more byte throws. The size message names the manifest even when the
        /// signature is being fetched.
        /// </summary>
        private static async Task<byte[]> DownloadSmallFileAsync(Uri uri, int maximumBytes,
            CancellationToken token)
        {
            EnsureTrustedUri(uri);
            using (HttpClient client = CreateHttpClient())
            using (HttpResponseMessage response = await client.GetAsync(uri,
                HttpCompletionOption.ResponseHeadersRead, token))
            {
                // Only 200 is accepted. Redirects and every other status become
                // HttpRequestException.
                if (response.StatusCode != System.Net.HttpStatusCode.OK)
                {
                    throw new HttpRequestException("The update server returned " +
                        (int)response.StatusCode);
                }
                if (response.Content.Headers.ContentLength.HasValue &&
                    response.Content.Headers.ContentLength.Value > maximumBytes)
                {
                    throw new InvalidDataException(Localization.Text(
                        "El manifiesto de actualización es demasiado grande.",
                        "The update manifest is too large."));
                }

                using (Stream input = await response.Content.ReadAsStreamAsync())
                using (var buffer = new MemoryStream())
                {
                    var chunk = new byte[8192];
                    int read;
                    while ((read = await input.ReadAsync(chunk, 0, chunk.Length, token)) > 0)
                    {
                        // Checked before writing, so the buffer never grows past the limit even
                        // when Content-Length was missing or understated.
                        if (buffer.Length + read > maximumBytes)
                        {
                            throw new InvalidDataException(Localization.Text(
                                "El manifiesto de actualización es demasiado grande.",
                                "The update manifest is too large."));
                        }
                        buffer.Write(chunk, 0, read);
                    }
                    return buffer.ToArray();
                }
            }
        }

        /// <summary>
        /// Decodes the base64 signature and loads the embedded public key. It then verifies an RSA
        /// signature over SHA-256 of the exact manifest bytes. A bad encoding and a failed check
        /// both raise CryptographicException, which FriendlyError reports as a failed verification.
        /// </summary>
        internal static void VerifyManifestSignature(byte[] manifestBytes, string signatureText)
        {
            byte[] signature;
            try
            {
                signature = Convert.FromBase64String(signatureText);
            }
            catch (FormatException)
            {
                throw new CryptographicException("Invalid update signature encoding");
            }

            string publicKey = Encoding.UTF8.GetString(Convert.FromBase64String(PublicKeyXmlBase64));
            using (var rsa = new RSACryptoServiceProvider())
            {
                // Keeps the imported key from being saved in a CSP key container when the provider
                // is disposed.
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(publicKey);
                // Passing the SHA-256 OID makes VerifyData hash the bytes itself and check PKCS#1
                // v1.5 padding.
                string hashOid = CryptoConfig.MapNameToOID("SHA256");
                if (!rsa.VerifyData(manifestBytes, hashOid, signature))
                {
                    throw new CryptographicException("Update manifest signature verification failed");
                }
            }
        }

        /// <summary>
        /// Throws InvalidDataException when the JSON yields no object, for example a literal null.
        /// Malformed JSON raises the serializer's own exception instead, which is shown as the
        /// unexpected-error message.
        /// </summary>
        internal static ReleaseManifest DeserializeManifest(byte[] manifestBytes)
        {
            using (var stream = new MemoryStream(manifestBytes))
            {
                var serializer = new DataContractJsonSerializer(typeof(ReleaseManifest));
                var manifest = serializer.ReadObject(stream) as ReleaseManifest;
                if (manifest == null)
                {
                    throw new InvalidDataException(Localization.Text(
                        "El manifiesto de actualización no es válido.",
                        "The update manifest is invalid."));
                }
                return manifest;
            }
        }

        /// <summary>
        /// Rejects the manifest unless it has schema 1, the expected key id, the stable channel, a
        /// dotted three-number version, a 64-digit hex SHA-256, a size within the package bounds,
        /// and an HTTPS package URL on the allowed host that ends in .exe. Example: version
        /// "3.0.1-rc.2" with a lowercase hash passes, while "v3.0.1" or a 63-digit hash fails.
        /// </summary>
        internal static void ValidateManifest(ReleaseManifest manifest)
        {
            if (manifest.SchemaVersion != 1)
            {
                throw new InvalidDataException(Localization.Text(
                    "La versión del manifiesto no es compatible.",
                    "The manifest version is not supported."));
            }
            // Raised as CryptographicException, so the user sees the verification-failure message
            // rather than this text.
            if (!string.Equals(manifest.KeyId, ExpectedKeyId, StringComparison.Ordinal))
            {
                throw new CryptographicException("Unexpected update signing key");
            }
            if (!string.Equals(manifest.Channel, "stable", StringComparison.Ordinal))
            {
                throw new InvalidDataException(Localization.Text(
                    "El canal de actualización no es válido.",
                    "The update channel is invalid."));
            }
            if (!Regex.IsMatch(manifest.Version ?? "", @"^\d+\.\d+\.\d+(?:-[0-9A-Za-z.-]+)?$"))
            {
                throw new InvalidDataException(Localization.Text(
                    "La versión publicada no es válida.",
                    "The published version is invalid."));
            }
            if (!Regex.IsMatch(manifest.PackageSha256 ?? "", @"^[A-Fa-f0-9]{64}$"))
            {
                throw new InvalidDataException(Localization.Text(
                    "El hash publicado no es válido.",
                    "The published hash is invalid."));
            }
            if (manifest.PackageSize < MinPackageBytes || manifest.PackageSize > MaxPackageBytes)
            {
                throw new InvalidDataException(Localization.Text(
                    "El tamaño publicado no es válido.",
                    "The published package size is invalid."));
            }
            // A relative or malformed URL makes this constructor throw before the host check,
            // which leads to the generic error message.
            var packageUri = new Uri(manifest.PackageUrl, UriKind.Absolute);
            EnsureTrustedUri(packageUri);
            if (!manifest.PackageUrl.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(Localization.Text(
                    "El paquete publicado no es un instalador válido.",
                    "The published package is not a valid installer."));
            }
        }

        /// <summary>
        /// Throws InvalidDataException so that FriendlyError shows the localized message to the
        /// user. The host comparison ignores case.
        /// </summary>
        private static void EnsureTrustedUri(Uri uri)
        {
            if (uri == null || !uri.IsAbsoluteUri || uri.Scheme != Uri.UriSchemeHttps ||
                !string.Equals(uri.Host, AllowedHost, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(Localization.Text(
                    "La descarga no pertenece al servidor seguro de Torrirex.",
                    "The download does not belong to Torrirex's secure server."));
            }
        }

        /// <summary>
        /// Streams the package to destination while hashing it, and checks the signed size three
        /// ways: Content-Length if present, a running total that may not exceed it, and a final
        /// total that must equal it. The hash is compared only after the last byte, so a mismatch
        /// leaves a full but unverified file for the caller to delete.
        /// </summary>
        private static async Task DownloadAndVerifyPackageAsync(Uri packageUri,
            string destination, ReleaseManifest manifest, IProgress<DownloadProgress> progress,
            CancellationToken token)
        {
            EnsureTrustedUri(packageUri);
            using (HttpClient client = CreateHttpClient())
            using (HttpResponseMessage response = await client.GetAsync(packageUri,
                HttpCompletionOption.ResponseHeadersRead, token))
            {
                if (response.StatusCode != System.Net.HttpStatusCode.OK)
                {
                    throw new HttpRequestException("The update server returned " +
                        (int)response.StatusCode);
                }

                if (response.Content.Headers.ContentLength.HasValue &&
                    response.Content.Headers.ContentLength.Value != manifest.PackageSize)
                {
                    throw new InvalidDataException(Localization.Text(
                        "El tamaño descargado no coincide con la publicación firmada.",
                        "The downloaded size does not match the signed release."));
                }

                using (Stream input = await response.Content.ReadAsStreamAsync())
                using (var output = new FileStream(destination, FileMode.CreateNew,
                    FileAccess.Write, FileShare.None, 128 * 1024, useAsync: true))
                using (SHA256 hash = SHA256.Create())
                {
                    var buffer = new byte[128 * 1024];
                    long totalRead = 0;
                    int read;
                    while ((read = await input.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
                    {
                        totalRead += read;
                        if (totalRead > manifest.PackageSize)
                        {
                            throw new InvalidDataException(Localization.Text(
                                "La descarga excedió el tamaño firmado.",
                                "The download exceeded the signed size."));
                        }

                        // The hash sees the same bytes, in the same order, that are written to
                        // disk. Passing the same array as the output only copies the bytes onto
                        // themselves.
                        hash.TransformBlock(buffer, 0, read, buffer, 0);
                        await output.WriteAsync(buffer, 0, read, token);
                        progress.Report(new DownloadProgress
                        {
                            Received = totalRead,
                            Total = manifest.PackageSize
                        });
                    }

                    // An empty final block completes the digest so that hash.Hash can be read.
                    hash.TransformFinalBlock(new byte[0], 0, 0);
                    // Flushed before the checks so the file on disk holds everything that was
                    // hashed.
                    await output.FlushAsync(token);

                    if (totalRead != manifest.PackageSize)
                    {
                        throw new InvalidDataException(Localization.Text(
                            "La descarga quedó incompleta.",
                            "The download is incomplete."));
                    }

                    // BytesToHex produces uppercase digits, and FixedTimeHexEquals ignores case,
                    // so a lowercase published hash still matches.
                    string actualHash = BytesToHex(hash.Hash);
                    if (!FixedTimeHexEquals(actualHash, manifest.PackageSha256))
                    {
                        throw new CryptographicException("Downloaded package SHA-256 verification failed");
                    }
                }
            }
        }

        /// <summary>
        /// Checks a file already on disk. A size mismatch returns false without hashing; otherwise
        /// the whole file is hashed on a pool thread so the UI stays responsive. Cancellation is
        /// observed before and after hashing, not during it, and a missing file throws from
        /// FileInfo.Length instead of returning false.
        /// </summary>
        internal static Task<bool> VerifyPackageFileAsync(string filePath, ReleaseManifest manifest,
            CancellationToken token)
        {
            return Task.Run(() =>
            {
                token.ThrowIfCancellationRequested();
                var fileInfo = new FileInfo(filePath);
                if (fileInfo.Length != manifest.PackageSize)
                {
                    return false;
                }

                using (var input = File.OpenRead(filePath))
                using (SHA256 hash = SHA256.Create())
                {
                    byte[] digest = hash.ComputeHash(input);
                    token.ThrowIfCancellationRequested();
                    return FixedTimeHexEquals(BytesToHex(digest), manifest.PackageSha256);
                }
            }, token);
        }

        /// <summary>
        /// Writes two uppercase hex digits per byte, so a 32-byte SHA-256 digest becomes 64
        /// characters.
        /// </summary>
        private static string BytesToHex(byte[] bytes)
        {
            var builder = new StringBuilder(bytes.Length * 2);
            foreach (byte value in bytes)
            {
                builder.Append(value.ToString("X2", CultureInfo.InvariantCulture));
            }
            return builder.ToString();
        }

        /// <summary>
        /// Compares every character without stopping at the first difference, uppercasing both
        /// sides first. Example: "ab" against "AB" accumulates no difference and returns true. A
        /// null argument or a length mismatch returns false immediately.
        /// </summary>
        private static bool FixedTimeHexEquals(string left, string right)
        {
            if (left == null || right == null || left.Length != right.Length)
            {
                return false;
            }

            int difference = 0;
            for (int index = 0; index < left.Length; index++)
            {
                difference |= char.ToUpperInvariant(left[index]) ^
                    char.ToUpperInvariant(right[index]);
            }
            return difference == 0;
        }

        /// <summary>
        /// Best-effort cleanup used by both catch blocks. Once a path was recorded, it is cleared
        /// even if the deletion failed.
        /// </summary>
        private void TryDeletePartial()
        {
            if (string.IsNullOrEmpty(partialPath))
            {
                return;
            }
            try
            {
                if (File.Exists(partialPath))
                {
                    File.Delete(partialPath);
                }
            }
            catch
            {
                // Leave only an incomplete file behind if cleanup is impossible.
            }
            partialPath = null;
        }

        /// <summary>
        /// While work is running, the first close requests cancellation and keeps the window open,
        /// so the catch block can clean up and show the result. A second close while cancellation
        /// is pending goes through, and once completed is set closing is never blocked.
        /// </summary>
        private void OnFormClosing(object sender, FormClosingEventArgs args)
        {
            if (!completed && !cancellation.IsCancellationRequested)
            {
                cancellation.Cancel();
                args.Cancel = true;
            }
        }
    }
}
