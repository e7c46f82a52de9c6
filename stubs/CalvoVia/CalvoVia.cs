// Stand-in for CalvoVia, the program PrintRelay hands documents to, which is not here. It runs
// until it is stopped and, about twice a second, takes every numbered value PrintRelay stored
// under HKEY_CURRENT_USER\Software\TalvaZo\PrintRelay: it prints each document path of the value
// and deletes the value. Under Mono there is no window message, so the key is read instead.
using System;
using Microsoft.Win32;

namespace CalvoVia
{
    internal static class CalvoVia
    {
        private const string REG_PRINT_RELAY_NAME = "Software\\TalvaZo\\PrintRelay\\";

        public static void Main()
        {
            Console.WriteLine("CalvoVia stand-in waiting for documents.");

            while (true)
            {
                using (RegistryKey registryKey = Registry.CurrentUser.CreateSubKey(REG_PRINT_RELAY_NAME))
                {
                    foreach (string valueName in registryKey.GetValueNames())
                    {
                        long keyNumber;

                        if (long.TryParse(valueName, out keyNumber))
                        {
                            foreach (string path in Convert.ToString(registryKey.GetValue(valueName)).Split(';'))
                            {
                                Console.WriteLine(string.Format("{0} {1}", valueName, path));
                            }

                            registryKey.DeleteValue(valueName);
                        }
                    }
                }

                System.Threading.Thread.Sleep(500);
            }
        }
    }
}
