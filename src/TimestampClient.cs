/*
 * Adds and checks RFC 3161 signature timestamps on a CMS signature that has exactly one signer.
 * AddTimestamp sends a hash of the signer's signature value to the TSA and stores the returned
 * token as an unsigned attribute of that signer. ValidateEmbeddedTimestamp finds that attribute
 * again and verifies that the token covers the same signature value.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace MelriVik.KhdSigner
{
    internal static class TimestampClient
    {
        /// <summary>
        /// id-aa-signatureTimeStampToken, the unsigned attribute that holds the token.
        /// </summary>
        private const string SignatureTimeStampTokenOid = "1.2.840.113549.1.9.16.2.14";

        internal static byte[] AddTimestamp(byte[] cms, string tsaUrl)
        {
            SignedCms signedCms = new SignedCms();
            signedCms.Decode(cms);
            SignerInfo signerInfo = OnlySigner(signedCms);
            // The request hashes the signer's signature value with SHA-256. ProcessResponse later
            // checks the fresh 16-byte nonce against the reply, and requesting the signer
            // certificates asks the TSA to embed its own certificate in the token.
            Rfc3161TimestampRequest request = Rfc3161TimestampRequest.CreateFromSignerInfo(
                signerInfo,
                HashAlgorithmName.SHA256,
                nonce: RandomNumberGenerator.GetBytes(16),
                requestSignerCertificates: true);

            byte[] response;
            try
            {
                using (HttpClient client = new HttpClient())
                using (ByteArrayContent content = new ByteArrayContent(request.Encode()))
                {
                    content.Headers.ContentType = new MediaTypeHeaderValue("application/timestamp-query");
                    // This blocks on the async call. A status outside 2xx throws
                    // HttpRequestException, which is mapped to TimestampFailed.
                    using (HttpResponseMessage answer = client.PostAsync(tsaUrl, content).GetAwaiter().GetResult())
                    {
                        answer.EnsureSuccessStatusCode();
                        response = answer.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                    }
                }
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is OperationCanceledException)
            {
                throw new SignerException(ExitCode.TimestampFailed, "The timestamp server " + tsaUrl + " could not be reached or refused the request. No PDF was changed.", ex);
            }

            int bytesConsumed;
            // A reply that does not match the request throws here, outside the try block, so this
            // method does not report it as TimestampFailed.
            Rfc3161TimestampToken token = request.ProcessResponse(response, out bytesConsumed);
            // Unsigned attributes are not covered by the signature, so adding the token keeps the
            // signature valid. The whole CMS is then re-encoded with the token in it.
            signerInfo.AddUnsignedAttribute(new AsnEncodedData(new Oid(SignatureTimeStampTokenOid), token.AsSignedCms().Encode()));
            return signedCms.Encode();
        }

        internal static void ValidateEmbeddedTimestamp(byte[] cms, X509Certificate2Collection extraCandidates)
        {
            SignedCms signedCms = new SignedCms();
            signedCms.Decode(cms);
            SignerInfo signerInfo = OnlySigner(signedCms);
            AsnEncodedData[] tokens = signerInfo.UnsignedAttributes.Cast<CryptographicAttributeObject>()
                .Where(attribute => attribute.Oid.Value == SignatureTimeStampTokenOid)
                .SelectMany(attribute => attribute.Values.Cast<AsnEncodedData>())
                .ToArray();
            // Zero tokens and several tokens are both refused, whether the extra tokens sit in one
            // attribute or in repeated attributes.
            if (tokens.Length != 1)
            {
                throw new InvalidDataException("The signature must carry exactly one timestamp token.");
            }

            Rfc3161TimestampToken token;
            int bytesRead;
            X509Certificate2 timestampCertificate;
            // extraCandidates lets verification find the TSA certificate outside the token as
            // well.
            if (!Rfc3161TimestampToken.TryDecode(tokens[0].RawData, out token, out bytesRead)
                || !token.VerifySignatureForSignerInfo(signerInfo, out timestampCertificate, extraCandidates))
            {
                throw new InvalidDataException("The timestamp token does not match the signature.");
            }
        }

        /// <summary>
        /// Both methods bind to SignerInfos[0], so a second signer is refused rather than silently
        /// ignored.
        /// </summary>
        private static SignerInfo OnlySigner(SignedCms signedCms)
        {
            if (signedCms.SignerInfos.Count != 1)
            {
                throw new InvalidDataException("Expected exactly one CMS signer.");
            }
            return signedCms.SignerInfos[0];
        }
    }
}
