/*
 * Checks Options.Read. Flags match regardless of case, product ids are lower-cased and filtered,
 * and a source is kept when it is https or when it is http on loopback. Dry run, the test key and
 * the output paths apply only under a loopback source, and paths only when they are rooted.
 */
using System.IO;
using System.Security.Cryptography;
using Xunit;

namespace CalteVan.WebSetup.Tests
{
    public class OptionsTests
    {
        [Fact]
        public void ReadTakesFlagsPlainProductsAndOnlyLoopbackHttpSources()
        {
            // CalteVan is lower-cased, while bad-id and the empty item are dropped.
            var o = Options.Read(new[] { "/AUTO", "/withparental", "/background", "/quiet", "/uninstall",
                "/products=CalteVan, bad-id,,heydevice", "/source=https://mirror.example/dl", "/dryrun" });
            Assert.True(o.Auto && o.Parental && o.Background && o.Quiet && o.Uninstall && o.OneShot);
            Assert.Equal(new[] { "caltevan", "heydevice" }, o.Products);
            Assert.Equal("https://mirror.example/dl/", o.Source.AbsoluteUri);
            // /dryrun is ignored when the source is not loopback.
            Assert.False(o.DryRun);
            // Plain http away from loopback is refused, which leaves the default source in place.
            Assert.Equal(new Options().Source, Options.Read(new[] { "/source=http://mirror.example/" }).Source);
        }

        [Fact]
        public void DryRunOnLoopbackReadsTheTestKeyAndRootedPaths()
        {
            var key = Path.GetTempFileName();
            var rsa = new RSACryptoServiceProvider(1024);
            File.WriteAllText(key, rsa.ToXmlString(false));

            // A 1024-bit public key is written as XML and checked after reading by its modulus.
            var o = Options.Read(new[] { "/dryrun", "/source=http://127.0.0.1:9/", "/testkey=" + key, "/downloadto=/tmp/dl", "/shot=/tmp/s.png" });
            Assert.True(o.DryRun && o.OneShot);
            Assert.Equal(rsa.ExportParameters(false).Modulus, o.TestKey.Value.Modulus);
            Assert.Equal("/tmp/dl", o.DownloadTo);
            Assert.Equal("/tmp/s.png", o.Shot);

            // Without /testkey there is no key. The relative /downloadto and the .jpg /shot are
            // both dropped.
            o = Options.Read(new[] { "/dryrun", "/source=http://127.0.0.1:9/", "/downloadto=dl", "/shot=/tmp/s.jpg" });
            Assert.Null(o.TestKey);
            Assert.Null(o.DownloadTo);
            Assert.Null(o.Shot);
            File.Delete(key);
        }
    }
}
