/*
 * Sets up a signed release for tests. The constructor publishes it under a unique temp folder,
 * keeps the signer's public key, finds a free loopback port and serves the release folder there
 * through ReleaseHost, exposing that address as Source. Dispose stops the host before deleting the
 * folder.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using CalteVan.WebSetup.Stubs;

namespace CalteVan.WebSetup.Tests
{
    /// <summary>A release published by the stand-in host into a scratch folder and served on loopback.</summary>
    internal sealed class Stage : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "websetup-" + Guid.NewGuid().ToString("N"));
        public readonly RSA Signer;
        public readonly RSAParameters Key;
        public readonly ReleaseHost Host;
        public readonly Uri Source;

        public Stage(bool legacy = false)
        {
            Signer = ReleaseHost.Publish(Release, KeyFile, legacy);
            Key = Signer.ExportParameters(false);
            // Port 0 lets the OS choose a free port; the probe is stopped so the host can bind
            // that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Host = new ReleaseHost(Release, port);
            Source = new Uri("http://127.0.0.1:" + port + "/");
        }

        public string Release => Path.Combine(Root, "release");
        public string KeyFile => Path.Combine(Root, "key.xml");
        public string Downloads => Path.Combine(Root, "downloads");

        /// <summary>Polls the condition for up to the given seconds.</summary>
        public static bool Until(Func<bool> done, int seconds = 20)
        {
            for (var end = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < end; Thread.Sleep(200))
                if (done()) return true;
            // One last check after the deadline counts a condition met during the final sleep.
            return done();
        }

        public void Dispose()
        {
            Host.Dispose();
            // An IOException while deleting is swallowed, leaving the folder behind.
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
