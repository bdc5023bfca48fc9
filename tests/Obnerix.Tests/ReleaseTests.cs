/*
 * Checks release verification and the updater's entry point against throwaway directories. It
 * covers a tree that ReleaseIntegrity.VerifyDirectory refuses because it has no signed manifest,
 * the exit codes ReleaseTools.Program.Run returns for malformed arguments, and a background update
 * over an empty install root, whose public status must still be readable afterwards.
 */
using System;
using System.IO;
using Obnerix.Security;
using Xunit;

namespace Obnerix.Tests
{
    /// <summary>
    /// The signed-release check and the updater's command line, background update, status and handoff.
    /// </summary>
    public class ReleaseTests
    {
        [Fact]
        public void VerifyDirectoryRefusesATreeWithoutASignedManifest()
        {
            string directory = Path.Combine(Path.GetTempPath(), "obnerix-release-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            try
            {
                // The tree holds only a plain-text executable, so there is nothing the verifier
                // can accept.
                File.WriteAllText(Path.Combine(directory, "Obnerix.exe"), "not a release");
                var error = Assert.Throws<InvalidDataException>(() => ReleaseIntegrity.VerifyDirectory(directory));
                // StartsWith is used because more detail may follow the message prefix.
                Assert.StartsWith(Resources.StringTable.uQ(), error.Message);
            }
            finally { Directory.Delete(directory, true); }
        }

        [Fact]
        public void UpdaterCommandLineUsageCodes()
        {
            string token = Resources.StringTables.StringTable.GetString161();
            // Exit code 2 means bad usage: null arguments, a lone token, the wrong first flag, or
            // an extra unknown flag.
            Assert.Equal(2, ReleaseTools.Program.Run(null));
            Assert.Equal(2, ReleaseTools.Program.Run(new[] { token }));
            Assert.Equal(2, ReleaseTools.Program.Run(new[] { "--other", "target" }));
            Assert.Equal(2, ReleaseTools.Program.Run(new[] { token, "target", "--unknown" }));
            // A mode or an argument without the handoff flag is bad usage too.
            Assert.Equal(2, ReleaseTools.Program.Run(new[] { token, "target", Resources.StringTables.StringTable.GetString164(), "x" }));
        }

        [Fact]
        public void BackgroundUpdateRefusesAnUnsignedInstallation()
        {
            string installRoot = Path.Combine(Path.GetTempPath(), "obnerix-install-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(installRoot);
            try
            {
                // Exit code 1 means the root cannot be used, as opposed to the usage code 2.
                Assert.Equal(1, ReleaseTools.Program.Run(new[] { Resources.StringTables.StringTable.GetString161(), installRoot }));
                var status = AutomaticUpdates.ReadPublicStatus(installRoot);
                // Even after the refusal, the status read still yields exactly six entries, and no
                // handoff is pending.
                Assert.Equal(6, status.Count);
                Assert.False(AutomaticUpdates.TryHandoffPending(installRoot, null));
            }
            finally { Directory.Delete(installRoot, true); }
        }
    }
}
