/*
 * Reads SmartAudio's install facts from the HKLM key on every access, with no caching, and falls
 * back to a default when a value is missing.
 */
using Flow.Core.Utilities;
using Microsoft.Win32;
using System;
using System.IO;

namespace Flow.Core
{
    /// <summary>What SmartAudio's installation says of itself, under SmartAudioHPKey.</summary>
    public static class SharedUtils
    {
        public static bool IsUWP
        {
            get
            {
                // True only when AUMID holds a non-empty value.
                return !String.IsNullOrEmpty(ReadString("AUMID", null));
            }
        }

        public static string BrandingString
        {
            get
            {
                return ReadString("BrandingString", "Flow");
            }
        }

        public static int BrandingType
        {
            get
            {
                // Stays 0 when BrandingType is missing or is not a DWORD.
                int value = 0;
                RegistryUtils.ReadInt32(RegistryHive.LocalMachine, GlobalDefinitions.SmartAudioHPKey, "BrandingType", ref value);
                return value;
            }
        }

        public static string HardwareID
        {
            get
            {
                return ReadString("HardwareID", String.Empty);
            }
        }

        public static string SmartAudioFolder
        {
            get
            {
                // Defaults to the application's base directory without its trailing separator;
                // SmartAudioIniFile looks for SmartAudio.ini here.
                return ReadString("SmartAudioFolder", AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            }
        }

        private static string ReadString(string name, string defaultValue)
        {
            string value = defaultValue;
            // Any non-null value is taken through ToString, so a DWORD yields its decimal digits.
            RegistryUtils.ReadString(RegistryHive.LocalMachine, GlobalDefinitions.SmartAudioHPKey, name, ref value);
            return value;
        }
    }
}
