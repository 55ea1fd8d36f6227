/*
 * Checks that both inputs exist, signs the PDF unless it already carries a signature that
 * validates, and then packs the DXF and the PDF into a ZIP. Signing takes a certificate from the
 * current user's personal store and a timestamp from the TSA. When the PDF is already validly
 * signed, no certificate lookup and no timestamp request happen, so a run that failed only at the
 * ZIP step can be repeated offline. The stages shown here wrap their failures in SignerException,
 * each with its own exit code.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace MelriVik.KhdSigner
{
    internal static class SignZipService
    {
        internal static string Run(Options options)
        {
            RequireFile(options.DxfPath, "DXF drawing");
            RequireFile(options.PdfPath, "KHD PDF");

            PdfSignatureInfo existing;
            try
            {
                // A null result means the PDF is unsigned, so signing follows. An exception of any
                // kind is reported as a bad existing signature and stops the run before the ZIP
                // step.
                existing = PdfSigner.TryValidateExistingSignature(options.PdfPath);
            }
            catch (Exception ex)
            {
                throw new SignerException(ExitCode.PdfValidationFailed, "The KHD PDF already carries a signature that does not check out: " + options.PdfPath + ". Start again from the unsigned KHD PDF.", ex);
            }

            string subject;
            string done;
            if (existing != null)
            {
                // The reused signature reports its own signer's subject, which can differ from the
                // certificate that --thumbprint names.
                subject = existing.CertificateSubject;
                done = "The KHD PDF was already signed";
            }
            else
            {
                X509Certificate2 certificate = FindCertificate(options.Thumbprint);
                PdfSigner.SignAtomically(options.PdfPath, certificate, options.TsaUrl);
                subject = certificate.Subject;
                done = "The KHD PDF was signed and timestamped";
            }

            // The ZIP is built only after the PDF holds its final bytes, so the archive carries
            // the signed PDF.
            WriteZip(options);
            return done + " by " + subject + " and packed with the DXF drawing into " + options.ZipPath + ".";
        }

        internal static string ToHex(byte[] bytes)
        {
            // Uppercase hex digits with no separators.
            return Convert.ToHexString(bytes);
        }

        /// <summary>
        /// Best-effort delete for cleanup paths. A missing file or any delete error is swallowed,
        /// so cleanup never replaces the exception already in flight.
        /// </summary>
        internal static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception)
            {
            }
        }

        private static void RequireFile(string path, string what)
        {
            if (!File.Exists(path))
            {
                throw new SignerException(ExitCode.InvalidInput, "The " + what + " was not found: " + path);
            }
        }

        /// <summary>
        /// With no thumbprint, this picks the single certificate that has a private key and is
        /// inside its validity period now. With a thumbprint, it matches the thumbprint
        /// case-insensitively, whatever the dates, and checks for a key last so that the message
        /// can name the subject.
        /// </summary>
        private static X509Certificate2 FindCertificate(string thumbprint)
        {
            X509Certificate2[] candidates;
            try
            {
                using (X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
                {
                    store.Open(OpenFlags.ReadOnly);
                    // NotBefore and NotAfter are local times, so they are compared with
                    // DateTime.Now rather than UtcNow.
                    candidates = store.Certificates.Cast<X509Certificate2>()
                        .Where(c => thumbprint == null
                            ? c.HasPrivateKey && c.NotBefore <= DateTime.Now && DateTime.Now <= c.NotAfter
                            : string.Equals(c.Thumbprint, thumbprint, StringComparison.OrdinalIgnoreCase))
                        .ToArray();
                }
            }
            catch (Exception ex)
            {
                throw new SignerException(ExitCode.CertificateNotFound, "The personal certificate store could not be read. Plug in the USB token and try again.", ex);
            }

            // A missing thumbprint is checked before the generic empty case so that each gets its
            // own message.
            if (thumbprint != null && candidates.Length == 0)
            {
                throw new SignerException(ExitCode.CertificateNotFound, "No certificate with thumbprint " + thumbprint + " is in the personal certificate store. Plug in the USB token or check --thumbprint.");
            }
            if (candidates.Length == 0)
            {
                throw new SignerException(ExitCode.CertificateNotFound, "No certificate with a private key that is valid today is in the personal certificate store. Plug in the USB token and try again.");
            }
            if (candidates.Length > 1)
            {
                throw new SignerException(ExitCode.CertificateNotFound, "Several certificates with a private key are valid today. Choose the token's certificate with --thumbprint.");
            }
            // Only reachable with a thumbprint, because the filter without a thumbprint already
            // demands a private key.
            if (!candidates[0].HasPrivateKey)
            {
                throw new SignerException(ExitCode.CertificateNotFound, "The certificate " + candidates[0].Subject + " has no private key here. Plug in the USB token that holds it and try again.");
            }
            return candidates[0];
        }

        /// <summary>
        /// Builds the archive in a temporary file beside the target and moves it over the target
        /// only when it is complete. An existing ZIP is therefore either replaced whole or left as
        /// it was.
        /// </summary>
        private static void WriteZip(Options options)
        {
            // Putting the file in the ZIP's folder keeps the move on one volume. The random GUID,
            // together with FileMode.CreateNew, stops two runs from sharing a file; out/plan.zip
            // gives out/.plan.zip.<32 hex digits>.tmp.
            string temporaryPath = Path.Combine(Path.GetDirectoryName(options.ZipPath), "." + Path.GetFileName(options.ZipPath) + "." + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                using (FileStream stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write))
                {
                    // leaveOpen true keeps the stream alive after the archive writes its central
                    // directory on dispose, so Flush(true) can push the finished bytes to disk
                    // before the move.
                    using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Create, true))
                    {
                        // Entries take only the file names, so the archive is flat.
                        archive.CreateEntryFromFile(options.DxfPath, Path.GetFileName(options.DxfPath), CompressionLevel.Optimal);
                        archive.CreateEntryFromFile(options.PdfPath, Path.GetFileName(options.PdfPath), CompressionLevel.Optimal);
                    }
                    stream.Flush(true);
                }
                // overwrite true replaces a ZIP left by an earlier run.
                File.Move(temporaryPath, options.ZipPath, true);
            }
            catch (Exception ex)
            {
                throw new SignerException(ExitCode.ZipFailed, "The ZIP could not be written: " + options.ZipPath, ex);
            }
            finally
            {
                // After a successful move the temporary file is gone and nothing happens; after a
                // failure the partial file is removed.
                TryDelete(temporaryPath);
            }
        }
    }
}
