/*
 * Covers WindowsUpdates' refusal of release catalogs whose signature does not verify, in Parse,
 * OpenInstalled and Install. Unsigned builds a well-formed envelope: a base64 JSON payload plus a
 * base64 signature. The same helper serves ConnectionTests, which writes it as a site catalog.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace GarreMex.Desktop.Tests
{
    public class WindowsUpdatesTests : IDisposable
    {
        private readonly string profile = Path.Combine(Path.GetTempPath(), "updates-" + Guid.NewGuid().ToString("N"));
        private readonly WindowsUpdates updates;

        public WindowsUpdatesTests() { updates = new WindowsUpdates(new Uri("http://127.0.0.1:9"), profile); }

        public void Dispose() { if (Directory.Exists(profile)) Directory.Delete(profile, true); }

        /// <summary>A well-formed release catalog with a signature that no key of the maker made.</summary>
        internal static string Unsigned(string signature = null)
        {
            // 64 hex characters, the length of a SHA-256 digest in hex, so the payload is
            // well-formed apart from its signature.
            var hash = new string('a', 64);
            var payload = "{\"schema\":1,\"windows\":{\"build\":3,\"version\":\"1.2.0\",\"path\":\"/app-downloads/vu-community-windows-1.2.0.zip\",\"size\":10,\"sha256\":\"" + hash + "\",\"files\":{}}}";
            // The default signature is valid base64 of 384 bytes, so decoding succeeds and only
            // verification can refuse it.
            return "{\"payload\":\"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(payload)) + "\",\"signature\":\"" +
                (signature ?? Convert.ToBase64String(new byte[384])) + "\"}";
        }

        [Fact]
        public void ParseRefusesEnvelopesWhoseSignatureDoesNotVerify()
        {
            Assert.Equal("The release signature is invalid.", Assert.Throws<InvalidDataException>(() => updates.Parse(Unsigned())).Message);
            // Text that is not base64 fails with FormatException while decoding, before any
            // verification.
            Assert.Throws<FormatException>(() => updates.Parse(Unsigned("not base64!")));
        }

        [Fact]
        public void OpenInstalledIsFalseWithoutAValidActiveRecord()
        {
            Assert.False(updates.OpenInstalled());
            var active = Path.Combine(Directory.CreateDirectory(Path.Combine(profile, "updates")).FullName, "active.json");
            // The padding pushes the record past 64 KiB; the next write is small enough but
            // unsigned, and both must be refused.
            File.WriteAllText(active, Unsigned() + new string(' ', 65536));
            Assert.False(updates.OpenInstalled());
            File.WriteAllText(active, Unsigned());
            Assert.False(updates.OpenInstalled());
        }

        [Fact]
        public async Task InstallRefusesAReleaseWhoseEnvelopeIsNotSigned()
        {
            await Assert.ThrowsAsync<InvalidDataException>(() => updates.Install(new WindowsUpdates.Release { Envelope = Unsigned() }));
            // The refusal must come before any updates folder is created.
            Assert.False(Directory.Exists(Path.Combine(profile, "updates")));
        }
    }
}
