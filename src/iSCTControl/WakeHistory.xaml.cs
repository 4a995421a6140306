/*
 * Fills the list with one line per wake cycle from the agent, starting at the last cycle and
 * stepping back through previous ones until a call returns nonzero; each line shows the local wake
 * time, duration and reason name.
 */
using System;
using System.Globalization;
using System.Windows;
using iSCT;
using ISCTControl;

namespace iSCTControl
{
    /// <summary>
    /// Lists every wake cycle the agent holds, newest first.
    /// </summary>
    public partial class WakeHistory : Window
    {
        public WakeHistory()
        {
            InitializeComponent();

            DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, 0);
            // One object is refilled by every call, so each line is built before the next call.
            ISCT_CYCLE_DATA_CLR cycle = new ISCT_CYCLE_DATA_CLR();
            uint BIOSReturnCode = AgentConnect.isctGetLastCycle(cycle);
            while (BIOSReturnCode == 0)
            {
                // ToLocalTime treats the unspecified-kind epoch as UTC; a stamp of 86400 gives
                // midnight UTC on 2 January 1970.
                DateTime wakeTime = Epoch.AddSeconds(cycle.WakeTimeStamp).ToLocalTime();
                wakeList.Items.Add(String.Format(this.FindResource("LastWakeSummaryFormat").ToString(), wakeTime.ToString("G", CultureInfo.CurrentCulture),
                        cycle.WakeDuration.ToString()) + " - " + App.isctGetNameStringOfWakeReason(cycle.WakeReason));
                BIOSReturnCode = AgentConnect.isctGetPreviousCycle(cycle);
            }
            if (wakeList.Items.Count == 0)
            {
                wakeList.Items.Add(this.FindResource("NotAvailableMessage"));
            }
        }
    }
}
