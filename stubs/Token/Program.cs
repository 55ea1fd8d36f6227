// Stand-in for the signer's USB token. On Windows the token's certificate shows in the CurrentUser My store,
// which KhdSigner reads; this puts a software RSA certificate with its private key into that store instead.
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace MelriVik.KhdSigner.Stubs
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("Usage: dotnet run --project stubs/Token -- \"CN=Name Surname\"");
                return 2;
            }
            using (RSA key = RSA.Create(2048))
            {
                CertificateRequest request = new CertificateRequest(args[0], key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                using (X509Certificate2 created = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1)))
                using (X509Certificate2 certificate = X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null, X509KeyStorageFlags.PersistKeySet))
                using (X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
                {
                    store.Open(OpenFlags.ReadWrite);
                    store.Add(certificate);
                    Console.WriteLine(certificate.Thumbprint);
                }
            }
            return 0;
        }
    }
}
