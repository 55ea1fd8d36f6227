using System;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using MelriVik.KhdSigner.Stubs;

namespace MelriVik.KhdSigner.Tests
{
    // The timestamp stand-in on a free port and the signer's certificate in the CurrentUser My store, for one test class.
    public sealed class SignZipFixture : IDisposable
    {
        internal readonly string TsaUrl;
        /// <summary>
        /// Field initialisers run before the constructor body, so this port is picked before the
        /// server's port.
        /// </summary>
        internal readonly string UnreachableTsaUrl = "https://localhost:" + FreePort() + "/qtss";
        internal readonly X509Certificate2 Certificate;
        private readonly TimestampServer server;

        public SignZipFixture()
        {
            int port = FreePort();
            server = TimestampServer.Start(port);
            TsaUrl = "https://localhost:" + port + "/qtss";
            using (RSA key = RSA.Create(2048))
            {
                CertificateRequest request = new CertificateRequest("CN=KHD Test Signer", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                using (X509Certificate2 created = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1)))
                {
                    // The certificate is re-imported from PFX with PersistKeySet so that the
                    // private key outlives this object and the store entry keeps a usable key. The
                    // thumbprint stays the same.
                    Certificate = X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null, X509KeyStorageFlags.PersistKeySet);
                }
            }
            ChangeStore(store => store.Add(Certificate));
        }

        public void Dispose()
        {
            // The certificate is removed from the store before the server stops, the reverse of
            // the setup order.
            ChangeStore(store => store.Remove(Certificate));
            server.Dispose();
        }

        private static void ChangeStore(Action<X509Store> change)
        {
            using (X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                change(store);
            }
        }

        private static int FreePort()
        {
            // Port 0 makes the OS pick a free loopback port, which is released at once for the
            // caller to use.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
