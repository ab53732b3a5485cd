/*
 * Keeps wrappers for the PC's render and capture endpoints, rebuilt by GetEndpointList from the
 * Windows enumerator, and marks each wrapper with the default roles it holds. Windows calls this
 * object through IMMNotificationClient, and each add, removal, state change or default change is
 * only forwarded through the mediator as EndpointListChanged. A listener must call GetEndpointList
 * again to see the change. Window visibility also arrives through the mediator and starts or stops
 * every endpoint's peak meter, using the context captured by the latest GetEndpointList call.
 */
using Flow.Core.Mediator;
using Flow.Core.Utilities;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using System;
using System.Collections.Generic;
using System.Threading;

namespace Flow.Core.Client
{
    /// <summary>
    /// The PC's playback and recording endpoints. Windows' endpoint notifications become
    /// Messages.EndpointListChanged; the peak meters run while the window is visible.
    /// </summary>
    public class AudioEndpointRepository : IMMNotificationClient
    {
        /// <summary>
        /// Holds only the endpoints that are not unplugged; these are the same objects held in
        /// mUnpluggedEndpointsList.
        /// </summary>
        public List<AudioEndpoint> mActiveEndpointList = new List<AudioEndpoint>();
        /// <summary>
        /// Holds every endpoint the last enumeration wrapped, active and unplugged alike; disposal,
        /// default marking and metering all walk this list.
        /// </summary>
        public List<AudioEndpoint> mUnpluggedEndpointsList = new List<AudioEndpoint>();
        public List<AudioEndpoint> mCurrentEndpointList = new List<AudioEndpoint>();

        private readonly MMDeviceEnumerator mEnumerator = new MMDeviceEnumerator();
        /// <summary>
        /// The context of the thread that last called GetEndpointList; SetMetering hands it to each
        /// endpoint's meter.
        /// </summary>
        private SynchronizationContext mContext;
        /// <summary>
        /// The last visibility-driven metering state, reapplied to the new wrappers after each
        /// rebuild.
        /// </summary>
        private bool mMetering;

        public AudioEndpointRepository()
        {
            // From here on, Windows' endpoint notifications arrive through the On... methods
            // below.
            mEnumerator.RegisterEndpointNotificationCallback(this);
            // The mediator runs this callback on the context current in the constructor, when
            // there is one; the argument must be a bool.
            AudioMediator.Instance.Register(Messages.WindowVisibility, visible => SetMetering((bool)visible));
        }

        #region Endpoints
        /// <summary>Rebuilds the lists: the active endpoints, and with allEndpoints the unplugged ones too; with clear, none.</summary>
        public void GetEndpointList(bool allEndpoints, bool clear)
        {
            // Captured on each call, so the meters follow the thread that last rebuilt the lists.
            mContext = SynchronizationContext.Current;
            // Every old wrapper is in this list, active ones included, so the whole previous set
            // is disposed before the lists are replaced.
            foreach (AudioEndpoint endpoint in mUnpluggedEndpointsList)
            {
                endpoint.Dispose();
            }
            mActiveEndpointList = new List<AudioEndpoint>();
            mUnpluggedEndpointsList = new List<AudioEndpoint>();
            mCurrentEndpointList = new List<AudioEndpoint>();
            // With clear set, the lists stay empty and no meter is started; mMetering is kept for
            // the next rebuild.
            if (clear)
            {
                return;
            }

            // Render endpoints are enumerated before capture ones, so the lists keep that order.
            DeviceState states = allEndpoints ? DeviceState.Active | DeviceState.Unplugged : DeviceState.Active;
            foreach (DataFlow flow in new[] { DataFlow.Render, DataFlow.Capture })
            {
                foreach (MMDevice device in mEnumerator.EnumerateAudioEndPoints(flow, states))
                {
                    // A device that fails to wrap is logged with its ID and left out; the
                    // remaining devices are still listed.
                    try
                    {
                        AudioEndpoint endpoint = new AudioEndpoint(device);
                        mUnpluggedEndpointsList.Add(endpoint);
                        if (!endpoint.IsUnplugged)
                        {
                            mActiveEndpointList.Add(endpoint);
                        }
                    }
                    catch (Exception e)
                    {
                        FlowLog.Log("AudioEndpointRepository:GetEndpointList", Severity.Error, device.ID, e);
                    }
                }
            }
            // Default flags and meters are set on the fresh wrappers; SetMetering reapplies the
            // state the last visibility message left.
            UpdateDefaultDevices();
            SetMetering(mMetering);
        }

        public void UpdateDefaultDevices()
        {
            // Each of the four IDs is null when Windows has no default for that flow and role, so
            // no endpoint matches it. One endpoint can hold several roles at once, for example the
            // same speakers as both playback defaults.
            string playbackCom = DefaultEndpointId(DataFlow.Render, Role.Communications);
            string playbackMul = DefaultEndpointId(DataFlow.Render, Role.Multimedia);
            string captureCom = DefaultEndpointId(DataFlow.Capture, Role.Communications);
            string captureMul = DefaultEndpointId(DataFlow.Capture, Role.Multimedia);
            foreach (AudioEndpoint endpoint in mUnpluggedEndpointsList)
            {
                endpoint.IsDefaultPlaybackComEp = endpoint.Id == playbackCom;
                endpoint.IsDefaultPlaybackMulEp = endpoint.Id == playbackMul;
                endpoint.IsDefaultCaptureComEp = endpoint.Id == captureCom;
                endpoint.IsDefaultCaptureMulEp = endpoint.Id == captureMul;
            }
        }

        private string DefaultEndpointId(DataFlow flow, Role role)
        {
            // Checked first, so a missing default yields null instead of asking the enumerator for
            // a device that does not exist.
            if (!mEnumerator.HasDefaultAudioEndpoint(flow, role))
            {
                return null;
            }
            // The device is opened only to read its ID and is disposed right after.
            using (MMDevice device = mEnumerator.GetDefaultAudioEndpoint(flow, role))
            {
                return device.ID;
            }
        }

        private void SetMetering(bool enable)
        {
            // Stored before the loop, so a later rebuild reapplies it even when the list is empty
            // now.
            mMetering = enable;
            foreach (AudioEndpoint endpoint in mUnpluggedEndpointsList)
            {
                if (enable)
                {
                    endpoint.StartMetering(mContext);
                }
                else
                {
                    endpoint.StopMetering();
                }
            }
        }
        #endregion

        #region IMMNotificationClient
        /// <summary>
        /// Each of these callbacks only announces the change; the lists are rebuilt only when a
        /// listener calls GetEndpointList.
        /// </summary>
        public void OnDeviceStateChanged(string deviceId, DeviceState newState)
        {
            EndpointListChanged();
        }

        public void OnDeviceAdded(string pwstrDeviceId)
        {
            EndpointListChanged();
        }

        public void OnDeviceRemoved(string deviceId)
        {
            EndpointListChanged();
        }

        public void OnDefaultDeviceChanged(DataFlow flow, Role role, string defaultDeviceId)
        {
            EndpointListChanged();
        }

        /// <summary>
        /// Property value changes produce no notice.
        /// </summary>
        public void OnPropertyValueChanged(string pwstrDeviceId, PropertyKey key)
        {
        }

        private static void EndpointListChanged()
        {
            AudioMediator.Instance.NotifyColleagues(Messages.EndpointListChanged, null);
        }
        #endregion
    }
}
