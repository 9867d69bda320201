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
