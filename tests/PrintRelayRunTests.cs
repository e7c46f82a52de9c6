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
        private readonly string FHome = Path.Combine(Path.GetTempPath(), "PrintRelayTests-" + Guid.NewGuid().ToString("N"));
        private readonly string FLogFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Guid.NewGuid().ToString("N") + ".log");

        public void Dispose()
        {
            Directory.Delete(FHome, true);
            File.Delete(FLogFile);
        }

        private string ValuesFile
        {
            get { return Path.Combine(FHome, ".mono", "registry", "CurrentUser", "software", "talvazo", "printrelay", "values.xml"); }
        }

        private void WriteSettings(int timeout)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ValuesFile));
            File.WriteAllText(ValuesFile, string.Format(
                "<values>\n<value name=\"LogFile\" type=\"string\">{0}</value>\n<value name=\"Timeout\" type=\"int\">{1}</value>\n</values>\n",
                Path.GetFileName(FLogFile),
                timeout));
        }

        private Process Start(string fileName, string arguments)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(fileName, arguments);
            startInfo.UseShellExecute = false;
            startInfo.EnvironmentVariables["HOME"] = FHome;
            return Process.Start(startInfo);
        }

        private void RunPrintRelay(string arguments)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PrintRelay.exe");

            using (Process process = Start("mono", string.Format("\"{0}\" {1}", exe, arguments)))
            {
                Assert.True(process.WaitForExit(60000));
            }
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
    }
}
