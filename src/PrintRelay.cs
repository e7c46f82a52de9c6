/*
 * Relays the document paths given on the command line to the first matching receiver process in
 * the same session. It joins the arguments with semicolons and stores them as a per-user registry
 * string. The value is named after the current time of day in milliseconds, and that number is
 * posted to the receiver's main window. After a fixed two-second pause, CleanUp polls until the
 * receiver removes the value or the configured timeout passes, then deletes it itself. Log writes
 * only after Main has resolved FLogFile, so anything logged earlier is dropped.
 */
using System;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace PrintRelay
{
    [StandardModule]
    internal sealed class PrintRelay
    {
        /// <summary>
        /// Message number and wParam tag that the receiving window has to recognise; changing
        /// either breaks the handshake.
        /// </summary>
        private const uint WM_PRINT_RELAY = 44444u;
        private const int PRINT_RELAY_ID = -55555;
        private const string TIME_OUT_REGISTRY_KEY_NAME = "Timeout";
        /// <summary>
        /// Fallback wait in seconds, used when the registry value is missing or can't be parsed as
        /// an integer.
        /// </summary>
        private const int PRINT_RELAY_TIME_OUT_DEFAULT_VALUE = 15;

        [System.Runtime.InteropServices.DllImport(
            "user32.dll",
            EntryPoint = "PostMessage",
            CharSet = System.Runtime.InteropServices.CharSet.Auto,
            SetLastError = true)]
        private static extern bool PostMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// -1 marks the cache as not yet read; a registry value of -1 therefore leaves it unset and
        /// is read again on every access.
        /// </summary>
        private static int FTimeout = -1;
        /// <summary>
        /// Empty means logging is off; Main fills it only when the registry names a log file.
        /// </summary>
        private static string FLogFile = string.Empty;

        public static int Timeout
        {
            get
            {
                if (FTimeout == -1)
                {
                    FTimeout = PrintRelayRegistry.GetDWORDKeyValue(
                        TIME_OUT_REGISTRY_KEY_NAME,
                        PRINT_RELAY_TIME_OUT_DEFAULT_VALUE);
                }

                return FTimeout;
            }
        }

        [STAThread]
        public static void Main()
        {
            // Path.Combine puts a relative name under the executable's directory, while a rooted
            // name replaces that directory entirely.
            if (string.Compare(FLogFile, string.Empty, StringComparison.OrdinalIgnoreCase) == 0)
            {
                string logFileName = PrintRelayRegistry.GetSTRINGKeyValue("LogFile", "");

                if (string.Compare(logFileName, string.Empty, StringComparison.OrdinalIgnoreCase) != 0)
                {
                    FLogFile = System.IO.Path.Combine(
                        My.MyProject.Application.Info.DirectoryPath,
                        logFileName);
                }
            }

            // With no arguments nothing is logged, written or posted.
            if (My.MyProject.Application.CommandLineArgs.Count > 0)
            {
                Log(string.Format("{0}********** START PDF PRINTER EVENT LOG **********", "\r\n"));

                // Only processes in this logon session are considered, so a receiver belonging to
                // another session is never chosen.
                int sessionId = System.Diagnostics.Process.GetCurrentProcess().SessionId;
                System.Diagnostics.Process[] processes = System.Diagnostics.Process.GetProcesses();
                bool foundInstance = false;

                string documentPaths = string.Join(";",
                    My.MyProject.Application.CommandLineArgs);

                DateTime timeStampNow = DateTime.Now;
                // Milliseconds since midnight, e.g. 13:05:07.250 gives 46800000+300000+7000+250 =
                // 47107250; the maximum, 86399999, fits in an int, so the checked block cannot
                // overflow.
                long timeMilliseconds = checked(
                    timeStampNow.Hour * 3600000 +
                    timeStampNow.Minute * 60000 +
                    timeStampNow.Second * 1000 +
                    timeStampNow.Millisecond);

                string KeyName = timeMilliseconds.ToString();

                Log(string.Format("'{0}' received from pdf printer.", documentPaths));

                foreach (System.Diagnostics.Process process in processes)
                {
                    // The process-name prefix match is case-sensitive.
                    if (process.SessionId == sessionId && process.ProcessName.StartsWith("CalvoVia"))
                    {
                        try
                        {
                            Log(string.Format("Sending document(s) to a running instance of CalvoVia via reg key '{0}'.", KeyName));

                            // Set before the registry write, so CleanUp still waits even if
                            // SetSTRINGKeyValue throws.
                            foundInstance = true;

                            // CalvoVia Print to Loan File will read the reg key name and then delete it.
                            PrintRelayRegistry.SetSTRINGKeyValue(KeyName, documentPaths);

                            // Tell CalvoVia to process print to loan file.
                            // Generic argument identifier that CalvoVia will use to recognize the call.
                            // The receiver gets the relay id in wParam and the same millisecond
                            // value in lParam, from which it can rebuild the registry value name.
                            PostMessage(
                                process.MainWindowHandle,
                                WM_PRINT_RELAY,
                                new IntPtr(PRINT_RELAY_ID),
                                new IntPtr(timeMilliseconds));
                        }
                        catch (Exception ex)
                        {
                            // Any failure in the write or the post is swallowed, and the run goes
                            // on to cleanup.
                            ProjectData.SetProjectError(ex);
                            ProjectData.ClearProjectError();
                        }

                        // Stops at the first matching process whether or not the relay succeeded.
                        break;
                    }
                }

                if (!foundInstance)
                {
                    Log("CalvoVia instance not found. Document(s) will be deleted.");
                }

                // Cleanup runs after this pause whether or not a receiver was found.
                System.Threading.Thread.Sleep(2000);
                CleanUp(foundInstance, KeyName);

                Log("********** END PDF PRINTER EVENT LOG **********");
            }
        }

        /// <summary>
        /// When a receiver was found, polls once a second until the value is gone or Timeout
        /// seconds have passed since entry; with the default of 15 that is about fifteen checks. A
        /// value that is still present is then deleted here.
        /// </summary>
        private static void CleanUp(bool foundInstance, string docKeyName)
        {
            Log("Cleanup process started.");

            if (foundInstance)
            {
                DateTime timeIn = DateTime.Now;

                // Passing null as the default tells a missing value apart from an empty one.
                if (PrintRelayRegistry.GetSTRINGKeyValue(docKeyName, null) != null)
                {
                    Log(string.Format("{0} reg key still present. Waiting...", docKeyName));

                    while (DateTime.Compare(DateTime.Now, timeIn.AddSeconds(Timeout)) < 0)
                    {
                        System.Threading.Thread.Sleep(1000);

                        if (PrintRelayRegistry.GetSTRINGKeyValue(docKeyName, null) == null)
                        {
                            break;
                        }
                    }

                    // Checked again because the loop can end by timeout as well as by break.
                    if (PrintRelayRegistry.GetSTRINGKeyValue(docKeyName, null) != null)
                    {
                        Log(string.Format("{0} reg key STILL present. Deleting...", docKeyName));
                        PrintRelayRegistry.DeleteRegValue(docKeyName);
                    }
                    else
                    {
                        Log(string.Format("{0} reg key deleted by CalvoVia.", docKeyName));
                    }
                }
            }

            DeleteTempFiles();

            Log("Cleanup process finished.\r\n");
        }

        /// <summary>
        /// Deletes no files; it only records that the printer removes its own.
        /// </summary>
        private static void DeleteTempFiles()
        {
            Log("CalvoVia Print to Loan File printer deletes its own files.\r\n");
        }

        /// <summary>
        /// Each line is the message, " - ", the local time and CRLF; write errors are not caught
        /// here and propagate to the caller.
        /// </summary>
        private static void Log(string msg)
        {
            if (string.Compare(FLogFile, string.Empty, StringComparison.OrdinalIgnoreCase) != 0)
            {
                My.MyProject.Computer.FileSystem.WriteAllText(
                    FLogFile,
                    string.Format("{0} - {1}\r\n", msg, DateTime.Now.ToString()),
                    append: true);
            }
        }
    }
}
