/*
 * Caches two shared options, read from HKLM at construction, and writes each one back as a DWORD
 * of 1 or 0 when its property is set. ReadUserOptions reloads the cache from the registry.
 */
using Flow.Core.Utilities;
using Microsoft.Win32;

namespace Flow.Core
{
    /// <summary>The user options that Flow and SmartAudio share, stored under SmartAudioHPKey.</summary>
    public class DatabaseAccess
    {
        private bool mFollowSkypeLync;
        private bool mShowHelperAdd;

        public DatabaseAccess()
        {
            ReadUserOptions();
        }

        public bool FollowSkypeLync
        {
            get
            {
                return mFollowSkypeLync;
            }
            set
            {
                // The field is set before the write, so the getter returns the new value whatever
                // the write's outcome.
                mFollowSkypeLync = value;
                WriteOption("FollowSkypeLync", value);
            }
        }

        public bool ShowHelperAdd
        {
            get
            {
                return mShowHelperAdd;
            }
            set
            {
                mShowHelperAdd = value;
                WriteOption("ShowHelperAdd", value);
            }
        }

        #region User options
        public void ReadUserOptions()
        {
            mFollowSkypeLync = ReadOption("FollowSkypeLync", false);
            mShowHelperAdd = ReadOption("ShowHelperAdd", true);
        }

        private static bool ReadOption(string name, bool defaultValue)
        {
            // The default stays when the value is missing or is not a DWORD, because ReadInt32
            // then leaves it untouched; any nonzero value reads as true.
            int value = defaultValue ? 1 : 0;
            RegistryUtils.ReadInt32(RegistryHive.LocalMachine, GlobalDefinitions.SmartAudioHPKey, name, ref value);
            return value != 0;
        }

        private static void WriteOption(string name, bool value)
        {
            RegistryUtils.WriteInt32(RegistryHive.LocalMachine, GlobalDefinitions.SmartAudioHPKey, name, value ? 1 : 0);
        }
        #endregion
    }
}
