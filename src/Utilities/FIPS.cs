/*
 * Reports whether the FIPS algorithm policy is enabled in HKLM. It looks in the 32-bit registry
 * view first and uses the 64-bit view only when the key is absent there.
 */
using System;
using Microsoft.Win32;

namespace EvteTo.ViewClient.Utilities
{
    class FIPS
    {
        private const string FIPS_reg_key = "System\\CurrentControlSet\\Control\\Lsa\\FIPSAlgorithmPolicy";

        public static bool Check_FIPS_On_System()
        {
            var reg_Key_32 = RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, RegistryView.Registry32);
            using (RegistryKey key = (reg_Key_32.OpenSubKey(FIPS_reg_key) ?? RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(FIPS_reg_key)))
            {
                if (key == null)
                {
                    return false;
                }

                // A missing Enabled value converts to 0 and gives false; only exactly 1 counts as
                // on.
                if (Convert.ToInt32(key.GetValue("Enabled")) == 1)
                {
                    return true;
                }

                return false;
            }
        }
    }
}
