/*
 * Turns the personality's DesktopGui and SliceGui keys into flags; Instance stays null until
 * CreateConfiguration runs.
 */
namespace Flow.Core
{
    /// <summary>Which SmartAudio interfaces the module personality enables.</summary>
    public class SmartAudioConfiguration
    {
        public static SmartAudioConfiguration Instance { get; private set; }

        public bool DesktopGuiEnabled { get; private set; }
        public bool SliceGuiEnabled { get; private set; }

        public static void CreateConfiguration()
        {
            SmartAudioIniFile ini = SmartAudioIniFile.Instance;
            // Only the exact value "1" enables an interface; a missing key reads as null and
            // disables it.
            Instance = new SmartAudioConfiguration
            {
                DesktopGuiEnabled = ini.ReadValue("DesktopGui") == "1",
                SliceGuiEnabled = ini.ReadValue("SliceGui") == "1"
            };
        }
    }
}
