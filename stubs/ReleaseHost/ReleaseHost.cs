/*
 * Stand-in for the release folder, an https site that cannot be had here. It publishes a release
 * signed with a fresh RSA test key into a folder (the catalog, its installers and icon, the legacy
 * manifest and the suite's own manifest), writes the key's public half as the XML that /testkey=
 * reads, and serves the folder on 127.0.0.1, answering Range requests with 206.
 * Usage: ReleaseHost.exe PORT FOLDER KEY.xml [/legacy]   (/legacy: no catalog, as an older deploy)
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace CalteVan.WebSetup.Stubs
{
    public sealed class ReleaseHost : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _folder;

        /// <summary>Each request as "name", or "name range", in arrival order.</summary>
        public readonly List<string> Requests = new List<string>();

        public ReleaseHost(string folder, int port)
        {
            _folder = folder;
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _listener.Start();
            new Thread(() =>
            {
                for (;;)
                {
                    HttpListenerContext c;
                    try { c = _listener.GetContext(); }
                    catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException || e is InvalidOperationException) { return; }
                    ThreadPool.QueueUserWorkItem(_ => Serve(c));
                }
            }) { IsBackground = true }.Start();
        }

        private void Serve(HttpListenerContext c)
        {
            var name = Uri.UnescapeDataString(c.Request.Url.AbsolutePath.TrimStart('/'));
            var range = c.Request.Headers["Range"];
            lock (Requests) Requests.Add(range == null ? name : name + " " + range);
            Console.WriteLine("GET " + name + (range == null ? "" : " " + range));
            try
            {
                var path = Path.Combine(_folder, name);
                if (name.IndexOfAny(new[] { '/', '\\' }) >= 0 || !File.Exists(path))
                {
                    c.Response.StatusCode = 404;
                    return;
                }
                var bytes = File.ReadAllBytes(path);
                long from = 0;
                // The open-ended form the downloader sends ("bytes=N-"); any other is answered whole.
                if (range != null && range.StartsWith("bytes=") && range.EndsWith("-")
                    && long.TryParse(range.Substring(6, range.Length - 7), out from) && from < bytes.Length)
                {
                    c.Response.StatusCode = 206;
                    c.Response.AddHeader("Content-Range", "bytes " + from + "-" + (bytes.Length - 1) + "/" + bytes.Length);
                }
                else from = 0;
                c.Response.ContentLength64 = bytes.Length - from;
                c.Response.OutputStream.Write(bytes, (int)from, bytes.Length - (int)from);
            }
            catch (Exception e) when (e is HttpListenerException || e is IOException) { } // the client went away
            finally
            {
                try { c.Response.Close(); }
                catch (Exception e) when (e is HttpListenerException || e is IOException || e is ObjectDisposedException) { }
            }
        }

        public void Dispose() => _listener.Close();

        public static string Sign(RSA key, string text)
            => Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(text), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));

        /// <summary>
        /// Writes a release signed by a new key into the folder and the key's public half to keyFile.
        /// The legacy deploy has no catalog, only latest-windows.json.
        /// </summary>
        public static RSA Publish(string folder, string keyFile, bool legacy = false)
        {
            Directory.CreateDirectory(folder);
            var key = new RSACryptoServiceProvider(2048);
            File.WriteAllText(keyFile, key.ToXmlString(false));

            const string icon = "heydevice.png";
            using (var b = new Bitmap(32, 32))
            {
                using (var g = Graphics.FromImage(b)) g.Clear(Color.SteelBlue);
                b.Save(Path.Combine(folder, icon), ImageFormat.Png);
            }
            var iconBytes = File.ReadAllBytes(Path.Combine(folder, icon));

            var apps = new[]
            {
                Installer(folder, key, new CatalogEntry { Id = "caltevan", Name = "CalteVan", Exe = "CalteVan.App.exe", Order = 1,
                    Options = new[] { "parental" }, Version = "2.4.0" }),
                Installer(folder, key, new CatalogEntry { Id = "heydevice", Name = "HeyDevice", Exe = "HeyDevice.exe", Order = 2,
                    Version = "1.3.0", Icon = icon, IconSize = iconBytes.Length, IconSha256 = Hex(iconBytes) }),
            };
            foreach (var app in apps) app.InfoSignature = Sign(key, app.InfoSignedText);

            var catalog = Path.Combine(folder, Downloader.CatalogName);
            if (legacy) File.Delete(catalog);
            else Json(catalog, new Catalog { FormatVersion = Catalog.Format, Suite = Texts.Suite, Products = apps });
            Json(Path.Combine(folder, Downloader.ManifestName), apps[0].Manifest);

            // The suite's own setup, one minor version ahead of this build.
            var self = Installer(folder, key, new CatalogEntry { Id = Texts.SelfId, Name = Texts.Suite, Exe = Texts.SuiteFile + ".exe",
                Version = string.Format("{0}.{1}.0", SelfInstall.Version.Major, SelfInstall.Version.Minor + 1) });
            Json(Path.Combine(folder, Texts.SuiteFile + "-Setup.json"), self.Manifest);
            return key;
        }

        /// <summary>Publishes the stand-in installer for the entry and signs its manifest line.</summary>
        private static CatalogEntry Installer(string folder, RSA key, CatalogEntry e)
        {
            var stub = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "StandInInstaller.exe"));
            var tail = Encoding.UTF8.GetBytes("\n" + e.Name + "|" + e.Version + "|" + e.Exe);
            var bytes = new byte[stub.Length + tail.Length];
            stub.CopyTo(bytes, 0);
            tail.CopyTo(bytes, stub.Length);
            e.File = e.Name.Replace(" ", "") + "-Setup-" + e.Version + ".exe";
            File.WriteAllBytes(Path.Combine(folder, e.File), bytes);
            e.Size = bytes.Length;
            e.Sha256 = Hex(bytes);
            e.Signature = Sign(key, e.Manifest.SignedText);
            return e;
        }

        private static string Hex(byte[] bytes)
        {
            using (var sha = SHA256.Create()) return ReleaseKey.Hex(sha.ComputeHash(bytes));
        }

        private static void Json(string path, object o)
        {
            using (var f = File.Create(path)) new DataContractJsonSerializer(o.GetType()).WriteObject(f, o);
        }

        private static int Main(string[] args)
        {
            if (args.Length < 3 || !int.TryParse(args[0], out var port))
            {
                Console.Error.WriteLine("usage: ReleaseHost.exe PORT FOLDER KEY.xml [/legacy]");
                return 2;
            }
            Publish(args[1], args[2], Array.IndexOf(args, "/legacy") > 2);
            using (new ReleaseHost(args[1], port))
            {
                Console.WriteLine("Serving " + Path.GetFullPath(args[1]) + " on http://127.0.0.1:" + port + "/");
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
