/*
 * Parses SmartAudio.ini once into case-insensitive sections of case-insensitive keys. Lookups are
 * answered from the subsystem's section first, then from [Default]. The shared Instance is created
 * on first use from the SmartAudio folder. Until UpdateBySSID finds a matching section, every
 * lookup reads [Default] alone. A missing file leaves no sections, so every lookup returns null; a
 * read failure keeps whatever was parsed before it.
 */
using Flow.Core.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Flow.Core
{
    /// <summary>
    /// The module personality in SmartAudio's SmartAudio.ini: the keys of the [Default] section,
    /// overridden by those of the section named after the audio subsystem ID, such as [103C8575].
    /// </summary>
    public class SmartAudioIniFile
    {
        public const string DefaultSection = "Default";

        private static SmartAudioIniFile _instance;

        private readonly Dictionary<string, Dictionary<string, string>> mSections = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Null until UpdateBySSID finds a matching section.
        /// </summary>
        private string mSsidSection;

        public static SmartAudioIniFile Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new SmartAudioIniFile(Path.Combine(SharedUtils.SmartAudioFolder, "SmartAudio.ini"));
                }
                return _instance;
            }
        }

        public SmartAudioIniFile(string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    FlowLog.Log("SmartAudioIniFile:SmartAudioIniFile", Severity.Info, "No module personality at " + path);
                    return;
                }
                Dictionary<string, string> section = null;
                foreach (string rawLine in File.ReadAllLines(path))
                {
                    string line = rawLine.Trim();
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        string name = line.Substring(1, line.Length - 2).Trim();
                        // A header seen twice reopens the same section, so its keys merge and
                        // later values overwrite earlier ones.
                        if (!mSections.TryGetValue(name, out section))
                        {
                            section = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                            mSections[name] = section;
                        }
                    }
                    else if (section != null && line.Contains("=") && !line.StartsWith(";"))
                    {
                        // Lines before the first header and lines starting with ';' are skipped.
                        // The split is at the first '=', so "Name=a=b" stores key Name with value
                        // a=b.
                        int split = line.IndexOf('=');
                        section[line.Substring(0, split).Trim()] = line.Substring(split + 1).Trim();
                    }
                }
            }
            catch (Exception e)
            {
                FlowLog.Log("SmartAudioIniFile:SmartAudioIniFile", Severity.Error, e);
            }
        }

        #region Personality
        /// <summary>Selects the section of the subsystem ID in a hardware ID (its SUBSYS_ part).</summary>
        public void UpdateBySSID(string hardwareId)
        {
            // An ID without SUBSYS_, such as the empty default of SharedUtils.HardwareID, leaves
            // the selection as it was.
            int start = hardwareId.IndexOf("SUBSYS_", StringComparison.OrdinalIgnoreCase);
            if (start < 0)
            {
                return;
            }
            // Takes the hex digits after the marker, so "...&SUBSYS_103C8575&REV_1000" yields
            // 103C8575, stopping at the '&'.
            string ssid = new string(hardwareId.Substring(start + "SUBSYS_".Length).TakeWhile(Uri.IsHexDigit).ToArray());
            // An ID that has no section of its own keeps the earlier selection.
            if (mSections.ContainsKey(ssid))
            {
                mSsidSection = ssid;
                FlowLog.Log("SmartAudioIniFile:UpdateBySSID", Severity.Info, "Module personality " + ssid);
            }
        }

        /// <summary>The key's value in the subsystem's section, else in the default one; null where neither has it.</summary>
        public string ReadValue(string key)
        {
            // The subsystem's section wins; the null name before any selection is skipped.
            foreach (string name in new[] { mSsidSection, DefaultSection })
            {
                Dictionary<string, string> section;
                string value;
                if (name != null && mSections.TryGetValue(name, out section) && section.TryGetValue(key, out value))
                {
                    return value;
                }
            }
            return null;
        }
        #endregion
    }
}
