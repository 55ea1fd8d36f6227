// Stand-in for APED's RFC 3161 timestamp server (https://timestamp.aped.gov.gr/qtss), which this machine cannot reach.
// It serves https://localhost:PORT/qtss with a self-signed TLS certificate that it adds to the CurrentUser Root store,
// and grants each TimeStampReq a token signed by its own self-signed timeStamping certificate.
using System;
using System.Formats.Asn1;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace MelriVik.KhdSigner.Stubs
{
    internal sealed class TimestampServer : IDisposable
    {
        private readonly X509Certificate2 tlsCertificate;
        private readonly X509Certificate2 tsaCertificate;
        private readonly WebApplication app;

        private TimestampServer(int port)
        {
            tlsCertificate = CreateTlsCertificate();
            tsaCertificate = CreateTsaCertificate();
            using (X509Store root = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
            {
                root.Open(OpenFlags.ReadWrite);
                root.Add(X509CertificateLoader.LoadCertificate(tlsCertificate.RawData));
            }

            WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(tlsCertificate)));
            app = builder.Build();
            app.MapPost("/qtss", (Func<HttpContext, Task>)Answer);
        }

        internal static TimestampServer Start(int port)
        {
            TimestampServer server = new TimestampServer(port);
            server.app.StartAsync().GetAwaiter().GetResult();
            return server;
        }

        public void Dispose()
        {
            app.StopAsync().GetAwaiter().GetResult();
            using (X509Store root = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
            {
                root.Open(OpenFlags.ReadWrite);
                root.Remove(X509CertificateLoader.LoadCertificate(tlsCertificate.RawData));
            }
        }

        private static int Main(string[] args)
        {
            int port;
            if (args.Length != 1 || !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("Usage: dotnet run --project stubs/Tsa -- PORT");
                return 2;
            }
            using (TimestampServer server = Start(port))
            {
                Console.WriteLine("Timestamp stand-in at https://localhost:" + port + "/qtss; Ctrl+C stops it.");
                server.app.WaitForShutdownAsync().GetAwaiter().GetResult();
            }
            return 0;
        }

        private async Task Answer(HttpContext context)
        {
            MemoryStream body = new MemoryStream();
            await context.Request.Body.CopyToAsync(body);
            Rfc3161TimestampRequest request;
            int consumed;
            if (!Rfc3161TimestampRequest.TryDecode(body.ToArray(), out request, out consumed))
            {
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                return;
            }

            byte[] serial = RandomNumberGenerator.GetBytes(16);
            serial[0] &= 0x7F;
            // Every request that decodes is granted with status 0, whatever its hash algorithm,
            // policy or extensions. An RFC 3161 server can instead answer with a rejection status
            // and failure info, which this stub never sends.
            Rfc3161TimestampTokenInfo info = new Rfc3161TimestampTokenInfo(
                request.RequestedPolicyId ?? new Oid("1.3.6.1.4.1.99999.1"),
                request.HashAlgorithmId,
                request.GetMessageHash(),
                serial,
                DateTimeOffset.UtcNow,
                nonce: request.GetNonce());

            SignedCms token = new SignedCms(new ContentInfo(new Oid("1.2.840.113549.1.9.16.1.4"), info.Encode()));
            CmsSigner signer = new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, tsaCertificate);
            signer.DigestAlgorithm = new Oid("2.16.840.1.101.3.4.2.1");
            signer.IncludeOption = request.RequestSignerCertificate ? X509IncludeOption.EndCertOnly : X509IncludeOption.None;
            AsnWriter signingCertificate = new AsnWriter(AsnEncodingRules.DER);
            signingCertificate.PushSequence();
            signingCertificate.PushSequence();
            signingCertificate.PushSequence();
            signingCertificate.WriteOctetString(SHA256.HashData(tsaCertificate.RawData));
            signingCertificate.PopSequence();
            signingCertificate.PopSequence();
            signingCertificate.PopSequence();
            signer.SignedAttributes.Add(new AsnEncodedData(new Oid("1.2.840.113549.1.9.16.2.47"), signingCertificate.Encode()));
            token.ComputeSignature(signer, false);

            AsnWriter response = new AsnWriter(AsnEncodingRules.DER);
            response.PushSequence();
            response.PushSequence();
            response.WriteInteger(0);
            response.PopSequence();
            response.WriteEncodedValue(token.Encode());
            response.PopSequence();
            context.Response.ContentType = "application/timestamp-reply";
            await context.Response.Body.WriteAsync(response.Encode());
        }

        private static X509Certificate2 CreateTlsCertificate()
        {
            using (ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256))
            {
                CertificateRequest request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256);
                SubjectAlternativeNameBuilder names = new SubjectAlternativeNameBuilder();
                names.AddDnsName("localhost");
                names.AddIpAddress(IPAddress.Loopback);
                request.CertificateExtensions.Add(names.Build());
                request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
                using (X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30)))
                {
                    return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
                }
            }
        }

        private static X509Certificate2 CreateTsaCertificate()
        {
            using (RSA key = RSA.Create(2048))
            {
                CertificateRequest request = new CertificateRequest("CN=KhdSigner timestamp stand-in", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.8") }, true));
                using (X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30)))
                {
                    return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
                }
            }
        }
    }
}
