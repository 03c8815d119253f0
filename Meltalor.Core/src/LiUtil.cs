/*
 * Static helpers: XOR of byte buffers, packing a BitArray into bytes, a one-byte additive
 * checksum, element-wise array comparison, and SHA-1 hashing of streams and storage entries.
 */
using System;
using System.IO;
using System.Collections;
using PortableStorage;
using System.Collections.Generic;
using System.Security.Cryptography;



namespace Meltalor.Core {
    public class LiUtil {

        public static void xorBuffer(byte[] desBuffer, byte[] buffer) {
            // Runs over desBuffer's length, so buffer must be at least that long or
            // IndexOutOfRangeException is thrown; extra bytes in buffer are ignored.
            for (int i = 0; i < desBuffer.Length; i++) {
                desBuffer[i] ^= buffer[i];
            }
        }



        public static byte[] BitArray_GetBuffer(BitArray bitArray) {
            List<byte> result = new List<byte>(bitArray.Length / 8);
            int i = 0;
            byte b = 0;
            foreach (Boolean bit in bitArray) {        // doco is not clear here about order of significance of bits in the byte array.
                if (bit) {
                    // Bit k goes to bit k % 8 of byte k / 8, least significant first. Ten bits
                    // give 2 bytes, the last holding bits 8 and 9 in its low positions.
                    b |= (byte)(1 << i);
                }
                i++;
                if (i == 8) {
                    result.Add(b);
                    b = 0;
                    i = 0;
                }
            }

            if (i > 0)
                result.Add(b);

            return result.ToArray();
        }

        public static byte calcCRC8(byte[] buf) {
            return calcCRC8(buf, buf.Length);
        }

        public static byte calcCRC8(byte[] buf, int size) {
            byte crc8 = 0;
            for (int i = 0; i < size; i++) {
                crc8 += buf[i];
            }
            // Returns the negated byte sum, so the data bytes plus this value add to zero modulo
            // 256. For bytes 1 and 2 the sum is 3 and the result is 253.
            return (byte)-crc8;
        }

        public static bool isEqual<T>(T[] a, T[] b) {
            // The same reference, including both null, counts as equal; elements are compared with
            // object.Equals.
            if (a == b) {
                return true;
            }
            if (a == null || b == null) {
                return false;
            }
            if (a.Length != b.Length) {
                return false;
            }
            for (int i = 0; i < a.Length; i++) {
                if (!object.Equals(a[i], b[i])) {
                    return false;
                }
            }
            return true;
        }

        public static byte[] getStorageEntryHash(StorageEntry storageEntry) {
            using (Stream stream = storageEntry.Parent.OpenStreamRead(storageEntry.Name)) {
                return getStreamHash(stream);
            }
        }

        public static byte[] getStreamHash(Stream stream) {
            // Hashes from the stream's current position to its end and returns the 20-byte SHA-1
            // digest.
            using (SHA1 sha1 = SHA1.Create()) {
                return sha1.ComputeHash(stream);
            }
        }

    }
}
