using Microsoft.VisualBasic.ApplicationServices;
using Microsoft.VisualBasic.CompilerServices;
using Microsoft.VisualBasic.Devices;

namespace PrintRelay.My
{
    /// <summary>
    /// The Visual Basic "My" module: one application and one computer object for the run.
    /// </summary>
    [StandardModule]
    internal sealed class MyProject
    {
        private static readonly ConsoleApplicationBase FApplication = new ConsoleApplicationBase();
        private static readonly Computer FComputer = new Computer();

        public static ConsoleApplicationBase Application
        {
            get { return FApplication; }
        }

        public static Computer Computer
        {
            get { return FComputer; }
        }
    }
}
