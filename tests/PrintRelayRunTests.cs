/*
 * Runs PrintRelay.exe through mono with HOME pointed at a fresh temporary directory, so Mono's
 * file-backed current-user registry lives there and each test seeds LogFile and Timeout in it
 * first. After each run, the test checks the log named by LogFile and the numbered values left in
 * values.xml. One test starts the CalvoVia receiver script, and another runs a copy of sleep named
 * CalvoViaIdle that never reads the registry. Dispose removes both the HOME tree and the log.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace PrintRelay.Tests
{
    /// <summary>
    /// Runs PrintRelay.exe under Mono as a PDF printer does, each test with a HOME of its own whose
    /// Mono registry holds LogFile and Timeout. One class, so these processes never overlap.
    /// </summary>
    public class PrintRelayRunTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own HOME and registry.
        /// </summary>
        private readonly string FHome = Path.Combine(Path.GetTempPath(), "PrintRelayTests-" + Guid.NewGuid().ToString("N"));
        private readonly string FLogFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Guid.NewGuid().ToString("N") + ".log");

        public void Dispose()
        {
            // File.Delete below does not throw when no log was written, as in the no-arguments
            // test.
            Directory.Delete(FHome, true);
            File.Delete(FLogFile);
        }

        private string ValuesFile
        {
            // Mono keeps HKCU\Software\TalvaZo\PrintRelay here, with lower-case folder names.
            get { return Path.Combine(FHome, ".mono", "registry", "CurrentUser", "software", "talvazo", "printrelay", "values.xml"); }
        }

        private void WriteSettings(int timeout)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ValuesFile));
            // Only the log's file name is stored, yet the tests read it from BaseDirectory, where
            // PrintRelay.exe also sits.
            File.WriteAllText(ValuesFile, string.Format(
                "<values>\n<value name=\"LogFile\" type=\"string\">{0}</value>\n<value name=\"Timeout\" type=\"int\">{1}</value>\n</values>\n",
                Path.GetFileName(FLogFile),
                timeout));
        }

        private Process Start(string fileName, string arguments, bool redirectOutput)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(fileName, arguments);
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = redirectOutput;
            // Setting HOME sends both PrintRelay and the receiver to the test registry rather than
            // the user's.
            startInfo.EnvironmentVariables["HOME"] = FHome;
            return Process.Start(startInfo);
        }

        private void RunPrintRelay(string arguments)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PrintRelay.exe");

            // The exe path is quoted against spaces, while the arguments are passed as they are,
            // so "first.pdf second.pdf" reaches PrintRelay as two arguments.
            using (Process process = Start("mono", string.Format("\"{0}\" {1}", exe, arguments), false))
            {
                // This fails the test instead of hanging if PrintRelay waits longer than 60
                // seconds.
                Assert.True(process.WaitForExit(60000));
            }
        }

        private static void Stop(Process process)
        {
            if (!process.HasExited)
            {
                process.Kill();
            }

            // Waiting after Kill ensures the process has ended before its output is read to the
            // end.
            process.WaitForExit();
        }

        [Fact]
        public void WithoutReceiverLogsTheDocumentsBesideTheProgram()
        {
            WriteSettings(15);

            RunPrintRelay("first.pdf second.pdf");

            string log = File.ReadAllText(FLogFile);
            Assert.Contains("'first.pdf;second.pdf' received from pdf printer.", log);
            Assert.Contains("CalvoVia instance not found. Document(s) will be deleted.", log);
        }

        [Fact]
        public void WithoutArgumentsWritesNoLog()
        {
            WriteSettings(15);

            RunPrintRelay("");

            Assert.False(File.Exists(FLogFile));
        }

        [Fact]
        public void RelaysTheDocumentsToARunningCalvoVia()
        {
            WriteSettings(15);
            // Climbs four folders from the test binaries to reach stubs/CalvoVia/start.
            string start = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "CalvoVia", "start");
            Process calvoVia = Start(start, "", true);

            try
            {
                // Reading the greeting first ensures the receiver's polling loop is running before
                // PrintRelay stores the value.
                Assert.Contains("waiting", calvoVia.StandardOutput.ReadLine());

                RunPrintRelay("first.pdf second.pdf");
            }
            finally
            {
                Stop(calvoVia);
            }

            string received = calvoVia.StandardOutput.ReadToEnd();
            Assert.Contains(" first.pdf", received);
            Assert.Contains(" second.pdf", received);
            Assert.Contains("Sending document(s) to a running instance of CalvoVia", File.ReadAllText(FLogFile));
            // No numbered value may remain in values.xml once the receiver has printed and deleted
            // it.
            Assert.DoesNotMatch("name=\"[0-9]+\"", File.ReadAllText(ValuesFile));
        }

        [Fact]
        public void DeletesTheValueThatTheReceiverLeavesAfterTimeout()
        {
            // A one-second Timeout makes PrintRelay give up on the idle process quickly.
            WriteSettings(1);
            string idle = Path.Combine(FHome, "CalvoViaIdle");
            File.Copy("/bin/sleep", idle);
            Process calvoVia = Start(idle, "60", false);

            try
            {
                RunPrintRelay("first.pdf");
            }
            finally
            {
                Stop(calvoVia);
            }

            Assert.Contains("reg key STILL present. Deleting...", File.ReadAllText(FLogFile));
            Assert.DoesNotMatch("name=\"[0-9]+\"", File.ReadAllText(ValuesFile));
        }
    }
}
