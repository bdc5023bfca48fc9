/*
 * Hashes a hex-encoded byte string with a 24-round sponge permutation over 25 64-bit lanes and
 * returns a prefixed hex digest of the first 32 output bytes. ComputeHexDigest checks the input
 * against a pattern, skips its first two characters, parses the remaining hex pairs into bytes,
 * pads them to a multiple of 136 bytes, and XORs each block into the state before calling Permute.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Resources;

namespace App.Configuration
{
    internal static class HexDigestHasher
    {
        private static readonly int[] RotationOffsets = { 0, 1, 62, 28, 27, 36, 44, 6, 55, 20, 3, 10, 43, 25, 39, 41, 45, 15, 21, 8, 18, 2, 61, 56, 14 };
        private static readonly ulong[] RoundConstants = { 0x0000000000000001UL, 0x0000000000008082UL, 0x800000000000808AUL, 0x8000000080008000UL, 0x000000000000808BUL, 0x0000000080000001UL, 0x8000000080008081UL, 0x8000000000008009UL, 0x000000000000008AUL, 0x0000000000000088UL, 0x0000000080008009UL, 0x000000008000000AUL, 0x000000008000808BUL, 0x800000000000008BUL, 0x8000000000008089UL, 0x8000000000008003UL, 0x8000000000008002UL, 0x8000000000000080UL, 0x000000000000800AUL, 0x800000008000000AUL, 0x8000000080008081UL, 0x8000000000008080UL, 0x0000000080000001UL, 0x8000000080008008UL };
        /// <summary>
        /// C# masks a ulong shift count to six bits, so a zero shift returns the value directly
        /// instead of relying on value &gt;&gt; 64 acting as value &gt;&gt; 0.
        /// </summary>
        private static ulong RotateLeft(ulong value, int shift) { return shift == 0 ? value : (value << shift) | (value >> (64 - shift)); }
        private static void Permute(ulong[] state)
        {
            ulong[] rotated = new ulong[25]; ulong[] parity = new ulong[5]; ulong[] theta = new ulong[5];
            for (int round = 0; round < 24; round++)
            {
                for (int x = 0; x < 5; x++) parity[x] = state[x] ^ state[x + 5] ^ state[x + 10] ^ state[x + 15] ^ state[x + 20];
                for (int x = 0; x < 5; x++) theta[x] = parity[(x + 4) % 5] ^ RotateLeft(parity[(x + 1) % 5], 1);
                for (int y = 0; y < 5; y++) for (int x = 0; x < 5; x++)
                {
                    // Each lane first takes its column mix, then is rotated by its own offset and
                    // stored at position (y, 2x+3y) of the scratch array.
                    int index = x + 5 * y; state[index] ^= theta[x]; rotated[y + 5 * ((2 * x + 3 * y) % 5)] = RotateLeft(state[index], RotationOffsets[index]);
                }
                // Row step: each lane is combined with the next two lanes of its row, which is why
                // all 25 lanes are staged in rotated first.
                for (int y = 0; y < 5; y++) for (int x = 0; x < 5; x++)
                    state[x + 5 * y] = rotated[x + 5 * y] ^ (~rotated[(x + 1) % 5 + 5 * y] & rotated[(x + 2) % 5 + 5 * y]);
                state[0] ^= RoundConstants[round];
            }
        }
        internal static string ComputeHexDigest(string input)
        {
            if (input == null || !Regex.IsMatch(input, StringTable.uE())) throw new InvalidDataException();
            int length = (input.Length - 2) / 2;
            // Padding always adds at least one byte. 4 data bytes give a 136-byte buffer, while
            // exactly 136 data bytes give 272, a whole extra block.
            byte[] padded = new byte[((length / 136) + 1) * 136];
            int i;
            for (i = 0; i < length; i++) padded[i] = byte.Parse(input.Substring(2 + i * 2, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
            // With 135 data bytes, both markers land on the last byte, which becomes 0x81.
            padded[length] = 0x01; padded[padded.Length - 1] |= 0x80;
            ulong[] state = new ulong[25]; int block, offset;
            for (block = 0; block < padded.Length; block += 136)
            {
                // Bytes load little-endian into lanes. For example, block byte 9 goes to lane 1,
                // bits 8 to 15. Only the first 17 lanes ever take input.
                for (offset = 0; offset < 136; offset++) state[offset / 8] ^= ((ulong)padded[block + offset]) << (8 * (offset % 8));
                Permute(state);
            }
            StringBuilder digest = new StringBuilder(StringTable.aJ());
            // Output byte index is taken from lane index / 8, shifted right by 8 * (index % 8),
            // the same order used for input.
            for (int index = 0; index < 32; index++) digest.Append(((byte)(state[index / 8] >> (8 * (index % 8)))).ToString(StringTable.ue(), CultureInfo.InvariantCulture));
            return digest.ToString();
        }
    }
}
