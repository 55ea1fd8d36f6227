using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using Xunit;

namespace MelriVik.KhdSigner.Tests
{
    public sealed class SignZipTests : IClassFixture<SignZipFixture>, IDisposable
    {
        private readonly SignZipFixture fixture;
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder, deleted
        /// with its contents in Dispose.
        /// </summary>
        private readonly string folder = Directory.CreateTempSubdirectory("khd-").FullName;

        public SignZipTests(SignZipFixture fixture)
        {
            this.fixture = fixture;
            File.WriteAllText(InFolder("plan.dxf"), "0\nSECTION\n2\nENTITIES\n0\nENDSEC\n0\nEOF\n");
            File.WriteAllBytes(InFolder("plan.pdf"), MinimalPdf(string.Empty));
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        [Fact]
        public void SignsTimestampsAndPacks()
        {
            Assert.Equal(0, SignZip(fixture.TsaUrl, fixture.Certificate.Thumbprint));

            using (ZipArchive zip = ZipFile.OpenRead(InFolder("plan.zip")))
            {
                // The ZIP must hold byte-for-byte copies, and its PDF must equal the signed file
                // now on disk, not the unsigned input.
                Assert.Equal(File.ReadAllBytes(InFolder("plan.dxf")), Entry(zip, "plan.dxf"));
                Assert.Equal(File.ReadAllBytes(InFolder("plan.pdf")), Entry(zip, "plan.pdf"));
            }
            Assert.Equal(fixture.Certificate.Subject, PdfSigner.TryValidateExistingSignature(InFolder("plan.pdf")).CertificateSubject);
            // The first status line is the numeric exit code, so "0" means success.
            Assert.Equal("0", File.ReadAllLines(InFolder("status.txt"))[0]);
        }

        [Fact]
        public void ResumesOnSignedPdfWithoutSigningAgain()
        {
            Assert.Equal(0, SignZip(fixture.TsaUrl, fixture.Certificate.Thumbprint));
            File.Delete(InFolder("plan.zip"));
            byte[] signed = File.ReadAllBytes(InFolder("plan.pdf"));

            // Nothing listens at this URL, so the run can only succeed because an already signed
            // PDF skips signing and timestamping. The equal bytes then show that the PDF was not
            // rewritten.
            Assert.Equal(0, SignZip(fixture.UnreachableTsaUrl, fixture.Certificate.Thumbprint));
            Assert.Equal(signed, File.ReadAllBytes(InFolder("plan.pdf")));
            Assert.True(File.Exists(InFolder("plan.zip")));
        }

        [Theory]
        [InlineData("")]
        [InlineData("signzip --dxf a.dxf --pdf a.pdf --zip a.zip --colour red")]
        [InlineData("signzip --dxf a.dxf --pdf a.pdf")]
        [InlineData("signzip --dxf a.dxf --pdf a.pdf --zip a.zip --tsa http://localhost/qtss")]
        public void RejectsBadArguments(string commandLine)
        {
            // Each case is expected to give InvalidInput: no arguments, an unknown option, no
            // --zip, and a TSA over plain http. The first word is the command name, as SignZip
            // also passes it.
            Assert.Equal((int)ExitCode.InvalidInput, Program.Main(commandLine.Split(' ', StringSplitOptions.RemoveEmptyEntries)));
        }

        [Fact]
        public void ReportsThumbprintMissingFromStore()
        {
            // A thumbprint that is not in the store must give CertificateNotFound rather than a
            // fall back to another certificate.
            Assert.Equal((int)ExitCode.CertificateNotFound, SignZip(fixture.TsaUrl, "00112233445566778899AABBCCDDEEFF00112233"));
        }

        [Fact]
        public void UnreachableTimestampServerLeavesPdfUnchanged()
        {
            byte[] original = File.ReadAllBytes(InFolder("plan.pdf"));

            // The status file is still written on failure, with code 5 first. No ZIP may exist,
            // because the ZIP step follows signing.
            Assert.Equal((int)ExitCode.TimestampFailed, SignZip(fixture.UnreachableTsaUrl, fixture.Certificate.Thumbprint));
            Assert.Equal(original, File.ReadAllBytes(InFolder("plan.pdf")));
            Assert.False(File.Exists(InFolder("plan.zip")));
            Assert.Equal("5", File.ReadAllLines(InFolder("status.txt"))[0]);
        }

        [Fact]
        public void RejectsPdfsThatCannotTakeOrKeepTheSignature()
        {
            Assert.Equal(0, SignZip(fixture.TsaUrl, fixture.Certificate.Thumbprint));
            byte[] signed = File.ReadAllBytes(InFolder("plan.pdf"));
            // Latin-1 maps each byte to one char, so string indices are byte indices. "595 842"
            // plus 6 is the final '2', which turns the MediaBox height into 843 after signing. The
            // run must then fail validation instead of signing over the change.
            signed[Encoding.Latin1.GetString(signed).IndexOf("595 842", StringComparison.Ordinal) + 6] = (byte)'3';
            File.WriteAllBytes(InFolder("plan.pdf"), signed);
            Assert.Equal((int)ExitCode.PdfValidationFailed, SignZip(fixture.TsaUrl, fixture.Certificate.Thumbprint));

            // An unsigned PDF whose catalog already has an AcroForm is also expected to end with
            // PdfValidationFailed.
            File.WriteAllBytes(InFolder("plan.pdf"), MinimalPdf(" /AcroForm << /Fields [] >>"));
            Assert.Equal((int)ExitCode.PdfValidationFailed, SignZip(fixture.TsaUrl, fixture.Certificate.Thumbprint));
        }

        private int SignZip(string tsaUrl, string thumbprint)
        {
            // Every run writes status.txt, so each test can check the outcome there as well as in
            // the exit code.
            return Program.Main(new[]
            {
                "signzip", "--dxf", InFolder("plan.dxf"), "--pdf", InFolder("plan.pdf"), "--zip", InFolder("plan.zip"),
                "--status", InFolder("status.txt"), "--thumbprint", thumbprint, "--tsa", tsaUrl
            });
        }

        private string InFolder(string name)
        {
            return Path.Combine(folder, name);
        }

        private static byte[] Entry(ZipArchive zip, string name)
        {
            // GetEntry gives null for a name that is not in the archive, so Open then throws and
            // fails the test.
            using (MemoryStream copy = new MemoryStream())
            {
                using (Stream entry = zip.GetEntry(name).Open())
                {
                    entry.CopyTo(copy);
                }
                return copy.ToArray();
            }
        }

        // One page, classic xref table and trailer: the form PdfSigner reads.
        private static byte[] MinimalPdf(string catalogExtra)
        {
            // /Length 27 is the byte count of the single drawing line. catalogExtra is spliced
            // into the catalog so that a test can add keys to it.
            string[] objects =
            {
                "<< /Type /Catalog /Pages 2 0 R" + catalogExtra + " >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Contents 4 0 R >>",
                "<< /Length 27 >>\nstream\n0 0 1 rg 72 700 200 50 re f\nendstream"
            };
            StringBuilder pdf = new StringBuilder("%PDF-1.4\n");
            List<int> offsets = new List<int>();
            for (int i = 0; i < objects.Length; i = checked(i + 1))
            {
                // With ASCII text the character count equals the byte offset that the xref needs;
                // object 1 starts at 9, right after "%PDF-1.4\n".
                offsets.Add(pdf.Length);
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
            }
            int xref = pdf.Length;
            // Subsection "0 5" covers the free head entry plus objects 1 to 4, matching /Size 5.
            // Each entry line is exactly 20 bytes, including the space before the newline.
            pdf.Append("xref\n0 5\n0000000000 65535 f \n");
            foreach (int offset in offsets)
            {
                pdf.Append(offset.ToString("D10", CultureInfo.InvariantCulture)).Append(" 00000 n \n");
            }
            pdf.Append("trailer\n<< /Size 5 /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            return Encoding.ASCII.GetBytes(pdf.ToString());
        }
    }
}
