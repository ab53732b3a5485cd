using System;

namespace Flow.Core
{
    public static class GlobalDefinitions
    {
        /// <summary>HKLM key of SmartAudio itself: its install, branding and the user options it shares with Flow.</summary>
        public const string SmartAudioHPKey = @"SOFTWARE\HP\SmartAudio";

        /// <summary>HKLM key through which Flow and SmartAudio trade ModeStatus and UtilStatus.</summary>
        public const string AppSyncKey = @"SOFTWARE\HP\SmartAudio\AppSync";

        public enum OutputModeValues
        {
            MusicMode = 1,
            VoiceMode = 2,
            MovieMode = 3
        }

        public enum UtilValues
        {
            StatusChangeFollower = 0x00010000,
            ActivateFlowTray = 0x00020000
        }

        public enum IconStates
        {
            Default
        }

        /// <summary>The module personality has a mono microphone.</summary>
        public static bool IsMonoMicFeatureByteMicType
        {
            get
            {
                return String.Equals(SmartAudioIniFile.Instance.ReadValue("MicType"), "Mono", StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
