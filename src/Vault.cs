/*
 * Stores string records as files encrypted with Windows data protection for the current user. Each
 * file is named by the lowercase SHA-256 hex of its key, with cache keys under "cache" and other
 * keys under "private". Reads and writes share one lock. Writes go to an ".incoming" side file
 * that then replaces the record, and some cache writes prune the cache folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
namespace GarreMex.Desktop {
 internal sealed class Vault {
  const int EntryLimit = 12 * 1024 * 1024;
  const long CacheLimit = 72L * 1024 * 1024;
  readonly string root; readonly object gate = new object(); readonly byte[] entropy = Encoding.UTF8.GetBytes("GarreMex desktop storage v1");
  int cacheWrites;
  internal Vault(string root) { this.root = root; }
  internal static string Digest(string value) {
   using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-", "").ToLowerInvariant();
  }
  string PathFor(string key) {
   // Only "session" and keys starting with "cache/" or "outbox/", up to 1500 characters, are
   // accepted; any other key throws.
   if (string.IsNullOrEmpty(key) || key.Length > 1500 || (key != "session" && !key.StartsWith("cache/") && !key.StartsWith("outbox/"))) throw new ArgumentException("Invalid offline record.");
   return Path.Combine(root, key.StartsWith("cache/") ? "cache" : "private", Digest(key));
  }
  internal string Read(string key) {
   lock (gate) {
    var file = PathFor(key);
    if (!File.Exists(file)) return null;
    // The 4 KiB margin above the plaintext limit allows for the bytes that protection adds.
    if (new FileInfo(file).Length > EntryLimit + 4 * 1024) throw new IOException("Offline record is too large.");
    var plain = ProtectedData.Unprotect(File.ReadAllBytes(file), entropy, DataProtectionScope.CurrentUser);
    return Encoding.UTF8.GetString(plain);
   }
  }
  internal void Write(string key, string value) {
   lock (gate) {
    var file = PathFor(key);
    // A null value deletes the record.
    if (value == null) { File.Delete(file); return; }
    var bytes = Encoding.UTF8.GetBytes(value);
    if (bytes.Length > EntryLimit) throw new IOException("This data exceeds the offline storage limit.");
    var directory = Path.GetDirectoryName(file); Directory.CreateDirectory(directory);
    var incoming = file + ".incoming";
    var protectedBytes = ProtectedData.Protect(bytes, entropy, DataProtectionScope.CurrentUser);
    using (var output = new FileStream(incoming, FileMode.Create, FileAccess.Write, FileShare.None)) { output.Write(protectedBytes, 0, protectedBytes.Length); output.Flush(true); }
    if (File.Exists(file)) File.Replace(incoming, file, null); else File.Move(incoming, file);
    // The counter starts at zero, so trimming runs on the first cache write and on each tenth one
    // after it.
    if (key.StartsWith("cache/") && ++cacheWrites % 10 == 1) TrimCache(directory);
   }
  }
  void TrimCache(string dir) {
   // Length 64 matches digest names, so ".incoming" files are skipped.
   var files = new DirectoryInfo(dir).EnumerateFiles().Where(file => file.Name.Length == 64).OrderByDescending(file => file.LastWriteTimeUtc).ToArray();
   long kept = 0;
   foreach (var file in files) {
    kept += file.Length;
    // Files are checked newest first. Once the running total passes 72 MiB, that file and every
    // older one are deleted. Files last written over seven days ago are also deleted.
    if (kept > CacheLimit || file.LastWriteTimeUtc < DateTime.UtcNow.AddDays(-7)) file.Delete();
   }
  }
 }
}
