/*
 * Presents and edits the settings of a background agent reached through AgentConnect, and
 * summarizes its most recent wake cycle and last error. The constructor reads every setting into
 * the uint fields, picks a culture folder, builds the hour lists and pushes the values into the
 * controls, and only then sets pastInitialization, so the change handlers that fire during setup
 * do not write back. After that, checkbox, slider and combo box handlers send each change to the
 * agent at once, and ShowEnDisabled recomputes which controls are usable from the enable state,
 * feature flags, connection and command line. Dashboard text is filled at start and again on each
 * power resume, and a named system event can be watched to raise an error notice through shared
 * App flags.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Windows;
using System.Windows.Markup;
using System.ComponentModel;
using System.Threading;
using System.Globalization;
using System.Security.Permissions;
using iSCT;
using ISCTControl;
using System.Windows.Controls; // for ComboboxItem
using System.Windows.Input;
using Microsoft.Win32;
using System.ServiceProcess;
using System.Net.NetworkInformation;
using System.Windows.Controls.Primitives;

namespace iSCTControl
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public sealed partial class Window1 : Window
    {

        /// <summary>
        /// Name of the localized folder under the startup path; it starts as the UI culture tag and
        /// is narrowed in the constructor, then used to locate help files and to choose
        /// right-to-left message boxes for "ar" and "he".
        /// </summary>
        private string cultureFolder;
        /// <summary>
        /// Mirrors of agent settings as last read; uint.MaxValue from any getter marks a failed
        /// read (see GetCurrentISCTSettings). Only the value 1 counts as checked for the enable and
        /// remote wake states.
        /// </summary>
        private uint nISCTState;
        private uint nSleepDuration;
        /// <summary>
        /// Dawn and dusk are in minutes; the combo boxes show them as whole hours, with index =
        /// minutes / 60.
        /// </summary>
        private uint nDawn;
        private uint nDusk;
        private uint nEnterprise;
        private uint nRemoteWake;
        /// <summary>
        /// Feature flags, 0 by default and set to 1 in the constructor when the matching bit is
        /// present; "available" decides whether a checkbox is shown at all, "capable" whether it
        /// can be used.
        /// </summary>
        private uint availablePW, capablePW;
        private uint availableRW, capableRW;
        private uint nPlatformS4;
        private uint nPasswordState;
        private uint nCheckUpdateState;
        /// <summary>
        /// Stays false until the constructor has finished, even if setup threw, and slider1_worker
        /// writes to the agent only once it is true.
        /// </summary>
        private bool pastInitialization;
        /// <summary>
        /// True between DragStarted and DragCompleted, so ValueChanged during a drag sends nothing
        /// and the final value is sent once on release.
        /// </summary>
        private bool dragStarted;
        /// <summary>
        /// Each flag swallows the first SelectionChanged of its combo box, which comes from the
        /// constructor setting the initial index; after that every selection change is written to
        /// the agent.
        /// </summary>
        private bool duskInitialized;
        private bool dawnInitialized;

        /// <summary>
        /// Static, so one timer instance is shared by every Window1; SystemIdle priority means its
        /// ticks run only when the dispatcher has no more urgent work.
        /// </summary>
        public static System.Windows.Threading.DispatcherTimer _monitor = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.SystemIdle);
        /// <summary>
        /// Once started, its tick toggles App._flasherState every second, as set up in
        /// MonitorErrorEvents.
        /// </summary>
        public static System.Windows.Threading.DispatcherTimer _flasher = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.SystemIdle);
        /// <summary>
        /// Shared with the error notifier; notifyUserErrorSignaled clears it when a new error
        /// string is found.
        /// </summary>
        public static bool _alreadyFlashing = false;

        /// <summary>
        /// Reads all nine values before checking any, so the fields are overwritten even when it
        /// returns false; false means at least one getter returned uint.MaxValue. Callers treat
        /// false as an unreachable agent.
        /// </summary>
        bool GetCurrentISCTSettings()
        {
            nISCTState = AgentConnect.isctGetEnableState();
            nSleepDuration = AgentConnect.isctGetDaytimeSleepDuration();
            nDawn = AgentConnect.isctGetDawnMinutes();
            nDusk = AgentConnect.isctGetDuskMinutes();
            nEnterprise = AgentConnect.isctGetEnterpriseMode();
            nRemoteWake = AgentConnect.isctGetRemoteWakeState();
            nPlatformS4 = AgentConnect.isctGetPlatformRemoteWakeOnS4Capability();
            nPasswordState = AgentConnect.isctGetBiosOrDiskPasswordState();
            nCheckUpdateState = AgentConnect.isctGetCheckUpdateState();

            // Any single failed read fails the whole refresh, and which one failed is not
            // reported.
            if (uint.MaxValue == nISCTState)
            {
                return false;
            }
            if (uint.MaxValue == nSleepDuration)
            {
                return false;
            }
            if (uint.MaxValue == nDawn)
            {
                return false;
            }
            if (uint.MaxValue == nDusk)
            {
                return false;
            }
            if (uint.MaxValue == nEnterprise)
            {
                return false;
            }
            if (uint.MaxValue == nRemoteWake)
            {
                return false;
            }
            if (uint.MaxValue == nPlatformS4)
            {
                return false;
            }
            if (uint.MaxValue == nPasswordState)
            {
                return false;
            }
            if (uint.MaxValue == nCheckUpdateState)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Called when [closing].
        /// </summary>
        /// <param name="e">The arguments of the event.</param>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Only in this mode is a return address opened on closing; the close itself is never
            // cancelled here.
            if (App.IsDZMode)
            {
                // The launch runs on its own thread, so closing does not wait on it, and any
                // failure to start it is swallowed.
                Thread closeWindowThread = new Thread(new ThreadStart(delegate()
                {
                    try
                    {
                        System.Diagnostics.Process.Start(App.DZReturnURI);

                    }
                    catch { /* Do nothing */ }
                }));
                closeWindowThread.Start();
            }
        }

        /// <summary>
        /// Text placed after the duration number in UpdateMinutes; a single space, except for
        /// Korean, where the constructor empties it.
        /// </summary>
        string localeSpace = " ";
        /// <summary>
        /// Placeholder values; the constructor replaces both with the EnableButtonTop and
        /// DisableButtonTop resources.
        /// </summary>
        string EnableButtonTop = "unInitEnable";
        string DisableButtonTop = "unInitDisable";

        [EnvironmentPermission(SecurityAction.LinkDemand, Unrestricted = true)]
        public Window1()
        {
            // The window language follows the UI culture, and its tag (for example "fr-CA") is the
            // first candidate for cultureFolder.
            this.Language = XmlLanguage.GetLanguage(System.Globalization.CultureInfo.CurrentUICulture.IetfLanguageTag);
            cultureFolder = this.Language.ToString();

            try
            {
                // Refreshes the dashboard after the machine resumes; other power modes are
                // ignored. The body follows PopulateDashboardSummary, except that it has no early
                // returns and no "*" fallback, and any exception ends in a message box.
                Microsoft.Win32.PowerModeChangedEventHandler powerChangeEventHandler = new Microsoft.Win32.PowerModeChangedEventHandler((s, e) =>
                {
                    try
                    {

                        if (PowerModes.Resume == e.Mode)
                        {
                            InvalidateVisual();

                            // Waits one second before querying the agent, blocking the thread that
                            // raised the event.
                            System.Threading.Thread.Sleep(1000);

                            uint BIOSReturnCode = 0;
                            DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, 0);
                            DateTime wakeTime = Epoch;
                            ISCT_CYCLE_DATA_CLR currentWakeSummary = new ISCT_CYCLE_DATA_CLR();
                            // A zero return code means the cycle data was read.
                            BIOSReturnCode = AgentConnect.isctGetLastCycle(currentWakeSummary);
                            if (BIOSReturnCode == 0)
                            {
                                // Walks back from the newest cycle past any whose reason is
                                // unknown or user, so the summary shows the last wake with another
                                // reason. If the history runs out, the loop ends on a nonzero code
                                // and the object holds whatever the last call left in it.
                                while ((BIOSReturnCode == 0) && ((currentWakeSummary.WakeReason == (uint)E_ISCT_WAKE_REASON.E_ISCT_WAKE_UNKNOWN) || (currentWakeSummary.WakeReason == (uint)E_ISCT_WAKE_REASON.E_ISCT_WAKE_USER)))
                                {
                                    BIOSReturnCode = AgentConnect.isctGetPreviousCycle(currentWakeSummary);
                                }
                                // The timestamp counts seconds after the Unix epoch; the epoch
                                // value has unspecified kind, so ToLocalTime treats it as UTC. For
                                // example 3600 becomes 01:00 UTC, shown in local time.
                                wakeTime = Epoch;
                                wakeTime = wakeTime.AddSeconds(currentWakeSummary.WakeTimeStamp);
                                wakeTime = wakeTime.ToLocalTime();

                                LastWakeSummary.Text = String.Format(this.FindResource("LastWakeSummaryFormat").ToString(), wakeTime.ToString("G", CultureInfo.CurrentCulture),
                                        currentWakeSummary.WakeDuration.ToString());

                                LastWakeReason.Text = App.isctGetNameStringOfWakeReason(currentWakeSummary.WakeReason);

                                // checked makes an overflowing total throw OverflowException,
                                // which the outer catch reports in a message box.
                                int emailCount = checked(currentWakeSummary.OutlookEmailReceived + currentWakeSummary.IMAPPacketReceived + currentWakeSummary.POP3PacketReceived);
                                // Media traffic and email count choose one of four messages: no
                                // media with 3 emails gives EmailUpdatedMessage, and zero of both
                                // gives NoUpdatesMessage.
                                if (0 < currentWakeSummary.MediaTrafficDetected && 0 < emailCount)
                                {
                                    LastWakeDataTransfer.Text = this.FindResource("MediaAndEmailUpdatedMessage").ToString();
                                }
                                else if (0 < currentWakeSummary.MediaTrafficDetected)
                                {
                                    LastWakeDataTransfer.Text = this.FindResource("MediaUpdatedMessage").ToString();
                                }
                                else if (0 < emailCount)
                                {
                                    LastWakeDataTransfer.Text = this.FindResource("EmailUpdatedMessage").ToString();
                                }
                                else
                                {
                                    LastWakeDataTransfer.Text = this.FindResource("NoUpdatesMessage").ToString();
                                }
                            }

                            // The error lookup is independent of the cycle lookup and runs even
                            // when no cycle could be read.
                            ISCT_ERROR_DATA_CLR errorData = new ISCT_ERROR_DATA_CLR();
                            BIOSReturnCode = AgentConnect.isctGetLastError(errorData);
                            if (BIOSReturnCode == 0)
                            {
                                // For error code 1017 the error is hidden, with both fields
                                // cleared, while a process with the name checked below is running;
                                // if none is running, or the process lookup throws, it is shown
                                // like any other error.
                                if (1017 == errorData.ErrorCode)
                                {
                                    try
                                    {
                                        Process[] outlookProc = Process.GetProcessesByName("Outlook");
                                        if (outlookProc.Length > 0)
                                        {
                                            warningTime.Text = string.Empty;
                                            statusMessage.Text = string.Empty;
                                        }
                                        else
                                        {
                                            wakeTime = Epoch;
                                            wakeTime = wakeTime.AddSeconds(errorData.ErrorTimeStamp);
                                            wakeTime = wakeTime.ToLocalTime();
                                            warningTime.Text = wakeTime.ToString("G", CultureInfo.CurrentCulture);
                                            statusMessage.Text = App.isctGetErrorStringByCode(errorData.ErrorCode);
                                        }
                                    }
                                    catch
                                    {
                                        wakeTime = Epoch;
                                        wakeTime = wakeTime.AddSeconds(errorData.ErrorTimeStamp);
                                        wakeTime = wakeTime.ToLocalTime();
                                        warningTime.Text = wakeTime.ToString("G", CultureInfo.CurrentCulture);
                                        statusMessage.Text = App.isctGetErrorStringByCode(errorData.ErrorCode);
                                    }
                                }
                                else
                                {
                                    wakeTime = Epoch;
                                    wakeTime = wakeTime.AddSeconds(errorData.ErrorTimeStamp);
                                    wakeTime = wakeTime.ToLocalTime();
                                    warningTime.Text = wakeTime.ToString("G", CultureInfo.CurrentCulture);
                                    statusMessage.Text = App.isctGetErrorStringByCode(errorData.ErrorCode);
                                }
                            }
                            else
                            {
                                // With no readable last error, the warning shows the
                                // application-level NotAvailableMessage and the status text is
                                // cleared.
                                warningTime.Text = (string)Application.Current.TryFindResource("NotAvailableMessage");
                                statusMessage.Text = string.Empty;
                            }
                            InvalidateVisual();
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Error in Dashboard Summarization " + ex.Message);
                    }
                });
                Microsoft.Win32.SystemEvents.PowerModeChanged += powerChangeEventHandler;

            }
            catch (Exception ex)
            {
                // A failure here only stops the resume refreshes; the rest of the constructor
                // still runs.
                MessageBox.Show("Error in Power Resume Monitor setup " + ex.Message);
                Console.WriteLine("Init Window_1: " + ex.Message);
            }
            

            try
            {
                // isctConnect returns 0 on success; the result goes into App._agentConnected,
                // which later decides whether the dashboard is populated and whether
                // ShowEnDisabled locks the settings tabs.
                if (0 == AgentConnect.isctConnect())
                {
                    App._agentConnected = true;
                }
                else
                {
                    App._agentConnected = false;
                }

                // If any setting could not be read, the enable state is forced to 0, so the window
                // starts in its disabled layout; the other fields keep whatever the getters
                // returned.
                if (!GetCurrentISCTSettings())
                {
                    nISCTState = 0;
                }

                // Each flag becomes 1 only when its bit is set in the mask; a zero mask leaves all
                // four at 0, which hides and disables both checkboxes below.
                FeatureAvailability eFeatureAvail = AgentConnect.GetFeatureAvailability();
                if (0 != (eFeatureAvail & FeatureAvailability.E_ISCT_FEATURE_AVAILABLE_PW))
                {
                    availablePW = 1;
                }

                FeatureCapability eFeatureCapable = AgentConnect.GetFeatureCapability();
                if (0 != (eFeatureCapable & FeatureCapability.E_ISCT_FEATURE_CAPABLE_PW))
                {
                    capablePW = 1;
                }

                eFeatureAvail = AgentConnect.GetFeatureAvailability();
                if (0 != (eFeatureAvail & FeatureAvailability.E_ISCT_FEATURE_AVAILABLE_RW))
                {
                    availableRW = 1;
                }

                eFeatureCapable = AgentConnect.GetFeatureCapability();
                if (0 != (eFeatureCapable & FeatureCapability.E_ISCT_FEATURE_CAPABLE_RW))
                {
                    capableRW = 1;
                }

                // Splitting "fr-CA" gives "fr" as component 0; a tag with no hyphen yields itself.
                string[] cultureComponents = cultureFolder.Split('-');

                // Korean drops the space after the duration number and always uses the
                // language-only folder "ko". The two Chinese tags are kept whole with their
                // region; any other tag falls back to its language part when no folder with the
                // full tag exists, so "de-AT" becomes "de".
                if (0 == string.Compare(cultureFolder, "ko-KR", StringComparison.OrdinalIgnoreCase))
                {
                    localeSpace = "";
                    cultureFolder = cultureComponents[0];
                }
                else if (0 == string.Compare(cultureFolder, "zh-CN", StringComparison.OrdinalIgnoreCase))
                {
                    cultureFolder = "zh-CN";
                }
                else if (0 == string.Compare(cultureFolder, "zh-TW", StringComparison.OrdinalIgnoreCase))
                {
                    cultureFolder = "zh-TW";
                }
                else if (Directory.Exists(System.Windows.Forms.Application.StartupPath + "\\" + cultureFolder) == false)
                {
                    cultureFolder = cultureComponents[0];
                }
                // Final fallback, which also applies to the Korean and Chinese choices: if the
                // chosen folder does not exist, "en" is used, so "de-AT" with neither "de-AT" nor
                // "de" present ends as "en".
                if (Directory.Exists(System.Windows.Forms.Application.StartupPath + "\\" + cultureFolder) == false)
                {
                    cultureFolder = "en";
                }

                // The controls declared in markup exist only after this call, so every control
                // access in the constructor comes after it.
                InitializeComponent();

                // Routes the standard Help command (F1 by default) to Help_Click.
                CommandBinding helpBinding = new CommandBinding(ApplicationCommands.Help);
                helpBinding.CanExecute += new CanExecuteRoutedEventHandler(CanHelpExecute);
                helpBinding.Executed += new ExecutedRoutedEventHandler(HelpExecuted);
                this.CommandBindings.Add(helpBinding);

                // FindResource throws for a missing key, which the surrounding catch turns into
                // the "Error in Init" message box, skipping the rest of setup.
                EnableButtonTop = FindResource("EnableButtonTop") as String;
                DisableButtonTop = FindResource("DisableButtonTop") as String;

                duskInitialized = false;
                dawnInitialized = false;
                comboBox1.Items.Clear();
                comboBox2.Items.Clear();
                // Fills both combo boxes with 24 hours, so item index i stands for hour i and maps
                // to i * 60 minutes in the agent; the fixed date only carries the hour, and "t"
                // formats it with the culture's short time pattern.
                for (int i = 0; i < 24; i++)
                {
                    ComboBoxItem comboBoxItem = new ComboBoxItem();
                    DateTime displayTime = new DateTime(2008, 3, 9, i, 0, 0, 0);
                    comboBoxItem.Content = String.Format(CultureInfo.CurrentCulture, "{0:t}", displayTime);
                    comboBox1.Items.Add(comboBoxItem);
                    comboBoxItem = new ComboBoxItem();
                    comboBoxItem.Content = String.Format(CultureInfo.CurrentCulture, "{0:t}", displayTime);
                    comboBox2.Items.Add(comboBoxItem);
                    duskInitialized = false;
                    dawnInitialized = false;
                }
                duskInitialized = false;
                dawnInitialized = false;

                // Both init flags are false here, so the SelectionChanged raised by each of these
                // assignments only sets its flag, and the agent keeps its minutes: a dawn of 390
                // minutes selects index 6 and stays 390.
                comboBox2.SelectedIndex = (int)(nDawn / 60);
                comboBox1.SelectedIndex = (int)(nDusk / 60);

                // This runs before pastInitialization is set, so the ValueChanged handler reaches
                // slider1_worker but writes nothing to the agent. The slider shows the agent value
                // divided by 60, so 930 shows as 15.5.
                slider1.Value = (nSleepDuration / 60.0);

                enableISCTCheckBox.IsChecked = (nISCTState == 1);
                enableRemoteWakeCheckBox.IsChecked = (nRemoteWake == 1);


                // Only states 0 and 1 choose a layout; any other value leaves the controls as the
                // markup defines them.
                if (nISCTState == 0)
                {
                    ShowEnDisabled(false);
                }
                else if (nISCTState == 1)
                {
                    ShowEnDisabled(true);
                }

                // Unavailable features are hidden and disabled, with Hidden keeping their layout
                // space; features that are available but not capable stay visible and are only
                // disabled.
                if (0 == availablePW)
                {
                    enableISCTCheckBox.Visibility = System.Windows.Visibility.Hidden;
                    ViewBoxEnableAlwaysUpdate.Visibility = System.Windows.Visibility.Hidden;
                    enableISCTCheckBox.IsEnabled = false;
                }

                if (0 == capablePW)
                {
                    enableISCTCheckBox.IsEnabled = false;
                }

                if (0 == availableRW)
                {
                    enableRemoteWakeCheckBox.Visibility = System.Windows.Visibility.Hidden;
                    enableRemoteWakeTextBlock.Visibility = System.Windows.Visibility.Hidden;
                    enableRemoteWakeCheckBox.IsEnabled = false;
                }

                if (0 == capableRW)
                {
                    enableRemoteWakeCheckBox.IsEnabled = false;
                }

                // The update menu item is removed from the layout when the agent's check-update
                // state is 0; the send-log item is always removed.
                if (nCheckUpdateState == 0)
                {
                    mainMenuUpdate.Visibility = System.Windows.Visibility.Collapsed;
                    mainMenuUpdate.IsEnabled = false;
                }
                mainMenuHTsendLog.Visibility = System.Windows.Visibility.Collapsed;
                mainMenuHTsendLog.IsEnabled = false;

                // Placeholder text for the dashboard, which PopulateDashboardSummary overwrites
                // when the agent is connected. TryFindResource gives null for a missing key
                // instead of throwing.
                LastWakeSummary.Text = (string)this.TryFindResource("NotAvailableMessage");
                LastWakeReason.Text = (string)this.TryFindResource("NotAvailableMessage");
                LastWakeDataTransfer.Text = (string)this.TryFindResource("NotAvailableMessage");
                warningTime.Text = (string)this.TryFindResource("NotAvailableMessage");
                this.FindResource("StatusMessageError_1").ToString();

                if (App._agentConnected == true)
                {
                    try
                    {
                        using (RegistryKey alwaysUpdatedLogKey = Registry.LocalMachine.OpenSubKey("Software\\Intel\\Intel Smart Connect Technology\\Always Updated\\Internal"))
                        {
                            if (alwaysUpdatedLogKey == null)
                            {
                                this.FindResource("StatusMessageError_2").ToString();
                            }
                            else
                            {
                                try
                                {
                                    String lastStatus = (String)alwaysUpdatedLogKey.GetValue("LastErrorString", (this.FindResource("StatusMessageError_3").ToString()));
                                }
                                catch { }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message);
                    }
                }
                else
                {
                    this.FindResource("ServerUnreachablePopUp").ToString();
                }
                if (App._agentConnected == true)
                {
                    PopulateDashboardSummary();
                }
                InvalidateVisual();
            }
            catch (Exception ex) 
            {
                MessageBox.Show("Error in Init " + ex.Message);
                Console.WriteLine("Init Window_1: " + ex.Message);
            }

            // Set after the try/catch, so it becomes true even when setup failed part way, and
            // from then on slider changes are written to the agent.
            pastInitialization = true;
        }

        static void SystemEvents_PowerModeChanged(object sender, Microsoft.Win32.PowerModeChangedEventArgs e)
        {
            MessageBox.Show(String.Format("The power mode changed. Mode={0}", e.Mode));
        }

        /// <summary>
        /// Sets up error notification: a one-second flasher tick toggles App._flasherState, and a
        /// one-shot thread-pool wait on a named, machine-wide manual-reset event calls
        /// notifyUserErrorSignaled when that event is signaled. Each call adds a Tick handler to
        /// the shared static timer, and the timer is not started here.
        /// </summary>
        private void MonitorErrorEvents()
        {
            _flasher.Interval = TimeSpan.FromMilliseconds(1000);
            _flasher.Tick += new EventHandler(delegate(object s, EventArgs a)
            {
                App._flasherState = !App._flasherState;
            });

            bool errorSignaled;
            // Opens the event if it exists or creates it unsignaled; errorSignaled receives
            // whether this call created it.
            App.waitHandle = new EventWaitHandle(false, EventResetMode.ManualReset, "Global\\ISCT_ERROR", out errorSignaled);
            // executeOnlyOnce is true with no timeout, so the callback runs once per registration
            // and must re-register itself to keep listening.
            ThreadPool.RegisterWaitForSingleObject(App.waitHandle,
                new WaitOrTimerCallback(notifyUserErrorSignaled), null, Timeout.Infinite, true);
        }

        /// <summary>
        /// Called on a pool thread by the wait; off the UI thread it re-posts itself to the
        /// dispatcher with the same arguments, so the registry read and the App flag changes happen
        /// on the UI thread.
        /// </summary>
        private void notifyUserErrorSignaled(Object state, bool timedOut)
        {
            if (this.Dispatcher.CheckAccess())
            {
                // The event is manual-reset, so it is cleared before re-registering; otherwise the
                // new wait would fire again at once and loop.
                App.waitHandle.Reset();

                // Check for error index on Wake History tab to trigger notifier if updates fail
                using (RegistryKey alwaysUpdatedLogKey = Registry.LocalMachine.OpenSubKey("Software\\Intel\\Intel Smart Connect Technology\\Always Updated\\Internal"))
                {
                    if (alwaysUpdatedLogKey != null)
                    {
                        String lastStatus = null;
                        try
                        {
                            lastStatus = (String)alwaysUpdatedLogKey.GetValue("LastErrorString");
                        }
                        catch { }

                        // A non-empty LastErrorString starts a notice: the error flag is raised
                        // and the flash state is reset, so flashing begins from off. A missing
                        // key, a missing value or a read that throws leaves the flags unchanged.
                        if (lastStatus != null && lastStatus.Length > 0)
                        {
                            App._errorNotifying = true;

                            Window1._alreadyFlashing = false;
                            App._flasherState = false;
                        }
                    }
                }

                // Re-registers for the next signal on every pass through the UI-thread branch,
                // whether or not an error string was found.
                ThreadPool.RegisterWaitForSingleObject(App.waitHandle, new WaitOrTimerCallback(notifyUserErrorSignaled), null, Timeout.Infinite, true);
            }
            else
            {
                this.Dispatcher.BeginInvoke(new Action<Object, bool>(notifyUserErrorSignaled), state, timedOut);
            }
        }

        private void MonitorAgentConnection()
        {
        }

        /// <summary>
        /// Scans every installed service and returns true only if one named exactly "iSCTAgent"
        /// (ordinal, case-sensitive comparison) is Running; a stopped or missing service gives
        /// false.
        /// </summary>
        private Boolean foundAgentRunning()
        {
            Boolean foundAgentRunning = false;
            ServiceController[] scServices = ServiceController.GetServices();
            foreach (ServiceController scTemp in scServices)
            {
                if (scTemp.ServiceName == "iSCTAgent" &&
                    ServiceControllerStatus.Running == scTemp.Status)
                {
                    foundAgentRunning = true;
                }
            }
            return foundAgentRunning;
        }

        /// <summary>
        /// Fills the last-wake summary, reason, data-transfer message, warning time and status from
        /// the agent, using the newest cycle whose reason is neither unknown nor user and the last
        /// recorded error. Any exception shows a message box and marks four of the fields with "*",
        /// leaving warningTime as it was.
        /// </summary>
        [EnvironmentPermission(SecurityAction.LinkDemand, Unrestricted = true)]
        private void PopulateDashboardSummary()
        {
            uint BIOSReturnCode = 0;
            DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, 0);
            DateTime wakeTime = Epoch;

            try
            {
                ISCT_CYCLE_DATA_CLR currentWakeSummary = new ISCT_CYCLE_DATA_CLR();
                BIOSReturnCode = AgentConnect.isctGetLastCycle(currentWakeSummary);

                if (BIOSReturnCode == 0)
                {
                    // The same backward walk as the resume handler: user and unknown wakes are
                    // skipped until a cycle with another reason is found or the agent returns a
                    // nonzero code.
                    while ((BIOSReturnCode == 0) && ((currentWakeSummary.WakeReason == (uint)E_ISCT_WAKE_REASON.E_ISCT_WAKE_UNKNOWN) || (currentWakeSummary.WakeReason == (uint)E_ISCT_WAKE_REASON.E_ISCT_WAKE_USER)))
                    {
                        BIOSReturnCode = AgentConnect.isctGetPreviousCycle(currentWakeSummary);
                    }
                    wakeTime = Epoch;
                    wakeTime = wakeTime.AddSeconds(currentWakeSummary.WakeTimeStamp);
                    wakeTime = wakeTime.ToLocalTime();

                    LastWakeSummary.Text = String.Format(this.FindResource("LastWakeSummaryFormat").ToString(), wakeTime.ToString("G", CultureInfo.CurrentCulture),
                            currentWakeSummary.WakeDuration.ToString());

                    LastWakeReason.Text = App.isctGetNameStringOfWakeReason(currentWakeSummary.WakeReason);

                    // An overflowing sum throws here and lands in the catch below, which replaces
                    // the fields with "*".
                    int emailCount = checked(currentWakeSummary.OutlookEmailReceived + currentWakeSummary.IMAPPacketReceived + currentWakeSummary.POP3PacketReceived);
                    if (0 < currentWakeSummary.MediaTrafficDetected && 0 < emailCount)
                    {
                        LastWakeDataTransfer.Text = this.FindResource("MediaAndEmailUpdatedMessage").ToString();
                    }
                    else if (0 < currentWakeSummary.MediaTrafficDetected)
                    {
                        LastWakeDataTransfer.Text = this.FindResource("MediaUpdatedMessage").ToString();
                    }
                    else if (0 < emailCount)
                    {
                        LastWakeDataTransfer.Text = this.FindResource("EmailUpdatedMessage").ToString();
                    }
                    else
                    {
                        LastWakeDataTransfer.Text = this.FindResource("NoUpdatesMessage").ToString();
                    }
                }

                ISCT_ERROR_DATA_CLR errorData = new ISCT_ERROR_DATA_CLR();
                BIOSReturnCode = AgentConnect.isctGetLastError(errorData);

                if (BIOSReturnCode == 0)
                {
                    // For error code 1017 every path returns, so the general error display after
                    // this block runs only for other codes.
                    if (1017 == errorData.ErrorCode)
                    {
                        try
                        {
                            Process[] outlookProc = Process.GetProcessesByName("Outlook");
                            if (outlookProc.Length > 0)
                            {
                                warningTime.Text = string.Empty;
                                statusMessage.Text = string.Empty;
                                // With a matching process running, the error is hidden by clearing
                                // both fields.
                                return;
                            }
                            else
                            {
                                wakeTime = Epoch;
                                wakeTime = wakeTime.AddSeconds(errorData.ErrorTimeStamp);
                                wakeTime = wakeTime.ToLocalTime();
                                warningTime.Text = wakeTime.ToString("G", CultureInfo.CurrentCulture);
                                statusMessage.Text = App.isctGetErrorStringByCode(errorData.ErrorCode);
                                return;
                            }
                        }
                        catch
                        {
                            wakeTime = Epoch;
                            wakeTime = wakeTime.AddSeconds(errorData.ErrorTimeStamp);
                            wakeTime = wakeTime.ToLocalTime();
                            warningTime.Text = wakeTime.ToString("G", CultureInfo.CurrentCulture);
                            statusMessage.Text = App.isctGetErrorStringByCode(errorData.ErrorCode);
                            return;
                        }
                    }
                    wakeTime = Epoch;
                    wakeTime = wakeTime.AddSeconds(errorData.ErrorTimeStamp);
                    wakeTime = wakeTime.ToLocalTime();
                    warningTime.Text = wakeTime.ToString("G", CultureInfo.CurrentCulture);
                    statusMessage.Text = App.isctGetErrorStringByCode(errorData.ErrorCode);
                }
                else
                {
                    warningTime.Text = (string)Application.Current.TryFindResource("NotAvailableMessage");
                    statusMessage.Text = string.Empty;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error in Dashboard Summarization " + ex.Message);
                LastWakeSummary.Text = "*";
                LastWakeReason.Text = "*";
                LastWakeDataTransfer.Text = "*";
                statusMessage.Text = "*";
            }
        }

        /// <summary>
        /// Sets the layout for the enabled (true) or disabled state. The slider and update message
        /// are shown only when enabled and capablePW is 1; button2 follows the requested state,
        /// while the text boxes and settings tab are also turned off when capablePW is 0. An
        /// unconnected agent or a first command-line argument of "-status" then disables the first
        /// two tabs and focuses the third, overriding the earlier tabItem2 setting.
        /// </summary>
        void ShowEnDisabled(bool isItEnabled)
        {
            if (isItEnabled)
            {
                if (1 == capablePW)
                {
                    slider1.IsEnabled = true;
                    WillUpdateMessagePart1.Visibility = System.Windows.Visibility.Visible;
                    WillUpdateMessagePart1a.Visibility = System.Windows.Visibility.Visible;
                    WillUpdateMessagePart1b.Visibility = System.Windows.Visibility.Visible;
                    // For a slider value of 15.5 this gives " 15.5 ", with the culture's decimal
                    // separator, or " 15.5" when localeSpace is empty.
                    UpdateMinutes.Text = ' ' + slider1.Value.ToString(CultureInfo.CurrentCulture) + localeSpace;
                    WillUpdateMessagePart2.Visibility = System.Windows.Visibility.Visible;
                }
                else
                {
                    slider1.IsEnabled = false;
                    WillUpdateMessagePart1.Visibility = System.Windows.Visibility.Collapsed;
                    WillUpdateMessagePart1a.Visibility = System.Windows.Visibility.Collapsed;
                    WillUpdateMessagePart1b.Visibility = System.Windows.Visibility.Collapsed;
                    UpdateMinutes.Text = FindResource("NotUpdatingMessage") as String;
                    WillUpdateMessagePart2.Visibility = System.Windows.Visibility.Collapsed;
                }
            }
            else
            {
                slider1.IsEnabled = false;
                WillUpdateMessagePart1.Visibility = System.Windows.Visibility.Collapsed;
                WillUpdateMessagePart1a.Visibility = System.Windows.Visibility.Collapsed;
                WillUpdateMessagePart1b.Visibility = System.Windows.Visibility.Collapsed;
                UpdateMinutes.Text = FindResource("NotUpdatingMessage") as String;
                WillUpdateMessagePart2.Visibility = System.Windows.Visibility.Collapsed;
            }

            // Taken before the capability override below, so with isItEnabled true and capablePW 0
            // the button stays enabled while the text boxes and tabItem2 are disabled.
            button2.IsEnabled = isItEnabled;

            if (0 == capablePW)
            {
                isItEnabled = false;
            }
            textBox1.IsEnabled = isItEnabled;
            textBox2.IsEnabled = isItEnabled;
            textBox5.IsEnabled = isItEnabled;

            tabItem2.IsEnabled = isItEnabled;

            if (!App._agentConnected)
            {
                tabItem1.IsEnabled = false;
                tabItem2.IsEnabled = false;
                tabItem3.Focus();
                eventHistoryButton.IsEnabled = false;
            }
            if (null != App._Args && 0 < App._Args.Length && App._Args[0] == "-status")
            {
                tabItem1.IsEnabled = false;
                tabItem2.IsEnabled = false;
                tabItem3.Focus();
            }
        }

        /// <summary>
        /// Reads the enable state first as a reachability probe: uint.MaxValue means the agent did
        /// not answer, and then nothing is written and the unreachable text and pop-up are shown.
        /// Otherwise the checkbox's new state is sent to the agent and the layout switched to
        /// match. Exceptions only go to the console.
        /// </summary>
        private void enableISCTCheckBox_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                nISCTState = AgentConnect.isctGetEnableState();
                if (uint.MaxValue != nISCTState)
                {
                    if (this.enableISCTCheckBox.IsChecked == true)
                    {
                        AgentConnect.isctEnable();
                        ShowEnDisabled(true);
                    }
                    else
                    {
                        AgentConnect.isctDisable();
                        ShowEnDisabled(false);
                    }
                }
                else
                {
                    ViewBoxEnableAlwaysUpdate.Text = this.FindResource("ServerUnreachableMessage") as String;
                    // Arabic and Hebrew folders get a right-aligned, right-to-left message box;
                    // other cultures get the plain one.
                    if (cultureFolder.Equals("ar", StringComparison.OrdinalIgnoreCase) || cultureFolder.Equals("he", StringComparison.OrdinalIgnoreCase))
                    {
                        MessageBox.Show(this.FindResource("ServerUnreachablePopUp") as String, "", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk, System.Windows.MessageBoxResult.None, MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
                    }
                    else
                    {
                        MessageBox.Show(this.FindResource("ServerUnreachablePopUp").ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }


        /// <summary>
        /// Runs the write while dragStarted is still true, so the ValueChanged raised when
        /// slider1_worker sets the read-back value is ignored; the flag is cleared only afterwards.
        /// </summary>
        private void slider1_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            Slider thisSlider = (Slider)sender;
            slider1_worker(thisSlider.Value);
            dragStarted = false;
        }

        private void slider1_DragStarted(object sender, DragStartedEventArgs e)
        {
            dragStarted = true;
        }

        /// <summary>
        /// Outside a drag, such as keyboard input, clicks on the track or changes from code, every
        /// value change is written at once.
        /// </summary>
        private void slider1_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (dragStarted == false)
            {
                slider1_worker(e.NewValue);
            }
        }

        /// <summary>
        /// Before pastInitialization is set this does nothing, so values pushed during construction
        /// are not sent.
        /// </summary>
        private void slider1_worker(double thumbValue)
        {
            if (pastInitialization == true)
            {
                try
                {
                    // The slider value times 60 is stored, rounded to uint: 12.5 gives 750,
                    // which reads back as 12.5. A negative or oversized value throws
                    // OverflowException, which is only logged to the console, and the agent is
                    // left unchanged.
                    nSleepDuration = checked((uint)Math.Round(60 * thumbValue));
                    // The agent's stored value is read back and shown, so the slider reflects what
                    // the agent holds. If that differs from the current value and no drag is
                    // active, setting Value raises ValueChanged and this method runs again with
                    // the read-back value.
                    AgentConnect.isctSetDaytimeSleepDuration(nSleepDuration);
                    nSleepDuration = AgentConnect.isctGetDaytimeSleepDuration();
                    slider1.Value = (nSleepDuration / 60.0);

                    WillUpdateMessagePart1.Visibility = System.Windows.Visibility.Visible;
                    WillUpdateMessagePart1a.Visibility = System.Windows.Visibility.Visible;
                    WillUpdateMessagePart1b.Visibility = System.Windows.Visibility.Visible;
                    UpdateMinutes.Text = ' ' + slider1.Value.ToString(CultureInfo.CurrentCulture) + localeSpace;
                    WillUpdateMessagePart2.Visibility = System.Windows.Visibility.Visible;
                }
                catch (Exception ex) { Console.WriteLine(ex.Message); }
            }
        }

        /// <summary>
        /// Asks the agent to restore defaults, where a zero return means success. On success the
        /// settings are read again and pushed into the controls; on failure the controls switch to
        /// the disabled layout and the method returns without a confirmation.
        /// </summary>
        private void button2_Click(object sender, RoutedEventArgs e)
        {
            bool ISCTenabled = false;
            uint BIOSReturnCode = 0;
            BIOSReturnCode = AgentConnect.isctRestoreDefaults();
            if (BIOSReturnCode == 0)
            {
                if (GetCurrentISCTSettings())
                {
                    enableISCTCheckBox.IsChecked = (nISCTState == 1);
                    // pastInitialization is already true, so slider1_worker also writes this
                    // duration back to the agent.
                    slider1_worker(nSleepDuration / 60.0);
                    // The init flags are set by now, so a changed index raises SelectionChanged
                    // and writes the hour-rounded minutes back: a default dawn of 390 minutes
                    // selects index 6 and, if that index changed, reaches the agent as 360. An
                    // unchanged index raises no event and sends nothing.
                    comboBox1.SelectedIndex = (int)(nDusk / 60);
                    comboBox2.SelectedIndex = (int)(nDawn / 60);

                }
                else
                {
                    ViewBoxEnableAlwaysUpdate.Text = this.FindResource("ServerUnreachableMessage") as String;
                    if (cultureFolder.Equals("ar", StringComparison.OrdinalIgnoreCase) || cultureFolder.Equals("he", StringComparison.OrdinalIgnoreCase))
                    {
                        MessageBox.Show(this.FindResource("ServerUnreachablePopUp") as String, "", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk, System.Windows.MessageBoxResult.None, MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
                    }
                    else
                    {
                        MessageBox.Show(this.FindResource("ServerUnreachablePopUp").ToString());
                    }
                }
                // Only state 1 counts as enabled, so an unreachable agent leaves it false. If the
                // restore failed, this stays false and the layout switches to disabled.
                ISCTenabled = (nISCTState == 1);
            }
            ShowEnDisabled(ISCTenabled);
            if (BIOSReturnCode != 0)
            {
                return;
            }
            // The confirmation box follows the window's flow direction, right-aligned with
            // right-to-left reading when the window is not left-to-right.
            if (this.FlowDirection == System.Windows.FlowDirection.LeftToRight)
            {
                MessageBox.Show(this.FindResource("ResetToDefaultMessage") as String, "", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk, System.Windows.MessageBoxResult.None, MessageBoxOptions.None);
            }
            else
            {
                MessageBox.Show(this.FindResource("ResetToDefaultMessage") as String, "", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk, System.Windows.MessageBoxResult.None, MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
            }
        }

        /// <summary>
        /// Opens the about box as a modal dialog.
        /// </summary>
        private void About_Click(object sender, RoutedEventArgs e)
        {
            AboutBox1 myWindow = new AboutBox1();
            myWindow.ShowDialog();
        }

        /// <summary>
        /// Help is always available, whatever the state or focus.
        /// </summary>
        private void CanHelpExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private void HelpExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            Help_Click(sender, e);
        }

        /// <summary>
        /// Opens the compiled help file from cultureFolder when that folder exists, otherwise
        /// reports the missing path and opens the English help; only the folder is checked, not the
        /// file inside it.
        /// </summary>
        private void Help_Click(object sender, RoutedEventArgs e)
        {
            if (Directory.Exists(System.Windows.Forms.Application.StartupPath + "\\" + cultureFolder))
                System.Windows.Forms.Help.ShowHelp(null, System.Windows.Forms.Application.StartupPath + "\\" + cultureFolder + "\\iSCTHelp.chm");
            else
            {
                MessageBox.Show("Error Help Topics cannot be located at " + System.Windows.Forms.Application.StartupPath + "\\" + cultureFolder, "", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk, System.Windows.MessageBoxResult.None, MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
                System.Windows.Forms.Help.ShowHelp(null, System.Windows.Forms.Application.StartupPath + "\\en\\iSCTHelp.chm");
            }
        }

        /// <summary>
        /// The first SelectionChanged, from the constructor, only sets the flag; later ones send
        /// index * 60 as the dusk minutes, so index 18 sends 1080. A cleared selection (index -1)
        /// makes the checked cast throw OverflowException.
        /// </summary>
        private void comboBox1_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (duskInitialized)
            {
                AgentConnect.isctSetDuskMinutes(checked((uint)(60 * comboBox1.SelectedIndex)));
            }
            else
                duskInitialized = true;
        }

        /// <summary>
        /// The same rule for dawn: index 6 sends 360.
        /// </summary>
        private void comboBox2_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (dawnInitialized)
            {
                AgentConnect.isctSetDawnMinutes(checked((uint)(60 * comboBox2.SelectedIndex)));
            }
            else
                dawnInitialized = true;
        }

        /// <summary>
        /// Without any network interface up, the local help is shown in place of the link target.
        /// Otherwise the link's NavigateUri is handed to the shell to open, and any failure to
        /// launch is ignored.
        /// </summary>
        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                Help_Click(sender, e);
                return;
            }
            System.Windows.Documents.Hyperlink Link = (System.Windows.Documents.Hyperlink)sender;
            String URI = Link.NavigateUri.ToString();
            try
            {
                Process.Start(URI);
            }
            catch { /* Do nothing */ }
        }

        /// <summary>
        /// Reads IsChecked rather than the event kind, so the same handler sends enable or disable
        /// according to the box's current state.
        /// </summary>
        private void enableRemoteWakeCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            if (enableRemoteWakeCheckBox.IsChecked == true)
            {
                AgentConnect.isctEnableRemoteWake();
            }
            else
            {
                AgentConnect.isctDisableRemoteWake();
            }
        }

        private void enableEnterpriseCheckBox_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Sends 1 for a checked box and 0 for unchecked or indeterminate (IsChecked null).
        /// </summary>
        private void checkBox3_Clicked(object sender, RoutedEventArgs e)
        {
            if (((CheckBox)sender).IsChecked == true)
            {
                AgentConnect.isctSetBiosOrDiskPasswordState(1);
            }
            else
            {
                AgentConnect.isctSetBiosOrDiskPasswordState(0);
            }
        }

        private void Wizard_Click(object sender, RoutedEventArgs e)
        {
        }

        private void Log_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Starts the troubleshooter from the application folder; a missing or failing executable
        /// is ignored.
        /// </summary>
        private void troubleShooterButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(System.Windows.Forms.Application.StartupPath + "\\iSCTtroubleShooter.exe");
            }
            catch { }
        }

        private void sendLogs_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// The same network check as Hyperlink_Click: offline, the local help opens; online, a
        /// fixed support page opens through the shell, with failures ignored.
        /// </summary>
        private void Support_Click(object sender, RoutedEventArgs e)
        {
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                Help_Click(sender, e);
                return;
            }
            try
            {
                Process.Start("http://www.support.example/p/en_US/support/highlights/sftwr-prod/smrt_cnct");
            }
            catch { }
        }

        /// <summary>
        /// Like Support_Click, but it opens a fixed download search page.
        /// </summary>
        private void Update_Click(object sender, RoutedEventArgs e)
        {
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                Help_Click(sender, e);
                return;
            }
            try
            {
                Process.Start("http://downloadcenter.example/SearchResult.aspx?lang=eng&ProductFamily=Software+Products&ProductLine=Software+Services&ProductProduct=Smart+Connect+Technology");
            }
            catch { }
        }

        /// <summary>
        /// Opens the wake history as a modal dialog; the call returns only when that dialog closes.
        /// </summary>
        private void wakeHistory_Click(object sender, RoutedEventArgs e)
        {
            WakeHistory dataLog = new WakeHistory();
            dataLog.ShowDialog();
        }

        /// <summary>
        /// Maximize and restore ask for a redraw; minimize does nothing.
        /// </summary>
        void Window_StateChanged(object sender, EventArgs e)
        {
            switch (this.WindowState)
            {
                case WindowState.Maximized:
                    InvalidateVisual();
                    break;
                case WindowState.Normal:
                    InvalidateVisual();
                    break;
                case WindowState.Minimized:
                    break;
            }
        }
    }
}
