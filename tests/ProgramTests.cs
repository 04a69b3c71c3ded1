/*
 * Each test runs the built helper as a child process under mono and checks its exit code and the
 * RESULT lines it prints. The constructor creates a temporary directory holding two small text
 * files, and Dispose deletes it. Run builds each child's environment: it clears any inherited
 * anchor size and sets it only when one is given, and removing DISPLAY leaves the child with no
 * display.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace ClawShareHelper.Tests
{
    // Starts the built helper with mono, as its caller does. One class, so that no two tests
    // share the display at once.
    public sealed class ProgramTests : IDisposable
    {
        /// <summary>
        /// The path is resolved four levels up from the test output directory into the helper's
        /// Debug net48 build, so the helper must be built first.
        /// </summary>
        static readonly string Exe = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
            "../../../../src/bin/Debug/net48/ClawShareHelper.exe"));

        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own directory under the
        /// temp path.
        /// </summary>
        readonly string _dir = Path.Combine(Path.GetTempPath(), "claw-share-" + Guid.NewGuid().ToString("N"));
        readonly string _a, _b;

        public ProgramTests()
        {
            Directory.CreateDirectory(_dir);
            _a = Path.Combine(_dir, "a.txt");
            _b = Path.Combine(_dir, "b.txt");
            File.WriteAllText(_a, "first");
            File.WriteAllText(_b, "second");
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        static (int Code, string Output) Run(string anchorSize, bool display, string args)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Exe + "\" " + args)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            // Removing the variable first keeps a value from the runner's environment out of the
            // child; null leaves it unset.
            start.EnvironmentVariables.Remove("CLAW_SHARE_ANCHOR_SIZE");
            if (anchorSize != null)
            {
                start.EnvironmentVariables["CLAW_SHARE_ANCHOR_SIZE"] = anchorSize;
            }
            if (!display)
            {
                start.EnvironmentVariables.Remove("DISPLAY");
            }
            using (Process p = Process.Start(start))
            {
                // Reading all output before WaitForExit keeps the child from blocking on a full
                // pipe while the test waits for it to exit.
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return (p.ExitCode, output);
            }
        }

        [Fact]
        public void UsageErrorsExitWithTwo()
        {
            Assert.Equal((2, "RESULT phase=usage error=need <x> <y> <title> <file> [file...]\n"), Run(null, true, ""));
            Assert.Equal((2, "RESULT phase=usage error=bad-anchor\n"), Run(null, true, "x 5 t " + _a));
            Assert.Equal((2, "RESULT phase=usage error=no-existing-file\n"),
                Run(null, true, "1 2 t " + Path.Combine(_dir, "missing") + " " + _dir));
        }

        [Fact]
        public void AnchorIsShownWhereAskedThenShareNeedsWindows()
        {
            (int code, string output) = Run("40x30", true, "100 200 title " + _a + " " + _b + " " + Path.Combine(_dir, "missing"));
            Assert.Contains("activated=True", output);
            // With the anchor at (100,200) and a 40x30 size, the rectangle runs from 100,200 to
            // 140,230.
            Assert.Contains("ANCHOR-RECT req=(100,200) actual=(100,200-140,230) size=40x30\n", output);
            Assert.Contains("\nRESULT phase=anchor-shown event_fired=False delivered=False error=", output);
            Assert.Equal(1, code);
        }

        [Fact]
        public void RefusedAnchorSizeKeepsTheDefault()
        {
            // The 1x5 size is refused, so the default 2x2 applies and the rectangle runs from
            // 10,20 to 12,22.
            Assert.Contains("ANCHOR-RECT req=(10,20) actual=(10,20-12,22) size=2x2\n", Run("1x5", true, "10 20 t " + _a).Output);
        }

        [Fact]
        public void FailureBeforeTheAnchorReportsThePreloadedCount()
        {
            (int code, string output) = Run(null, false, "1 2 t " + _a + " " + _b);
            Assert.StartsWith("RESULT phase=preloaded=2 event_fired=False delivered=False error=", output);
            Assert.Equal(1, code);
        }
    }
}
