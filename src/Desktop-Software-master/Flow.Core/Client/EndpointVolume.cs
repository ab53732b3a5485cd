/*
 * Wraps an endpoint's volume control as an integer level from 0 to 100 plus a mute flag. Once
 * monitoring is on, volume notifications from Windows are relayed as ExternalVolumeChanged.
 * Monitoring starts at construction or later through MonitorUnplugEP. Dispose detaches the handler
 * and disposes the wrapped control, which this object owns.
 */
using Flow.Core.Utilities;
using NAudio.CoreAudioApi;
using System;

namespace Flow.Core.Client
{
    /// <summary>An endpoint's master volume (0 to 100) and mute, and their changes made elsewhere.</summary>
    public class EndpointVolume : IDisposable
    {
        public delegate void ExternalVolumeChangedDelegate(int volume, bool muted);
        public event ExternalVolumeChangedDelegate ExternalVolumeChanged;

        private readonly AudioEndpointVolume mVolume;
        /// <summary>
        /// Guards against attaching the handler twice, so repeated MonitorUnplugEP calls still
        /// raise each change only once.
        /// </summary>
        private bool mMonitoring;

        internal EndpointVolume(AudioEndpointVolume volume, bool monitor)
        {
            mVolume = volume;
            if (monitor)
            {
                Monitor();
            }
        }

        public int Volume
        {
            get
            {
                // The scalar from 0 to 1 is scaled and rounded, so 0.374 reads as 37.
                return (int)Math.Round(mVolume.MasterVolumeLevelScalar * 100);
            }
            set
            {
                // The value is clamped first, so 150 becomes 100 and -5 becomes 0; 37 is stored as
                // 0.37.
                mVolume.MasterVolumeLevelScalar = Math.Max(0, Math.Min(100, value)) / 100f;
            }
        }

        public bool Muted
        {
            get
            {
                return mVolume.Mute;
            }
        }

        #region Events
        public void btnMute_Click(object sender, EventArgs e)
        {
            try
            {
                // Toggles mute; a failure is logged rather than thrown back to the caller.
                mVolume.Mute = !mVolume.Mute;
            }
            catch (Exception ex)
            {
                FlowLog.Log("EndpointVolume:btnMute_Click", Severity.Error, ex);
            }
        }

        /// <summary>An unplugged endpoint is not monitored from the start: its row asks for outside changes here.</summary>
        public void MonitorUnplugEP()
        {
            Monitor();
        }

        private void Monitor()
        {
            if (!mMonitoring)
            {
                mVolume.OnVolumeNotification += OnVolumeNotification;
                mMonitoring = true;
            }
        }

        private void OnVolumeNotification(AudioVolumeNotificationData data)
        {
            // Uses the same scale and rounding as Volume, so listeners compare like values.
            ExternalVolumeChanged?.Invoke((int)Math.Round(data.MasterVolume * 100), data.Muted);
        }
        #endregion

        public void Dispose()
        {
            if (mMonitoring)
            {
                mVolume.OnVolumeNotification -= OnVolumeNotification;
                mMonitoring = false;
            }
            mVolume.Dispose();
        }
    }
}
