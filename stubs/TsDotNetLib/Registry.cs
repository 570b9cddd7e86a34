/*
 * Stand-in for TsDotNetLib's Registry helpers, which the real library does not ship here. Values are
 * read and written through Microsoft.Win32.Registry: the LM methods under HKEY_LOCAL_MACHINE, the U
 * methods under HKEY_USERS\<sid>. DWORD values are written as REG_DWORD.
 */
using System;
using System.Security.Principal;
using Microsoft.Win32;
using Win32Registry = Microsoft.Win32.Registry;

namespace TsDotNetLib
{
    public static class Registry
    {
        public static string user_sid
        {
            get { return WindowsIdentity.GetCurrent().User.Value; }
        }

        public static int CheckLM(string keyPath, string valueName, uint defaultValue = 0)
        {
            using (RegistryKey key = Win32Registry.LocalMachine.OpenSubKey(keyPath))
                return Convert.ToInt32(key?.GetValue(valueName) ?? unchecked((int)defaultValue));
        }

        public static string GetStringLM(string keyPath, string valueName)
        {
            using (RegistryKey key = Win32Registry.LocalMachine.OpenSubKey(keyPath))
                return key?.GetValue(valueName)?.ToString();
        }

        public static bool ValueExistsLM(string keyPath, string valueName)
        {
            return GetStringLM(keyPath, valueName) != null;
        }

        public static void SetValueLM(string keyPath, string valueName, uint value)
        {
            using (RegistryKey key = Win32Registry.LocalMachine.CreateSubKey(keyPath))
                key.SetValue(valueName, unchecked((int)value), RegistryValueKind.DWord);
        }

        public static object CheckU(string sid, string keyPath, string valueName)
        {
            using (RegistryKey key = Win32Registry.Users.OpenSubKey(sid + @"\" + keyPath))
                return key?.GetValue(valueName);
        }

        public static void SetValueUDword(string sid, string keyPath, string valueName, int value)
        {
            using (RegistryKey key = Win32Registry.Users.CreateSubKey(sid + @"\" + keyPath))
                key.SetValue(valueName, value, RegistryValueKind.DWord);
        }
    }
}
