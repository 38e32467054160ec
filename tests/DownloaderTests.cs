/*
 * Exercises Downloader against the staged release host. It covers fetching, checking and naming an
 * installer, reusing a finished download, and resuming a partial one with a Range request. It also
 * covers discarding a corrupted body and accepting an icon only when its size and hash agree with
 * the catalog entry. The requests the host records are cleared before each step whose traffic is
 * asserted, so the assertions count only that step.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace CalteVan.WebSetup.Tests
{
    public class DownloaderTests
    {
        /// <summary>
        /// Reads the catalog and picks the single product with the id. Single throws if that id is
        /// missing or repeated.
        /// </summary>
        private static async Task<CatalogEntry> App(Downloader d, string id)
            => (await d.CatalogAsync(CancellationToken.None)).Products.Single(e => e.Id == id);

        [Fact]
        public async Task FreshDownloadIsVerifiedRenamedAndThenReusedWithoutARequest()
        {
            using (var s = new Stage())
            using (var d = new Downloader(s.Source, s.Downloads))
            {
                var m = (await App(d, "caltevan")).Manifest;
                var path = await d.InstallerAsync(m, new Progress<long>(), CancellationToken.None);
                // Installers are stored under a folder named after the version, 2.4.0 here.
                Assert.Equal(Path.Combine(s.Downloads, "2.4.0", m.File), path);
                Assert.True(m.Matches(path));
                // Once the body is verified and renamed, no .part file is left.
                Assert.False(File.Exists(path + ".part"));
                Assert.Contains(m.File, s.Host.Requests);

                s.Host.Requests.Clear();
                // The second call returns the same path and makes no request, because the stored
                // file already matches the manifest.
                Assert.Equal(path, await d.InstallerAsync(m, new Progress<long>(), CancellationToken.None));
                Assert.Empty(s.Host.Requests);
            }
        }

        [Fact]
        public async Task PartFileIsResumedWithARange()
        {
            using (var s = new Stage())
            using (var d = new Downloader(s.Source, s.Downloads))
            {
                var m = (await App(d, "caltevan")).Manifest;
                var part = Path.Combine(s.Downloads, "2.4.0", m.File + ".part");
                Directory.CreateDirectory(Path.GetDirectoryName(part));
                // The first 1000 bytes of the real installer act as an interrupted download. The
                // next request must therefore ask for bytes=1000-, which the host answers with
                // 206.
                File.WriteAllBytes(part, File.ReadAllBytes(Path.Combine(s.Release, m.File)).Take(1000).ToArray());
                s.Host.Requests.Clear();

                var path = await d.InstallerAsync(m, new Progress<long>(), CancellationToken.None);
                Assert.Equal(new[] { m.File + " bytes=1000-" }, s.Host.Requests);
                Assert.True(m.Matches(path));
            }
        }

        [Fact]
        public async Task CorruptBodyEndsAtOnceAndLeavesNothingBehind()
        {
            using (var s = new Stage())
            using (var d = new Downloader(s.Source, s.Downloads))
            {
                var m = (await App(d, "caltevan")).Manifest;
                var served = Path.Combine(s.Release, m.File);
                var bytes = File.ReadAllBytes(served);
                // Flipping one byte keeps the size but breaks the SHA-256, so only the hash check
                // can catch it.
                bytes[100] ^= 0xff;
                File.WriteAllBytes(served, bytes);
                s.Host.Requests.Clear();

                await Assert.ThrowsAsync<InvalidDataException>(() => d.InstallerAsync(m, new Progress<long>(), CancellationToken.None));
                // There is just one request, so the bad body is not fetched again, and neither the
                // file nor its .part is kept.
                Assert.Single(s.Host.Requests);
                Assert.Empty(Directory.GetFiles(Path.Combine(s.Downloads, "2.4.0")));
            }
        }

        [Fact]
        public async Task IconIsKeptOnlyWhenSizeAndHashMatch()
        {
            using (var s = new Stage())
            using (var d = new Downloader(s.Source, s.Downloads))
            {
                var app = await App(d, "heydevice");
                Assert.Equal(File.ReadAllBytes(Path.Combine(s.Release, app.Icon)), await d.IconAsync(app, CancellationToken.None));
                // Size and hash are each altered on their own and restored in between, so either
                // mismatch alone is shown to reject the icon.
                app.IconSize++;
                Assert.Null(await d.IconAsync(app, CancellationToken.None));
                app.IconSize--;
                app.IconSha256 = new string('0', 64);
                Assert.Null(await d.IconAsync(app, CancellationToken.None));
            }
        }
    }
}
