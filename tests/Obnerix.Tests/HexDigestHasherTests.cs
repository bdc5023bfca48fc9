using System.Reflection;
using System.Text;
using App.Configuration;
using Xunit;

namespace Obnerix.Tests
{
    /// <summary>
    /// The Keccak-256 digest the backend uses for its wallet and chain hashes.
    /// </summary>
    public class HexDigestHasherTests
    {
        // The digest's input pattern and output format come from the hidden string table, so the
        // known vector goes through the Keccak-f[1600] permutation with the padding that
        // ComputeHexDigest applies to an empty input.
        [Fact]
        public void PermutationGivesTheKnownKeccak256OfEmptyInput()
        {
            var state = new ulong[25];
            state[0] ^= 0x01UL;
            state[16] ^= 0x80UL << 56;
            typeof(HexDigestHasher).GetMethod("Permute", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { state });
            var digest = new StringBuilder();
            for (int index = 0; index < 32; index++) digest.Append(((byte)(state[index / 8] >> (8 * (index % 8)))).ToString("x2"));
            Assert.Equal("c5d2460186f7233c927e7db2dcc703c0e500b653ca82273b7bfad8045d85a470", digest.ToString());
        }
    }
}
