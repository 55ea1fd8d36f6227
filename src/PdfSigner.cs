/*
 * Signs a PDF in place by appending an incremental update that adds a visible signature widget, a
 * signature dictionary with a fixed-size hex placeholder, an appearance stream and a font.
 * SignAtomically drives the flow: PrepareIncrementalUpdate builds the bytes and reports offsets in
 * PdfSlots, JoinRanges gathers the signed bytes, and the CMS is timestamped, written into the
 * placeholder and re-checked by ValidateSignedPdf before it replaces the original file. The PDF is
 * parsed as text with regular expressions. Options turns arguments into checked paths and a TSA
 * URL, and SignerException tags each failure with an ExitCode.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;

namespace MelriVik.KhdSigner
{
    internal static class PdfSigner
    {
        /// <summary>
        /// Reserved size of the encoded CMS in bytes; the placeholder holds twice this many hex
        /// digits (131072), and a larger CMS is rejected before anything is written.
        /// </summary>
        private const int CmsCapacityBytes = 64 * 1024;
        /// <summary>
        /// Width of each ByteRange number; Fixed pads to it so the real values replace the
        /// placeholder without shifting any later byte offset.
        /// </summary>
        private const int ByteRangeWidth = 20;
        /// <summary>
        /// Placeholder with four zero fields of ByteRangeWidth digits; it must appear exactly once
        /// in the prepared file so its offset can be patched in place.
        /// </summary>
        private const string ByteRangeMarker = "/ByteRange [00000000000000000000 00000000000000000000 00000000000000000000 00000000000000000000]";

        /// <summary>
        /// Every step up to validation works on an in-memory copy, so any failure before
        /// File.Replace leaves the file at pdfPath unchanged.
        /// </summary>
        internal static void SignAtomically(string pdfPath, X509Certificate2 certificate, string tsaUrl)
        {
            byte[] original = File.ReadAllBytes(pdfPath);
            byte[] pdf;
            PdfSlots slots;
            try
            {
                pdf = PrepareIncrementalUpdate(original, certificate, out slots);
            }
            catch (Exception ex)
            {
                throw new SignerException(ExitCode.PdfValidationFailed, "The KHD PDF structure could not be prepared for signing.", ex);
            }

            // The signed content is the prepared file minus the hex placeholder and its angle
            // brackets, which is where the CMS will later be written.
            byte[] contentToSign = JoinRanges(pdf, slots.Range1Offset, slots.Range1Length, slots.Range2Offset, slots.Range2Length);
            byte[] cms;
            try
            {
                ContentInfo contentInfo = new ContentInfo(contentToSign);
                // Detached mode keeps the PDF bytes out of the CMS; only the signature over them
                // is encoded.
                SignedCms signedCms = new SignedCms(contentInfo, detached: true);
                CmsSigner signer = new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, certificate);
                // The OID selects the digest algorithm the signer uses for the content.
                signer.DigestAlgorithm = new Oid("2.16.840.1.101.3.4.2.1");
                signer.IncludeOption = X509IncludeOption.EndCertOnly;
                signer.SignedAttributes.Add(new Pkcs9SigningTime(DateTime.Now));
                signedCms.ComputeSignature(signer, false);
                cms = signedCms.Encode();
            }
            catch (Exception ex)
            {
                throw new SignerException(ExitCode.SigningFailed, "The token did not complete the PDF signature. No PDF was changed.", ex);
            }

            try
            {
                // The timestamped CMS replaces the signed one, so the size check and the embedded
                // bytes below cover the timestamp as well.
                cms = TimestampClient.AddTimestamp(cms, tsaUrl);
            }
            catch (SignerException)
            {
                // A SignerException from the timestamp step is rethrown as is so its own exit code
                // survives; only other exceptions are mapped to TimestampFailed.
                throw;
            }
            catch (Exception ex)
            {
                throw new SignerException(ExitCode.TimestampFailed, "The PDF signature could not receive a valid APED timestamp. No PDF was changed.", ex);
            }

            // Hex doubles the size, so a CMS of up to 65536 bytes fills at most the 131072
            // placeholder digits; a shorter one leaves trailing zeros inside the brackets.
            if (cms.Length > CmsCapacityBytes)
            {
                throw new SignerException(ExitCode.SigningFailed, "The digital signature is larger than the reserved PDF signature field.");
            }

            byte[] contentsHex = Encoding.ASCII.GetBytes(SignZipService.ToHex(cms));
            // Writing exactly over the placeholder keeps every offset, including the already
            // patched ByteRange, valid.
            Buffer.BlockCopy(contentsHex, 0, pdf, slots.ContentsHexOffset, contentsHex.Length);

            try
            {
                // The finished bytes are parsed again from scratch, so the written file is the
                // same one that passed this check.
                ValidateSignedPdf(pdf);
            }
            catch (Exception ex)
            {
                throw new SignerException(ExitCode.PdfValidationFailed, "The completed PDF signature or timestamp did not pass validation. No PDF was changed.", ex);
            }

            string directory = Path.GetDirectoryName(pdfPath);
            // The temporary file sits in the same directory as the target, with a dot prefix and a
            // random GUID so concurrent runs do not collide.
            string temporaryPath = Path.Combine(directory, "." + Path.GetFileName(pdfPath) + "." + Guid.NewGuid().ToString("N") + ".signed.tmp");
            try
            {
                File.WriteAllBytes(temporaryPath, pdf);
                using (FileStream stream = new FileStream(temporaryPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    stream.Flush(true);
                }
                // File.Replace swaps the signed file over the original with no backup file;
                // validation has already passed by this point.
                File.Replace(temporaryPath, pdfPath, null, true);
            }
            catch (Exception ex)
            {
                throw new SignerException(ExitCode.SigningFailed, "The signed PDF could not replace the original PDF.", ex);
            }
            finally
            {
                // Runs on success too; after a completed replace the temporary name no longer
                // holds the file.
                SignZipService.TryDelete(temporaryPath);
            }
        }

        /// <summary>
        /// Returns null when the file contains no "/Type /Sig" text at all; otherwise it either
        /// returns the signer details or throws from ValidateSignedPdf.
        /// </summary>
        internal static PdfSignatureInfo TryValidateExistingSignature(string pdfPath)
        {
            byte[] bytes = File.ReadAllBytes(pdfPath);
            string source = PdfText(bytes);
            if (source.IndexOf("/Type /Sig", StringComparison.Ordinal) < 0)
            {
                return null;
            }
            return ValidateSignedPdf(bytes);
        }

        private static PdfSignatureInfo ValidateSignedPdf(byte[] pdf)
        {
            string source = PdfText(pdf);
            // The pattern needs /Contents to follow /ByteRange directly, which is the order
            // PrepareIncrementalUpdate writes in the signature dictionary.
            MatchCollection signatures = Regex.Matches(
                source,
                @"/ByteRange\s*\[\s*(\d+)\s+(\d+)\s+(\d+)\s+(\d+)\s*\]\s*/Contents\s*<([0-9A-Fa-f]+)>",
                RegexOptions.Singleline);
            if (signatures.Count != 1)
            {
                throw new InvalidDataException("Expected exactly one PDF signature.");
            }

            Match match = signatures[0];
            long range1Offset = ParseLong(match.Groups[1].Value);
            long range1Length = ParseLong(match.Groups[2].Value);
            long range2Offset = ParseLong(match.Groups[3].Value);
            long range2Length = ParseLong(match.Groups[4].Value);
            // The ranges must start at byte 0, leave a non-negative gap for the hex, and end
            // exactly at the file end, so no byte outside the Contents gap can go unsigned.
            if (range1Offset != 0 || range1Length < 0 || range2Offset < range1Length || range2Length < 0
                || checked(range2Offset + range2Length) != pdf.LongLength)
            {
                throw new InvalidDataException("Invalid PDF ByteRange.");
            }

            byte[] contentToSign = checked(JoinRanges(
                pdf,
                (int)range1Offset,
                (int)range1Length,
                (int)range2Offset,
                (int)range2Length));
            // The hex may carry zero padding after the CMS, so the decoded buffer is cut to the
            // length that Der.EncodedLength reports before decoding.
            byte[] cmsCapacity = HexToBytes(match.Groups[5].Value);
            int encodedLength = Der.EncodedLength(cmsCapacity);
            byte[] cms = Der.Slice(cmsCapacity, 0, encodedLength);
            SignedCms signedCms = new SignedCms(new ContentInfo(contentToSign), detached: true);
            signedCms.Decode(cms);
            // CheckSignature(true) verifies the signature against the joined ranges without
            // validating the certificate chain.
            signedCms.CheckSignature(true);
            TimestampClient.ValidateEmbeddedTimestamp(cms, null);

            if (signedCms.SignerInfos.Count != 1 || signedCms.SignerInfos[0].Certificate == null)
            {
                throw new InvalidDataException("PDF signer certificate is missing.");
            }

            // Besides the cryptographic check, the file must still link the AcroForm, the page
            // annotation and the widget appearance the way the update created them.
            ValidateVisibleSignatureStructure(source);

            return new PdfSignatureInfo { CertificateSubject = signedCms.SignerInfos[0].Certificate.Subject };
        }

        /// <summary>
        /// Reads the last startxref, trailer Size and Root and the first page object, then appends
        /// new versions of root and page plus five new objects. For example, with /Size 12 the
        /// AcroForm, widget, signature, appearance and font become objects 12 to 16 and the new
        /// trailer says /Size 17. Files that already have an AcroForm or page annotations are
        /// refused, as the update would replace them.
        /// </summary>
        private static byte[] PrepareIncrementalUpdate(byte[] original, X509Certificate2 certificate, out PdfSlots slots)
        {
            string source = PdfText(original);
            int previousXref = LastStartXref(source);
            int size = LastTrailerNumber(source, "Size");
            int root = LastTrailerReference(source, "Root");
            int page = FindPageObject(source);
            string rootBody = ObjectBody(source, root);
            string pageBody = ObjectBody(source, page);

            if (Regex.IsMatch(rootBody, @"/AcroForm\b") || Regex.IsMatch(pageBody, @"/Annots\b"))
            {
                throw new InvalidDataException("Unexpected pre-existing PDF form or annotation.");
            }

            int acroForm = size;
            int widget = checked(size + 1);
            int signature = checked(size + 2);
            int appearance = checked(size + 3);
            int font = checked(size + 4);
            int newSize = checked(size + 5);

            // The root gains the AcroForm reference and the page gains an Annots array holding
            // only the new widget; neither had those keys, checked above.
            string updatedRoot = InsertBeforeDictionaryClose(rootBody, " /AcroForm " + acroForm.ToString(CultureInfo.InvariantCulture) + " 0 R");
            string updatedPage = InsertBeforeDictionaryClose(pageBody, " /Annots [" + widget.ToString(CultureInfo.InvariantCulture) + " 0 R]");
            string signerName = PdfString(ReadableCertificateName(certificate));
            string signingDate = PdfDate(DateTimeOffset.Now);
            string visibleName = AppearanceText(ReadableCertificateName(certificate), 58);
            string newline = "\r\n";
            StringBuilder update = new StringBuilder();
            // A line break is added only when the original does not already end in CR or LF, so
            // the first appended object starts on its own line.
            if (original.Length > 0 && original[original.Length - 1] != 10 && original[original.Length - 1] != 13)
            {
                update.Append(newline);
            }

            // Maps each written object number to its absolute byte offset in the final file, for
            // the xref table.
            Dictionary<int, long> offsets = new Dictionary<int, long>();
            AppendObject(update, offsets, original.Length, root, updatedRoot);
            AppendObject(update, offsets, original.Length, page, updatedPage);
            AppendObject(update, offsets, original.Length, acroForm, "<< /Fields [" + widget + " 0 R] /SigFlags 3 >>");
            // This /Rect is the one ValidateVisibleSignatureStructure looks for; changing it here
            // without changing the check makes every signed file fail validation.
            AppendObject(update, offsets, original.Length, widget,
                "<< /Type /Annot /Subtype /Widget /FT /Sig /T (MelriVik-KHD) /Rect [48 300 547 365] /F 4 /P " +
                page + " 0 R /V " + signature + " 0 R /AP << /N " + appearance + " 0 R >> >>");

            string contentsPlaceholder = new string('0', CmsCapacityBytes * 2);
            // The signature dictionary holds the ByteRange marker followed by the zero-filled
            // Contents placeholder, in the order ValidateSignedPdf's pattern expects.
            AppendObject(update, offsets, original.Length, signature,
                "<< /Type /Sig /Filter /Adobe.PPKLite /SubFilter /adbe.pkcs7.detached " + ByteRangeMarker +
                " /Contents <" + contentsPlaceholder + "> /Name (" + signerName + ") /Reason (KHD DXF hash document) /Location (Greece) /M (" + signingDate + ") >>");

            // The stream draws a filled, outlined box of the widget size and three lines of text
            // using the font resource F0.
            string appearanceStream = "q 0.94 0.97 1 rg 0 0 499 65 re f 0.12 0.30 0.55 RG 1 w 0.5 0.5 498 64 re S Q\r\n" +
                "BT /F0 9 Tf 12 43 Td (Digitally signed - MelriVik KHD) Tj ET\r\n" +
                "BT /F0 7 Tf 12 27 Td (" + PdfString(visibleName) + ") Tj ET\r\n" +
                "BT /F0 7 Tf 12 12 Td (Digital signature with APED RFC 3161 timestamp) Tj ET";
            AppendObject(update, offsets, original.Length, appearance,
                "<< /Type /XObject /Subtype /Form /BBox [0 0 499 65] /Resources << /Font << /F0 " + font +
                " 0 R >> >> /Length " + Encoding.ASCII.GetByteCount(appearanceStream) + " >>\r\nstream\r\n" + appearanceStream + "\r\nendstream");
            AppendObject(update, offsets, original.Length, font,
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>");

            // The xref offset is taken before "xref" is appended, so it points at that keyword.
            long xrefOffset = checked(original.LongLength + Encoding.ASCII.GetByteCount(update.ToString()));
            update.Append("xref").Append(newline);
            update.Append("0 1").Append(newline).Append("0000000000 65535 f").Append(newline);
            // The xref lists the mandatory free entry 0 and then one subsection per run of
            // consecutive object numbers. For example, root 1, page 3 and new objects 12 to 16
            // give subsections "1 1", "3 1" and "12 5".
            foreach (List<int> group in ConsecutiveGroups(offsets.Keys.OrderBy(v => v)))
            {
                update.Append(group[0]).Append(' ').Append(group.Count).Append(newline);
                foreach (int objectNumber in group)
                {
                    update.Append(offsets[objectNumber].ToString("0000000000", CultureInfo.InvariantCulture)).Append(" 00000 n").Append(newline);
                }
            }

            // /Prev links back to the previous xref so readers still find the unchanged objects of
            // the original file.
            update.Append("trailer").Append(newline)
                .Append("<< /Size ").Append(newSize).Append(" /Root ").Append(root).Append(" 0 R")
                .Append(" /Prev ").Append(previousXref).Append(" >>").Append(newline)
                .Append("startxref").Append(newline).Append(xrefOffset.ToString(CultureInfo.InvariantCulture)).Append(newline)
                .Append("%%EOF").Append(newline);

            byte[] updateBytes = Encoding.ASCII.GetBytes(update.ToString());
            byte[] pdf = new byte[checked(original.Length + updateBytes.Length)];
            Buffer.BlockCopy(original, 0, pdf, 0, original.Length);
            Buffer.BlockCopy(updateBytes, 0, pdf, original.Length, updateBytes.Length);

            // The code page maps each byte to one char, so indexes found in this text are byte
            // offsets in pdf.
            string pdfText = PdfText(pdf);
            int markerOffset = pdfText.IndexOf(ByteRangeMarker, StringComparison.Ordinal);
            if (markerOffset < 0 || pdfText.IndexOf(ByteRangeMarker, markerOffset + 1, StringComparison.Ordinal) >= 0)
            {
                throw new InvalidDataException("PDF ByteRange placeholder is not unique.");
            }

            int contentsMarkerOffset = pdfText.IndexOf("/Contents <", markerOffset + ByteRangeMarker.Length, StringComparison.Ordinal);
            if (contentsMarkerOffset < 0)
            {
                throw new InvalidDataException("PDF Contents placeholder is missing.");
            }

            // For example, with "/Contents <" at offset 1000, range 1 covers bytes 0 to 1009 and
            // ends before '<' at 1010, the hex starts at 1011, and range 2 starts at 1011 + 131072
            // + 1 = 132084, right after '>' at 132083.
            int range1Length = contentsMarkerOffset + "/Contents ".Length;
            int contentsHexOffset = range1Length + 1;
            int range2Offset = checked(contentsHexOffset + CmsCapacityBytes * 2 + 1);
            if (pdf[checked(range2Offset - 1)] != (byte)'>')
            {
                throw new InvalidDataException("PDF Contents placeholder is invalid.");
            }

            int range2Length = checked(pdf.Length - range2Offset);
            // Each number is padded to ByteRangeWidth digits so the replacement has the marker's
            // exact length; the length check below stops any shift of later bytes.
            string byteRange = "/ByteRange [" + Fixed(0) + " " + Fixed(range1Length) + " " + Fixed(range2Offset) + " " + Fixed(range2Length) + "]";
            byte[] replacement = Encoding.ASCII.GetBytes(byteRange);
            if (replacement.Length != ByteRangeMarker.Length)
            {
                throw new InvalidDataException("PDF ByteRange width mismatch.");
            }
            Buffer.BlockCopy(replacement, 0, pdf, markerOffset, replacement.Length);

            slots = new PdfSlots
            {
                Range1Offset = 0,
                Range1Length = range1Length,
                Range2Offset = range2Offset,
                Range2Length = range2Length,
                ContentsHexOffset = contentsHexOffset
            };
            return pdf;
        }

        /// <summary>
        /// Records the object's absolute offset as the original length plus the bytes already in
        /// the builder, then appends it with generation 0; calls must run in write order.
        /// </summary>
        private static void AppendObject(StringBuilder builder, IDictionary<int, long> offsets, int originalLength, int number, string body)
        {
            offsets[number] = checked(originalLength + Encoding.ASCII.GetByteCount(builder.ToString()));
            builder.Append(number).Append(" 0 obj\r\n").Append(body).Append("\r\nendobj\r\n");
        }

        /// <summary>
        /// Splits an ascending sequence into runs of consecutive values, such as 1, 3, 12, 13 into
        /// [1], [3], [12, 13]; an empty input yields nothing.
        /// </summary>
        private static IEnumerable<List<int>> ConsecutiveGroups(IEnumerable<int> values)
        {
            List<int> current = null;
            foreach (int value in values)
            {
                if (current != null && value == checked(current[current.Count - 1] + 1))
                {
                    current.Add(value);
                    continue;
                }

                if (current != null)
                {
                    yield return current;
                }
                current = new List<int> { value };
            }

            if (current != null)
            {
                yield return current;
            }
        }

        /// <summary>
        /// RightToLeft finds the last startxref in the file, which is the newest one after earlier
        /// incremental updates; a value above int range throws.
        /// </summary>
        private static int LastStartXref(string source)
        {
            Match match = Regex.Match(source, @"startxref\s+(\d+)\s+%%EOF", RegexOptions.RightToLeft);
            if (!match.Success)
            {
                throw new InvalidDataException("PDF startxref is missing.");
            }
            return checked((int)ParseLong(match.Groups[1].Value));
        }

        private static int LastTrailerNumber(string source, string name)
        {
            // Takes the last "trailer" dictionary; a file with no trailer keyword throws.
            Match trailer = Regex.Match(source, @"trailer\s*<<(.*?)>>", RegexOptions.Singleline | RegexOptions.RightToLeft);
            if (!trailer.Success)
            {
                throw new InvalidDataException("PDF trailer is missing.");
            }
            Match value = Regex.Match(trailer.Groups[1].Value, @"/" + name + @"\s+(\d+)");
            if (!value.Success)
            {
                throw new InvalidDataException("PDF trailer " + name + " is missing.");
            }
            // The pattern captures digits only, so parsing fails only when the number exceeds int
            // range.
            return int.Parse(value.Groups[1].Value, CultureInfo.InvariantCulture);
        }

        private static int LastTrailerReference(string source, string name)
        {
            Match trailer = Regex.Match(source, @"trailer\s*<<(.*?)>>", RegexOptions.Singleline | RegexOptions.RightToLeft);
            if (!trailer.Success)
            {
                throw new InvalidDataException("PDF trailer is missing.");
            }
            // Only an indirect reference with generation 0 matches, such as "/Root 1 0 R".
            Match value = Regex.Match(trailer.Groups[1].Value, @"/" + name + @"\s+(\d+)\s+0\s+R");
            if (!value.Success)
            {
                throw new InvalidDataException("PDF trailer " + name + " is missing.");
            }
            return int.Parse(value.Groups[1].Value, CultureInfo.InvariantCulture);
        }

        private static int FindPageObject(string source)
        {
            // Scans objects in file order and returns the first whose body has /Type /Page; the \b
            // keeps /Pages from matching, and any body that also names /Type /Pages is skipped.
            MatchCollection matches = Regex.Matches(source, @"(?m)^\s*(\d+)\s+0\s+obj\b(.*?)endobj", RegexOptions.Singleline);
            foreach (Match match in matches)
            {
                if (Regex.IsMatch(match.Groups[2].Value, @"/Type\s*/Page\b") && !Regex.IsMatch(match.Groups[2].Value, @"/Type\s*/Pages\b"))
                {
                    return int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
                }
            }
            throw new InvalidDataException("PDF page object is missing.");
        }

        private static string ObjectBody(string source, int objectNumber)
        {
            // The object header must start a line; several matches mean later incremental versions
            // exist, and the last one, which is the newest, is used.
            MatchCollection matches = Regex.Matches(source, @"(?m)^\s*" + objectNumber.ToString(CultureInfo.InvariantCulture) + @"\s+0\s+obj\b(.*?)endobj", RegexOptions.Singleline);
            if (matches.Count == 0)
            {
                throw new InvalidDataException("PDF object " + objectNumber + " is missing.");
            }
            Match match = matches[matches.Count - 1];
            return match.Groups[1].Value.Trim();
        }

        /// <summary>
        /// Re-reads root and page through ObjectBody, so the versions written by the update are the
        /// ones checked, along with the widget's rectangle and appearance link.
        /// </summary>
        private static void ValidateVisibleSignatureStructure(string source)
        {
            int root = LastTrailerReference(source, "Root");
            int page = FindPageObject(source);
            string rootBody = ObjectBody(source, root);
            string pageBody = ObjectBody(source, page);
            if (!Regex.IsMatch(rootBody, @"/AcroForm\s+\d+\s+0\s+R")
                || !Regex.IsMatch(pageBody, @"/Annots\s*\[\s*\d+\s+0\s+R\s*\]")
                || !Regex.IsMatch(source, @"/Subtype\s*/Widget\b.*?/Rect\s*\[\s*48\s+300\s+547\s+365\s*\].*?/AP\s*<<\s*/N\s+\d+\s+0\s+R\s*>>", RegexOptions.Singleline))
            {
                throw new InvalidDataException("The visible PDF signature field is not linked correctly.");
            }
        }

        /// <summary>
        /// Inserts before the last "&gt;&gt;", the outer dictionary close when the body is a single
        /// dictionary; for example "&lt;&lt; /Type /Page &gt;&gt;" becomes "&lt;&lt; /Type /Page
        /// /Annots [13 0 R]&gt;&gt;".
        /// </summary>
        private static string InsertBeforeDictionaryClose(string body, string addition)
        {
            int marker = body.LastIndexOf(">>", StringComparison.Ordinal);
            if (marker < 0)
            {
                throw new InvalidDataException("PDF dictionary is invalid.");
            }
            return body.Insert(marker, addition);
        }

        /// <summary>
        /// Left-pads with zeros, so 1010 becomes sixteen zeros followed by 1010.
        /// </summary>
        private static string Fixed(long value)
        {
            string text = value.ToString(CultureInfo.InvariantCulture);
            if (text.Length > ByteRangeWidth)
            {
                throw new InvalidDataException("PDF offset is too large.");
            }
            return text.PadLeft(ByteRangeWidth, '0');
        }

        private static long ParseLong(string value)
        {
            // NumberStyles.None accepts digits only, with no sign, spaces or separators; overflow
            // throws.
            return long.Parse(value, NumberStyles.None, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Checks that both ranges are non-negative and inside the array, then copies them back to
        /// back; for example ranges (0, 10) and (20, 5) give a 15-byte result.
        /// </summary>
        private static byte[] JoinRanges(byte[] source, int firstOffset, int firstLength, int secondOffset, int secondLength)
        {
            if (firstOffset < 0 || firstLength < 0 || secondOffset < 0 || secondLength < 0
                || checked(firstOffset + firstLength) > source.Length || checked(secondOffset + secondLength) > source.Length)
            {
                throw new InvalidDataException("Invalid signed byte ranges.");
            }
            byte[] result = new byte[checked(firstLength + secondLength)];
            Buffer.BlockCopy(source, firstOffset, result, 0, firstLength);
            Buffer.BlockCopy(source, secondOffset, result, firstLength, secondLength);
            return result;
        }

        private static byte[] HexToBytes(string hex)
        {
            // Odd lengths are refused because each byte needs two hex digits.
            if ((hex.Length & 1) != 0)
            {
                throw new InvalidDataException("Invalid CMS hex.");
            }
            byte[] result = new byte[hex.Length / 2];
            for (int i = 0; i < result.Length; i = checked(i + 1))
            {
                result[i] = byte.Parse(hex.Substring(checked(i * 2), 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            }
            return result;
        }

        private static string PdfText(byte[] bytes)
        {
            // Code page 1252 is single-byte, which keeps string positions aligned with byte
            // positions for the regex-based parsing.
            return Encoding.GetEncoding(1252).GetString(bytes);
        }

        private static string ReadableCertificateName(X509Certificate2 certificate)
        {
            // Falls back to the full Subject when the certificate has no usable simple name.
            string simple = certificate.GetNameInfo(X509NameType.SimpleName, false);
            return string.IsNullOrWhiteSpace(simple) ? certificate.Subject : simple;
        }

        /// <summary>
        /// Replaces every char outside printable ASCII (space to tilde) with a space, stops once
        /// maximum chars are collected, then trims, so the result can be shorter than maximum. For
        /// example, a 70-char name keeps its first 58 chars.
        /// </summary>
        private static string AppearanceText(string value, int maximum)
        {
            StringBuilder builder = new StringBuilder();
            string raw = value ?? string.Empty;
            for (int i = 0; i < raw.Length; i = checked(i + 1))
            {
                char c = raw[i];
                builder.Append(c >= ' ' && c <= '~' ? c : ' ');
                if (builder.Length == maximum)
                {
                    break;
                }
            }
            return builder.ToString().Trim();
        }

        private static string PdfString(string value)
        {
            // Backslashes are escaped first so the escapes added for parentheses are not doubled;
            // escaping after the 200-char cut can make the result longer than 200.
            return AppearanceText(value, 200).Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
        }

        /// <summary>
        /// Builds a PDF date from local time and offset; for example an offset of -05:30 takes '-'
        /// as the sign and Duration gives 05:30, producing "-05'30'".
        /// </summary>
        private static string PdfDate(DateTimeOffset value)
        {
            TimeSpan offset = value.Offset;
            char sign = offset < TimeSpan.Zero ? '-' : '+';
            offset = offset.Duration();
            return "D:" + value.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture)
                + sign + offset.Hours.ToString("00", CultureInfo.InvariantCulture) + "'"
                + offset.Minutes.ToString("00", CultureInfo.InvariantCulture) + "'";
        }

        /// <summary>
        /// Byte offsets within the prepared array returned with it; they hold only for that array.
        /// </summary>
        private sealed class PdfSlots
        {
            internal int Range1Offset;
            internal int Range1Length;
            internal int Range2Offset;
            internal int Range2Length;
            internal int ContentsHexOffset;
        }
    }

    /// <summary>
    /// Carries the ExitCode for the stage that failed, with an optional inner exception.
    /// </summary>
    internal sealed class SignerException : Exception
    {
        internal ExitCode Code { get; private set; }

        internal SignerException(ExitCode code, string message) : base(message)
        {
            Code = code;
        }

        internal SignerException(ExitCode code, string message, Exception inner) : base(message, inner)
        {
            Code = code;
        }
    }

    internal sealed class Options
    {
        internal string Command;
        internal string DxfPath;
        internal string PdfPath;
        internal string ZipPath;
        internal string StatusPath;
        internal string Thumbprint;
        /// <summary>
        /// Default used when --tsa is absent; it still has to pass the HTTPS check in Parse.
        /// </summary>
        internal string TsaUrl = "https://timestamp.aped.gov.gr/qtss";

        /// <summary>
        /// The first argument is the command; the rest must be "--name value" pairs with
        /// case-insensitive names, where a repeated name keeps its last value and a name without a
        /// following value throws. The command is checked only after every pair parses, then dxf,
        /// pdf and zip are required and made absolute, and status is optional.
        /// </summary>
        internal static Options Parse(string[] args)
        {
            if (args == null || args.Length == 0)
            {
                throw new SignerException(ExitCode.InvalidInput, "Missing command.");
            }

            Options options = new Options { Command = args[0].Trim().ToLowerInvariant() };
            for (int i = 1; i < args.Length; i = checked(i + 1))
            {
                string name = args[i];
                if (!name.StartsWith("--", StringComparison.Ordinal) || checked(i + 1) >= args.Length)
                {
                    throw new SignerException(ExitCode.InvalidInput, "Invalid argument: " + name);
                }

                string value = args[i = checked(i + 1)];
                switch (name.ToLowerInvariant())
                {
                    case "--dxf":
                        options.DxfPath = value;
                        break;
                    case "--pdf":
                        options.PdfPath = value;
                        break;
                    case "--zip":
                        options.ZipPath = value;
                        break;
                    case "--status":
                        options.StatusPath = value;
                        break;
                    case "--thumbprint":
                        options.Thumbprint = NormalizeThumbprint(value);
                        break;
                    case "--tsa":
                        options.TsaUrl = value;
                        break;
                    default:
                        throw new SignerException(ExitCode.InvalidInput, "Unknown argument: " + name);
                }
            }

            if (options.Command != "signzip")
            {
                throw new SignerException(ExitCode.InvalidInput, "Unknown command: " + options.Command);
            }

            options.DxfPath = FullPath(options.DxfPath, "--dxf");
            options.PdfPath = FullPath(options.PdfPath, "--pdf");
            options.ZipPath = FullPath(options.ZipPath, "--zip");
            if (!string.IsNullOrWhiteSpace(options.StatusPath))
            {
                options.StatusPath = Path.GetFullPath(options.StatusPath);
            }
            Uri tsaUri;
            // The URL must be absolute and use the https scheme, whether it came from --tsa or the
            // default.
            if (!Uri.TryCreate(options.TsaUrl, UriKind.Absolute, out tsaUri) || tsaUri.Scheme != Uri.UriSchemeHttps)
            {
                throw new SignerException(ExitCode.InvalidInput, "The timestamp URL must use HTTPS.");
            }
            return options;
        }

        private static string FullPath(string value, string name)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new SignerException(ExitCode.InvalidInput, "Missing " + name + ".");
            }
            return Path.GetFullPath(value);
        }

        /// <summary>
        /// Keeps only hex digits and upper-cases them, so "ab:cd 12" becomes "ABCD12"; blank input
        /// gives null.
        /// </summary>
        internal static string NormalizeThumbprint(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            return new string(value.Where(Uri.IsHexDigit).ToArray()).ToUpperInvariant();
        }
    }
}
