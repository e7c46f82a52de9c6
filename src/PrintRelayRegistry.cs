/*
 * Reads and writes named values under one per-user registry key, opening and closing the key on
 * every call and creating it when it is absent. The getters return the supplied default when the
 * key can't be opened, the value is missing or conversion fails. The setters rethrow failures, and
 * the delete ignores them.
 */
using System;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using Microsoft.Win32;

namespace PrintRelay
{
    [StandardModule]
    internal sealed class PrintRelayRegistry
    {
        private const int BUFFER_SIZE = 1024;
        private const string REG_MANUFACTURER_NAME = "TalvaZo";
        private const string REG_PRINT_RELAY_NAME = "Software\\TalvaZo\\PrintRelay\\";

        /// <summary>
        /// Opens HKCU\Software\TalvaZo\PrintRelay and creates it if missing; returns null on any
        /// failure, so callers must handle null.
        /// </summary>
        private static RegistryKey GetRegistryRootKeyUser(bool writable)
        {
            RegistryKey registryKey = null;

            try
            {
                // CreateSubKey below always opens the key for writing, so a caller asking for
                // read-only access gets write access on the create path.
                registryKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(REG_PRINT_RELAY_NAME, writable);

                if (registryKey == null)
                {
                    registryKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(REG_PRINT_RELAY_NAME);

                    if (registryKey == null)
                    {
                        // Thrown only to reach the catch, which turns it into a null return.
                        throw new Exception(
                            "Unable to create or open registry key: HKEY_CURRENT_USER/Software\\TalvaZo\\PrintRelay\\");
                    }
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                registryKey = null;
                ProjectData.ClearProjectError();
            }

            return registryKey;
        }

        /// <summary>
        /// DeleteValue throws when the name doesn't exist; that and any other failure is swallowed,
        /// so callers can't tell whether anything was removed.
        /// </summary>
        public static void DeleteRegValue(string valueName)
        {
            RegistryKey registryRootKeyUser = null;

            try
            {
                registryRootKeyUser = GetRegistryRootKeyUser(true);

                if (registryRootKeyUser != null)
                {
                    registryRootKeyUser.DeleteValue(valueName);
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
            finally
            {
                // Runs on every path, including a failed delete.
                if (registryRootKeyUser != null)
                {
                    registryRootKeyUser.Close();
                }
            }
        }

        /// <summary>
        /// Conversions.ToString gives null for a missing value, which is mapped to defaultValue. A
        /// null key makes GetValue throw, and the catch maps that to defaultValue too. A DWORD
        /// value comes back as its decimal text.
        /// </summary>
        public static string GetSTRINGKeyValue(string valueName, string defaultValue = "")
        {
            RegistryKey registryKey = null;
            string text = defaultValue;

            try
            {
                registryKey = GetRegistryRootKeyUser(false);
                text = Conversions.ToString(registryKey.GetValue(valueName));

                if (text == null)
                {
                    text = defaultValue;
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                text = defaultValue;
                ProjectData.ClearProjectError();
            }
            finally
            {
                if (registryKey != null)
                {
                    registryKey.Close();
                }
            }

            return text;
        }

        /// <summary>
        /// Converts the stored value to text and parses it, so both a DWORD and a numeric string
        /// work: "30" yields 30, while "abc" yields the default. TryParse writes 0 on failure, so
        /// the reset to defaultValue is required. A missing value leaves the default untouched.
        /// </summary>
        public static int GetDWORDKeyValue(string valueName, int defaultValue = -1)
        {
            RegistryKey registryKey = null;
            int result = defaultValue;

            try
            {
                registryKey = GetRegistryRootKeyUser(false);
                object objectValue = registryKey.GetValue(valueName);

                if (objectValue != null && !int.TryParse(Conversions.ToString(objectValue), out result))
                {
                    result = defaultValue;
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                result = defaultValue;
                ProjectData.ClearProjectError();
            }
            finally
            {
                if (registryKey != null)
                {
                    registryKey.Close();
                }
            }

            return result;
        }

        /// <summary>
        /// Stores a REG_SZ value. A null key skips the write without raising anything, and failures
        /// during the write reach the caller as exceptions.
        /// </summary>
        public static bool SetSTRINGKeyValue(string valueName, string value)
        {
            RegistryKey registryKey = null;

            try
            {
                registryKey = GetRegistryRootKeyUser(true);

                if (registryKey != null)
                {
                    registryKey.SetValue(valueName, value, RegistryValueKind.String);
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                throw ex;
            }
            finally
            {
                if (registryKey != null)
                {
                    registryKey.Close();
                }
            }

            return true;
        }

        /// <summary>
        /// Same pattern as SetSTRINGKeyValue but stores a REG_DWORD, which GetDWORDKeyValue parses
        /// back.
        /// </summary>
        public static bool SetDWORDKeyValue(string valueName, int value)
        {
            RegistryKey registryKey = null;

            try
            {
                registryKey = GetRegistryRootKeyUser(true);

                if (registryKey != null)
                {
                    registryKey.SetValue(valueName, value, RegistryValueKind.DWord);
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                throw ex;
            }
            finally
            {
                if (registryKey != null)
                {
                    registryKey.Close();
                }
            }

            return true;
        }
    }
}
