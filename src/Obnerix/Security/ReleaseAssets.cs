/*
 * Decrypts and returns text assets embedded in the assembly. Each asset is stored in a
 * length-prefixed container that must carry the requested name, pass an HMAC-SHA256 check over
 * everything before the tag, decrypt with AES-256-CBC, inflate with GZip to the declared size, and
 * match a SHA-256 digest of the result. ReadText is the reading entry point: it serialises access
 * through one lock and caches each decoded string in its own field, so a name is decrypted at most
 * once after a successful read. Hash and ArtworkNameForHash build on ReadText to map a SHA-256 hex
 * value back to an asset name. Intermediate buffers and key material are zeroed when a read
 * finishes or fails.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using App.Configuration;
using Resources;

namespace Obnerix.Security
{
    /// <summary>Runtime-only access to GZip-wrapped, HMAC-authenticated AES-256-CBC release assets.</summary>
    public static class ReleaseAssets
    {
        /// <summary>
        /// The container cap is the 1 MiB payload limit plus 1 MiB for headers, padding and
        /// compression overhead, 2,097,152 bytes in all. Both the read loop and ReadInt32 enforce
        /// it.
        /// </summary>
        private const int MaxDecompressedBytes = 1024 * 1024;
        private const int MaxContainerBytes = MaxDecompressedBytes + 1024 * 1024;
        private static readonly object Gate = new object();
        private static string artworkBase64;
        private static string releaseJson;
        private static string releaseSignatureBase64;
        private static string artworkHtml;

        public static string PackagingFormat { get { return StringTable.uF(); } }

        public static bool Has(string name) { return name == StringTable.Ip() || name == StringTable.uf() || name == StringTable.kW() || name == StringTable.CachedString384(); }

        public static string ReadText(string name)
        {
            if (!Has(name)) throw new ArgumentException(StringTable.uG());
            lock (Gate)
            {
                // Has has already limited name to the accepted set, so the final else branch of
                // this chain stands for the one remaining name.
                string cached = name == StringTable.Ip() ? artworkBase64 : (name == StringTable.uf() ? releaseJson : (name == StringTable.kW() ? releaseSignatureBase64 : artworkHtml));
                if (cached != null) return cached;
                // The resource name is the asset name wrapped in a fixed prefix and suffix. A
                // missing resource fails instead of caching anything.
                using (var stream = typeof(ReleaseAssets).Assembly.GetManifestResourceStream(StringTable.ug() + name + StringTable.uH()))
                {
                    if (stream == null) throw new InvalidDataException(StringTable.uh());
                    cached = ReadContainer(stream, name);
                }
                // Caching happens only after ReadContainer succeeds, so a failed read is retried on
                // the next call rather than cached as null.
                if (name == StringTable.Ip()) artworkBase64 = cached; else if (name == StringTable.uf()) releaseJson = cached; else if (name == StringTable.kW()) releaseSignatureBase64 = cached; else artworkHtml = cached;
                return cached;
            }
        }

        private static byte[] Decompress(Stream input, int expectedLength)
        {
            using (var gzip = new GZipStream(input, CompressionMode.Decompress))
            using (var output = new MemoryStream())
            {
                var buffer = new byte[4096];
                try
                {
                    // Size is checked before each write, so output never exceeds
                    // MaxDecompressedBytes or, when expectedLength is non-negative, the declared
                    // length. A negative expectedLength turns off only the exact-length checks.
                    int n; while ((n = gzip.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        if (output.Length + n > MaxDecompressedBytes || (expectedLength >= 0 && output.Length + n > expectedLength)) throw new InvalidDataException(StringTable.uI());
                        output.Write(buffer, 0, n);
                    }
                    // Short output is rejected too, so together with the loop check the result is
                    // exactly expectedLength bytes.
                    if (expectedLength >= 0 && output.Length != expectedLength) throw new InvalidDataException(StringTable.uI());
                    return output.ToArray();
                }
                finally { Array.Clear(buffer, 0, buffer.Length); }
            }
        }

        private static string Text(byte[] bytes) { try { return new UTF8Encoding(false, true).GetString(bytes); } finally { Array.Clear(bytes, 0, bytes.Length); } }

        private static bool ConstantTimeEquals(byte[] source, int offset, byte[] expected)
        {
            if (source == null || expected == null || offset < 0 || offset > source.Length - expected.Length) return false;
            // Differences are ORed over every byte rather than returning at the first mismatch, so
            // run time depends only on expected.Length. Out-of-range offsets return false before
            // any byte is read.
            int diff = 0; for (int i = 0; i < expected.Length; i++) diff |= source[offset + i] ^ expected[i]; return diff == 0;
        }

        /// <summary>
        /// Reads a little-endian 32-bit value; anything above the container cap, including values
        /// with the top bit set, is refused before the int cast.
        /// </summary>
        private static int ReadInt32(byte[] source, int offset)
        {
            uint value = (uint)(source[offset] | (source[offset + 1] << 8) | (source[offset + 2] << 16) | (source[offset + 3] << 24));
            if (value > MaxContainerBytes) throw new InvalidDataException(StringTable.ui());
            return (int)value;
        }

        private static string ReadContainer(Stream input, string expectedAssetName)
        {
            if (!Has(expectedAssetName)) throw new InvalidDataException(StringTable.uJ());
            byte[] container = null; byte[] aesKey = null; byte[] macKey = null; byte[] plaintext = null; byte[] decompressed = null;
            try
            {
                using (var containerStream = new MemoryStream())
                {
                    var buffer = new byte[4096]; int n;
                    while ((n = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        // Reading stops as soon as the running total would pass MaxContainerBytes,
                        // rather than buffering an unbounded resource.
                        if (containerStream.Length + n > MaxContainerBytes) throw new InvalidDataException(StringTable.uj());
                        containerStream.Write(buffer, 0, n);
                    }
                    container = containerStream.ToArray();
                }
                // 121 is the smallest valid container: a 24-byte header, a 1-byte name, a 32-byte
                // digest, a 16-byte IV, one 16-byte cipher block and a 32-byte MAC.
                if (container.Length < 121 || !ConstantTimeEquals(container, 0, Encoding.ASCII.GetBytes(StringTable.uK()))) throw new InvalidDataException(StringTable.uk());
                int nameLength = ReadInt32(container, 8), decompressedLength = ReadInt32(container, 12), compressedLength = ReadInt32(container, 16), paddedLength = ReadInt32(container, 20);
                // PKCS7 always adds 1 to 16 bytes, so paddedLength must be the next multiple of 16
                // strictly above compressedLength. Both 100 and 96 give 112.
                if (nameLength < 1 || nameLength > 64 || decompressedLength < 1 || decompressedLength > MaxDecompressedBytes || compressedLength < 1 || compressedLength > MaxDecompressedBytes + 64 * 1024 || paddedLength != ((compressedLength / 16) + 1) * 16) throw new InvalidDataException(StringTable.uL());
                // After the header come the name, the SHA-256 of the decompressed text, the IV,
                // the ciphertext, and then the HMAC tag, which must end the container exactly.
                int nameStart = 24, hashStart = nameStart + nameLength, ivStart = hashStart + 32, cipherStart = ivStart + 16, macStart = cipherStart + paddedLength;
                if (container.Length != macStart + 32) throw new InvalidDataException(StringTable.ul());
                var expectedNameBytes = Encoding.UTF8.GetBytes(expectedAssetName);
                // The embedded name must equal the requested one byte for byte, so a container
                // cannot be served under another asset's resource name.
                if (expectedNameBytes.Length != nameLength || !ConstantTimeEquals(container, nameStart, expectedNameBytes)) throw new InvalidDataException(StringTable.uM());
                KeyMaterialProvider.A(out aesKey, out macKey);
                if (aesKey == null || aesKey.Length != 32 || macKey == null || macKey.Length != 32) throw new InvalidDataException(StringTable.um());
                using (var hmac = new HMACSHA256(macKey))
                {
                    // The tag covers every byte before macStart, including header, name, digest
                    // and IV. It is checked before decryption, so altered ciphertext never reaches
                    // the decryptor.
                    var expected = hmac.ComputeHash(container, 0, macStart);
                    try { if (!ConstantTimeEquals(container, macStart, expected)) throw new InvalidDataException(StringTable.uN()); }
                    finally { Array.Clear(expected, 0, expected.Length); }
                }
                using (var aes = Aes.Create())
                {
                    aes.KeySize = 256; aes.BlockSize = 128; aes.Mode = CipherMode.CBC; aes.Padding = PaddingMode.PKCS7;
                    aes.Key = aesKey;
                    var iv = new byte[16]; Buffer.BlockCopy(container, ivStart, iv, 0, iv.Length); aes.IV = iv;
                    // TransformFinalBlock removes the padding and throws CryptographicException on
                    // bad padding; the outer catch reports that as InvalidDataException like every
                    // other container failure.
                    using (var decryptor = aes.CreateDecryptor()) plaintext = decryptor.TransformFinalBlock(container, cipherStart, paddedLength);
                }
                // The length left after removing padding must equal the compressedLength declared
                // in the header.
                if (plaintext.Length != compressedLength) throw new InvalidDataException(StringTable.un());
                // Decompress disposes its GZipStream, which also closes this MemoryStream, and
                // enforces the exact decompressedLength.
                using (var compressed = new MemoryStream(plaintext, false)) decompressed = Decompress(compressed, decompressedLength);
                using (var digest = SHA256.Create())
                {
                    var actual = digest.ComputeHash(decompressed);
                    // The digest is taken over the decompressed bytes, tying the stored hash to
                    // the final content after both decryption and inflation.
                    try { if (!ConstantTimeEquals(container, hashStart, actual)) throw new InvalidDataException(StringTable.uO()); }
                    finally { Array.Clear(actual, 0, actual.Length); }
                }
                // The strict UTF8Encoding throws on invalid byte sequences. The string is built
                // before the finally block zeroes decompressed.
                return new UTF8Encoding(false, true).GetString(decompressed);
            }
            catch (System.Security.Cryptography.CryptographicException) { throw new InvalidDataException(StringTable.uo()); }
            finally
            {
                if (container != null) Array.Clear(container, 0, container.Length);
                if (aesKey != null) Array.Clear(aesKey, 0, aesKey.Length);
                if (macKey != null) Array.Clear(macKey, 0, macKey.Length);
                if (plaintext != null) Array.Clear(plaintext, 0, plaintext.Length);
                if (decompressed != null) Array.Clear(decompressed, 0, decompressed.Length);
            }
        }

        public static string Hash(string name)
        {
            // Reads through ReadText, so the first call for a name also decrypts and caches it.
            // The hex from BitConverter.ToString is passed through a replacement and lower-cased.
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(ReadText(name)))).Replace(StringTable.M(), StringTable.m()).ToLowerInvariant();
        }

        public static string ArtworkNameForHash(string hash)
        {
            if (string.IsNullOrEmpty(hash)) throw new InvalidDataException(StringTable.uP());
            // Only the first two accepted names are candidates, and the comparison ignores letter
            // case. Each comparison calls Hash, which reads that asset if it is not yet cached.
            foreach (var name in new[] { StringTable.Ip(), StringTable.uf() }) if (string.Equals(hash, Hash(name), StringComparison.OrdinalIgnoreCase)) return name;
            throw new InvalidDataException(StringTable.up());
        }
        public static string ReadArtworkByHash(string hash) { return ReadText(ArtworkNameForHash(hash)); }
    }
}
