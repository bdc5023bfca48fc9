    /*
     * Runs a proof of work that hashes a 32-byte prefix followed by a little-endian 64-bit nonce
     * with SHA-256. A hash is accepted when, read from its first byte, it is at or below a 32-byte
     * target. Hex parsing turns 64-character strings into bytes, and Hash and Verify recompute
     * results on the CPU. Benchmark runs repeated searches on a session against a very strict
     * target and sums the counts and active time each search reports. The three data classes carry
     * progress, result and benchmark figures, with large counts and nonces held as strings.
     */
    using System;
    using System.Security.Cryptography;
    using System.Threading;

    namespace Obnerix.ComputeV1 {
        public sealed class CommunityPowProgress {
            public string AttemptedHashes { get; set; }

            public string ScheduledCandidates { get; set; }

            public string NextNonceDecimal { get; set; }

            public bool NonceSpaceExhausted { get; set; }

            public long DispatchCount { get; set; }

            public double ActiveSeconds { get; set; }

            public double HashesPerSecond { get; set; }
        }

        public sealed class CommunityPowResult {
            public bool Found { get; set; }

            /// <summary>
            /// Benchmark still adds this step's counts before it stops its loop on this flag.
            /// </summary>
            public bool Cancelled { get; set; }

            public string NonceDecimal { get; set; }

            public string Hash { get; set; }

            /// <summary>
            /// Benchmark parses this as an invariant-culture UInt64 and adds it to a checked total,
            /// so it must hold a plain unsigned integer.
            /// </summary>
            public string AttemptedHashes { get; set; }

            public string ScheduledCandidates { get; set; }

            /// <summary>
            /// Benchmark starts its next search from this value, so each measured step continues
            /// where the previous one ended.
            /// </summary>
            public string NextNonceDecimal { get; set; }

            /// <summary>
            /// Benchmark throws when this is set instead of searching again.
            /// </summary>
            public bool NonceSpaceExhausted { get; set; }

            public long DispatchCount { get; set; }

            public double ActiveSeconds { get; set; }

            public double HashesPerSecond { get; set; }

            public bool CpuVerified { get; set; }
        }

        public sealed class CommunityPowBenchmark {
            public string Algorithm { get; set; }

            public string DeviceKey { get; set; }

            public string DeviceName { get; set; }

            public string DeviceUuid { get; set; }

            public string PciBusId { get; set; }

            public string Driver { get; set; }

            public string KernelHash { get; set; }

            public string AttemptedHashes { get; set; }

            public double ActiveSeconds { get; set; }

            public double HashesPerSecond { get; set; }

            public double MaximumDispatchSeconds { get; set; }

            public long DispatchCount { get; set; }

            public bool Cancelled { get; set; }

            public string Scope { get; set; }
        }

        public static class CommunityPowEngine {
            public const string Algorithm = "OBNERIX-SHA256-PREFIX32-NONCE64LE-v1";

            /// <summary>
            /// Strips one lowercase "0x" and then requires exactly 64 characters, reading each pair
            /// high nibble first, so "0a…" yields byte 10 at index 0. Null, a wrong length or a bad
            /// character throw ArgumentException named after argument.
            /// </summary>
            internal static byte[] ParseHex32(string value, string argument) {
                if (value != null && value.StartsWith("0x", StringComparison.Ordinal)) value = value.Substring(2);
                if (value == null || value.Length != 64) throw new ArgumentException(argument + " must contain 64 hexadecimal characters.", argument);
                byte[] bytes = new byte[32];
                for (int index = 0; index < bytes.Length; index++) {
                    int high = ReadNibble(value[index * 2]);
                    int low = ReadNibble(value[index * 2 + 1]);
                    if (high < 0 || low < 0) throw new ArgumentException(argument + " contains a non-hexadecimal character.", argument);
                    bytes[index] = (byte)((high << 4) | low);
                }
                return bytes;
            }

            /// <summary>
            /// Returns -1 for any non-hex character so the caller can reject the pair.
            /// </summary>
            private static int ReadNibble(char value) {
                if (value >= '0' && value <= '9') return value - '0';
                if (value >= 'a' && value <= 'f') return value - 'a' + 10;
                if (value >= 'A' && value <= 'F') return value - 'A' + 10;
                return -1;
            }

            /// <summary>
            /// ORs every byte without stopping early and rejects an all-zero target.
            /// </summary>
            internal static byte[] ParseTarget(string value) {
                byte[] target = ParseHex32(value, "targetHex");
                bool nonzero = false;
                foreach (byte octet in target) nonzero |= octet != 0;
                if (!nonzero) throw new ArgumentException("targetHex must not be zero.", "targetHex");
                return target;
            }

            /// <summary>
            /// Builds a 40-byte preimage of the prefix then the nonce low byte first, so nonce
            /// 0x0102 puts 0x02 at index 32 and 0x01 at 33. The prefix must hold at least 32 bytes
            /// or BlockCopy throws.
            /// </summary>
            internal static byte[] HashWithNonce(byte[] prefix, ulong nonce) {
                byte[] preimage = new byte[40];
                Buffer.BlockCopy(prefix, 0, preimage, 0, 32);
                for (int index = 0; index < 8; index++) preimage[32 + index] = (byte)(nonce >> (index * 8));
                using (SHA256 sha = SHA256.Create()) return sha.ComputeHash(preimage);
            }

            /// <summary>
            /// Compares as a big-endian number from index 0, and equality counts as passing. Hash
            /// 00 05… against target 00 07… returns true at index 1.
            /// </summary>
            internal static bool IsBelowTarget(byte[] hash, byte[] target) {
                for (int index = 0; index < 32; index++) {
                    if (hash[index] < target[index]) return true;
                    if (hash[index] > target[index]) return false;
                }
                return true;
            }

            /// <summary>
            /// Returns the hex hash for any nonce and does not check it against a target.
            /// </summary>
            public static string Hash(string prefixHex, ulong nonce) {
                return Engine.BytesToHex(HashWithNonce(ParseHex32(prefixHex, "prefixHex"), nonce));
            }

            /// <summary>
            /// Input that cannot be parsed throws rather than returning false. The supplied hash
            /// must match the recomputed one in all 32 bytes, checked with XOR without an early
            /// exit, and must also pass the target.
            /// </summary>
            public static bool Verify(string prefixHex, string targetHex, ulong nonce, string hashHex) {
                byte[] prefix = ParseHex32(prefixHex, "prefixHex");
                byte[] target = ParseTarget(targetHex);
                byte[] expected = ParseHex32(hashHex, "hashHex");
                byte[] actual = HashWithNonce(prefix, nonce);
                int difference = 0;
                for (int index = 0; index < 32; index++) difference |= actual[index] ^ expected[index];
                return difference == 0 && IsBelowTarget(actual, target);
            }

            public static CommunityPowBenchmark Benchmark(string deviceKey, string source, double seconds, CancellationToken cancellation) {
                // NaN and infinity need their own tests because every comparison with NaN is
                // false, so the range check alone would let NaN through.
                if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds < 3.0 || seconds > 15.0) throw new ArgumentException("Benchmark duration must be between three and 15 seconds.");
                cancellation.ThrowIfCancellationRequested();
                byte[] randomBytes = new byte[32];
                // Each run draws a fresh random prefix.
                using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(randomBytes);
                string prefix = Engine.BytesToHex(randomBytes);
                // Only a hash whose first 31 bytes are zero and whose last byte is at most 1
                // passes this target.
                string impossibleTarget = new String('0', 63) + "1";
                ulong nextNonce = 0;
                ulong measuredHashes = 0;
                double activeSeconds = 0.0;
                long dispatchCount = 0;
                bool interrupted = false;
                using (CommunityPowSession session = new CommunityPowSession(deviceKey, source)) {
                    // The warm-up covers 32768 candidates from nonce 0. Its counts and time are
                    // dropped, and only its next nonce is kept. If it was cancelled, this throws
                    // OperationCanceledException.
                    CommunityPowResult warmUp = session.Search(prefix, impossibleTarget, 0, 32768, cancellation, null);
                    if (warmUp.Cancelled) cancellation.ThrowIfCancellationRequested();
                    nextNonce = UInt64.Parse(warmUp.NextNonceDecimal, System.Globalization.CultureInfo.InvariantCulture);
                    // Time is the session-reported active time, not wall-clock time, and the last
                    // step can push the total past the requested seconds.
                    while (activeSeconds < seconds && !cancellation.IsCancellationRequested) {
                        CommunityPowResult step = session.Search(prefix, impossibleTarget, nextNonce, session.RecommendedCandidateCount, cancellation, null);
                        // A checked add throws OverflowException instead of wrapping.
                        measuredHashes = checked(measuredHashes + UInt64.Parse(step.AttemptedHashes, System.Globalization.CultureInfo.InvariantCulture));
                        activeSeconds += step.ActiveSeconds;
                        dispatchCount += step.DispatchCount;
                        nextNonce = UInt64.Parse(step.NextNonceDecimal, System.Globalization.CultureInfo.InvariantCulture);
                        if (step.Cancelled) { interrupted = true; break; }
                        if (step.NonceSpaceExhausted) throw new InvalidOperationException("The benchmark reached the end of its deterministic nonce range.");
                    }
                    // Also catches a cancellation that arrived after the last step finished
                    // normally.
                    interrupted |= cancellation.IsCancellationRequested;
                    // Rate is measured hashes over active time, so 6,000,000 hashes in 3.0 s gives
                    // 2,000,000. It is zero when no active time was recorded, and the session is
                    // disposed after this object is built.
                    return new CommunityPowBenchmark {
                        Algorithm = Algorithm,
                        DeviceKey = session.DeviceKey,
                        DeviceName = session.DeviceName,
                        DeviceUuid = session.DeviceUuid,
                        PciBusId = session.PciBusId,
                        Driver = session.Driver,
                        KernelHash = session.KernelHash,
                        AttemptedHashes = measuredHashes.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        ActiveSeconds = activeSeconds,
                        HashesPerSecond = activeSeconds > 0.0 ? measuredHashes / activeSeconds : 0.0,
                        MaximumDispatchSeconds = session.MaximumDispatchSeconds,
                        DispatchCount = dispatchCount,
                        Cancelled = interrupted,
                        Scope = "The expected target is impossible in every measured attempt, so the benchmark never invokes immediate/full-completion acceptance and never returns a proof."
                    };
                }
            }
        }
    }
