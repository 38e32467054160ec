using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace CalteVan.WebSetup
{
    /// <summary>
    /// Command-line flags, plus /dryrun for testing against a source on this machine.
    /// </summary>
    internal sealed class Options
    {
        /// <summary>Where to look. An https address, or an http one that is this machine.</summary>
        public Uri Source { get; set; } = new Uri("https://vendor.example/downloads/");

        public bool Auto { get; set; }
        public bool Parental { get; set; }
        public string[] Products { get; set; }
        public bool Background { get; set; }
        public bool Uninstall { get; set; }
        public bool Quiet { get; set; }
        public bool OneShot => Auto || DryRun;
        public bool DryRun { get; set; }

        public static Options Read(string[] args)
        {
            string Value(string name)
                => args.Where(c => c.StartsWith("/" + name + "=", StringComparison.OrdinalIgnoreCase))
                       .Select(a => a.Substring(name.Length + 2)).FirstOrDefault();

            var o = new Options
            {
                Auto = args.Any(a => a.Equals("/auto", StringComparison.OrdinalIgnoreCase)),
                Parental = args.Any(a => a.Equals("/withparental", StringComparison.OrdinalIgnoreCase)),
                Products = (Value("products") ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                               .Select(p => p.Trim().ToLowerInvariant()).Where(Catalog.IsId).ToArray(),
                Background = args.Any(a => a.Equals("/background", StringComparison.OrdinalIgnoreCase)),
                Uninstall = args.Any(a => a.Equals("/uninstall", StringComparison.OrdinalIgnoreCase)),
                Quiet = args.Any(a => a.Equals("/quiet", StringComparison.OrdinalIgnoreCase)),
            };

            // Another source: https, or plain http only on this machine.
            if (Value("source") is string src && Uri.TryCreate(src.TrimEnd('/') + "/", UriKind.Absolute, out var u)
                && (u.Scheme == Uri.UriSchemeHttps || (u.Scheme == Uri.UriSchemeHttp && u.IsLoopback)))
                o.Source = u;

            // The dry run is only for a source on this machine.
            if (args.Any(a => a.Equals("/dryrun", StringComparison.OrdinalIgnoreCase)) && o.Source.IsLoopback)
            {
                o.DryRun = true;
                var dl = Value("downloadto");
                o.DownloadTo = dl != null && Path.IsPathRooted(dl) ? dl : null;
                var shot = Value("shot");
                o.Shot = shot != null && Path.IsPathRooted(shot) && shot.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? shot : null;
                if (Value("testkey") is string k && File.Exists(k))
                    try
                    {
                        using (var rsa = new RSACryptoServiceProvider())
                        {
                            rsa.FromXmlString(File.ReadAllText(k));
                            o.TestKey = rsa.ExportParameters(false);
                        }
                    }
                    catch (Exception) { }
            }
            return o;
        }

        /// <summary>Dry-run only: the file the installer is saved as.</summary>
        public string DownloadTo { get; set; }

        /// <summary>Dry-run only: where the dialog is photographed, a rooted .png path.</summary>
        public string Shot { get; set; }

        /// <summary>Dry-run only: a public key to check the manifest against instead of the release key.</summary>
        public RSAParameters? TestKey { get; set; }
    }
}
