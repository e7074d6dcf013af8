/*
 * Checks a server for a signed description of a Windows release, downloads and unpacks the
 * matching zip into a per-build folder under the profile's "updates" directory, and starts the
 * installed executable from there. Parse gates every path: Check, Install and OpenInstalled each
 * run it on the raw envelope, so release fields are used only after the RSA signature over the
 * payload verifies and the fields pass shape checks. Install downloads into a fresh incoming
 * folder, and Activate hashes, extracts and moves it into a release-N slot, then records the
 * envelope in active.json. OpenInstalled reads that file back and re-hashes every file before
 * launching Entry. Builds 2 and below count as already installed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace GarreMex.Desktop
{
    internal sealed class WindowsUpdates
    {
        private const string Entry = "GarreMex.exe";
        /// <summary>
        /// One cap of 64 MiB (67,108,864 bytes) used three ways: the signed download size, each
        /// file's length in Verified, and the summed uncompressed size of the zip entries.
        /// </summary>
        private const long Limit = 64L * 1024 * 1024;
        private const string Catalog = "/app-downloads/releases.json";
        /// <summary>
        /// The exact file set of a release: Parse requires the signed files map to have these keys,
        /// Activate requires the zip entries to have these names, and RemoveFiles deletes only
        /// these names. Comparison is ordinal, so a name differing only in case fails.
        /// </summary>
        private static readonly HashSet<string> Names = new HashSet<string>(StringComparer.Ordinal)
        {
            Entry, "community-shell.zip", "offline-bridge.js", "Microsoft.Web.WebView2.Core.dll",
            "Microsoft.Web.WebView2.WinForms.dll", "WebView2Loader.dll", "WebView2-License.txt",
            "QUICK-START.txt"
        };
        /// <summary>
        /// Redirects are not followed, so a 3xx response is a failure: Check returns null for it
        /// and Install's EnsureSuccessStatusCode throws.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient(
            new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
            { Timeout = TimeSpan.FromSeconds(12) };
        private readonly Uri origin;
        private readonly string root;
        /// <summary>
        /// Caps the JSON text the serializer accepts at 65536 characters, matching the 65536-byte
        /// reads in Check and OpenInstalled.
        /// </summary>
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 65536 };

        internal WindowsUpdates(Uri origin, string profile)
        {
            this.origin = origin;
            root = Path.Combine(profile, "updates");
        }

        private static bool HashFormat(string value)
        {
            // The anchors force the whole string to be exactly 64 lowercase hex digits, so an
            // uppercase digest fails; FileHash lowercases its output to match.
            return value != null && Regex.IsMatch(value, "\\A[a-f0-9]{64}\\z");
        }

        internal Release Parse(string envelope)
        {
            // The envelope holds a base64 payload and signature, and the payload is itself the
            // Releases JSON. Malformed JSON or base64 throws here, and a null field makes
            // FromBase64String throw ArgumentNullException; OpenInstalled catches these types.
            var signed = json.Deserialize<Signed>(envelope);
            if (signed == null) throw new InvalidDataException("Missing release signature.");
            var payload = Convert.FromBase64String(signed.payload);
            var signature = Convert.FromBase64String(signed.signature);
            using (var key = new RSACryptoServiceProvider())
            {
                // Keeps the imported public key from persisting in a key container once the
                // provider is disposed.
                key.PersistKeyInCsp = false;
                key.ImportParameters(new RSAParameters {
                    Modulus = Convert.FromBase64String("n4zU9to8/9Yia2ObcuwrtA3pk4XGD8E7EGjndj63Er+RPu5V4QhHWeXoS+Z12YjMSDB77nSZr840h9LvDhYVnCyimLkjna3CUXXnpl6S8Yb2zgUWOi+ECh5tYR+L7/CbVvOWA5V11IcquyPqW3VAUumvHjJ8l+MXuUe7mHj/unol6zvL26ft5o8z+1Cj7TvWBPtT9eSRvabe4aFeqpbjj0X0QJqMHtgXIJXxf98a6mrZByWSAsvrJrZrvEZDMXDcCTZtyBxgP3m0ROHuC3j/K1pnMEwqtiOfuzPF7BHGvLmnqduIfwl7fZXxr03/S0gOGRvGCBhP9THECFFKKcK5Pvl6HqBbtYRdUfHJwm5S/lIm4btHGlZjE4hPBLNrGyQ+/EEYPkmpo5afBEpjG2nAHv2qVHpF11X18x1U1tRKUTzEQrt4V5SCOQaPensHFIBi3NV4Caq5MzPIhjqXAfWN1G1O0h7cqpeWbP57rwXePs7AMG7gu08Tvwz2NnOIQGqh"),
                    Exponent = Convert.FromBase64String("AQAB") });
                // Checks a SHA-256 PKCS#1 v1.5 signature over the exact payload bytes against the
                // embedded public key, before any payload field is read.
                if (!key.VerifyData(payload, "SHA256", signature))
                    throw new InvalidDataException("The release signature is invalid.");
            }
            var catalog = json.Deserialize<Releases>(Encoding.UTF8.GetString(payload));
            var release = catalog == null ? null : catalog.windows;
            if (release == null || catalog.schema != 1 || release.build < 1 || release.size < 1 ||
                release.size > Limit || release.version == null ||
                !Regex.IsMatch(release.version, "\\A[0-9]{1,6}(\\.[0-9]{1,6}){1,2}\\z") ||
                release.path != "/app-downloads/vu-community-windows-" + release.version + ".zip" ||
                !HashFormat(release.sha256) || release.files == null ||
                !Names.SetEquals(release.files.Keys) || !release.files.Values.All(HashFormat))
                throw new InvalidDataException("The Windows release is invalid.");
            // The raw envelope is kept so Install can re-parse it and Activate can store it in
            // active.json exactly as signed.
            release.Envelope = envelope;
            return release;
        }

        internal async Task<Release> Check()
        {
            // The 12-second token covers both the request and the body read. The query value is
            // the current Unix time in seconds, so each check requests a different URL.
            using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(12)))
            using (var response = await Client.GetAsync(
                new Uri(origin, Catalog + "?check=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds()),
                HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false))
            {
                // A non-success status, redirects included, means "no update"; network errors and
                // timeouts still throw to the caller.
                if (!response.IsSuccessStatusCode) return null;
                using (var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var data = new MemoryStream())
                {
                    await CopyBounded(stream, data, 65536, timeout.Token).ConfigureAwait(false);
                    var release = Parse(Encoding.UTF8.GetString(data.ToArray()));
                    // Builds 1 and 2 pass Parse but are reported as no update, matching the build
                    // check in Install and OpenInstalled.
                    return release.build > 2 ? release : null;
                }
            }
        }

        /// <summary>
        /// Counts each chunk before writing it, so the destination never receives more than limit
        /// bytes. Example with limit 100: reads of 64 and 64 bring the total to 128, which throws
        /// before the second chunk is written. The returned total lets Install detect a short
        /// download.
        /// </summary>
        private static async Task<long> CopyBounded(Stream source, Stream destination, long limit, CancellationToken cancellation)
        {
            byte[] buffer = new byte[65536];
            long total = 0;
            for (int read; (read = await source.ReadAsync(buffer, 0, buffer.Length, cancellation).ConfigureAwait(false)) > 0; )
            {
                total += read;
                if (total > limit) throw new InvalidDataException("The update is larger than expected.");
                await destination.WriteAsync(buffer, 0, read, cancellation).ConfigureAwait(false);
            }
            return total;
        }

        private static string FileHash(string path)
        {
            // Produces lowercase hex without dashes so the result compares directly with strings
            // accepted by HashFormat.
            using (var file = File.OpenRead(path))
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Returns false if the folder or any listed file is a reparse point, or if a file is
        /// missing, over Limit, or has a different hash. Extra files in the folder are not checked.
        /// </summary>
        private static bool Verified(string folder, Release release)
        {
            var info = new DirectoryInfo(folder);
            if (!info.Exists || (info.Attributes & FileAttributes.ReparsePoint) != 0) return false;
            foreach (var expected in release.files)
            {
                var file = new FileInfo(Path.Combine(folder, expected.Key));
                if (!file.Exists || file.Length > Limit ||
                    (file.Attributes & FileAttributes.ReparsePoint) != 0 ||
                    FileHash(file.FullName) != expected.Value) return false;
            }
            return true;
        }

        /// <summary>
        /// Build 7 maps to root\release-7; Activate's cleanup reads the number back after the
        /// 8-character "release-" prefix.
        /// </summary>
        private string Slot(int build) { return Path.Combine(root, "release-" + build); }

        /// <summary>
        /// Deletes only the known names plus download.zip, and removes the folder only if nothing
        /// else is left. A folder that is a reparse point is skipped untouched.
        /// </summary>
        private static void RemoveFiles(string folder)
        {
            var info = new DirectoryInfo(folder);
            if (!info.Exists || (info.Attributes & FileAttributes.ReparsePoint) != 0) return;
            foreach (var name in Names.Concat(new[] { "download.zip" }))
            {
                var path = Path.Combine(folder, name);
                if (File.Exists(path)) File.Delete(path);
            }
            if (!Directory.EnumerateFileSystemEntries(folder).Any()) Directory.Delete(folder);
        }

        internal async Task Install(Release update)
        {
            // Fields come from a fresh parse of the envelope, so edits to the settable properties
            // of the passed object have no effect.
            var release = Parse(update.Envelope);
            if (release.build <= 2) throw new InvalidOperationException("This update is already installed.");
            Directory.CreateDirectory(root);
            // A new GUID folder per attempt keeps concurrent or leftover attempts apart.
            var incoming = Path.Combine(root, "incoming-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(incoming);
            var archive = Path.Combine(incoming, "download.zip");
            // The finally block runs on success too: after a successful move the incoming path no
            // longer exists, so RemoveFiles returns at once; on failure it deletes the partial
            // files.
            try
            {
                using (var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(5)))
                using (var response = await Client.GetAsync(new Uri(origin, release.path),
                    HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false))
                {
                    response.EnsureSuccessStatusCode();
                    using (var download = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (var file = File.Create(archive))
                    {
                        // The byte count must equal the signed size exactly: a longer body throws
                        // inside CopyBounded, and a shorter one throws here.
                        var count = await CopyBounded(download, file, release.size, timeout.Token).ConfigureAwait(false);
                        if (count != release.size) throw new InvalidDataException("The update download is incomplete.");
                    }
                }
                // Hashing, extraction and moving are blocking work, so they run on the thread
                // pool.
                await Task.Run(delegate { Activate(incoming, archive, release); }).ConfigureAwait(false);
            }
            finally { RemoveFiles(incoming); }
        }

        private void Activate(string incoming, string archive, Release release)
        {
            if (FileHash(archive) != release.sha256) throw new InvalidDataException("The update checksum did not match.");
            using (var zip = ZipFile.OpenRead(archive))
            {
                // The count check rejects duplicate entry names that set equality alone would
                // accept. Names must equal the flat file names, so every entry extracts directly
                // into incoming.
                if (zip.Entries.Count != Names.Count || !Names.SetEquals(zip.Entries.Select(e => e.FullName)) ||
                    zip.Entries.Sum(e => e.Length) > Limit)
                    throw new InvalidDataException("Unexpected files in the update.");
                foreach (var entry in zip.Entries)
                    entry.ExtractToFile(Path.Combine(incoming, entry.FullName));
            }
            if (!Verified(incoming, release)) throw new InvalidDataException("The update files did not match the signed release.");
            // Removing the archive leaves only the Names files to move into the slot.
            File.Delete(archive);
            var destination = Slot(release.build);
            // An existing slot that verifies is kept, and the finally block in Install discards
            // incoming. Otherwise its known files are removed; if other files keep the folder
            // alive, the move is skipped and the check below throws.
            if (Directory.Exists(destination) && !Verified(destination, release)) RemoveFiles(destination);
            if (!Directory.Exists(destination)) Directory.Move(incoming, destination);
            if (!Verified(destination, release)) throw new IOException("The new installation could not be verified.");
            var current = Path.Combine(root, "active.json");
            var next = Path.Combine(root, "active.next");
            // Writing active.next and then replacing or moving it over active.json swaps the
            // record in one step instead of rewriting it in place.
            File.WriteAllText(next, release.Envelope, Encoding.UTF8);
            if (File.Exists(current)) File.Replace(next, current, null); else File.Move(next, current);
            int value;
            // For "release-12", Substring(8) gives "12". Only lower builds other than 2 are
            // cleaned, and IO or access errors are ignored so a locked old install does not fail
            // the update.
            foreach (var folder in Directory.EnumerateDirectories(root, "release-*"))
                if (int.TryParse(Path.GetFileName(folder).Substring(8), out value) && value < release.build && value != 2)
                    try { RemoveFiles(folder); }
                    catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Returns true only when a process was started; each listed failure maps to false. Each
        /// launch re-checks the signature and every file hash.
        /// </summary>
        internal bool OpenInstalled()
        {
            try
            {
                var active = new FileInfo(Path.Combine(root, "active.json"));
                if (!active.Exists || active.Length > 65536) return false;
                var release = Parse(File.ReadAllText(active.FullName));
                if (release.build <= 2 || !Verified(Slot(release.build), release)) return false;
                var start = new ProcessStartInfo(Path.Combine(Slot(release.build), Entry)) {
                    UseShellExecute = true, WorkingDirectory = Slot(release.build) };
                using (var process = Process.Start(start)) return process != null;
            }
            catch (InvalidDataException) { return false; }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
            catch (ArgumentException) { return false; }
            catch (FormatException) { return false; }
            catch (InvalidOperationException) { return false; }
            catch (CryptographicException) { return false; }
            catch (Win32Exception) { return false; }
        }

        /// <summary>
        /// Lowercase property names match the JSON keys. Envelope is internal, so the serializer
        /// leaves it unset and Parse fills it.
        /// </summary>
        internal sealed class Release
        {
            internal string Envelope;
            public int build { get; set; }
            public string version { get; set; }
            public string path { get; set; }
            public long size { get; set; }
            public string sha256 { get; set; }
            public Dictionary<string, string> files { get; set; }
        }

        private sealed class Signed
        {
            public string payload { get; set; }
            public string signature { get; set; }
        }

        /// <summary>
        /// The signed payload. Schema must be 1, and only the windows entry is read.
        /// </summary>
        private sealed class Releases
        {
            public int schema { get; set; }
            public Release windows { get; set; }
        }
    }
}
