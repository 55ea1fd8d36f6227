/*
 * Process exit codes, also written as the first line of the status file.
 */
namespace MelriVik.KhdSigner
{
    internal enum ExitCode
    {
        Success = 0,
        InvalidInput = 2,
        CertificateNotFound = 3,
        SigningFailed = 4,
        TimestampFailed = 5,
        PdfValidationFailed = 6,
        ZipFailed = 7
    }
}
