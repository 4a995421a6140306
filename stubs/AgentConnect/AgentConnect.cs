// Stand-in for the agent's client library. The real library talks to a Windows service that
// drives the computer's firmware; neither can be had here. This one keeps the settings in memory
// for the process and reads wake cycles and the last error from agent-history.txt beside the
// program (format in the README).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace iSCT
{
    [Flags]
    public enum FeatureAvailability
    {
        E_ISCT_FEATURE_AVAILABLE_PW = 1,
        E_ISCT_FEATURE_AVAILABLE_RW = 2
    }

    [Flags]
    public enum FeatureCapability
    {
        E_ISCT_FEATURE_CAPABLE_PW = 1,
        E_ISCT_FEATURE_CAPABLE_RW = 2
    }

    public enum E_ISCT_WAKE_REASON
    {
        E_ISCT_WAKE_UNKNOWN = 0,
        E_ISCT_WAKE_USER = 1,
        /// <summary>The agent's timer wake for the periodic update.</summary>
        E_ISCT_WAKE_TIMER = 2,
        /// <summary>The agent's network wake for remote wake.</summary>
        E_ISCT_WAKE_NETWORK = 3
    }

    public class ISCT_CYCLE_DATA_CLR
    {
        public uint WakeReason;
        /// <summary>Seconds since 1970.</summary>
        public uint WakeTimeStamp;
        /// <summary>Seconds.</summary>
        public uint WakeDuration;
        public int OutlookEmailReceived;
        public int IMAPPacketReceived;
        public int POP3PacketReceived;
        public int MediaTrafficDetected;
    }

    public class ISCT_ERROR_DATA_CLR
    {
        public uint ErrorCode;
        /// <summary>Seconds since 1970.</summary>
        public uint ErrorTimeStamp;
    }

    public static class AgentConnect
    {
        private const uint Success = 0;
        private const uint Failure = uint.MaxValue;

        private static uint enableState;
        private static uint daytimeSleepDuration;
        private static uint dawnMinutes;
        private static uint duskMinutes;
        private static uint remoteWakeState;
        private static uint checkUpdateState;
        private static uint enterpriseMode;
        private static uint platformRemoteWakeOnS4;
        private static uint biosOrDiskPasswordState;

        /// <summary>The cycles read by isctGetLastCycle, oldest first.</summary>
        private static List<string[]> cycles = new List<string[]>();
        /// <summary>Index in cycles of the one isctGetPreviousCycle fills next.</summary>
        private static int previousCycle = -1;

        static AgentConnect()
        {
            isctRestoreDefaults();
        }

        public static uint isctConnect()
        {
            return Success;
        }

        public static uint isctRestoreDefaults()
        {
            enableState = 1;
            daytimeSleepDuration = 900;
            dawnMinutes = 360;
            duskMinutes = 1320;
            remoteWakeState = 0;
            checkUpdateState = 1;
            enterpriseMode = 0;
            platformRemoteWakeOnS4 = 1;
            biosOrDiskPasswordState = 0;
            return Success;
        }

        public static uint isctGetEnableState()
        {
            return enableState;
        }

        public static uint isctEnable()
        {
            enableState = 1;
            return Success;
        }

        public static uint isctDisable()
        {
            enableState = 0;
            return Success;
        }

        public static uint isctGetDaytimeSleepDuration()
        {
            return daytimeSleepDuration;
        }

        public static uint isctSetDaytimeSleepDuration(uint seconds)
        {
            daytimeSleepDuration = seconds;
            return Success;
        }

        public static uint isctGetDawnMinutes()
        {
            return dawnMinutes;
        }

        public static uint isctSetDawnMinutes(uint minutes)
        {
            dawnMinutes = minutes;
            return Success;
        }

        public static uint isctGetDuskMinutes()
        {
            return duskMinutes;
        }

        public static uint isctSetDuskMinutes(uint minutes)
        {
            duskMinutes = minutes;
            return Success;
        }

        public static uint isctGetEnterpriseMode()
        {
            return enterpriseMode;
        }

        public static uint isctGetRemoteWakeState()
        {
            return remoteWakeState;
        }

        public static uint isctEnableRemoteWake()
        {
            remoteWakeState = 1;
            return Success;
        }

        public static uint isctDisableRemoteWake()
        {
            remoteWakeState = 0;
            return Success;
        }

        public static uint isctGetPlatformRemoteWakeOnS4Capability()
        {
            return platformRemoteWakeOnS4;
        }

        public static uint isctGetBiosOrDiskPasswordState()
        {
            return biosOrDiskPasswordState;
        }

        public static uint isctSetBiosOrDiskPasswordState(uint state)
        {
            biosOrDiskPasswordState = state;
            return Success;
        }

        public static uint isctGetCheckUpdateState()
        {
            return checkUpdateState;
        }

        public static FeatureAvailability GetFeatureAvailability()
        {
            return FeatureAvailability.E_ISCT_FEATURE_AVAILABLE_PW | FeatureAvailability.E_ISCT_FEATURE_AVAILABLE_RW;
        }

        public static FeatureCapability GetFeatureCapability()
        {
            return FeatureCapability.E_ISCT_FEATURE_CAPABLE_PW | FeatureCapability.E_ISCT_FEATURE_CAPABLE_RW;
        }

        /// <summary>
        /// Reads the history file again and fills the newest cycle; later calls to
        /// isctGetPreviousCycle walk back from it.
        /// </summary>
        public static uint isctGetLastCycle(ISCT_CYCLE_DATA_CLR cycleData)
        {
            cycles = ReadHistory("cycle", 8);
            previousCycle = cycles.Count - 1;
            return isctGetPreviousCycle(cycleData);
        }

        public static uint isctGetPreviousCycle(ISCT_CYCLE_DATA_CLR cycleData)
        {
            if (previousCycle < 0)
            {
                return Failure;
            }
            string[] fields = cycles[previousCycle];
            previousCycle = previousCycle - 1;
            cycleData.WakeTimeStamp = uint.Parse(fields[1], CultureInfo.InvariantCulture);
            cycleData.WakeDuration = uint.Parse(fields[2], CultureInfo.InvariantCulture);
            cycleData.WakeReason = uint.Parse(fields[3], CultureInfo.InvariantCulture);
            cycleData.OutlookEmailReceived = int.Parse(fields[4], CultureInfo.InvariantCulture);
            cycleData.IMAPPacketReceived = int.Parse(fields[5], CultureInfo.InvariantCulture);
            cycleData.POP3PacketReceived = int.Parse(fields[6], CultureInfo.InvariantCulture);
            cycleData.MediaTrafficDetected = int.Parse(fields[7], CultureInfo.InvariantCulture);
            return Success;
        }

        /// <summary>
        /// Fills the newest error line of the history file.
        /// </summary>
        public static uint isctGetLastError(ISCT_ERROR_DATA_CLR errorData)
        {
            List<string[]> errors = ReadHistory("error", 3);
            if (errors.Count == 0)
            {
                return Failure;
            }
            string[] fields = errors[errors.Count - 1];
            errorData.ErrorCode = uint.Parse(fields[1], CultureInfo.InvariantCulture);
            errorData.ErrorTimeStamp = uint.Parse(fields[2], CultureInfo.InvariantCulture);
            return Success;
        }

        /// <summary>
        /// The lines of agent-history.txt that start with the kind and hold the given number of
        /// fields, split on white space, in file order. No file gives none.
        /// </summary>
        private static List<string[]> ReadHistory(string kind, int fieldCount)
        {
            List<string[]> lines = new List<string[]>();
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "agent-history.txt");
            if (!File.Exists(path))
            {
                return lines;
            }
            foreach (string line in File.ReadAllLines(path))
            {
                string[] fields = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length == fieldCount && fields[0] == kind)
                {
                    lines.Add(fields);
                }
            }
            return lines;
        }
    }
}
