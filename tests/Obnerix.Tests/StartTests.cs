/*
 * Runs Obnerix.ComputeV1.Program.Run in-process against an install root whose only content is an
 * empty network profile. Console input, output and error are swapped for in-memory readers and
 * writers, which feed request lines in and capture what the start writes. The exit codes checked
 * are 0 for the bridge test and smoke modes, 1 for the updater token with an unusable root and for
 * verify-release, and 2 for an unknown option.
 */
using System;
using System.IO;
using System.Web.Script.Serialization;
using Xunit;

namespace Obnerix.Tests
{
    /// <summary>
    /// The start's own paths, run in-process with the console redirected.
    /// </summary>
    public class StartTests : IDisposable
    {
        // An unsigned install root holding only the plainest network profile, as a fresh build.
        private readonly string installRoot = Path.Combine(Path.GetTempPath(), "obnerix-start-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// The "{}" profile is written before any test runs, so the start always finds a profile
        /// file.
        /// </summary>
        public StartTests()
        {
            Directory.CreateDirectory(Path.Combine(installRoot, "public", "config"));
            File.WriteAllText(Path.Combine(installRoot, "public", "config", "network-profile.json"), "{}");
        }

        public void Dispose() { Directory.Delete(installRoot, true); }

        private int Start(string input, out string output, out string error, params string[] args)
        {
            // The original streams are kept so the finally block can put them back even when Run
            // throws; otherwise later tests would write into these StringWriters.
            TextReader oldIn = Console.In; TextWriter oldOut = Console.Out, oldError = Console.Error;
            var outWriter = new StringWriter(); var errorWriter = new StringWriter();
            Console.SetIn(new StringReader(input)); Console.SetOut(outWriter); Console.SetError(errorWriter);
            try { return Obnerix.ComputeV1.Program.Run(args, installRoot); }
            finally { Console.SetIn(oldIn); Console.SetOut(oldOut); Console.SetError(oldError); output = outWriter.ToString(); error = errorWriter.ToString(); }
        }

        [Fact]
        public void UpdaterTokenGoesToReleaseToolsAndItsExitCodeComesBack()
        {
            // ReleaseTools answers 1 for a root it cannot use; the start's own parser would have
            // refused the token as an unknown argument with 2.
            Assert.Equal(1, Start("", out _, out string error, Resources.StringTables.StringTable.GetString161(), ""));
            // Empty standard error shows the start itself reported nothing about the token.
            Assert.Equal("", error);
        }

        [Fact]
        public void BridgeTestAnswersEachRequestLineOnOneLine()
        {
            string dataRoot = Path.Combine(installRoot, "data");
            // The second line has an id but no action, so it must get a failing reply instead of
            // stopping the loop.
            Assert.Equal(0, Start("{\"id\":1,\"action\":\"" + Resources.StringTable.StatusKey() + "\"}\n{\"id\":2}\n", out string output, out _, "--bridge-test", "--data-root", dataRoot));
            // Trim drops the final newline, so Split gives exactly one entry for each reply.
            string[] lines = output.Trim().Split('\n');
            Assert.Equal(2, lines.Length);
            var serializer = new JavaScriptSerializer();
            var first = (System.Collections.Generic.Dictionary<string, object>)serializer.DeserializeObject(lines[0]);
            var second = (System.Collections.Generic.Dictionary<string, object>)serializer.DeserializeObject(lines[1]);
            Assert.Equal(1, first["id"]);
            Assert.Equal(2, second["id"]);
            // The ids are echoed back in order, and the request without an action is answered with
            // ok set to false.
            Assert.Equal(false, second["ok"]);
        }

        [Fact]
        public void SmokeAnswersOneStatusRequest()
        {
            // Smoke mode reads no input and writes a single reply, expected under id 1.
            Assert.Equal(0, Start("", out string output, out _, "--smoke", "--data-root", Path.Combine(installRoot, "data")));
            var reply = (System.Collections.Generic.Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(output);
            Assert.Equal(1, reply["id"]);
            Assert.NotNull(reply["state"]);
        }

        [Fact]
        public void VerifyReleaseRefusesTheUnsignedBuildTree()
        {
            // The verification failure is written to standard output, not standard error, so
            // output is what gets checked.
            Assert.Equal(1, Start("", out string output, out _, "--verify-release"));
            Assert.StartsWith(Resources.StringTable.uQ(), output);
        }

        [Fact]
        public void BadCommandLineExitsNonZeroWithItsError()
        {
            Assert.Equal(2, Start("", out _, out string error, "--no-such-option"));
            // The error text has to name the offending option.
            Assert.Contains("--no-such-option", error);
        }
    }
}
