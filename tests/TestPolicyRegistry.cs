using System;
using System.Collections.Generic;
using LorlaTro.RegistrySystem;
using Microsoft.Win32;

namespace Mitalix.Tests
{
    /// <summary>
    /// The real registry system with every key moved under a test key of its own, removed on Dispose.
    /// </summary>
    public sealed class TestPolicyRegistry : IMitalixRegistrySystem, IDisposable
    {
        private readonly MitalixRegistrySystem _registry = new MitalixRegistrySystem();
        private readonly string _root = @"Software\MitalixTests\" + Guid.NewGuid().ToString("N");

        public void SetValue(MitalixRegistrySystem.RegistryHive hive, string key, string valueName, object value)
        {
            using (RegistryKey regKey = BaseKey(hive).CreateSubKey(Map(key)))
            {
                regKey.SetValue(valueName, value);
            }
        }

        private static RegistryKey BaseKey(MitalixRegistrySystem.RegistryHive hive)
        {
            return hive == MitalixRegistrySystem.RegistryHive.LocalMachine ? Registry.LocalMachine : Registry.CurrentUser;
        }

        private string Map(string key)
        {
            return _root + "\\" + key;
        }

        public List<string> GetSubKeyNames(MitalixRegistrySystem.RegistryHive reg, string key) => _registry.GetSubKeyNames(reg, Map(key));
        public List<string> GetValueNames(MitalixRegistrySystem.RegistryHive reg, string key) => _registry.GetValueNames(reg, Map(key));
        public object GetRegistryKeyValue(MitalixRegistrySystem.RegistryHive reg, string key, string valueName) => _registry.GetRegistryKeyValue(reg, Map(key), valueName);
        public object GetRegistryKeyValue(MitalixRegistrySystem.RegistryHive reg, string key, string valueName, object defaultValue) => _registry.GetRegistryKeyValue(reg, Map(key), valueName, defaultValue);
        public bool RegistryKeyExists(MitalixRegistrySystem.RegistryHive reg, string key) => _registry.RegistryKeyExists(reg, Map(key));
        public bool RegistryValueExists(MitalixRegistrySystem.RegistryHive reg, string key, string valueName) => _registry.RegistryValueExists(reg, Map(key), valueName);
        public bool DeleteRegistryValue(MitalixRegistrySystem.RegistryHive reg, string key, string valueName) => _registry.DeleteRegistryValue(reg, Map(key), valueName);

        public void Dispose()
        {
            Registry.LocalMachine.DeleteSubKeyTree(_root, false);
            Registry.CurrentUser.DeleteSubKeyTree(_root, false);
        }
    }
}
