/*
 * Wraps access to a given registry hive so that a missing key, a missing value or a failed call
 * becomes null or false, with the failure logged, instead of an exception. Every read goes through
 * ReadValue and opens the key anew. The ref readers change the caller's value only on success, so
 * the value passed in serves as the default.
 */
using Microsoft.Win32;
using System;

namespace Flow.Core.Utilities
{
    public static class RegistryUtils
    {
        #region Availability
        /// <summary>True when SmartAudio's sync key can be read; Flow still runs without it.</summary>
        public static bool IsAvailable()
        {
            try
            {
                // Opens the sync key read-only in the default view, which for a 32-bit process is
                // the 32-bit registry view.
                using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default).OpenSubKey(GlobalDefinitions.AppSyncKey))
                {
                    if (key == null)
                    {
                        FlowLog.Log("RegistryUtils:IsAvailable", Severity.Info, "Missing key " + GlobalDefinitions.AppSyncKey);
                    }
                    // A missing key is only logged as Info; an exception is logged as Error and
                    // also yields false.
                    return key != null;
                }
            }
            catch (Exception e)
            {
                FlowLog.Log("RegistryUtils:IsAvailable", Severity.Error, e);
                return false;
            }
        }
        #endregion

        #region Read
        public static bool ReadInt32(RegistryHive hive, string key, string name, ref int value)
        {
            object data = ReadValue(hive, key, name);
            // Only DWORD data, which the registry returns as int, is accepted; QWORD or string
            // data returns false and leaves value as it was.
            if (data is int)
            {
                value = (int)data;
                return true;
            }
            return false;
        }

        public static bool ReadString(RegistryHive hive, string key, string name, ref string value)
        {
            object data = ReadValue(hive, key, name);
            // Data of any type is accepted and turned into text with ToString.
            if (data != null)
            {
                value = data.ToString();
                return true;
            }
            return false;
        }

        internal static object ReadValue(RegistryHive hive, string key, string name)
        {
            try
            {
                using (RegistryKey subKey = RegistryKey.OpenBaseKey(hive, RegistryView.Default).OpenSubKey(key))
                {
                    // Returns null for a missing key or value, so callers fall back to their
                    // defaults.
                    return subKey == null ? null : subKey.GetValue(name);
                }
            }
            catch (Exception e)
            {
                FlowLog.Log("RegistryUtils:ReadValue", Severity.Error, key + "\\" + name, e);
                return null;
            }
        }
        #endregion

        #region Write
        public static bool WriteInt32(RegistryHive hive, string key, string name, int value)
        {
            try
            {
                // CreateSubKey opens the key for writing and creates it when absent; any exception
                // is logged and returns false.
                using (RegistryKey subKey = RegistryKey.OpenBaseKey(hive, RegistryView.Default).CreateSubKey(key))
                {
                    subKey.SetValue(name, value, RegistryValueKind.DWord);
                    return true;
                }
            }
            catch (Exception e)
            {
                FlowLog.Log("RegistryUtils:WriteInt32", Severity.Error, key + "\\" + name, e);
                return false;
            }
        }
        #endregion
    }
}
