/*
 * Each test gets a Vault over its own temp root, and Dispose removes that root. The tests cover
 * encryption at rest, the allowed key set and its length limit, the value size limit, and cache
 * trimming on the first cache write.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace GarreMex.Desktop.Tests
{
    public class VaultTests : IDisposable
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), "vault-" + Guid.NewGuid().ToString("N"));
        private readonly Vault vault;

        public VaultTests() { vault = new Vault(root); }

        public void Dispose() { if (Directory.Exists(root)) Directory.Delete(root, true); }

        [Fact]
        public void RecordReadsBackThroughEncryptionAndNullDeletesIt()
        {
            vault.Write("session", "signed in as Ana");
            Assert.Equal("signed in as Ana", vault.Read("session"));
            // Records are stored under private/ in a file named by Vault.Digest of the key, and
            // the plaintext must not appear in its bytes.
            var stored = File.ReadAllBytes(Path.Combine(root, "private", Vault.Digest("session")));
            Assert.DoesNotContain("signed in as Ana", Encoding.UTF8.GetString(stored));
            vault.Write("session", null);
            Assert.Null(vault.Read("session"));
        }

        [Fact]
        public void OnlySessionCacheAndOutboxKeysAreAccepted()
        {
            // The list covers null, empty, a key outside the allowed prefixes, and an outbox key
            // of 7 + 1500 = 1507 characters.
            foreach (var key in new[] { null, "", "settings", "outbox/" + new string('x', 1500) })
                Assert.Throws<ArgumentException>(() => vault.Write(key, "value"));
            // The 7 + 1493 = 1500 character key is accepted, so the length limit lies between 1500
            // and 1506 characters.
            vault.Write("outbox/" + new string('x', 1493), "kept");
            Assert.Equal("kept", vault.Read("outbox/" + new string('x', 1493)));
        }

        [Fact]
        public void ValueOverTwelveMebibytesIsRefused()
        {
            // 12 × 1024 × 1024 + 1 = 12,582,913 characters is one past the limit, and a refused
            // write must leave no record behind.
            Assert.Throws<IOException>(() => vault.Write("outbox/big", new string('a', 12 * 1024 * 1024 + 1)));
            Assert.Null(vault.Read("outbox/big"));
        }

        [Fact]
        public void FirstCacheWriteTrimsOldFilesAndFilesPastTheCacheLimit()
        {
            var cache = Directory.CreateDirectory(Path.Combine(root, "cache")).FullName;
            string Make(string key, long length, TimeSpan age)
            {
                var path = Path.Combine(cache, Vault.Digest(key));
                using (var file = File.Create(path)) file.SetLength(length);
                File.SetLastWriteTimeUtc(path, DateTime.UtcNow - age);
                return path;
            }
            // Two 40 MiB files (40L << 20 = 41,943,040 bytes) together pass the cache limit, so
            // only the older one may be removed.
            var newer = Make("cache/newer", 40L << 20, TimeSpan.FromMinutes(1));
            var past = Make("cache/past", 40L << 20, TimeSpan.FromMinutes(2));
            // This file is tiny but eight days old, so age alone removes it.
            var stale = Make("cache/stale", 10, TimeSpan.FromDays(8));
            // This name is not a digest, and the file must survive trimming.
            var other = Path.Combine(cache, "notes.incoming");
            File.WriteAllText(other, "left alone");
            vault.Write("cache/page", "<p>page</p>");
            Assert.True(File.Exists(newer));
            Assert.False(File.Exists(past));
            Assert.False(File.Exists(stale));
            Assert.True(File.Exists(other));
            Assert.Equal("<p>page</p>", vault.Read("cache/page"));
        }
    }
}
