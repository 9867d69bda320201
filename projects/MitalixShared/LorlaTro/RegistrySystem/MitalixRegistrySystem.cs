/*
 * Reads, lists and deletes Windows registry values under the local-machine or current-user hive.
 * Every public method goes through OpenKey, which opens a fresh handle per call that the calling
 * method disposes, so no registry handle is shared between calls. RegistryValueExists and the
 * three-argument read both delegate to the four-argument GetRegistryKeyValue. Only
 * DeleteRegistryValue opens its key writable.
 */
using SolleNor;
using LorlaTro.Interfaces;
using System.Collections.Generic;
using Microsoft.Win32;

namespace LorlaTro.RegistrySystem
{
    public interface IMitalixRegistrySystem
    {
        List<string> GetSubKeyNames(MitalixRegistrySystem.RegistryHive reg, string key);
        List<string> GetValueNames(MitalixRegistrySystem.RegistryHive reg, string key);
        object GetRegistryKeyValue(MitalixRegistrySystem.RegistryHive reg, string key, string valueName);
        object GetRegistryKeyValue(MitalixRegistrySystem.RegistryHive reg, string key, string valueName, object defaultValue);
        bool RegistryKeyExists(MitalixRegistrySystem.RegistryHive reg, string key);
        bool RegistryValueExists(MitalixRegistrySystem.RegistryHive reg, string key, string valueName);
        bool DeleteRegistryValue(MitalixRegistrySystem.RegistryHive reg, string key, string valueName);
    }
}

namespace LorlaTro.RegistrySystem
{
    /// <summary>
    /// Registry access through Microsoft.Win32.Registry (64-bit view); a missing key or value gives null, the default or an empty list.
    /// </summary>
    public class MitalixRegistrySystem : IMitalixRegistrySystem
    {
        public enum RegistryHive
        {
            LocalMachine,
            CurrentUser
        }

        protected RegistryKey OpenKey(RegistryHive reg, string key, bool writable = false)
        {
            // Any hive value other than LocalMachine, including a cast integer outside the enum,
            // opens CurrentUser.
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(reg == RegistryHive.LocalMachine ? Microsoft.Win32.RegistryHive.LocalMachine : Microsoft.Win32.RegistryHive.CurrentUser, RegistryView.Registry64))
            {
                // The returned subkey is a separate handle that the caller must dispose. It is
                // null when the path does not exist, which every caller checks for.
                return baseKey.OpenSubKey(key, writable);
            }
        }

        public List<string> GetSubKeyNames(RegistryHive reg, string key)
        {
            using (RegistryKey regKey = OpenKey(reg, key))
            {
                return regKey == null ? new List<string>() : new List<string>(regKey.GetSubKeyNames());
            }
        }

        public List<string> GetValueNames(RegistryHive reg, string key)
        {
            using (RegistryKey regKey = OpenKey(reg, key))
            {
                return regKey == null ? new List<string>() : new List<string>(regKey.GetValueNames());
            }
        }

        public object GetRegistryKeyValue(RegistryHive reg, string key, string valueName)
        {
            return GetRegistryKeyValue(reg, key, valueName, null);
        }

        public object GetRegistryKeyValue(RegistryHive reg, string key, string valueName, object defaultValue)
        {
            using (RegistryKey regKey = OpenKey(reg, key))
            {
                // GetValue itself falls back to defaultValue when the key exists but the named
                // value does not.
                return regKey == null ? defaultValue : regKey.GetValue(valueName, defaultValue);
            }
        }

        public bool RegistryKeyExists(RegistryHive reg, string key)
        {
            using (RegistryKey regKey = OpenKey(reg, key))
            {
                return regKey != null;
            }
        }

        public bool RegistryValueExists(RegistryHive reg, string key, string valueName)
        {
            // The read uses a null default, so a missing key and a missing value both yield false.
            return GetRegistryKeyValue(reg, key, valueName) != null;
        }

        public bool DeleteRegistryValue(RegistryHive reg, string key, string valueName)
        {
            // DeleteValue needs write access, so this is the only call that opens the key
            // writable.
            using (RegistryKey regKey = OpenKey(reg, key, true))
            {
                // Checking first turns a missing value into false instead of letting DeleteValue
                // throw an ArgumentException.
                if (regKey == null || regKey.GetValue(valueName) == null)
                {
                    return false;
                }

                regKey.DeleteValue(valueName);
                return true;
            }
        }
    }
}
