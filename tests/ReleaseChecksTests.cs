/*
 * Tests the form's static release checks without a window: manifest parsing and field validation,
 * the manifest signature, detection of an installed copy, and checking a cached package. Each bad
 * manifest comes from one valid JSON text by a single string replacement. The signature test reads
 * from the running update server, and the others use temporary files.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Torrirex.WebSetup.Tests
{
    public class ReleaseChecksTests
    {
        private const string KeyId =
            "rsa-sha256:a16bbe01bdac34aaec3b8d8d9dfc2a04e7111900a7f09e63cffaad28203373f7";
        /// <summary>
        /// Sixty-four hex digits, the length of a SHA-256 digest, so the sample hash is well formed
        /// but matches no file used here.
        /// </summary>
        private static readonly string Hash = new string('a', 64);

        /// <summary>
        /// Replace changes every occurrence, so each search text occurs once; for example, the
        /// quoted 1.4.2 hits only the version field and not the package URL.
        /// </summary>
        private static ReleaseManifest Read(string replace = null, string with = null)
        {
            string json = "{\"schemaVersion\":1,\"keyId\":\"" + KeyId + "\",\"channel\":\"stable\"," +
                "\"version\":\"1.4.2\",\"packageUrl\":\"https://update.example/win/web/Torrirex-1.4.2.exe\"," +
                "\"packageSha256\":\"" + Hash + "\",\"packageSize\":1048576}";
            return InstallerForm.DeserializeManifest(
                Encoding.UTF8.GetBytes(replace == null ? json : json.Replace(replace, with)));
        }

        [Fact]
        public void GoodManifestIsAcceptedAndEachBadFieldRefused()
        {
            ReleaseManifest manifest = Read();
            InstallerForm.ValidateManifest(manifest);
            Assert.Equal("1.4.2", manifest.Version);
            Assert.Equal(1048576, manifest.PackageSize);

            var bad = new[]
            {
                Tuple.Create("\"schemaVersion\":1", "\"schemaVersion\":2"),
                Tuple.Create(KeyId, "rsa-sha256:other"),
                Tuple.Create("stable", "beta"),
                Tuple.Create("\"1.4.2\"", "\"1.4\""),
                Tuple.Create(Hash, "xyz"),
                Tuple.Create("1048576", "1024"),
                Tuple.Create("https://", "http://"),
                Tuple.Create("update.example", "elsewhere.example"),
                Tuple.Create("1.4.2.exe", "1.4.2.zip")
            };
            foreach (var change in bad)
            {
                // Record.Exception returns null when nothing is thrown, and null matches neither
                // type, so an accepted case fails, naming its replacement.
                Exception error = Record.Exception(() => InstallerForm.ValidateManifest(
                    Read(change.Item1, change.Item2)));
                Assert.True(error is InvalidDataException || error is CryptographicException,
                    change.Item2 + " was not refused");
            }
        }

        [Fact]
        public void SignatureOfTheServedManifestHoldsForItsExactBytes()
        {
            byte[] manifest = InstallerFormTests.Fetch("latest.json");
            // Trim drops surrounding whitespace, such as a trailing newline, from the signature
            // text before it is checked.
            string signature = Encoding.ASCII.GetString(InstallerFormTests.Fetch("latest.json.sig")).Trim();
            InstallerForm.VerifyManifestSignature(manifest, signature);

            // Flipping the lowest bit of the middle byte must break verification, since the
            // signature covers these exact bytes.
            manifest[manifest.Length / 2] ^= 1;
            Assert.Throws<CryptographicException>(() => InstallerForm.VerifyManifestSignature(manifest, signature));
            Assert.Throws<CryptographicException>(() => InstallerForm.VerifyManifestSignature(manifest, "not base64!"));
        }

        [Fact]
        public void InstalledBrowserIsFoundOnlyWhenWholeAndOfTheSameVersion()
        {
            // The assembly file serves as a real executable to copy into each place the lookup
            // checks.
            string exe = typeof(InstallerForm).Assembly.Location;
            string root = InstallerFormTests.NewFolder();
            string main = Path.Combine(root, "Torrirex Privacy Browser.exe");
            File.Copy(exe, main);
            foreach (string version in new[] { "1.0.0", "2.0.0" })
            {
                Directory.CreateDirectory(Path.Combine(root, "app-" + version));
                File.Copy(exe, Path.Combine(root, "app-" + version, "Torrirex Privacy Browser.exe"));
            }

            // Without Update.exe nothing is found; with it, only 1.0.0 yields the main exe, while
            // 2.0.0 is refused although its folder exists, and 3.0.0 has no folder.
            Assert.Null(InstallerForm.FindInstalledApplicationAtRoot(root, "1.0.0"));
            File.Copy(exe, Path.Combine(root, "Update.exe"));
            Assert.Equal(main, InstallerForm.FindInstalledApplicationAtRoot(root, "1.0.0"));
            Assert.Null(InstallerForm.FindInstalledApplicationAtRoot(root, "2.0.0"));
            Assert.Null(InstallerForm.FindInstalledApplicationAtRoot(root, "3.0.0"));
        }

        [Fact]
        public async Task CachedPackageIsTakenOnlyWithItsSizeAndHash()
        {
            var bytes = new byte[4096];
            // A fixed seed gives the same 4096 bytes on every run.
            new Random(1).NextBytes(bytes);
            string path = Path.Combine(InstallerFormTests.NewFolder(), "Torrirex-1.4.2.exe");
            File.WriteAllBytes(path, bytes);
            string hash = InstallerFormTests.Sha256Hex(bytes);

            Assert.True(await InstallerForm.VerifyPackageFileAsync(path,
                new ReleaseManifest { PackageSize = 4096, PackageSha256 = hash }, CancellationToken.None));
            // Both values must match: a size one byte short, or the all-a hash, gives false rather
            // than an exception.
            Assert.False(await InstallerForm.VerifyPackageFileAsync(path,
                new ReleaseManifest { PackageSize = 4095, PackageSha256 = hash }, CancellationToken.None));
            Assert.False(await InstallerForm.VerifyPackageFileAsync(path,
                new ReleaseManifest { PackageSize = 4096, PackageSha256 = Hash }, CancellationToken.None));
        }
    }
}
