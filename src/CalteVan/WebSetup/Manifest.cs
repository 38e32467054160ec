using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;

namespace CalteVan.WebSetup
{
    /// <summary>
    /// What the downloads folder says about what to get: one small json with its own
    /// signature, naming the installer by size and by sha-256, which are both in
    /// the signed text. Verify the small thing first, and everything it names is covered by it.
    /// </summary>
    [DataContract]
    internal sealed class Manifest
    {
        [DataMember(Name = "version")] public string Version { get; set; }
        [DataMember(Name = "file")] public string File { get; set; }
        [DataMember(Name = "size")] public long Size { get; set; }
        [DataMember(Name = "sha256")] public string Sha256 { get; set; }
        [DataMember(Name = "signature")] public string Signature { get; set; }

        /// <summary>
        /// Which product this manifest is for. Not in the JSON, but in the signed text,
        /// so a manifest cannot be moved between products.
        /// </summary>
        public string Product { get; set; } = "caltevan";

        /// <summary>The text the signature is over. Both ends build it the same way or nothing matches.</summary>
        public string SignedText => string.Format("{0}-windows-update|{1}|{2}|{3}|{4}",
            Product, Version, File, Size, Sha256);

        /// <summary>No installer we publish is anywhere near this. The point is that a hostile feed cannot ask for a gigabyte.</summary>
        public const long MaxInstaller = 400L * 1024 * 1024;

        public static Manifest Parse(byte[] json, string product = "caltevan")
        {
            try
            {
                using (var s = new MemoryStream(json))
                {
                    var m = (Manifest)new DataContractJsonSerializer(typeof(Manifest)).ReadObject(s);
                    if (m == null || !m.Sane()) return null;
                    m.Product = product;
                    m.Sha256 = m.Sha256.ToLowerInvariant();
                    return m;
                }
            }
            catch (SerializationException) { return null; }
            catch (InvalidCastException) { return null; }
        }

        public bool Sane()
        {
            return Catalog.PlainFile(File, ".exe")
                && Size > 0 && Size <= MaxInstaller
                && !string.IsNullOrEmpty(Version)
                && !string.IsNullOrEmpty(Sha256)
                && !string.IsNullOrEmpty(Signature);
        }

        public bool Verify() => ReleaseKey.Verify(SignedText, Signature, ReleaseKey.Current);

        /// <summary>A file we already have and trust needs no second download.</summary>
        public bool Matches(string path) => Hasher.SameFile(path, Size, Sha256);

        /// <summary>Where the installer stands in the source folder, its name escaped.</summary>
        public static Uri FeedUrl(Uri source, string file) => new Uri(source, Uri.EscapeDataString(file));
    }

    /// <summary>Checks a file on disk against a published size and sha-256.</summary>
    internal static class Hasher
    {
        public static bool SameFile(string path, long size, string sha256)
        {
            var fi = new FileInfo(path);
            if (!fi.Exists || fi.Length != size) return false;
            using (var f = System.IO.File.OpenRead(path))
            using (var sha = SHA256.Create())
                return string.Equals(ReleaseKey.Hex(sha.ComputeHash(f)), sha256, StringComparison.OrdinalIgnoreCase);
        }
    }
}
