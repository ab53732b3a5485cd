using Flow.Core;
using Flow.Core.Localization;
using Flow.Core.Mediator;
using Flow.Core.Utilities;
using Microsoft.Win32;
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using Xunit;

namespace Flow.Core.Tests
{
    public class FlowCoreTests
    {
        private const string TestKey = @"SOFTWARE\FlowTests";

        [Fact]
        public void CommandLineReadsEachSwitchAndForgetsTheLastOnes()
        {
            new CommandLine(new[] { @"C:\Flow\Flow.exe", "/Uninstall", "-openflowtray" });
            Assert.True(CommandLine.UninstallInProgress);
            Assert.True(CommandLine.OpenFlowTray);
            Assert.False(CommandLine.LaunchSaOnStartup);
            Assert.False(CommandLine.ErrorRelaunch);

            new CommandLine(new[] { @"C:\Flow\Flow.exe", "/launchsa", "/errorrelaunch", "uninstall" });
            Assert.False(CommandLine.UninstallInProgress);
            Assert.False(CommandLine.OpenFlowTray);
            Assert.True(CommandLine.LaunchSaOnStartup);
            Assert.True(CommandLine.ErrorRelaunch);
        }

        [Fact]
        public void RegistryUtilsLeavesAMissingValueAndRoundTripsAWrittenOne()
        {
            int number = 7;
            string text = "unchanged";
            Assert.False(RegistryUtils.ReadInt32(RegistryHive.CurrentUser, TestKey + @"\Missing", "Number", ref number));
            Assert.False(RegistryUtils.ReadString(RegistryHive.CurrentUser, TestKey + @"\Missing", "Text", ref text));
            Assert.Equal(7, number);
            Assert.Equal("unchanged", text);

            Assert.True(RegistryUtils.WriteInt32(RegistryHive.CurrentUser, TestKey + @"\RoundTrip", "Number", 0x40000002));
            Assert.True(RegistryUtils.ReadInt32(RegistryHive.CurrentUser, TestKey + @"\RoundTrip", "Number", ref number));
            Assert.True(RegistryUtils.ReadString(RegistryHive.CurrentUser, TestKey + @"\RoundTrip", "Number", ref text));
            Assert.Equal(0x40000002, number);
            Assert.Equal("1073741826", text);
        }

        [Fact]
        public void RegistryMonitorRaisesTheNewValueAfterAWrite()
        {
            RegistryUtils.WriteInt32(RegistryHive.CurrentUser, TestKey, "ModeStatus", 1);
            var monitor = new RegistryMonitor<int>(RegistryHive.CurrentUser, TestKey, "ModeStatus", 0);
            object sender = null;
            int valueAfter = 0;
            var raised = new ManualResetEventSlim();
            monitor.RegistryKeyChangedEvent += (s, e) =>
            {
                sender = s;
                valueAfter = ((RegistryMonitor<int>.RegistryValueEventArgs)e).valueAfter;
                raised.Set();
            };
            monitor.Start();

            RegistryUtils.WriteInt32(RegistryHive.CurrentUser, TestKey, "ModeStatus", 3);

            Assert.True(raised.Wait(5000));
            Assert.Same(monitor, sender);
            Assert.Equal(3, valueAfter);
        }

        [Fact]
        public void DatabaseAccessKeepsItsOptionsAndRereadsAnOutsideChange()
        {
            var database = new DatabaseAccess();
            database.FollowSkypeLync = true;
            database.ShowHelperAdd = false;

            var reopened = new DatabaseAccess();
            Assert.True(reopened.FollowSkypeLync);
            Assert.False(reopened.ShowHelperAdd);

            RegistryUtils.WriteInt32(RegistryHive.LocalMachine, GlobalDefinitions.SmartAudioHPKey, "FollowSkypeLync", 0);
            Assert.True(reopened.FollowSkypeLync);
            reopened.ReadUserOptions();
            Assert.False(reopened.FollowSkypeLync);
            database.ShowHelperAdd = true;
        }

        [Fact]
        public void IniFileTakesTheSubsystemSectionOverTheDefaultOne()
        {
            string path = Path.GetTempFileName();
            File.WriteAllLines(path, new[]
            {
                "[Default]", "DesktopGui=0", "MicType=Stereo",
                "[103C8575]", "DesktopGui=1",
                "[103C0000]", "MicType=Mono"
            });
            var ini = new SmartAudioIniFile(path);
            Assert.Equal("0", ini.ReadValue("DesktopGui"));

            ini.UpdateBySSID(@"HDAUDIO\FUNC_01&VEN_14F1&DEV_50F4&SUBSYS_103C8575&REV_1001");
            Assert.Equal("1", ini.ReadValue("DesktopGui"));
            Assert.Equal("Stereo", ini.ReadValue("MicType"));
            Assert.Null(ini.ReadValue("SliceGui"));
            File.Delete(path);
        }

        [Fact]
        public void MediatorDeliversToItsColleagueAndIgnoresAnUnregisteredMessage()
        {
            object received = null;
            var delivered = new ManualResetEventSlim();
            AudioMediator.Instance.Register(Messages.EndpointListChanged, param =>
            {
                received = param;
                delivered.Set();
            });

            AudioMediator.Instance.NotifyColleagues(Messages.ResetButtonImage, "nobody");
            AudioMediator.Instance.NotifyColleagues(Messages.EndpointListChanged, "list");
            Assert.True(delivered.Wait(5000));
            Assert.Equal("list", received);
        }

        [Fact]
        public void SetLocaleFallsBackWhereFlowHasNoStrings()
        {
            CultureInfo before = Thread.CurrentThread.CurrentUICulture;
            var localizer = new SetLocalization();

            localizer.SetLocale("en-GB", 1);
            Assert.Equal("en-GB", CultureInfo.CurrentUICulture.Name);
            Assert.Equal("Music", LocalizableStrings.NamedStrings.SA_MusicMode);

            localizer.SetLocale("fr-FR", 1);
            Assert.Equal(SetLocalization.FallbackCulture, CultureInfo.CurrentUICulture.Name);
            Thread.CurrentThread.CurrentUICulture = before;
        }

        [Fact]
        public void FlowLogLineIsInTheFileAfterSaveOnExit()
        {
            string marker = Guid.NewGuid().ToString();
            FlowLog.Log("FlowCoreTests:FlowLog", Severity.Info, marker);
            FlowLog.SaveOnExit();

            string log;
            using (var reader = new StreamReader(new FileStream(FlowLog.LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                log = reader.ReadToEnd();
            }
            Assert.Contains("[Info] FlowCoreTests:FlowLog " + marker, log);
        }
    }
}
