/*
 * Each command wraps a static action in a RelayCommand that is always enabled. The two
 * default-device commands read the list's selected endpoint when they run and hand its ID to a
 * PolicyConfig method.
 */
using Flow.Core.Client;
using Flow.Core.Utilities;
using Flow.Core.WinSDKHelpers;
using System;
using System.Windows.Input;

namespace FlowTray.Commands
{
    /// <summary>The commands of the tray icon and of the endpoint menus.</summary>
    public class CommandBase
    {
        private class RelayCommand : ICommand
        {
            private readonly Action mExecute;

            public RelayCommand(Action execute)
            {
                mExecute = execute;
            }

            /// <summary>
            /// CanExecute never changes, so this event stores no handlers.
            /// </summary>
            public event EventHandler CanExecuteChanged
            {
                add { }
                remove { }
            }

            public bool CanExecute(object parameter)
            {
                return true;
            }

            public void Execute(object parameter)
            {
                // The command parameter is ignored; each action finds its own target.
                mExecute();
            }
        }

        public ICommand TrayIconLeftClick { get; } = new RelayCommand(() => MainWindow.Instance.Window_Activated(null, EventArgs.Empty));

        public ICommand SetDefaultDevice { get; } = new RelayCommand(() => SetSelectedEndpoint(PolicyConfig.SetDefaultDevice));

        public ICommand SetDefaultCommunicationDevice { get; } = new RelayCommand(() => SetSelectedEndpoint(PolicyConfig.SetDefaultCommunicationDevice));

        #region Default device
        /// <summary>Sets the right-clicked endpoint of the list as a default one.</summary>
        private static void SetSelectedEndpoint(Action<string> setDefault)
        {
            try
            {
                // A selection that is not an AudioEndpoint, or no selection at all, does nothing;
                // errors from the list or the setter are logged.
                AudioEndpoint endpoint = MainWindow.Instance.lvEndpoints.SelectedItem as AudioEndpoint;
                if (endpoint != null)
                {
                    setDefault(endpoint.Id);
                }
            }
            catch (Exception e)
            {
                FlowLog.Log("CommandBase:SetSelectedEndpoint", Severity.Error, e);
            }
        }
        #endregion
    }
}
