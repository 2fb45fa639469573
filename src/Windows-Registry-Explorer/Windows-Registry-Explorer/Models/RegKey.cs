using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace RegistryScanner
{
    /// <summary>
    /// Represent a key in registry
    /// </summary>
    public class RegKey
    {
        /// <summary>
        /// Base registry key (hive) the key belongs to
        /// </summary>
        RegistryKey registry;

        /// <summary>
        /// Name of the key
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// List of sub-values if any
        /// </summary>
        public List<RegValue> Values { get; }

        /// <summary>
        /// Ctor of RegKey
        /// </summary>
        public RegKey(RegistryKey key)
        {
            // The hive base key is not opened here. GetRegistryBase opens it lazily on the first
            // delete.
            this.Name = key.Name;
            this.Values = new List<RegValue>();
        }

        /// <summary>
        /// Add a new value
        /// </summary>
        public void AddValue(string valueName, string valueType, string valueData)
        {
            // Values with a null name are skipped silently, so no RegValue is created for them.
            if(valueName == null) return;

            Values.Add(new RegValue(valueName, valueType, valueData));
        }

        /// <summary>
        /// Deletes a key and his values/sub-keys
        /// </summary>
        public bool DeleteKey()
        {
            GetRegistryBase();
            try
            {
                // This strips the hive prefix, so "HKEY_CURRENT_USER\Software\X" becomes
                // "Software\X", relative to the base key. Passing false means a key that no longer
                // exists still returns true.
                string key = this.Name.Remove(0, Name.IndexOf("\\") + 1);
                registry.DeleteSubKeyTree(key, false);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Delete value from key
        /// </summary>
        public bool DeleteValue(RegValue value)
        {
            GetRegistryBase();
            try
            {
                // The key is opened writable. If it is missing, OpenSubKey returns null and the
                // next call throws, which is reported as false.
                var key = registry.OpenSubKey(this.Name.Remove(0, Name.IndexOf("\\") + 1), true);
                // The value is dropped from Values only after the registry delete succeeded.
                key.DeleteValue(value.Value);

                // Delete from collection
                Values.Remove(value);
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Check the registry base type (ex HKLM, HKCU..) and get it
        /// </summary>
        private void GetRegistryBase()
        {
            // The base key is opened once and cached for later deletes on this instance.
            if (registry != null) return;

            // The hive is the text before the first backslash, e.g. "HKEY_LOCAL_MACHINE\SOFTWARE"
            // gives "HKEY_LOCAL_MACHINE". An unmatched hive leaves registry null, so the later
            // delete fails inside its try and returns false.
            switch (this.Name.Remove(this.Name.IndexOf("\\")))

            {
                case "HKEY_CLASSES_ROOT":
                    // The 64-bit view on 64-bit Windows makes a 32-bit process address the same
                    // keys regedit shows, not the redirected WOW6432Node ones.
                    registry = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot,
                        Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);
                    break;
                case "HKEY_CURRENT_USER":
                    registry = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser,
                        Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);
                    break;
                case "HKEY_LOCAL_MACHINE":
                    registry = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
                        Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);
                    break;
                case "HKEY_USERS":
                    registry = RegistryKey.OpenBaseKey(RegistryHive.Users,
                        Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);
                    break;
                case "HKEY_CURRENT_CONFIG":
                    registry = RegistryKey.OpenBaseKey(RegistryHive.CurrentConfig,
                        Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);
                    break;
            }
        }

        /// <summary>
        /// Apri l'editor di registro selezionando la chiave
        /// </summary>
        public void OpenInRegedit()
        {
            try
            {
                // Regedit opens at the path stored in LastKey, so it is written before the process
                // starts. The full name, including the hive, is stored.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Applets\Regedit", true))
                {
                    key?.SetValue("LastKey", Name);
                    key?.Close();
                }

                Process.Start(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "regedit.exe"));
            }
            catch (Exception) { }

        }
    }
}
