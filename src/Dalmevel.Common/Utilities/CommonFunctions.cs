using System;
using Microsoft.Win32;

namespace Dalmevel.Utilities
{
    /// <summary>
    /// Functions that the product's parts share.
    /// </summary>
    public static class CommonFunctions
    {
        /// <summary>
        /// Reads a value under HKEY_LOCAL_MACHINE\keyPath, writing the default first when it is not there.
        /// </summary>
        public static T ReadHKLMRegistryValueOrWriteIfNotThere<T>(string keyPath, string valueName, T defaultValue)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(keyPath))
            {
                object value = key.GetValue(valueName);
                if (value == null)
                {
                    key.SetValue(valueName, defaultValue);
                    return defaultValue;
                }

                return (T)Convert.ChangeType(value, typeof(T));
            }
        }
    }
}
