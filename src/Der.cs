/*
 * Reads the total size of a DER element at the start of a byte array from its length header, and
 * copies byte ranges out of an array. Only a one-byte tag is read, and any length that the array
 * cannot hold is refused.
 */
using System;
using System.IO;

namespace MelriVik.KhdSigner
{
    internal static class Der
    {
        internal static int EncodedLength(byte[] data)
        {
            if (data == null || data.Length < 2)
            {
                throw new InvalidDataException("The DER element is truncated.");
            }

            // data[1] is the length octet that follows a one-byte tag. Below 0x80 it is the
            // content length itself, so 30 05 gives 2 + 5 = 7.
            int first = data[1];
            if (first < 0x80)
            {
                return Within(data, checked(2 + first));
            }

            // In long form the low seven bits count the big-endian length bytes that follow, so 82
            // 01 00 gives 2 + 2 + 256 = 260. Zero (indefinite length) and more than four are
            // refused.
            int lengthBytes = first & 0x7F;
            if (lengthBytes == 0 || lengthBytes > 4 || checked(2 + lengthBytes) > data.Length)
            {
                throw new InvalidDataException("The DER element has an invalid length.");
            }

            long contentLength = 0;
            for (int i = 0; i < lengthBytes; i = checked(i + 1))
            {
                contentLength = checked(contentLength * 256 + data[checked(2 + i)]);
            }
            return Within(data, checked(2 + lengthBytes + contentLength));
        }

        internal static byte[] Slice(byte[] data, int offset, int count)
        {
            return data.AsSpan(offset, count).ToArray();
        }

        private static int Within(byte[] data, long total)
        {
            // Bytes after the element are allowed; only a total past the end of the array fails.
            // Because of this check the int cast below always fits.
            if (total > data.Length)
            {
                throw new InvalidDataException("The DER element is longer than its data.");
            }
            return (int)total;
        }
    }
}
