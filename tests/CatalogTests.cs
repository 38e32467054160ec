/*
 * Checks the catalog and manifest types against entries signed by a test RSA key: which entries
 * Catalog.Offered keeps and in what order, what Catalog.Parse drops or refuses, and when a
 * Manifest verifies. Signed sets every field first and then signs the entry's own signed texts, so
 * any later change to a signed field leaves a signature that no longer matches. Json serialises a
 * catalog the same way the release host writes one, so Parse sees the published layout.
 */
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using CalteVan.WebSetup.Stubs;
using Xunit;

namespace CalteVan.WebSetup.Tests
{
    public class CatalogTests
    {
        /// <summary>
        /// One key is shared by every test in the class. Its entries pass only when its public half
        /// is handed to Offered or set as ReleaseKey.Current.
        /// </summary>
        private static readonly RSA Signer = new RSACryptoServiceProvider(2048);

        private static CatalogEntry Signed(string id, int order = 1, bool? active = null)
        {
            // Fields are fixed before signing. Changing Name or Size afterwards, as the ordering
            // test does, makes the entry drop out of Offered.
            var e = new CatalogEntry { Id = id, Name = id, Order = order, Active = active, Version = "1.0.0",
                File = id + ".exe", Size = 10, Sha256 = new string('a', 64) };
            // Offered keeps an entry only when both of its signatures check out, so each one is
            // made here over its own text.
            e.Signature = ReleaseHost.Sign(Signer, e.Manifest.SignedText);
            e.InfoSignature = ReleaseHost.Sign(Signer, e.InfoSignedText);
            return e;
        }

        private static byte[] Json(Catalog c)
        {
            var s = new MemoryStream();
            new DataContractJsonSerializer(typeof(Catalog)).WriteObject(s, c);
            return s.ToArray();
        }

        [Fact]
        public async Task PublishedCatalogIsOfferedUnderItsOwnKeyOnly()
        {
            using (var s = new Stage())
            using (var d = new Downloader(s.Source, s.Downloads))
            {
                var catalog = await d.CatalogAsync(CancellationToken.None);
                // The published entries carry Order 1 and 2, which fixes this sequence.
                Assert.Equal(new[] { "caltevan", "heydevice" }, catalog.Offered(s.Key).Select(e => e.Id));
                // The built-in release key did not make the stage's signatures, so nothing is
                // offered under it.
                Assert.Empty(catalog.Offered(ReleaseKey.Release));
            }
        }

        [Fact]
        public void OfferedKeepsActiveEntriesWithBothSignaturesByOrderThenId()
        {
            var renamed = Signed("renamed");
            renamed.Name = "Other";
            var resized = Signed("resized");
            resized.Size = 11;
            // Trace: hidden is inactive, and renamed and resized no longer match their signatures,
            // so all three are dropped. The rest sort by Order and then Id: a and c have Order 1
            // and b has 2, giving a, c, b.
            var catalog = new Catalog { Products = new[] { Signed("b", 2), Signed("c"), Signed("hidden", 0, false), renamed, resized, Signed("a") } };
            Assert.Equal(new[] { "a", "c", "b" }, catalog.Offered(Signer.ExportParameters(false)).Select(e => e.Id));
        }

        [Fact]
        public void ParseDropsBadAndRepeatedEntriesWithinTheFirstTwenty()
        {
            var first = Signed("a");
            first.Exe = "First.exe";
            // Bad is dropped and the second a is a repeat. Of the twenty e entries only e0 to e16
            // are expected, so only the first twenty entries are looked at: 3 + 17 = 20.
            var products = new[] { Signed("Bad"), first, Signed("a") }
                .Concat(Enumerable.Range(0, 20).Select(i => Signed("e" + i))).ToArray();
            var parsed = Catalog.Parse(Json(new Catalog { Products = products }));
            Assert.Equal(new[] { "a" }.Concat(Enumerable.Range(0, 17).Select(i => "e" + i)), parsed.Products.Select(e => e.Id));
            // Of two entries with the same id, the first one is kept.
            Assert.Equal("First.exe", parsed.Products[0].Exe);
        }

        [Fact]
        public void ParseRefusesANewerFormatNoProductsOrOversizeAsAWhole()
        {
            // A newer format, an empty product list and broken JSON each make Parse return null,
            // never a partial catalog.
            Assert.Null(Catalog.Parse(Json(new Catalog { FormatVersion = Catalog.Format + 1, Products = new[] { Signed("a") } })));
            Assert.Null(Catalog.Parse(Json(new Catalog { FormatVersion = Catalog.Format })));
            Assert.Null(Catalog.Parse(new byte[] { (byte)'[' }));

            var json = Json(new Catalog { Products = new[] { Signed("a") } });
            // Trailing spaces bring the JSON to an exact length, so the size limit is tested at
            // its boundary: MaxJson bytes parse, and one byte more is refused.
            byte[] Padded(int length) => json.Concat(Enumerable.Repeat((byte)' ', length - json.Length)).ToArray();
            Assert.Single(Catalog.Parse(Padded(Catalog.MaxJson)).Products);
            Assert.Null(Catalog.Parse(Padded(Catalog.MaxJson + 1)));
        }

        [Fact]
        public void ManifestVerifiesOnlyForItsProductUnderTheCurrentKey()
        {
            var m = Signed("caltevan").Manifest;
            // The hash is upper-cased, yet the manifest verifies below, so the case of the hex
            // digest does not break its signature.
            m.Sha256 = m.Sha256.ToUpperInvariant();
            var json = new MemoryStream();
            new DataContractJsonSerializer(typeof(Manifest)).WriteObject(json, m);

            Assert.False(Manifest.Parse(json.ToArray()).Verify());
            // Current is shared static state, so it is swapped for the test key here and restored
            // in finally.
            ReleaseKey.Current = Signer.ExportParameters(false);
            try
            {
                Assert.True(Manifest.Parse(json.ToArray()).Verify());
                // Parsed for heydevice, a caltevan manifest fails verification, so the product id
                // takes part in the check.
                Assert.False(Manifest.Parse(json.ToArray(), "heydevice").Verify());
            }
            finally { ReleaseKey.Current = ReleaseKey.Release; }

            // A file name that climbs out of the download folder makes Parse reject the whole
            // manifest.
            m.File = "..\\setup.exe";
            json.SetLength(0);
            new DataContractJsonSerializer(typeof(Manifest)).WriteObject(json, m);
            Assert.Null(Manifest.Parse(json.ToArray()));
        }
    }
}
