/*
 * Shows a tray-launched window that lists audio endpoints with per-device volume sliders, peak
 * meters and mute buttons, and slides it up from the bottom of the work area. The constructor
 * calls Initialize first, which parses the command line, stops when another copy runs in the same
 * session, sets the locale and creates the configuration, database, mediator registration and
 * skin. Only then are the XAML controls loaded, the tray icon wired, ModeStatus read and two
 * registry monitors started. Window_Loaded builds the endpoint list, subscribes to system events
 * and sizes the window. Registry changes, system events and mediator messages lead back into
 * ResetEndpointList, SetEditModeImage, GetIcon or AutoAdjustWindowSize, and these reach the
 * controls through the Dispatcher.
 */
using FlowTray.Commands;
using Flow.Core;
using Flow.Core.Client;
using Flow.Core.Localization;
using Flow.Core.Mediator;
using Flow.Core.Utilities;
using Flow.Core.WinSDKHelpers;
using FlowTraySkin;
using FlowTraySkin.Resources.Templates;
using H.NotifyIcon;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace FlowTray
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Backing field for Instance. It stays null until the constructor has passed Initialize,
        /// and the static system-event handlers reach the window through it.
        /// </summary>
        private static MainWindow _instance = null;

        /// <summary>
        /// Tray icon taken from the FlowNotifyIcon resource in the constructor. GetIcon sets its
        /// IconSource, so it must already have been found when GetIcon runs.
        /// </summary>
        public TaskbarIcon mTaskBar;
        public SkinClass mSkin;

        /// <summary>
        /// List mode. 0 shows mActiveEndpointList; 1 shows mUnpluggedEndpointsList; 2 always comes
        /// with ResetEndpointList(true), so the list is left empty. Any nonzero value is passed to
        /// GetEndpointList as true.
        /// </summary>
        public int mCurrentMode;
        public AudioEndpointRepository mEndpoints = new AudioEndpointRepository();
        /// <summary>
        /// One EndpointSlider per row whose container was found. The list is cleared and rebuilt on
        /// every ResetEndpointList call.
        /// </summary>
        public List<EndpointSlider> mEndpointVol = new List<EndpointSlider>();
        public DatabaseAccess mDatabase;

        public static AutoResetEvent mBusy = new AutoResetEvent(true);
        /// <summary>
        /// Taken by each worker thread in OnRegistryKeyChanged, so only one registry change is
        /// handled at a time.
        /// </summary>
        public static object regMonitorLock = new object();

        /// <summary>
        /// DataContext for the tray icon and for the endpoint context menus. Its TrayIconLeftClick
        /// command is also run directly to open the window.
        /// </summary>
        CommandBase mCommands = new CommandBase();

        double _primaryScreenWidth = SystemParameters.PrimaryScreenWidth;
        double _primaryScreenHeight = SystemParameters.PrimaryScreenHeight;
        double _currentScaleResolution = 1.0;
        /// <summary>
        /// Unscaled window size. AutoAdjustWindowSize resets the window to this size and multiplies
        /// it by scaleRatio.
        /// </summary>
        double _defaultWindowWidth = 800;
        double _defaultWindowHeight = 560;
        /// <summary>
        /// Set by AutoAdjustWindowSize to min(screen width / 800, screen height / 560) * 0.65.
        /// </summary>
        double scaleRatio = 1;
        /// <summary>
        /// Whether the helper panel bdrAdd is slid in. btnAddCollapse_Click toggles it, and
        /// EnableBlur reads it to choose between full-width and half-width blur.
        /// </summary>
        bool _expanded = true;
        /// <summary>
        /// Both monitors watch values under AppSyncKey in LocalMachine, one ModeStatus and one
        /// UtilStatus, and both raise OnRegistryKeyChanged.
        /// </summary>
        private RegistryMonitor<int> mRegMonitorMode;
        private RegistryMonitor<int> mRegMonitorUtil;
        /// <summary>
        /// Half of the scaled full window width, set only by AutoAdjustWindowSize; it is 0 until
        /// that method has run.
        /// </summary>
        private double _halfWindowWidth;
        /// <summary>
        /// Created on the first EnableBlur call and then made the Owner of this window. An owned
        /// window stays in front of its owner, so the blur window stays behind.
        /// </summary>
        private BlurWindow _windowBlur;

        public static MainWindow Instance
        {
            get
            {
                return _instance;
            }

            set
            {
                _instance = value;
            }
        }

        /// <summary>
        /// Half of the unscaled width, 400 for the default 800. This is the slide distance for
        /// bdrAdd; the window's ScaleTransform scales it along with the content.
        /// </summary>
        private double HalfDefWindowWidth
        {
            get
            {
                return _defaultWindowWidth / 2;
            }
        }

        private double HalfWindowWidth
        {
            get
            {
                return _halfWindowWidth;
            }
        }
        /// <summary>
        /// Initialize runs before InitializeComponent, so uninstall, duplicate-instance and
        /// command-line handling happen before any XAML loads. A false result exits with code 0.
        /// Any exception anywhere here is logged, a message box is shown, the log is saved and the
        /// process exits, and the process is killed if Exit itself throws.
        /// </summary>
        public MainWindow()
        {
            try
            {
                if (!Initialize())
                {
                    Environment.Exit(0);
                    return;
                }
                // Instance is set before the controls exist. Handlers that use it, such as the
                // mediator callback from Initialize, may run only after this line.
                Instance = this;
                
                // Return value is ignored here; the call comes before the first registry read
                // below.
                RegistryUtils.IsAvailable();
                InitializeComponent();

                #region Icon in task bar
                try
                {
                    mTaskBar = (TaskbarIcon)FindResource("FlowNotifyIcon");
                    // Creates the notify icon now instead of waiting for the window to be shown.
                    // The command object becomes its binding source for the tray menu and click
                    // commands.
                    mTaskBar.ForceCreate(false);
                    mTaskBar.DataContext = mCommands;

                    // In the UWP build the icon is hidden. The window is then opened through
                    // CommandLine.OpenFlowTray below or through the ActivateFlowTray value written
                    // to UtilStatus.
                    if (SharedUtils.IsUWP)
                    {
                        mTaskBar.Visibility = Visibility.Hidden;
                    }
                    else
                    {
                        mTaskBar.ToolTipText = SharedUtils.BrandingString;
                    }
                }
                catch (Exception e)
                {
                    FlowLog.Log("MainWindow: FindResource exception=", Severity.Error, e);
                }
                #endregion

                // The image buttons get their pack URIs as DataContext for their templates to
                // bind.
                btnDev.DataContext = "pack://application:,,,/FlowTraySkin;component/Resources/Images/Dev.png";
                btnMic.DataContext = "pack://application:,,,/FlowTraySkin;component/Resources/Images/Mic.png";
                btnSpk.DataContext = "pack://application:,,,/FlowTraySkin;component/Resources/Images/MuteOff.png";

                // 0 matches the initial mCurrentMode. btnEpConnected_Click later assigns these
                // four DataContexts the same way.
                RowEp1.DataContext = 0;
                RowEp2.DataContext = 0;
                gdConnected.DataContext = 0;
                gdAllDevices2.DataContext = 0;
                imgAdd.DataContext = false;

                // Any one of these three flags hides the follower texts, and through the same
                // condition at the next statement the follower checkbox as well.
                if ( GlobalDefinitions.IsMonoMicFeatureByteMicType || 
                    SmartAudioConfiguration.Instance.DesktopGuiEnabled ||
                    SmartAudioConfiguration.Instance.SliceGuiEnabled)
                {
                    tbFollower.Visibility = Visibility.Hidden;
                    tbFollowerDesc.Visibility = Visibility.Hidden;
                    imgAdd.DataContext = true;
                }

                chkAllowFollower.Visibility = SmartAudioConfiguration.Instance.SliceGuiEnabled || 
                    SmartAudioConfiguration.Instance.DesktopGuiEnabled || 
                    GlobalDefinitions.IsMonoMicFeatureByteMicType ? Visibility.Hidden : Visibility.Visible;

                // If ModeStatus cannot be read, VoiceMode is written back as the default, so the
                // value exists from then on and a later read succeeds.
                int modeNo = -1;
                if (!RegistryUtils.ReadInt32(RegistryHive.LocalMachine, GlobalDefinitions.AppSyncKey, "ModeStatus", ref modeNo))
                {
                    modeNo = (int)GlobalDefinitions.OutputModeValues.VoiceMode;
                    RegistryUtils.WriteInt32(RegistryHive.LocalMachine, GlobalDefinitions.AppSyncKey, "ModeStatus", modeNo);
                }
                // SetEditModeImage posts its work with BeginInvoke, so it runs after this
                // constructor. The MovieMode assignment two lines below is therefore overwritten
                // for the three handled modes.
                SetEditModeImage((GlobalDefinitions.OutputModeValues)modeNo);

                imgSoundMode.DataContext = (int)GlobalDefinitions.OutputModeValues.MovieMode;
                // GetIcon ignores the state it is given and always picks the icon from
                // BrandingType.
                GetIcon(GlobalDefinitions.IconStates.Default);
                // Slice GUI forces branding value 4; otherwise SharedUtils.BrandingType is used.
                imgBranding.DataContext = SmartAudioConfiguration.Instance.SliceGuiEnabled ? 4 : SharedUtils.BrandingType;
                chkAllowFollower.IsChecked = mDatabase.FollowSkypeLync;
                // The checkbox stores the inverse of ShowHelperAdd: checked means the helper is
                // not shown.
                chkDontShow.IsChecked = !mDatabase.ShowHelperAdd;

                // Change events are raised by the monitors and handled on new threads in
                // OnRegistryKeyChanged.
                mRegMonitorMode = new RegistryMonitor<int>(RegistryHive.LocalMachine, GlobalDefinitions.AppSyncKey, "ModeStatus", 0);
                mRegMonitorMode.RegistryKeyChangedEvent += new EventHandler(OnRegistryKeyChanged);
                mRegMonitorMode.Start();

                mRegMonitorUtil = new RegistryMonitor<int>(RegistryHive.LocalMachine, GlobalDefinitions.AppSyncKey, "UtilStatus", 0);
                mRegMonitorUtil.RegistryKeyChangedEvent += new EventHandler(OnRegistryKeyChanged);
                mRegMonitorUtil.Start();

                // With the helper hidden, the window moves right and shrinks by half its width,
                // and both borders are set to 0. AutoAdjustWindowSize later checks bdrAdd.Width ==
                // 0 to keep the window narrow after rescaling.
                if (!mDatabase.ShowHelperAdd)
                {
                    this.Left += this.HalfWindowWidth;
                    this.Width -= this.HalfWindowWidth;
                    bdrAdd.Width = 0;
                    bdrTemp.Width = 0;
                }
                else
                {
                    btnAddExpand.Visibility = Visibility.Hidden;
                }
                if (SharedUtils.IsUWP)
                {
                    // Has the same effect as clicking the hidden tray icon.
                    if (CommandLine.OpenFlowTray)
                    {
                        mCommands.TrayIconLeftClick.Execute(null);
                    }
                }
            }
            catch (Exception e)
            {
                // Logs the constructor's stack trace as well as the exception, then shuts down.
                FlowLog.Log("FlowTray:MainWindow:MainWindow()", Severity.Error, new StackTrace().ToString());
                FlowLog.Log("FlowTray:MainWindow:MainWindow()", Severity.Error, e);

                MessageBox.Show("Error occured, Flow will now shutdown.", "Flow");
                FlowLog.SaveOnExit();

                try
                {
                    Environment.Exit(0);
                }
                catch (Exception)
                {
                    Process.GetCurrentProcess().Kill();
                }
            }
        }

        /// <summary>
        /// Returns false when this process should quit: during an uninstall, or when another copy
        /// runs in the same session and ErrorRelaunch is not set. Exceptions are logged and
        /// rethrown to the constructor's handler.
        /// </summary>
        public bool Initialize()
        {
            try
            {
                // Built only for its side effects; its static properties are read right after.
                new CommandLine(Environment.GetCommandLineArgs());

                if (CommandLine.UninstallInProgress)
                {
                    // Every process named Flow is killed, then false tells the constructor to
                    // exit.
                    foreach (Process process in Process.GetProcessesByName("Flow"))
                    {
                        process.Kill();
                    }
                    return false;
                }
                if (CommandLine.LaunchSaOnStartup)
                {
                    // This launch happens before the duplicate check, so it takes place even if
                    // this copy exits a few lines later.
                    OpenSmartAudioGui(1);
                }
                // Counts processes with this executable's file name in the current session. More
                // than one means another copy besides this one; for example, one copy in each of
                // two sessions gives a count of 1 per session and no duplicate.
                var localProcessName = Assembly.GetEntryAssembly().Location;
                var currentProcess = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(localProcessName));
                int session = Process.GetCurrentProcess().SessionId;
                CommandLine.FlowAlreadyOpen = currentProcess.Where(c => c.SessionId == session).Count() > 1;
                if (CommandLine.FlowAlreadyOpen && !CommandLine.ErrorRelaunch)
                {
                    if (SharedUtils.IsUWP)
                    {
                        RegistryUtils.IsAvailable();
                        // A UWP duplicate writes ActivateFlowTray to UtilStatus. The running
                        // copy's mRegMonitorUtil sees the change, opens its window and writes 0
                        // back.
                        RegistryUtils.WriteInt32(RegistryHive.LocalMachine, GlobalDefinitions.AppSyncKey, "UtilStatus", (int)GlobalDefinitions.UtilValues.ActivateFlowTray);
                    }
                    return false;
                }

                #region Set Locale
                // Determine and set locale
                SetLocalization localizer = new SetLocalization();
                // uiCulture is passed by value, so the comparison is true only if SetLocale
                // changed CultureInfo.CurrentUICulture. In that case the name read before the call
                // becomes the default culture for new threads.
                string uiCulture = CultureInfo.CurrentUICulture.Name;
                localizer.SetLocale(uiCulture, 1);
                if (uiCulture != CultureInfo.CurrentUICulture.Name)
                {
                    CultureInfo.DefaultThreadCurrentCulture = new CultureInfo(uiCulture);
                    CultureInfo.DefaultThreadCurrentUICulture = new CultureInfo(uiCulture);
                }

                // Sets the working directory to the assembly's folder, so relative paths resolve
                // from there.
                Directory.SetCurrentDirectory(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
                #endregion

                #region Update Module Personality
                if (SharedUtils.IsUWP)
                {
                    // The ini file is updated only when a hardware id is present; an empty or null
                    // id skips it.
                    string hardwareId = SharedUtils.HardwareID;
                    if (!String.IsNullOrEmpty(hardwareId))
                        SmartAudioIniFile.Instance.UpdateBySSID(hardwareId);
                }
                #endregion

                // Created before DatabaseAccess and before the constructor reads the
                // SmartAudioConfiguration.Instance flags.
                SmartAudioConfiguration.CreateConfiguration();

                #region SmartAudio Ini
                mDatabase = new DatabaseAccess();

                // Any EndpointListChanged message rebuilds the list; its parameter is ignored.
                AudioMediator.Instance.Register(Messages.EndpointListChanged, (param) =>
                {
                    ResetEndpointList();
                });

                mSkin = new SkinClass();

                #endregion

                FlowLog.Log("FlowTray:MainWindow:Initialize()", Severity.Info, "Branding type=" + SharedUtils.BrandingType);
                return true;
            }
            catch (Exception e)
            {
                FlowLog.Log("FlowTray:MainWindow:Initialize()", Severity.Error, e);
                throw e;
            }
        }

        #region Windows Events
        /// <summary>
        /// The window starts hidden and is shown only through Window_Activated.
        /// AutoAdjustWindowSize ends with EnableBlur(IsVisible), which is false here, so the blur
        /// window is created and then hidden.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.Visibility = Visibility.Hidden;

            ResetEndpointList();
            InitSystemNotifications();
            AutoAdjustWindowSize();
        }

        /// <summary>
        /// The first call creates and shows the blur window. With enable true, this window becomes
        /// 0.93 opaque and the blur window is shown behind it. With enable false, the blur window
        /// is hidden and opacity returns to 1. The blur covers the whole window when _expanded,
        /// otherwise only the right half; Fader then applies the change to the blur window.
        /// </summary>
        private void EnableBlur(bool enable)
        {
            if (_windowBlur == null)
            {
                _windowBlur = new BlurWindow();
                _windowBlur.Show();
            }
            if (enable)
            {
                this.Opacity = 0.93;
                _windowBlur.Visibility = Visibility.Visible;
                _windowBlur.Show();
            }
            else
            {
                this.Opacity = 1;
                _windowBlur.Visibility = Visibility.Hidden;
            }
            this.Owner = _windowBlur;

            _windowBlur.Top = this.Top;
            _windowBlur.Height = this.Height;

            if (_expanded)
            {
                _windowBlur.Left = this.Left;
                _windowBlur.Width = this.Width;
            }
            else
            {
                _windowBlur.Width = this.HalfWindowWidth;
                // Collapsed layout is right-aligned. Example: a work area 1920 wide with half
                // width 501 gives Left = 1419.
                _windowBlur.Left = SystemParameters.WorkArea.Width - _windowBlur.Width;
            }
            Fader fade = new Fader();
            fade.EnableBlur(_windowBlur, enable);
        }
        #endregion

        #region Update
        /// <summary>
        /// Forwards with error = false, so one retry is still allowed.
        /// </summary>
        public void ResetEndpointList(bool clear = false)
        {
            ResetEndpointList(false, clear);
        }

        /// <summary>
        /// Detaches the ListView, clears the sliders and reloads endpoints from the repository. If
        /// clear is true the list stays empty. Row controls are wired in a Background-priority
        /// callback, after the ListView has had a chance to create containers for the new items.
        /// error limits the retries: the first outer failure calls this again with error = true,
        /// and a second failure is only logged.
        /// </summary>
        public void ResetEndpointList(bool error, bool clear)
        {
            lvEndpoints.ItemsSource = null;
            lvEndpoints.DataContext = null;
            this.mEndpointVol.Clear();

            mEndpoints.GetEndpointList(this.mCurrentMode != 0, clear);
            if (!clear)
            {
                // Mode 0 selects the active list; modes 1 and 2 select the unplugged list. Mode 2
                // always arrives with clear = true, so it never reaches this line.
                mEndpoints.mCurrentEndpointList = (this.mCurrentMode == 0 ? this.mEndpoints.mActiveEndpointList : this.mEndpoints.mUnpluggedEndpointsList);

                this.lvEndpoints.ItemsSource = this.mEndpoints.mCurrentEndpointList;
                this.lvEndpoints.DataContext = this.mEndpoints.mCurrentEndpointList;

                Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(delegate ()
                {
                    try
                    {
                        int i = 0;
                        foreach (var endpoint in mEndpoints.mCurrentEndpointList)
                        {
                            try
                            {
                                // Rows outside the viewport may have no container yet.
                                // ScrollIntoView, then waiting on an empty ApplicationIdle
                                // operation, lets the dispatcher run layout so the second lookup
                                // can find the container.
                                ListViewItem listItem = (ListViewItem)lvEndpoints.ItemContainerGenerator.ContainerFromIndex(i);

                                if (listItem == null)
                                {
                                    lvEndpoints.ScrollIntoView(lvEndpoints.Items[i]);
                                    Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new Action(delegate () { })).Wait();
                                    listItem = (ListViewItem)lvEndpoints.ItemContainerGenerator.ContainerFromIndex(i);
                                }

                                // If the container is still missing, the row's controls stay
                                // unwired, but the peak events below are still attached.
                                if (listItem != null)
                                {
                                    var listItemVisual = Helper.FindVisualChild<ContentPresenter>(listItem);
                                    var dataTemplate = listItemVisual.ContentTemplate;
                                    endpoint.imgProgress = (System.Windows.Controls.Image)dataTemplate.FindName("imgProgress", listItemVisual);

                                    EndpointSlider ep = new EndpointSlider { endpoint = endpoint };
                                    this.mEndpointVol.Add(ep);

                                    // Unplugged rows are disabled. Their slider only follows
                                    // external volume changes with no drag or value handlers, and
                                    // MonitorUnplugEP starts watching the endpoint.
                                    listItem.IsEnabled = !endpoint.IsUnplugged;
                                    if (endpoint.IsUnplugged)
                                    {
                                        ep.Slider = (HPSlider)dataTemplate.FindName("sliderVolume", listItemVisual);
                                        ep.Slider.Value = endpoint.epVolume.Volume;

                                        endpoint.epVolume.ExternalVolumeChanged += new EndpointVolume.ExternalVolumeChangedDelegate(ep.externalVolume_ValueChanged);
                                        endpoint.epVolume.MonitorUnplugEP();
                                    }
                                    else
                                    {
                                        ep.Slider = (HPSlider)dataTemplate.FindName("sliderVolume", listItemVisual);
                                        ep.Slider.ValueChanged += ep.sliderVolume_ValueChanged;
                                        ep.Slider.OnDragStarted += ep.OnSliderDragStarted;
                                        ep.Slider.OnDragCompleted += ep.OnSliderDragCompleted;
                                        endpoint.epVolume.ExternalVolumeChanged += new EndpointVolume.ExternalVolumeChangedDelegate(ep.externalVolume_ValueChanged);
                                        ep.Slider.Value = endpoint.epVolume.Volume;
                                    }

                                    TextBlock tbTitle = (TextBlock)dataTemplate.FindName("tbTitle", listItemVisual);
                                    // Fits the title's font to its rendered size, starting from a
                                    // base size of 11.
                                    tbTitle.FontSize = new FontSizeHelper(tbTitle, 11, (int)tbTitle.ActualHeight, (int)tbTitle.ActualWidth).FontSize;
                                    // USB2, Bluetooth, HDMI and unknown endpoints show the full
                                    // Name; all others show ShortName.
                                    tbTitle.Text = (endpoint.IsUSB2 || endpoint.IsBluetooth || endpoint.IsHdmi || endpoint.IsUnknown) ? endpoint.Name : endpoint.ShortName;

                                    ep.muteImage = (System.Windows.Controls.Image)dataTemplate.FindName("imgMute", listItemVisual);
                                    ep.muteImage.DataContext = endpoint.epVolume.Muted;
                                    ep.muteButton = (System.Windows.Controls.Button)dataTemplate.FindName("btnMute", listItemVisual);
                                    // Mute clicks go straight to the endpoint's volume object,
                                    // while the mute image shows its current Muted value.
                                    ep.muteButton.Click += new System.Windows.RoutedEventHandler(endpoint.epVolume.btnMute_Click);
                                }
                                // Peak updates come from the endpoint objects of the current list
                                // and are handled by the two methods below.
                                endpoint.UpdateEndpointUI += new AudioEndpoint.UpdateEndpointUIDelegate(UpdateEndpointUIPeak);
                                endpoint.ResetPeakImageWidth += new AudioEndpoint.ResetPeakImageWidthDelegate(ResetPeakImageWidth);

                            }
                            catch (Exception ex)
                            {
                                // A failing row is logged and skipped. i is incremented after the
                                // catch, so indices stay aligned with lvEndpoints.Items.
                                FlowLog.Log("FlowTray:MainWindow:ResetEndpointList()", Severity.Error, "Inner loop", ex);
                            }
                            i++;
                        }
                    }
                    catch (Exception ee)
                    {
                        FlowLog.Log("FlowTray:MainWindow:ResetEndpointList()", Severity.Error, ee);
                        if (!error)
                            ResetEndpointList(true, clear);
                    }
                }));
            }
        }

        /// <summary>
        /// Calls itself again synchronously on the UI thread when called from another thread, then
        /// sets the meter image width to 0.
        /// </summary>
        private void ResetPeakImageWidth(Object imgProgress)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => ResetPeakImageWidth(imgProgress));
                return;
            }
            ((System.Windows.Controls.Image)imgProgress).Width = 0;
        }

        /// <summary>
        /// A nonzero peak sets the bar to peak * MaxWidth; for example, peak 0.25 with MaxWidth 120
        /// gives width 30. It also sets prev to -1. Each zero peak increments prev, and the bar is
        /// cleared once prev exceeds 2, which is the fourth zero reading in a row (-1, 0, 1, 2, 3).
        /// Unlike ResetPeakImageWidth, this method does not switch to the dispatcher thread.
        /// </summary>
        private void UpdateEndpointUIPeak(Object imgProgress, float peak, ref int prev)
        {
            if (imgProgress != null)
            {
                System.Windows.Controls.Image progressBar = (System.Windows.Controls.Image)imgProgress;
                if ((peak != 0) && (progressBar != null))
                {
                    progressBar.Width = peak * progressBar.MaxWidth;
                    prev = -1;
                }
                else
                {
                    prev++;
                }
                if (prev > 2)
                {
                    progressBar.Width = 0;
                }
            }
        }

        /// <summary>
        /// The icon argument is used only when the call is re-invoked on the UI thread.
        /// BrandingType 0 gives Branding1.ico and any other value gives Branding2.ico.
        /// </summary>
        public void GetIcon(GlobalDefinitions.IconStates icon)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => GetIcon(icon));
                return;
            }
            Uri iconUri = new Uri("pack://application:,,,/FlowTraySkin;component/Resources/Icons/" + (SharedUtils.BrandingType == 0 ? "Branding1.ico" : "Branding2.ico"), UriKind.Absolute);

            this.mTaskBar.IconSource = BitmapFrame.Create(iconUri);
        }

        #endregion

        #region Close Flow
        /// <summary>
        /// Exits with code 0, and kills the process if Exit throws.
        /// </summary>
        public void CloseFlow()
        {
            try
            {
                Environment.Exit(0);
            }
            catch (Exception)
            {
                Process.GetCurrentProcess().Kill();
            }
        }

        /// <summary>
        /// Puts the window in the bottom-right corner of the work area. Example: a 1920x1040 work
        /// area with a 520x364 window gives Left 1400 and Top 676.
        /// </summary>
        private void SetWindowPosition()
        {
            Left = SystemParameters.WorkArea.Width - this.Width;
            Top = SystemParameters.WorkArea.Height - this.Height;
        }
        #endregion

        #region Window animation
        /// <summary>
        /// Blur is off during the slide. The animation moves Top from WorkArea.Height, just below
        /// the visible area, to WorkArea.Height - Height over 600 ms, with 80% of that time
        /// accelerating.
        /// </summary>
        public void Window_Activated(object sender, EventArgs e)
        {
            EnableBlur(false);
            Activate();
            Visibility = Visibility.Visible;
            Show();

      
            Application.Current.Dispatcher.BeginInvoke
                    (
                         System.Windows.Threading.DispatcherPriority.Normal,
                         new Action(() =>
                         {
                             DoubleAnimation animation = new DoubleAnimation(SystemParameters.WorkArea.Height - Height, new Duration(new TimeSpan(0, 0, 0, 0, 600)));

                             animation.AccelerationRatio = 0.8;
                             animation.From = SystemParameters.WorkArea.Height;
                             // An animation that is still attached overrides any later local Top
                             // value, for example from SetWindowPosition. The final Top is
                             // therefore read, the animation removed and the value stored again,
                             // and then blur comes back on.
                             animation.Completed += (s1, e1) =>
                             {
                                 double currentTop = this.Top;
                                 this.BeginAnimation(TopProperty, null);
                                 this.Top = currentTop;
                                 EnableBlur(true);
                             };
                             BeginAnimation(TopProperty, animation);
                         }
                    )
                 );
        }
        /// <summary>
        /// Called after display changes; it re-runs scaling and positioning.
        /// </summary>
        public void DisplaySettingsChanged()
        {
            AutoAdjustWindowSize();
        }
        private void Window_Deactivated(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Invokes an empty delegate synchronously at Background priority, so work queued at higher
        /// priority is processed before it returns.
        /// </summary>
        public static void DoEvents()
        {
            Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new System.Threading.ThreadStart(delegate { }));
        }
        #endregion

        #region Menu & Context menu events
        /// <summary>
        /// Fills the context-menu header with the branding string.
        /// </summary>
        private void ContextMenu_TextBlock_Loaded(object sender, RoutedEventArgs e)
        {
            (sender as TextBlock).Text = SharedUtils.BrandingString;
        }
        /// <summary>
        /// Chooses the endpoint's menu on right-click. No menu is shown when nothing is selected,
        /// for unplugged endpoints, or for an endpoint that is default for both the Com and the Mul
        /// role in playback or in capture. The selected index addresses mCurrentEndpointList
        /// directly, because that list is the ListView's ItemsSource.
        /// </summary>
        private void lvEndpoints_MouseRightButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            ContextMenu contextMenu = null;
            
            if (lvEndpoints.SelectedIndex != -1)
            {
                var eIndex = lvEndpoints.SelectedIndex;

                if (this.mEndpoints.mCurrentEndpointList[eIndex].IsUnplugged || ((this.mEndpoints.mCurrentEndpointList[eIndex].IsDefaultPlaybackComEp && this.mEndpoints.mCurrentEndpointList[eIndex].IsDefaultPlaybackMulEp) || (this.mEndpoints.mCurrentEndpointList[eIndex].IsDefaultCaptureComEp && this.mEndpoints.mCurrentEndpointList[eIndex].IsDefaultCaptureMulEp)))
                {
                    lvEndpoints.ContextMenu = null;
                    return;
                }

                // Mul-default endpoints get Menu2 and Com-default endpoints get Menu3; Mul is
                // checked first.
                if (this.mEndpoints.mCurrentEndpointList[eIndex].IsDefaultPlaybackMulEp || this.mEndpoints.mCurrentEndpointList[eIndex].IsDefaultCaptureMulEp)
                {
                    contextMenu = (ContextMenu)lvEndpoints.FindResource("Menu2");
                }
                else if (this.mEndpoints.mCurrentEndpointList[eIndex].IsDefaultPlaybackComEp || this.mEndpoints.mCurrentEndpointList[eIndex].IsDefaultCaptureComEp)
                {
                    contextMenu = (ContextMenu)lvEndpoints.FindResource("Menu3");
                }
                else
                {
                    contextMenu = (ContextMenu)lvEndpoints.FindResource("Menu1");
                }
            }
            else
            {
                lvEndpoints.ContextMenu = null;
                return;
            }
            
            contextMenu.DataContext = mCommands;
            lvEndpoints.ContextMenu = contextMenu;
        }
        private void btnAbout_Click(object sender, RoutedEventArgs e)
        {
            mSkin.DisplayAboutBox();
        }

        /// <summary>
        /// Checking the box first collapses the helper panel through the collapse handler, then
        /// saves ShowHelperAdd as the inverse of the check state.
        /// </summary>
        private void btnDontShow_Click(object sender, RoutedEventArgs e)
        {
            if (chkDontShow.IsChecked == true)
            {
                btnAddCollapse_Click(null, null);
            }
            mDatabase.ShowHelperAdd = chkDontShow.IsChecked == false;
        }

        private void btnSmartAudio_Click(object sender, RoutedEventArgs e)
        {
            OpenSmartAudioGui(1);
        }

        /// <summary>
        /// Mode changes per button. btnEpConnected: 0 goes to 2 (empty list); 1 or 2 go to 0.
        /// btnEpAll: 1 and 2 swap, and 0 is left unchanged. btnEpConnectedCollapse always gives 2,
        /// and btnEpAllExpand always gives 1. The resulting mode is then passed to four header and
        /// row elements as their DataContext.
        /// </summary>
        private void btnEpConnected_Click(object sender, RoutedEventArgs e)
        {
            string nm = (sender as Button).Name;

            if (nm == btnEpConnected.Name)
            {
                if (this.mCurrentMode == 0)
                {
                    this.mCurrentMode = 2;
                    ResetEndpointList(true);
                }
                else if (this.mCurrentMode == 2 || this.mCurrentMode == 1)
                {
                    this.mCurrentMode = 0;
                    ResetEndpointList(false);
                }
            }
            else if (nm == btnEpAll.Name)
            {
                if (this.mCurrentMode == 1)
                {
                    this.mCurrentMode = 2;
                    ResetEndpointList(true);
                }
                else if (this.mCurrentMode == 2)
                {
                    this.mCurrentMode = 1;
                    ResetEndpointList(false);
                }
            }
            else if (nm == btnEpConnectedCollapse.Name)
            {
                this.mCurrentMode = 2;
                ResetEndpointList(true);
            }
            else if (nm == btnEpAllExpand.Name)
            {
                this.mCurrentMode = 1;
                ResetEndpointList(false);
            }

            RowEp1.DataContext = this.mCurrentMode;
            RowEp2.DataContext = this.mCurrentMode;
            gdConnected.DataContext = this.mCurrentMode;
            gdAllDevices2.DataContext = this.mCurrentMode;
        }

        #endregion

        #region Button events
        /// <summary>
        /// The reverse of the slide-in: Top moves from its current value to WorkArea.Height over
        /// 600 ms. The animation is then removed while the value is kept, and the window is hidden.
        /// </summary>
        private void btnMinimize_Click(object sender, RoutedEventArgs e)
        {
            EnableBlur(false);
            DoubleAnimation animation = new DoubleAnimation(SystemParameters.WorkArea.Height, new Duration(new TimeSpan(0, 0, 0, 0, 600)));
            animation.AccelerationRatio = 0.8;
            animation.From = this.Top;
            animation.Completed += (s1, e1) =>
            {
                double currentTop = this.Top;
                this.BeginAnimation(TopProperty, null);
                this.Top = currentTop;
                Hide();
            };
            BeginAnimation(TopProperty, animation);
        }

        /// <summary>
        /// Toggles _expanded and slides bdrAdd with a TranslateTransform over 0.5 s: X goes from 0
        /// to HalfDefWindowWidth to collapse and back to reset. The window size itself does not
        /// change. Blur comes back after the slide so EnableBlur can size it for the new state.
        /// </summary>
        private void btnAddCollapse_Click(object sender, RoutedEventArgs e)
        {
            EnableBlur(false);

            _expanded = !_expanded;


            if (_expanded == false)
            {
                TranslateTransform trans = new TranslateTransform();
                bdrAdd.RenderTransform = trans;
                DoubleAnimation anim1 = new DoubleAnimation(0, HalfDefWindowWidth, TimeSpan.FromSeconds(0.5));
                anim1.Completed += (s1, e1) =>
                {
                    EnableBlur(true);
                    // The expand button appears only when the collapse finishes; on expand it is
                    // hidden before the animation starts.
                    btnAddExpand.Visibility = Visibility.Visible;
                };
                trans.BeginAnimation(TranslateTransform.XProperty, anim1);
            }
            else
            {
                TranslateTransform trans = new TranslateTransform();
                bdrAdd.RenderTransform = trans;
                DoubleAnimation anim2 = new DoubleAnimation(HalfDefWindowWidth, 0, TimeSpan.FromSeconds(0.5));
                anim2.Completed += (s1, e1) =>
                {
                    EnableBlur(true);
                };
                btnAddExpand.Visibility = Visibility.Collapsed;
                trans.BeginAnimation(TranslateTransform.XProperty, anim2);
            }
        }

        /// <summary>
        /// tab 1 gives 0x1000 and any other tab gives 0x2000; that value is written to UtilStatus.
        /// Nothing happens if SmartAudio3.exe is missing from SmartAudioFolder. If no process name
        /// contains SmartAudio3, the program is launched and the value is written 4.5 s later on a
        /// background thread; otherwise it is written at once.
        /// </summary>
        public void OpenSmartAudioGui(int tab)
        {
            int newTab = (tab == 1) ? 0x1000 : 0x2000;
            var path = SharedUtils.SmartAudioFolder + "\\SmartAudio3.exe";
            if (File.Exists(path))
            {
                if (Process.GetProcesses().FirstOrDefault(p => p.ProcessName.Contains("SmartAudio3")) == null)
                {
                    if (SharedUtils.IsUWP)
                    {
                        // In the UWP build the launcher gets the AUMID read from the registry plus
                        // /startapp=sa3. If the AUMID is missing or the launcher file is absent,
                        // nothing starts, but the delayed UtilStatus write still happens.
                        string AUMID = String.Empty;
                        path = SharedUtils.SmartAudioFolder + "\\UwpLauncher.exe";
                        if (RegistryUtils.ReadString(RegistryHive.LocalMachine, GlobalDefinitions.SmartAudioHPKey, "AUMID", ref AUMID) && (File.Exists(path)))
                        {
                            ProcessStartInfo pInfo = new ProcessStartInfo()
                            {
                                FileName = path,
                                WorkingDirectory = Path.GetDirectoryName(path),
                                Arguments = AUMID + " /startapp=sa3"
                            };
                            var process = new Process() { StartInfo = pInfo };
                            process.Start();
                            FlowLog.Log("FlowTray:MainWindow:OpenSmartAudioGui()", Severity.Info, "Launch UWP SmartAudio");
                        }

                    }
                    else
                    {
                        ProcessStartInfo pInfo = new ProcessStartInfo()
                        {
                            FileName = path,
                            WorkingDirectory = Path.GetDirectoryName(path),
                            Arguments = "/controlpanel"
                        };
                        var process = new Process() { StartInfo = pInfo };
                        process.Start();
                        FlowLog.Log("FlowTray:MainWindow:OpenSmartAudioGui()", Severity.Info, "Launch SmartAudio");
                    }
                    // The 4.5 s delay puts the write well after the launch, giving the new process
                    // time to start before UtilStatus changes.
                    Thread updateRegistry = new Thread(() =>
                    {
                        Thread.Sleep(4500);
                        RegistryUtils.WriteInt32(RegistryHive.LocalMachine, GlobalDefinitions.AppSyncKey, "UtilStatus", newTab);
                    });
                    updateRegistry.Start();
                }
                else
                {
                    RegistryUtils.WriteInt32(RegistryHive.LocalMachine, GlobalDefinitions.AppSyncKey, "UtilStatus", newTab);
                    FlowLog.Log("FlowTray:MainWindow:OpenSmartAudioGui()", Severity.Info, "Activate SmartAudio");
                }
            }
        }
        /// <summary>
        /// Saves the follower setting. Then, on the dispatcher thread at ApplicationIdle priority,
        /// it waits one second and writes 0 to UtilStatus.
        /// </summary>
        private void chkAllowFollower_Click(object sender, RoutedEventArgs e)
        {
            mDatabase.FollowSkypeLync = chkAllowFollower.IsChecked == true;

            Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new Action(delegate
            {
                System.Threading.Thread.Sleep(1000);
                RegistryUtils.WriteInt32(RegistryHive.LocalMachine, GlobalDefinitions.AppSyncKey, "UtilStatus", 0);
            }));
        }

        #endregion

        #region Update
        private void Image_Loaded(object sender, RoutedEventArgs e)
        {
            (sender as System.Windows.Controls.Image).DataContext = SharedUtils.BrandingType;
        }
        #endregion

        #region Registry Monitoring
        /// <summary>
        /// Reads the new value and which value name changed, then handles them on a new thread
        /// under regMonitorLock, one change at a time. UI work is posted to the dispatcher, because
        /// this thread cannot touch controls.
        /// </summary>
        void OnRegistryKeyChanged(object sender, EventArgs e)
        {
            int newValue = ((RegistryMonitor<int>.RegistryValueEventArgs)e).valueAfter;
            string type = ((RegistryMonitor<int>)sender)._registryValueName;
            Thread listenRegistry = new Thread(() =>
            {
                Monitor.Enter(MainWindow.regMonitorLock);
                try
                {
                    if (type == "ModeStatus")
                    {
                        LogSmartAudioEvent(type, newValue);
                        // Bit 0x40000000 is cleared before the cast. For example, 0x40000002
                        // becomes 2.
                        if ((newValue & 0x40000000) == 0x40000000)
                        {
                            newValue -= 0x40000000;
                        }
                        SetEditModeImage((GlobalDefinitions.OutputModeValues)newValue);
                    }
                    if (type == "UtilStatus")
                    {
                        LogSmartAudioEvent(type, newValue);
                        if (newValue == (int)GlobalDefinitions.UtilValues.StatusChangeFollower)
                        {
                            // On a follower status change, the user options are read again and the
                            // checkbox is updated on the UI thread.
                            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
                            {
                                mDatabase.ReadUserOptions();
                                chkAllowFollower.IsChecked = mDatabase.FollowSkypeLync;
                            }));
                        }
                        if (newValue == (int)GlobalDefinitions.UtilValues.ActivateFlowTray)
                        {
                            // Opens the window the same way as a tray click, then writes 0 back so
                            // the same request is not seen again.
                            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
                            {
                                mCommands.TrayIconLeftClick.Execute(null);
                                RegistryUtils.WriteInt32(RegistryHive.LocalMachine, GlobalDefinitions.AppSyncKey, "UtilStatus", 0x00);
                            }));
                        }
                    }
                }
                catch (Exception ex)
                {
                    FlowLog.Log("FlowTray:MainWindow:OnRegistryKeyChanged", Severity.Error, ex);
                }
                finally
                {
                    Monitor.Exit(MainWindow.regMonitorLock);
                }
            });
            listenRegistry.Start();
        }
        /// <summary>
        /// Posted to the UI thread. Only Music, Voice and Movie modes change the image and text;
        /// any other value leaves them as they were.
        /// </summary>
        private void SetEditModeImage(GlobalDefinitions.OutputModeValues newVal)
        {
            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
            {
                switch (newVal)
                {
                    case GlobalDefinitions.OutputModeValues.MusicMode:
                        imgSoundMode.DataContext = (int)GlobalDefinitions.OutputModeValues.MusicMode;
                        tbSoundMode.Text = LocalizableStrings.NamedStrings.SA_MusicMode;
                        break;
                    case GlobalDefinitions.OutputModeValues.VoiceMode:
                        imgSoundMode.DataContext = (int)GlobalDefinitions.OutputModeValues.VoiceMode;
                        tbSoundMode.Text = LocalizableStrings.NamedStrings.SA_VoiceMode;
                        break;
                    case GlobalDefinitions.OutputModeValues.MovieMode:
                        imgSoundMode.DataContext = (int)GlobalDefinitions.OutputModeValues.MovieMode;
                        tbSoundMode.Text = LocalizableStrings.NamedStrings.SA_MovieMode;
                        break;
                }

            }));
        }
        /// <summary>
        /// Only the UtilStatus follower change is logged; ModeStatus calls and other UtilStatus
        /// values produce nothing.
        /// </summary>
        private void LogSmartAudioEvent(string type, int mode)
        {
            switch (type)
            {
                case "UtilStatus":
                    switch ((GlobalDefinitions.UtilValues)mode)
                    {
                        case GlobalDefinitions.UtilValues.StatusChangeFollower:
                            FlowLog.Log("FlowTray:MainWindow:LogSmartAudioEvent", Severity.Info, "Util Mode: Follower status changed");
                            break;
                        default:
                            break;
                    }
                    break;
            }
        }
        #endregion

        private void btnDev_Click(object sender, RoutedEventArgs e)
        {
            OpenSmartAudioGui(1);
        }

        /// <summary>
        /// Tab 2 is passed here, which makes OpenSmartAudioGui write 0x2000; btnSpk below does the
        /// same.
        /// </summary>
        private void btnMic_Click(object sender, RoutedEventArgs e)
        {
            OpenSmartAudioGui(2);
        }

        private void btnSpk_Click(object sender, RoutedEventArgs e)
        {
            OpenSmartAudioGui(2);
        }

        /// <summary>
        /// Broadcasts the window's new visibility (e.NewValue) to mediator colleagues.
        /// </summary>
        private void Window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            AudioMediator.Instance.NotifyColleagues(Messages.WindowVisibility, e.NewValue);
        }

        #region Auto Scale Code
        /// <summary>
        /// Scale = min(screenW / 800, screenH / 560) * 0.65. Example at 1920x1080: min(2.4, 1.9286)
        /// = 1.9286, times 0.65 gives 1.2536, so the window becomes about 1003 x 702. Transforms
        /// are removed first and the window is reset to its default size, so layout is measured
        /// unscaled before the new ScaleTransform is applied. Errors are only logged, so a failure
        /// can leave the size partly changed.
        /// </summary>
        public void AutoAdjustWindowSize()
        {
            double currentWidth = this.Width;
            double currentHeight = this.Height;

            try
            {
                double primaryScreenWidth = SystemParameters.PrimaryScreenWidth;
                double primaryScreenHeight = SystemParameters.PrimaryScreenHeight;
                double defaultWindowWidth = _defaultWindowWidth;
                double defaultWindowHeight = _defaultWindowHeight;
                double maxUsablePercentAfterScale = 0.65;

                double ratioForWidth = primaryScreenWidth / defaultWindowWidth;
                double ratioForHeight = primaryScreenHeight / defaultWindowHeight;

                scaleRatio = ratioForWidth < ratioForHeight ? ratioForWidth : ratioForHeight;

                scaleRatio = scaleRatio * maxUsablePercentAfterScale;

                this.Width = defaultWindowWidth;
                this.Height = defaultWindowHeight;

                this.UpdateLayout();

                //reset and update back the grid
                if (gridAll != null)
                {
                    gridAll.LayoutTransform = null;
                }
                //clear 1st then update
                this.LayoutTransform = null;

                this.UpdateLayout();
                // A collapsed helper (width 0) stays at 0 through rescaling; otherwise both
                // borders are set to half the default width, 400.
                bdrAdd.Width = bdrAdd.Width == 0 ? 0 : defaultWindowWidth / 2;
                bdrMain.Width = defaultWindowWidth / 2;

                //do this first
                this.LayoutTransform = new ScaleTransform(scaleRatio, scaleRatio);

                currentWidth = defaultWindowWidth * scaleRatio;
                currentHeight = defaultWindowHeight * scaleRatio;
                this.Width = currentWidth;
                this.Height = currentHeight;

                this.UpdateLayout();

                if (gridAll != null)
                {
                    var st = new ScaleTransform(scaleRatio, scaleRatio);
                    gridAll.LayoutTransform = st;
                    gridAll.UpdateLayout();
                }
                this.UpdateLayout();

                // Half width is taken from the full scaled width before any narrowing. In the
                // example, 1003 / 2 gives about 501, and a hidden helper leaves the window about
                // 501 wide.
                _halfWindowWidth = this.Width / 2;
                if (bdrAdd.Width == 0)
                {
                    this.Width -= this.HalfWindowWidth;
                }

                // Position, font fitting and blur follow the final size; fonts are fitted only
                // after UpdateLayout has given ActualWidth and ActualHeight values.
                SetWindowPosition();
                UpdateFontSize();
                EnableBlur(this.IsVisible);
            }
            catch (Exception e)
            {
                FlowLog.Log("FlowTray:MainWindow:AutoAdjustWindowSize()", Severity.Error, "Auto adjust window size: " + e);
            }
        }

        /// <summary>
        /// Fits each text block from a base size to a rendered area. The first five measure
        /// themselves; the rest measure their enclosing grid. It must run after layout, because
        /// unmeasured elements report 0 for ActualHeight and ActualWidth.
        /// </summary>
        private void UpdateFontSize()
        {
            tbHpTitle.FontSize = new FontSizeHelper(tbHpTitle, 14, (int)tbHpTitle.ActualHeight, (int)tbHpTitle.ActualWidth).FontSize;

            tbFollower.FontSize = new FontSizeHelper(tbFollower, 12, (int)tbFollower.ActualHeight, (int)tbFollower.ActualWidth).FontSize;

            tbPage1Blk1.FontSize = new FontSizeHelper(tbPage1Blk1, 10, (int)tbPage1Blk1.ActualHeight, (int)tbPage1Blk1.ActualWidth).FontSize;

            tbPage1Blk3.FontSize = new FontSizeHelper(tbPage1Blk3, 10, (int)tbPage1Blk3.ActualHeight, (int)tbPage1Blk3.ActualWidth).FontSize;

            tbFollowerDesc.FontSize = new FontSizeHelper(tbFollowerDesc, 10, (int)tbFollowerDesc.ActualHeight, (int)tbFollowerDesc.ActualWidth).FontSize;


            tbMain7.FontSize = new FontSizeHelper(tbMain7, 20, (int)gdMain7.ActualHeight, (int)gdMain7.ActualWidth).FontSize;

            tbMain8.FontSize = new FontSizeHelper(tbMain8, 14, (int)gdMain8.ActualHeight, (int)gdMain8.ActualWidth).FontSize;

            tbMain9.FontSize = new FontSizeHelper(tbMain9, 14, (int)gdMain9.ActualHeight, (int)gdMain9.ActualWidth).FontSize;
            tbMain91.FontSize = new FontSizeHelper(tbMain91, 14, (int)gdMain91.ActualHeight, (int)gdMain91.ActualWidth).FontSize;

            tbPage2Blk1.FontSize = new FontSizeHelper(tbPage2Blk1, 18, (int)gdPage2Blk1.ActualHeight, (int)gdPage2Blk1.ActualWidth).FontSize;
            tbPage2Blk2.FontSize = new FontSizeHelper(tbPage2Blk2, 14, (int)gdPage2Blk2.ActualHeight, (int)gdPage2Blk2.ActualWidth).FontSize;
            tbPage2Blk3.FontSize = new FontSizeHelper(tbPage2Blk3, 14, (int)gdPage2Blk3.ActualHeight, (int)gdPage2Blk3.ActualWidth).FontSize;
            tbPage2Blk4.FontSize = new FontSizeHelper(tbPage2Blk4, 14, (int)gdPage2Blk4.ActualHeight, (int)gdPage2Blk4.ActualWidth).FontSize;


            tbMain10.FontSize = new FontSizeHelper(tbMain10, 20, (int)gdMain10.ActualHeight, (int)gdMain10.ActualWidth).FontSize;

            tbMain11.FontSize = new FontSizeHelper(tbMain11, 18, (int)gdMain11.ActualHeight, (int)gdMain11.ActualWidth).FontSize;

            tbMain12.FontSize = new FontSizeHelper(tbMain12, 14, (int)gdMain12.ActualHeight, (int)gdMain12.ActualWidth).FontSize;


            tbPage3Blk1.FontSize = new FontSizeHelper(tbPage3Blk1, 18, (int)gdPage3Blk1.ActualHeight, (int)gdPage3Blk1.ActualWidth).FontSize;

            tbPage3Blk2.FontSize = new FontSizeHelper(tbPage3Blk2, 14, (int)gdPage3Blk2.ActualHeight, (int)gdPage3Blk2.ActualWidth).FontSize;


            tbMain13.FontSize = new FontSizeHelper(tbMain13, 20, (int)gdMain13.ActualHeight, (int)gdMain13.ActualWidth).FontSize;

            tbMain14.FontSize = new FontSizeHelper(tbMain14, 17, (int)gdMain14.ActualHeight, (int)gdMain14.ActualWidth).FontSize;

            tbMain15.FontSize = new FontSizeHelper(tbMain15, 14, (int)gdMain15.ActualHeight, (int)gdMain15.ActualWidth).FontSize;

            tbPage4Blk1.FontSize = new FontSizeHelper(tbPage4Blk1, 18, (int)gdPage4Blk1.ActualHeight, (int)gdPage4Blk1.ActualWidth).FontSize;

            tbPage4Blk2.FontSize = new FontSizeHelper(tbPage4Blk2, 14, (int)gdPage4Blk2.ActualHeight, (int)gdPage4Blk2.ActualWidth).FontSize;


            tbSoundMode.FontSize = new FontSizeHelper(tbSoundMode, 12, (int)gdSoundMode.ActualHeight, (int)gdSoundMode.ActualWidth).FontSize;



            tbConnected.FontSize = new FontSizeHelper(tbConnected, 16, (int)gdConnected.ActualHeight, (int)gdConnected.ActualWidth).FontSize;

            // tbConnected2 and tbAllDevices use gdConnected's area, not a grid of their own.
            tbConnected2.FontSize = new FontSizeHelper(tbConnected2, 16, (int)gdConnected.ActualHeight, (int)gdConnected.ActualWidth).FontSize;

            tbAllDevices.FontSize = new FontSizeHelper(tbAllDevices, 16, (int)gdConnected.ActualHeight, (int)gdConnected.ActualWidth).FontSize;

            tbAllDevices2.FontSize = new FontSizeHelper(tbAllDevices2, 16, (int)gdAllDevices2.ActualHeight, (int)gdAllDevices2.ActualWidth).FontSize;

        }


        /// <summary>
        /// Opens the tray tooltip at the mouse position.
        /// </summary>
        private void TaskbarIcon_PreviewTrayToolTipOpen(object sender, RoutedEventArgs e)
        {
            TaskbarIcon sendericon = sender as TaskbarIcon;
            if (sendericon != null)
                sendericon.TrayToolTipResolved.Placement = PlacementMode.MousePoint;
        }

        #endregion

        #region Notification
        /// <summary>
        /// Called once from Window_Loaded. These are static SystemEvents, so the handlers stay
        /// subscribed for the life of the process.
        /// </summary>
        public void InitSystemNotifications()
        {
            Microsoft.Win32.SystemEvents.DisplaySettingsChanged += SystemEvents_DisplaySettingsChanged;
            Microsoft.Win32.SystemEvents.SessionSwitch += SystemEvents_SessionSwitch;
            Microsoft.Win32.SystemEvents.PowerModeChanged += SystemEvents_PowerModeChanged;
            Microsoft.Win32.SystemEvents.UserPreferenceChanged += SystemEvents_UserPreferenceChanged;
        }

        void SystemEvents_DisplaySettingsChanged(object sender, EventArgs e)
        {

            // Queued at Background priority. It waits 0.5 s on the dispatcher thread, refreshes
            // the icon (GetIcon ignores the -1 state), updates the default devices and then
            // rescales the window for the new display.
            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(delegate
            {
                System.Threading.Thread.Sleep(500);
                MainWindow.Instance.GetIcon((GlobalDefinitions.IconStates)(-1));                
                FlowLog.Log("FlowTray.Notifications.SystemEvents_DisplaySettingsChanged", Severity.Info, "Refresh icon for display change");
                mEndpoints.UpdateDefaultDevices();
                this.DisplaySettingsChanged();
            }));
        }

        void SystemEvents_SessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            // A session switch only refreshes the tray icon, after the same 0.5 s wait.
            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(delegate
            {
                System.Threading.Thread.Sleep(500);
                MainWindow.Instance.GetIcon((GlobalDefinitions.IconStates)(-1));
                FlowLog.Log("FlowTray.Notifications.SystemEvents_SessionSwitch", Severity.Info, "Refresh icon for session switch");
            }));
        }

        /// <summary>
        /// Depth-first search of the visual tree that returns the first element of type T with the
        /// given Name, depObj itself included. It returns null when depObj is null or nothing
        /// matches.
        /// </summary>
        public T FindChild<T>(DependencyObject depObj, string childName) where T : DependencyObject
        {
            // Confirm obj is valid. 
            if (depObj == null) return default(T);

            // success case
            if (depObj is T && ((FrameworkElement)depObj).Name == childName)
                return depObj as T;

            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(depObj, i);

                T obj = FindChild<T>(child, childName);

                if (obj != null)
                    return obj;
            }
            return default(T);
        }

        /// <summary>
        /// Only the Color category is handled. The first ApplicationIdle callback refreshes the
        /// default devices; a second one, posted from it, recolors after that work, using system
        /// brushes when high contrast is on and fixed brushes otherwise. It ends by broadcasting
        /// ResetButtonImage.
        /// </summary>
        void SystemEvents_UserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
        {
            switch (e.Category)
            {
                case UserPreferenceCategory.Color:
                    Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new Action(delegate
                    {
                        System.Threading.Thread.Sleep(500);
                        mEndpoints.UpdateDefaultDevices();
                        FlowLog.Log("FlowTray.Notifications.SystemEvents_UserPreferenceChanged", Severity.Info, "Refresh device list on high contrast changes");
                        Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new Action(delegate
                        {
                            // FindChild returns the first match, so only the first endpoint row's
                            // title found is recolored here.
                            TextBlock tbTitle = FindChild<TextBlock>(this.lvEndpoints, "tbTitle");
                            if (SystemParameters.HighContrast)
                            {
                                tbHpAudio.Foreground = SystemColors.WindowTextBrush;
                                tbHpTitle.Foreground = SystemColors.WindowTextBrush;
                                rectMain11.Fill = SystemColors.HighlightBrush;
                                rectMain12.Fill = SystemColors.HighlightBrush;
                                rectMain13.Fill = SystemColors.HighlightBrush;
                                rectMain14.Fill = SystemColors.HighlightBrush;

                                bdrAdd.Background = SystemColors.ControlBrush;
                                bdrMain.Background = SystemColors.ControlBrush;

                                if (tbTitle != null)
                                    tbTitle.Foreground = SystemColors.WindowTextBrush;
                                grid1.Background = SystemColors.DesktopBrush;
                                tbMain1.Foreground = SystemColors.HighlightTextBrush;
                                tbMain2.Foreground = SystemColors.HighlightTextBrush;
                                tbMain3.Foreground = SystemColors.HighlightTextBrush;
                                tbMain4.Foreground = SystemColors.HighlightTextBrush;
                                tbMain5.Foreground = SystemColors.HighlightTextBrush;
                                tbFollower.Foreground = SystemColors.HighlightTextBrush;


                                tbPage1Blk1.Foreground = SystemColors.WindowTextBrush;
                                tbPage1Blk3.Foreground = SystemColors.WindowTextBrush;
                                tbMain6.Foreground = SystemColors.WindowTextBrush;
                                tbFollowerDesc.Foreground = SystemColors.WindowTextBrush;
                                grid2.Background = SystemColors.DesktopBrush;
                                rectMain21.Fill = SystemColors.HighlightBrush;

                                tbMain7.Foreground = SystemColors.WindowTextBrush;
                                tbMain8.Foreground = SystemColors.WindowTextBrush;
                                tbMain9.Foreground = SystemColors.WindowTextBrush;
                                tbMain91.Foreground = SystemColors.WindowTextBrush;
                                tbPage2Blk1.Foreground = SystemColors.GrayTextBrush;
                                tbPage2Blk2.Foreground = SystemColors.WindowTextBrush;
                                tbPage2Blk3.Foreground = SystemColors.WindowTextBrush;
                                tbPage2Blk4.Foreground = SystemColors.HighlightTextBrush;

                                grid3.Background = SystemColors.DesktopBrush;
                                rectMain31.Fill = SystemColors.HighlightBrush;

                                tbMain10.Foreground = SystemColors.WindowTextBrush;
                                tbMain11.Foreground = SystemColors.WindowTextBrush;
                                tbMain12.Foreground = SystemColors.WindowTextBrush;
                                tbPage3Blk1.Foreground = SystemColors.GrayTextBrush;
                                tbPage3Blk2.Foreground = SystemColors.HighlightTextBrush;

                                grid4.Background = SystemColors.DesktopBrush;
                                rectMain41.Fill = SystemColors.HighlightBrush;

                                tbMain13.Foreground = SystemColors.WindowTextBrush;
                                tbMain14.Foreground = SystemColors.WindowTextBrush;
                                tbMain15.Foreground = SystemColors.WindowTextBrush;
                                tbPage4Blk1.Foreground = SystemColors.GrayTextBrush;
                                tbPage4Blk2.Foreground = SystemColors.HighlightTextBrush;

                                tbConnected.Foreground = SystemColors.WindowTextBrush;
                                tbConnected2.Foreground = SystemColors.WindowTextBrush;
                                tbAllDevices.Foreground = SystemColors.WindowTextBrush;
                                tbAllDevices2.Foreground = SystemColors.WindowTextBrush;
                                tbSoundMode.Foreground = SystemColors.WindowTextBrush;

                                lvEndpoints.Background = SystemColors.DesktopBrush;
                            }
                            else
                            {
                                tbHpAudio.Foreground = new SolidColorBrush(Colors.White);
                                tbHpTitle.Foreground = new SolidColorBrush(Colors.White);
                                rectMain11.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF434346"));
                                rectMain12.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF434346"));
                                rectMain13.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF434346"));
                                rectMain14.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF434346"));

                                bdrAdd.Background = new SolidColorBrush(Colors.Black);
                                bdrMain.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF141619"));

                                if (tbTitle != null)
                                    tbTitle.Foreground = new SolidColorBrush(Colors.White);
                                grid1.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF242527"));
                                tbMain1.Foreground = new SolidColorBrush(Colors.White);
                                tbMain2.Foreground = new SolidColorBrush(Colors.White);
                                tbMain3.Foreground = new SolidColorBrush(Colors.White);
                                tbMain4.Foreground = new SolidColorBrush(Colors.White);
                                tbMain5.Foreground = new SolidColorBrush(Colors.White);
                                tbFollower.Foreground = new SolidColorBrush(Colors.White);

                                tbPage1Blk1.Foreground = new SolidColorBrush(Colors.White);
                                tbPage1Blk3.Foreground = new SolidColorBrush(Colors.White);
                                tbMain6.Foreground = new SolidColorBrush(Colors.White);
                                tbFollowerDesc.Foreground = new SolidColorBrush(Colors.White);
                                grid2.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF242527"));
                                rectMain21.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFEAEEEF"));

                                tbMain7.Foreground = new SolidColorBrush(Colors.Gray);
                                tbMain8.Foreground = new SolidColorBrush(Colors.DarkGray);
                                tbMain9.Foreground = new SolidColorBrush(Colors.DarkGray);
                                tbMain91.Foreground = new SolidColorBrush(Colors.DarkGray);
                                tbPage2Blk1.Foreground = new SolidColorBrush(Colors.White);
                                tbPage2Blk2.Foreground = new SolidColorBrush(Colors.Gray);
                                tbPage2Blk3.Foreground = new SolidColorBrush(Colors.Gray);
                                tbPage2Blk4.Foreground = new SolidColorBrush(Colors.Black);

                                grid3.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF242527"));
                                rectMain31.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFEAEEEF"));

                                tbMain10.Foreground = new SolidColorBrush(Colors.Gray);
                                tbMain11.Foreground = new SolidColorBrush(Colors.Gray);
                                tbMain12.Foreground = new SolidColorBrush(Colors.Gray);
                                tbPage3Blk1.Foreground = new SolidColorBrush(Colors.White);
                                tbPage3Blk2.Foreground = new SolidColorBrush(Colors.Black);

                                grid4.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF242527"));
                                rectMain41.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFEAEEEF"));

                                tbMain13.Foreground = new SolidColorBrush(Colors.Gray);
                                tbMain14.Foreground = new SolidColorBrush(Colors.Gray);
                                tbMain15.Foreground = new SolidColorBrush(Colors.Gray);
                                tbPage4Blk1.Foreground = new SolidColorBrush(Colors.White);
                                tbPage4Blk2.Foreground = new SolidColorBrush(Colors.Black);

                                tbConnected.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFA7ABB2"));
                                tbConnected2.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFA7ABB2"));
                                tbAllDevices.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFA7ABB2"));
                                tbAllDevices2.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFA7ABB2"));
                                tbSoundMode.Foreground = new SolidColorBrush(Colors.LightGray);

                                lvEndpoints.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF141619"));
                            }

                            AudioMediator.Instance.NotifyColleagues(Messages.ResetButtonImage, null);
                        }));

                    }));
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Only Resume is handled: after 0.5 s the endpoint list is rebuilt through Instance.
        /// </summary>
        void SystemEvents_PowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            switch (e.Mode)
            {
                case PowerModes.Resume:

                    Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(delegate
                    {
                        System.Threading.Thread.Sleep(500);
                        MainWindow.Instance.ResetEndpointList();
                        FlowLog.Log("FlowTray.Notifications.SystemEvents_PowerModeChanged", Severity.Info, "Refresh device list on sleep resume");
                    }));

                    break;
                default:
                    break;
            }
        }
        #endregion

    }
}
