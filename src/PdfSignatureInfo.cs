/*
 * Holds the subject of the certificate that signed an existing PDF signature.
 */
namespace MelriVik.KhdSigner
{
    internal sealed class PdfSignatureInfo
    {
        internal string CertificateSubject;
    }
}
