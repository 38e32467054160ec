/*
 * Parses a size-capped JSON product catalog and drops entries that fail field checks or repeat an
 * id. Offered then keeps only active entries whose two RSA signatures verify, sorted by order and
 * id, so Parse alone never checks a signature. Downloader fetches small release files under a
 * 30-second limit with cache-busting. It accepts an icon only when it matches the catalog size and
 * hash. Installers download into a per-version folder under a temp directory, resuming one .part
 * file across up to four attempts with a 60-second stall timer, then are hash-checked and renamed.
 * InstalledApps reads per-user uninstall keys by product name, and StateOf combines them with a
 * file-existence test to report not installed, installed or update available.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace CalteVan.WebSetup
{
    /// <summary>
    /// The public catalog: the suite list the install page serves to every visitor.
    /// </summary>
    [DataContract]
    internal sealed class Catalog
    {
        /// <summary>
        /// Highest catalog format this code reads. Parse rejects a larger format value but accepts
        /// smaller ones, including 0 when the field is absent from the JSON.
        /// </summary>
        public const int Format = 1;
        /// <summary>
        /// Only the first 20 raw entries are ever looked at. Parse takes them before any check, so
        /// a broken entry among them still uses up one of the 20 slots.
        /// </summary>
        public const int MaxProducts = 20;
        /// <summary>
        /// Icon size cap of 1,048,576 bytes. Sane rejects a larger IconSize, and IconAsync passes
        /// this value, cast to int, as the download limit.
        /// </summary>
        public const long MaxIcon = 1048576;
        /// <summary>
        /// Byte cap shared by the catalog, product manifest and self-manifest downloads, and
        /// checked again by Parse itself.
        /// </summary>
        public const int MaxJson = 65536;

        /// <summary>
        /// Format version.
        /// </summary>
        [DataMember(Name = "format")]
        public int FormatVersion { get; set; }

        /// <summary>
        /// The suite the catalog belongs to.
        /// </summary>
        [DataMember(Name = "suite")]
        public string Suite { get; set; }

        /// <summary>
        /// The offer list, in catalog order.
        /// </summary>
        [DataMember(Name = "products")]
        public CatalogEntry[] Products { get; set; }

        /// <summary>
        /// Parses a fetched catalog; null when it is unusable as a whole.
        /// </summary>
        /// <param name="json">Catalog bytes.</param>
        /// <returns>The catalog; null when broken.</returns>
        public static Catalog Parse(byte[] json)
        {
            // Null or oversize input fails as a whole before the serializer runs, so no partial
            // catalog is ever built from it.
            if (json == null || json.Length > MaxJson)
            {
                return null;
            }

            try
            {
                using (var stream = new MemoryStream(json))
                {
                    // The as cast yields null rather than throwing when the result is some other
                    // type; that null is then rejected by the check below.
                    var catalog = new DataContractJsonSerializer(typeof(Catalog)).ReadObject(stream) as Catalog;
                    // A missing products array or a newer format makes the whole catalog unusable.
                    // A missing format field deserializes as 0 and passes.
                    if (catalog == null || catalog.Products == null || catalog.FormatVersion > Format)
                    {
                        return null;
                    }

                    // An entry that fails its checks leaves out only itself, and entries that
                    // name the same id are kept once.
                    var products = new List<CatalogEntry>();
                    // With 25 raw entries, only the first 20 are checked. The duplicate test looks
                    // only at entries already kept. So if the first entry with id "abc" fails
                    // Sane, a later valid "abc" is still kept, but if it passes, every later "abc"
                    // is dropped.
                    foreach (var entry in catalog.Products.Take(MaxProducts))
                    {
                        // A null element in the JSON array is skipped here. The id scan is linear
                        // over the kept list, which stays at most 20 long.
                        if (entry != null && entry.Sane() && products.All((k) => k.Id != entry.Id))
                        {
                            products.Add(entry);
                        }
                    }

                    // Products is replaced by the filtered list, so later readers see only sane,
                    // unique entries. Signatures are still unchecked at this point.
                    catalog.Products = products.ToArray();
                    return catalog;
                }
            }
            catch (SerializationException)
            {
                // A catalog the serializer cannot read is unusable as a whole.
                return null;
            }
            catch (InvalidCastException)
            {
                // A catalog the serializer cannot read is unusable as a whole.
                return null;
            }
        }

        /// <summary>
        /// The entries the page may offer: active and signed by the release key, by order, then id.
        /// A bad entry leaves out only itself.
        /// </summary>
        /// <param name="key">Release public key.</param>
        /// <returns>The entries to offer.</returns>
        public IList<CatalogEntry> Offered(RSAParameters key)
        {
            // Where runs first and IsActive short-circuits, so inactive entries never have their
            // signatures verified. OrderBy is stable and ThenBy breaks ties by ordinal id. For
            // example, entries (order 2, "b"), (1, "c") and (1, "a") come out as a, c, b.
            return Products.Where((e) => e.IsActive && e.Verify(key))
                .OrderBy((e) => e.Order)
                .ThenBy((e) => e.Id, StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>
        /// Whether an id is a plain token, safe as a catalog name and as a selection flag.
        /// </summary>
        /// <param name="id">Candidate id.</param>
        /// <returns>True when plain.</returns>
        public static bool IsId(string id)
        {
            // Accepts 1 to 32 characters of lowercase ASCII letters and digits only. "app2"
            // passes, while "App2", "app-2" and any non-ASCII letter fail.
            return !string.IsNullOrEmpty(id) && id.Length <= 32 &&
                id.All((c) => (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9'));
        }

        /// <summary>
        /// Whether a name is a plain file name: inside the folder with the given extension.
        /// </summary>
        /// <param name="name">Candidate name.</param>
        /// <param name="extension">Required extension.</param>
        /// <returns>True when plain.</returns>
        public static bool PlainFile(string name, string extension)
        {
            // Rejects both slashes, colons and pipes so the name holds no path or drive part. A
            // leading dot is refused, which also rules out "..". The extension test ignores case,
            // so "Setup.EXE" passes for ".exe".
            return !string.IsNullOrEmpty(name) && name.Length <= 100 &&
                name.IndexOfAny(new char[] { '/', '\\', ':', '|' }) < 0 &&
                !name.StartsWith(".") && name.EndsWith(extension, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// One offer on the install page.
    /// </summary>
    [DataContract]
    internal sealed class CatalogEntry
    {
        /// <summary>
        /// Product identity, lowercase.
        /// </summary>
        [DataMember(Name = "id")]
        public string Id { get; set; }

        /// <summary>
        /// Display name and installer title.
        /// </summary>
        [DataMember(Name = "name")]
        public string Name { get; set; }

        /// <summary>
        /// Executable the shortcuts start; may be empty.
        /// </summary>
        [DataMember(Name = "exe")]
        public string Exe { get; set; }

        /// <summary>
        /// Offer order.
        /// </summary>
        [DataMember(Name = "order")]
        public int Order { get; set; }

        /// <summary>
        /// Offer flag; absence reads as offered.
        /// </summary>
        [DataMember(Name = "active")]
        public bool? Active { get; set; }

        /// <summary>
        /// Install options the page may choose.
        /// </summary>
        [DataMember(Name = "options")]
        public string[] Options { get; set; }

        /// <summary>
        /// Offered installer version; verified through the signed manifest line.
        /// </summary>
        [DataMember(Name = "version")]
        public string Version { get; set; }

        /// <summary>
        /// Installer name.
        /// </summary>
        [DataMember(Name = "file")]
        public string File { get; set; }

        /// <summary>
        /// Installer size in bytes.
        /// </summary>
        [DataMember(Name = "size")]
        public long Size { get; set; }

        /// <summary>
        /// Installer SHA-256, lowercase hex.
        /// </summary>
        [DataMember(Name = "sha256")]
        public string Sha256 { get; set; }

        /// <summary>
        /// Signature over this version's manifest line.
        /// </summary>
        [DataMember(Name = "signature")]
        public string Signature { get; set; }

        /// <summary>
        /// Icon file name; empty when none is offered.
        /// </summary>
        [DataMember(Name = "icon")]
        public string Icon { get; set; }

        /// <summary>
        /// Icon size in bytes.
        /// </summary>
        [DataMember(Name = "iconSize")]
        public long IconSize { get; set; }

        /// <summary>
        /// Icon SHA-256, lowercase hex.
        /// </summary>
        [DataMember(Name = "iconSha256")]
        public string IconSha256 { get; set; }

        /// <summary>
        /// Signature over this product's info line.
        /// </summary>
        [DataMember(Name = "infoSignature")]
        public string InfoSignature { get; set; }

        /// <summary>
        /// Offer flag, absent reading as offered.
        /// </summary>
        public bool IsActive
        {
            get
            {
                // Null and true both count as active; only an explicit false hides the entry from
                // Offered.
                return Active != false;
            }
        }

        /// <summary>
        /// The plain options the page may choose.
        /// </summary>
        public IList<string> OptionList
        {
            get
            {
                // Filters before taking, so up to ten valid options survive even when invalid ones
                // come first. A null array yields an empty list. InfoSignedText signs this
                // filtered list, so dropped options are neither offered nor part of the signed
                // text.
                return (Options ?? new string[0]).Where(Catalog.IsId).Take(10).ToList();
            }
        }

        /// <summary>
        /// The manifest a product ships, rebuilt from the signed catalog line for its verification.
        /// </summary>
        public Manifest Manifest
        {
            get
            {
                // Builds a new Manifest on every read, so it always reflects the entry's current
                // fields. The hash is lowercased so the catalog's hex case cannot change the
                // manifest built here.
                return new Manifest
                {
                    Product = Id,
                    Version = Version,
                    File = File,
                    Size = Size,
                    Sha256 = (Sha256 ?? "").ToLowerInvariant(),
                    Signature = Signature
                };
            }
        }

        /// <summary>
        /// The info line a product's signature covers: identity, presentation, options, icon and
        /// installer fields, in a fixed order.
        /// </summary>
        public string InfoSignedText
        {
            get
            {
                // The leading tag, field order and '|' separator are all part of what is signed;
                // changing any of them makes every published info signature fail. Nulls become
                // empty strings and numbers use the invariant culture. For example, order 3,
                // inactive, options a and b always gives ...|3|0|a,b|... whatever the machine
                // locale.
                return string.Join("|", new string[]
                {
                    "suite-windows-entry",
                    Id,
                    Name ?? "",
                    Exe ?? "",
                    Order.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    IsActive ? "1" : "0",
                    string.Join(",", OptionList),
                    Icon ?? "",
                    IconSize.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    (IconSha256 ?? "").ToLowerInvariant(),
                    Version ?? "",
                    File ?? "",
                    Size.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    (Sha256 ?? "").ToLowerInvariant()
                });
            }
        }

        /// <summary>
        /// Verifies both signatures the catalog line carries: the manifest signature (installers and
        /// sizes) and the info signature (identity, presentation, icon). Absence of either fails.
        /// </summary>
        /// <param name="key">Release public key.</param>
        /// <returns>True when both verify.</returns>
        public bool Verify(RSAParameters key)
        {
            // Both signatures must pass, and && stops at the first failure, so the info signature
            // is only checked when the manifest signature verifies.
            return ReleaseKey.Verify(Manifest.SignedText, Signature, key) &&
                ReleaseKey.Verify(InfoSignedText, InfoSignature, key);
        }

        /// <summary>
        /// Whether every field is usable before it is shown or fetched.
        /// </summary>
        /// <returns>True when usable.</returns>
        public bool Sane()
        {
            // Manifest here is the property built from this entry, so its Sane check applies to
            // the installer fields copied from the catalog line.
            if (!Catalog.IsId(Id) || !Manifest.Sane())
            {
                return false;
            }

            // Exe may be absent. When present, it must be a plain .exe name, because StateOf joins
            // it onto a folder path.
            if (!string.IsNullOrEmpty(Exe) && !Catalog.PlainFile(Exe, ".exe"))
            {
                return false;
            }

            // An icon needs a plain .png name, a size of 1 to MaxIcon bytes and a hash. A named
            // icon with IconSize 0 fails the whole entry, not just the icon.
            if (!string.IsNullOrEmpty(Icon) && (!Catalog.PlainFile(Icon, ".png") || IconSize <= 0 ||
                IconSize > Catalog.MaxIcon || string.IsNullOrEmpty(IconSha256)))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Whether fetched icon bytes are exactly what the catalog offered.
        /// </summary>
        /// <param name="bytes">Icon bytes.</param>
        /// <returns>True when they match size and hash.</returns>
        public bool IconMatches(byte[] bytes)
        {
            // The length check comes first, so wrong-sized data is never hashed. The null that
            // SmallAsync returns for a missing or oversize file also fails here.
            if (bytes == null || bytes.LongLength != IconSize)
            {
                return false;
            }

            using (var hash = SHA256.Create())
            {
                // The hex of the computed digest is compared ordinally with the lowercased catalog
                // hash.
                return ReleaseKey.Hex(hash.ComputeHash(bytes)) == (IconSha256 ?? "").ToLowerInvariant();
            }
        }
    }

    /// <summary>
    /// Finds and gets installers from the release host: every bit checked before it is used.
    /// </summary>
    internal sealed class Downloader : IDisposable
    {
        /// <summary>
        /// Production release folder when the command line names none.
        /// </summary>
        public const string DefaultSource = "https://releases.example/downloads/";

        /// <summary>
        /// The catalog file at the source root.
        /// </summary>
        public const string CatalogName = "suite-windows.json";

        /// <summary>
        /// The CalteVan manifest name at the source root.
        /// </summary>
        public const string ManifestName = "latest-windows.json";

        /// <summary>
        /// Number of download attempts per installer, counting the first one.
        /// </summary>
        private const int Tries = 4;

        /// <summary>
        /// A single client serves every request of this instance; Dispose releases it.
        /// </summary>
        private readonly HttpClient _http;
        private readonly Uri _source;

        public Downloader(Uri source, string folder = null)
        {
            // ServicePointManager.SecurityProtocol is a process-wide static, so this affects every
            // connection in the process and lets the OS choose the TLS versions.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.SystemDefault;
            _source = source;
            Folder = folder ?? DefaultFolder;
            _http = new HttpClient(new HttpClientHandler
            {
                AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate
            });
            // SmallAsync therefore adds its own 30-second limit for small files.
            _http.Timeout = Timeout.InfiniteTimeSpan; // installers are large; the stall timer guards
            // The user agent is the suite file name, then "-Setup/", then this assembly's version.
            _http.DefaultRequestHeaders.UserAgent.ParseAdd(
                Texts.SuiteFile + "-Setup/" + typeof(Downloader).Assembly.GetName().Version);
        }

        /// <summary>
        /// Temporary folder used by the web installer.
        /// </summary>
        public static string DefaultFolder
        {
            get
            {
                // Per-user temp folder; InstallerAsync adds one subfolder per version beneath it.
                return Path.Combine(Path.GetTempPath(), Texts.SuiteFile + "-Web");
            }
        }

        /// <summary>
        /// Folder where the installer is fetched and checked.
        /// </summary>
        public string Folder { get; private set; }

        /// <summary>
        /// Fetches one small release file from the source folder.
        /// </summary>
        /// <param name="name">Leaf name under the source folder.</param>
        /// <param name="max">Largest accepted size in bytes.</param>
        /// <param name="ct">Cancellation token.</param>
        /// <returns>The file bytes, or null when absent (4xx) or too large.</returns>
        private async Task<byte[]> SmallAsync(string name, int max, CancellationToken ct)
        {
            // The ticks query string plus the no-cache header ask caches for a fresh copy. _source
            // needs a trailing slash, otherwise the relative name replaces its last path segment
            // instead of landing inside it.
            var address = new Uri(_source, name + "?t=" + DateTime.UtcNow.Ticks);
            using (var request = new HttpRequestMessage(HttpMethod.Get, address))
            {
                request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
                using (var linked = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    // Limits the whole fetch to 30 seconds. On expiry, an
                    // OperationCanceledException reaches the caller while ct itself stays
                    // uncancelled, which IconAsync uses to tell a timeout from user cancellation.
                    linked.CancelAfter(TimeSpan.FromSeconds(30));
                    using (var response = await _http
                        .SendAsync(request, linked.Token).ConfigureAwait(false))
                    {
                        // Any 4xx counts as not published. A 5xx or other failure status throws
                        // HttpRequestException through EnsureSuccessStatusCode.
                        if ((int)response.StatusCode >= 400 && (int)response.StatusCode < 500)
                        {
                            // Not published: no file at all.
                            return null;
                        }

                        response.EnsureSuccessStatusCode();
                        byte[] bytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                        // The whole body is read before the size check, so a file of max + 1 bytes
                        // comes back as null, just like a missing one.
                        return bytes.Length <= max ? bytes : null;
                    }
                }
            }
        }

        /// <summary>
        /// Fetches the release catalog: null when not published, signature separate.
        /// </summary>
        /// <param name="ct">Cancellation token.</param>
        /// <returns>The catalog, or null.</returns>
        public async Task<Catalog> CatalogAsync(CancellationToken ct)
        {
            byte[] bytes = await SmallAsync(CatalogName, Catalog.MaxJson, ct).ConfigureAwait(false);
            // Parse also returns null for an unusable catalog, so callers cannot tell unpublished
            // from broken. Signatures are checked later, by Offered.
            return bytes == null ? null : Catalog.Parse(bytes);
        }

        /// <summary>
        /// Fetches the CalteVan manifest: null when not published, signature checked by the caller.
        /// </summary>
        /// <param name="ct">Cancellation token.</param>
        /// <returns>The manifest, or null.</returns>
        public async Task<Manifest> ManifestAsync(CancellationToken ct)
        {
            byte[] bytes = await SmallAsync(ManifestName, Catalog.MaxJson, ct).ConfigureAwait(false);
            return bytes == null ? null : Manifest.Parse(bytes, "caltevan");
        }

        /// <summary>
        /// Fetches the published manifest of this installer build.
        /// </summary>
        /// <param name="ct">Cancellation token.</param>
        /// <returns>The manifest, or null.</returns>
        public async Task<Manifest> SelfManifestAsync(CancellationToken ct)
        {
            byte[] bytes = await SmallAsync(Texts.SuiteFile + "-Setup.json", Catalog.MaxJson, ct)
                .ConfigureAwait(false);
            return bytes == null ? null : Manifest.Parse(bytes, Texts.SelfId);
        }

        /// <summary>
        /// Fetches one product's icon when the page offers one; null when none or it misverifies.
        /// </summary>
        /// <param name="entry">Offer entry.</param>
        /// <param name="ct">Cancellation token.</param>
        /// <returns>Icon bytes, or null.</returns>
        public async Task<byte[]> IconAsync(CatalogEntry entry, CancellationToken ct)
        {
            // No icon name means no request is made at all.
            if (string.IsNullOrEmpty(entry.Icon))
            {
                return null;
            }

            try
            {
                // Escaping keeps characters such as spaces or '#' in the name from changing the
                // URL; PlainFile has already excluded separators.
                byte[] bytes = await SmallAsync(Uri.EscapeDataString(entry.Icon), (int)Catalog.MaxIcon, ct)
                    .ConfigureAwait(false);
                return entry.IconMatches(bytes) ? bytes : null;
            }
            catch (HttpRequestException)
            {
                // Decoration only; a missing or odd icon never blocks the offer.
                return null;
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // Decoration only: a stalled icon fetch never blocks the offer.
                return null;
            }
        }

        /// <summary>
        /// Gets the installer: re-uses an intact file, resumes a partial download and retries.
        /// </summary>
        /// <param name="m">Offered manifest.</param>
        /// <param name="progress">Progress reporter: bytes so far.</param>
        /// <param name="ct">Cancellation token.</param>
        /// <returns>Installer file path.</returns>
        public async Task<string> InstallerAsync(Manifest m, IProgress<long> progress, CancellationToken ct)
        {
            // Using the version as a folder keeps installers of different versions from
            // overwriting each other. For example, version "2.0+rc1" gives the folder "2.0_rc1".
            string final = Path.Combine(Folder, Safe(m.Version), Texts.Sanitize(m.File));
            // When VerifiedCache.Intact accepts the existing file, it is reused without any
            // request and progress jumps straight to the full size.
            if (VerifiedCache.Intact(Folder, m.Version, m.File, m.Size, m.Sha256))
            {
                progress.Report(m.Size);
                return final;
            }

            string dir = Path.GetDirectoryName(final);
            Directory.CreateDirectory(dir);

            Exception last = null;
            // All attempts share one .part path, so each retry resumes from the bytes already
            // written. The wait after a failure grows by 2 seconds each time: 2, 4, 6 and then 8
            // seconds.
            for (int attempt = 0; attempt < Tries; attempt++)
            {
                string part = final + ".part";
                try
                {
                    await ReceiveAsync(Manifest.FeedUrl(_source, m.File), part, m.Size, progress, ct)
                        .ConfigureAwait(false);
                    // A size or hash mismatch deletes the part and throws InvalidDataException. No
                    // catch below handles that type, so a corrupt download ends the call without a
                    // retry.
                    if (!Hasher.SameFile(part, m.Size, m.Sha256))
                    {
                        File.Delete(part);
                        throw new InvalidDataException(Texts.Corrupt);
                    }

                    // File.Move on .NET Framework throws when the target exists, so a stale final
                    // file is removed first.
                    if (File.Exists(final))
                    {
                        File.Delete(final);
                    }

                    File.Move(part, final);
                    return final;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // User cancellation propagates at once; the part file stays on disk, and a
                    // later call resumes from it.
                    throw;
                }
                catch (OperationCanceledException ex)
                {
                    last = ex; // stall guard; the part file keeps every byte for the resume
                }
                catch (HttpRequestException ex)
                {
                    last = ex;
                }
                catch (TimeoutException ex)
                {
                    last = ex;
                }
                catch (IOException ex)
                {
                    last = ex;
                }

                // Task.Delay observes ct, so cancelling during the wait also ends the call.
                await Task.Delay(2000 * (attempt + 1), ct).ConfigureAwait(false);
            }

            throw last ?? new IOException(Texts.NeedsTls);
        }

        private async Task ReceiveAsync(Uri url, string part, long size, IProgress<long> progress,
            CancellationToken ct)
        {
            // The length of any existing part file is the resume point. A part longer than the
            // expected size cannot be a prefix of the file, so it is discarded.
            long have = File.Exists(part) ? new FileInfo(part).Length : 0;
            if (have > size)
            {
                File.Delete(part);
                have = 0;
            }

            // A part already complete from an earlier attempt needs no request; InstallerAsync
            // then hashes it.
            if (have == size)
            {
                progress.Report(have);
                return;
            }

            using (var request = new HttpRequestMessage(HttpMethod.Get, url))
            {
                if (have > 0)
                {
                    // Asks for an open-ended range from the first missing byte. With 40,000 of
                    // 100,000 bytes on disk, it requests bytes=40000- .
                    request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(have, null);
                }

                // ResponseHeadersRead returns once the headers arrive, so the body streams to disk
                // instead of being buffered in memory first.
                using (var response = await _http.SendAsync(
                    request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
                {
                    // Only a 206 response continues the part. A 200 carries the whole file, so
                    // have resets to 0 and FileMode.Create below truncates the part.
                    if (have > 0 && response.StatusCode != System.Net.HttpStatusCode.PartialContent)
                    {
                        have = 0; // server ignored the range: start over
                    }

                    // An error status throws before the part file is opened, so a failed response
                    // never truncates bytes already saved.
                    response.EnsureSuccessStatusCode();
                    using (var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (var output = new FileStream(
                        part, have > 0 ? FileMode.Append : FileMode.Create,
                        FileAccess.Write, FileShare.None, 65536))
                    {
                        var buffer = new byte[65536];
                        progress.Report(have);
                        for (;;)
                        {
                            // A read that stalls without failing: the stall timeout cancels it and the
                            // download retries on the same part file, keeping every received byte.
                            int read;
                            // A new linked source for each read restarts the 60-second window. A
                            // slow but steady transfer never trips it; only a single read that
                            // waits 60 seconds does.
                            using (var stall = CancellationTokenSource.CreateLinkedTokenSource(ct))
                            {
                                stall.CancelAfter(TimeSpan.FromSeconds(60));
                                read = await input.ReadAsync(buffer, 0, buffer.Length, stall.Token)
                                    .ConfigureAwait(false);
                            }

                            // Zero bytes marks the end of the body, not necessarily a complete
                            // file; the length check after the loop decides that.
                            if (read == 0)
                            {
                                break;
                            }

                            // The write observes only ct, so the stall timer limits network reads,
                            // never disk writes.
                            await output.WriteAsync(buffer, 0, read, ct).ConfigureAwait(false);
                            have += read;
                            // Receiving more bytes than the catalog size stops at once with
                            // InvalidDataException, which InstallerAsync does not retry. The
                            // oversized part is deleted on the next ReceiveAsync call.
                            if (have > size)
                            {
                                throw new InvalidDataException(Texts.NotSigned);
                            }

                            progress.Report(have);
                        }
                    }
                }
            }

            // A short body throws IOException, which InstallerAsync catches and retries, resuming
            // from the bytes written so far.
            if (have < size)
            {
                throw new IOException("incomplete");
            }
        }

        /// <summary>
        /// Keeps letters, digits, dots and hyphens and maps every other character to '_', one for
        /// one, so the folder name has the same length as the version.
        /// </summary>
        internal static string Safe(string version)
        {
            char[] chars = version.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                if (!char.IsLetterOrDigit(chars[i]) && chars[i] != '.' && chars[i] != '-')
                {
                    chars[i] = '_';
                }
            }

            return new string(chars);
        }

        public void Dispose()
        {
            _http.Dispose();
        }
    }

    /// <summary>
    /// An installer already downloaded and checked on an earlier run.
    /// </summary>
    internal static class VerifiedCache
    {
        /// <summary>
        /// Whether the file InstallerAsync would return is already there with the published size
        /// and hash.
        /// </summary>
        /// <param name="folder">Download folder.</param>
        /// <param name="version">Offered version; its folder name is mapped as Downloader maps it.</param>
        /// <param name="file">Installer name.</param>
        /// <param name="size">Installer size in bytes.</param>
        /// <param name="sha256">Installer SHA-256, hex.</param>
        /// <returns>True when intact.</returns>
        public static bool Intact(string folder, string version, string file, long size, string sha256)
        {
            return Hasher.SameFile(Path.Combine(folder, Downloader.Safe(version), Texts.Sanitize(file)), size, sha256);
        }
    }

    /// <summary>
    /// One uninstall entry: display version and the folder the entry points at.
    /// </summary>
    internal sealed class InstalledEntry
    {
        /// <summary>
        /// Each of these is null when its registry value is absent or is not a string.
        /// </summary>
        public string DisplayVersion { get; set; }
        public string InstallLocation { get; set; }
    }

    /// <summary>
    /// Reads what the installer placed: the product's uninstall entry and its folder on disk.
    /// </summary>
    internal static class InstalledApps
    {
        /// <summary>
        /// The Uninstall subtree in HKEY_CURRENT_USER.
        /// </summary>
        public const string UninstallRoot = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";

        /// <summary>
        /// The state of one product in the folder it installs to, against the offered version.
        /// </summary>
        /// <param name="entry">Catalog entry.</param>
        /// <param name="installed">Installed entries by application name.</param>
        /// <param name="fileExists">File existence test, injectable for tests.</param>
        /// <param name="localAppData">Per-user application data folder.</param>
        /// <param name="installedVersion">Receives the installed version when present.</param>
        /// <returns>The state on this machine.</returns>
        public static AppState StateOf(CatalogEntry entry, IDictionary<string, InstalledEntry> installed,
            Func<string, bool> fileExists, string localAppData, out string installedVersion)
        {
            // A folder counts as holding the product when it is non-empty and, if Exe is set, that
            // file exists in it. With no Exe, any non-empty folder passes.
            bool ProgramIn(string folder)
            {
                return !string.IsNullOrEmpty(folder) &&
                    (string.IsNullOrEmpty(entry.Exe) || fileExists(Path.Combine(folder, entry.Exe)));
            }

            // Set before any return because it is an out parameter. It stays empty unless a
            // registered product is found on disk.
            installedVersion = "";
            if (entry == null || string.IsNullOrEmpty(entry.Name))
            {
                return AppState.NotInstalled;
            }

            // Fallback per-user Programs folder named after the display name. It is used when no
            // uninstall entry exists or the entry lacks an InstallLocation.
            string defaultFolder = Path.Combine(localAppData ?? "", "Programs", entry.Name);
            InstalledEntry registered = null;
            // A linear case-insensitive search, so the match holds even when the dictionary was
            // not built by Read with its ignore-case comparer.
            foreach (var pair in installed)
            {
                if (string.Equals(pair.Key, entry.Name, StringComparison.OrdinalIgnoreCase))
                {
                    registered = pair.Value;
                    break;
                }
            }

            if (registered != null)
            {
                string where = string.IsNullOrEmpty(registered.InstallLocation) ? defaultFolder :
                    registered.InstallLocation;
                // A registered entry whose folder lacks the program reads as not installed, as
                // with keys left behind after the files were removed.
                if (!ProgramIn(where))
                {
                    return AppState.NotInstalled;
                }

                installedVersion = registered.DisplayVersion ?? "";
                // When either version fails to parse, IsNewer returns false, so such a product
                // reads as installed rather than updatable.
                return IsNewer(entry.Version, installedVersion) ? AppState.UpdateAvailable : AppState.Installed;
            }

            // Without a registry entry, only an Exe found in the default folder counts as an
            // install. With no Exe name there is nothing to test, so the product reads as not
            // installed, and no version is reported either way.
            if (string.IsNullOrEmpty(entry.Exe) || !ProgramIn(defaultFolder))
            {
                return AppState.NotInstalled;
            }

            return AppState.Installed;
        }

        /// <summary>
        /// Whether the offered version is greater than the installed one, on major, minor and build.
        /// </summary>
        /// <param name="offered">Offered version.</param>
        /// <param name="installed">Installed version.</param>
        /// <returns>True when newer.</returns>
        public static bool IsNewer(string offered, string installed)
        {
            Version want, have;
            // Version.TryParse needs two to four numeric parts, so "3" or an empty string fails
            // and the result is false.
            if (!Version.TryParse(offered ?? "", out want) || !Version.TryParse(installed ?? "", out have))
            {
                return false;
            }

            var a = new Version(want.Major, want.Minor, Math.Max(0, want.Build));
            var b = new Version(have.Major, have.Minor, Math.Max(0, have.Build));
            return a > b;
        }

        /// <summary>
        /// Reads the uninstall entry of each name: display version and where it installed.
        /// </summary>
        /// <param name="names">Names of installed applications.</param>
        /// <returns>Entries, missing ones omitted.</returns>
        public static IDictionary<string, InstalledEntry> Read(IEnumerable<string> names)
        {
            var result = new Dictionary<string, InstalledEntry>(StringComparer.OrdinalIgnoreCase);
            foreach (string name in names)
            {
                // A backslash would step into a nested key path, so names containing either slash
                // are skipped rather than read.
                if (string.IsNullOrEmpty(name) || name.IndexOfAny(new char[] { '\\', '/' }) >= 0)
                {
                    continue;
                }

                try
                {
                    // A read-only open under HKEY_CURRENT_USER; a missing key returns null and is
                    // left out of the result.
                    using (var key = Registry.CurrentUser.OpenSubKey(UninstallRoot + "\\" + name, false))
                    {
                        if (key != null)
                        {
                            // The as string cast turns non-string values, such as a DWORD, into
                            // null. Names differing only in case share one dictionary slot, and
                            // the last one read wins.
                            result[name] = new InstalledEntry
                            {
                                DisplayVersion = key.GetValue("DisplayVersion") as string,
                                InstallLocation = key.GetValue("InstallLocation") as string
                            };
                        }
                    }
                }
                catch (Exception ex) when (ex is System.Security.SecurityException ||
                    ex is UnauthorizedAccessException || ex is IOException)
                {
                    // Unreadable registry: the entry reads as absent.
                }
            }

            return result;
        }
    }
}
