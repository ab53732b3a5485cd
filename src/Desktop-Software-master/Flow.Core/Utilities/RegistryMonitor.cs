/*
 * After Start, polls one registry value every 250 ms. When the value differs from the last one
 * seen, RegistryKeyChangedEvent is raised with the new value. The value read in Start is the
 * baseline and raises nothing. A missing value reads as the default given to the constructor.
 */
using Microsoft.Win32;
using System;
using System.Threading;

namespace Flow.Core.Utilities
{
    /// <summary>Raises RegistryKeyChangedEvent, with the monitor as sender, each time a registry value changes.</summary>
    public class RegistryMonitor<T>
    {
        public class RegistryValueEventArgs : EventArgs
        {
            public T valueAfter;
        }

        private const int PollInterval = 250;

        public string _registryValueName;
        public event EventHandler RegistryKeyChangedEvent;

        private readonly RegistryHive mHive;
        private readonly string mKey;
        private readonly T mDefaultValue;
        private T mValue;
        private Timer mTimer;

        public RegistryMonitor(RegistryHive hive, string key, string valueName, T defaultValue)
        {
            mHive = hive;
            mKey = key;
            _registryValueName = valueName;
            mDefaultValue = defaultValue;
        }

        #region Monitoring
        public void Start()
        {
            mValue = ReadValue();
            // A one-shot timer, re-armed at the end of each poll, so polls never overlap and a
            // slow read delays the next one; keeping it in a field keeps it reachable.
            mTimer = new Timer(Poll, null, PollInterval, Timeout.Infinite);
        }

        private void Poll(object state)
        {
            try
            {
                T value = ReadValue();
                // Compares boxed values with Equals; the event runs on the timer's pool thread,
                // not on the caller's thread.
                if (!Equals(value, mValue))
                {
                    mValue = value;
                    RegistryKeyChangedEvent?.Invoke(this, new RegistryValueEventArgs { valueAfter = value });
                }
            }
            catch (Exception e)
            {
                FlowLog.Log("RegistryMonitor:Poll", Severity.Error, e);
            }
            finally
            {
                // Re-armed even after a failure, so a bad read or conversion does not stop
                // monitoring.
                mTimer.Change(PollInterval, Timeout.Infinite);
            }
        }

        private T ReadValue()
        {
            object data = RegistryUtils.ReadValue(mHive, mKey, _registryValueName);
            // Convert.ChangeType turns the stored data into T, so a DWORD 1 becomes the string "1"
            // when T is string; data that cannot convert throws.
            return data == null ? mDefaultValue : (T)Convert.ChangeType(data, typeof(T));
        }
        #endregion
    }
}
