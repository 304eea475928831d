/*
 * Reads the scheduler's settings from the local machine registry on every property access, so a
 * changed value applies at the next read. Each read opens the key, fetches one value and closes
 * the key again. A missing key or value gives null for strings and the given default for numbers.
 * Values are converted with the invariant culture.
 */
using System;
using System.Globalization;
using Galtarix.Server.Scheduler.Interface;
using Microsoft.Win32;

namespace Galtarix.Mailroom.Application
{
    /// <summary>
    /// The scheduler's settings: the values under HKEY_LOCAL_MACHINE\SOFTWARE\Galtarix\ServerScheduler,
    /// named as the properties without "RegistryKey" and read at every access. A missing value
    /// gives null for paths and 0 for limits.
    /// </summary>
    public class Configuration
    {
        public const string RegistryKeyPath = @"SOFTWARE\Galtarix\ServerScheduler";

        /// <summary>
        /// Holds no state of its own, so every value still comes from the registry at each access.
        /// </summary>
        public static readonly Configuration Instance = new Configuration();

        public bool RegistryKeyAutoStartBatchProcessing { get { return ReadInt("AutoStartBatchProcessing", 0) != 0; } }
        public string RegistryKeyLoadBalancerWakeUpTimeSpan { get { return ReadString("LoadBalancerWakeUpTimeSpan"); } }
        public string RegistryKeyExtractionProcessFilePath { get { return ReadString("ExtractionProcessFilePath"); } }
        public string RegistryKeyMailroomProcessFilePath { get { return ReadString("MailroomProcessFilePath"); } }
        public int RegistryKeyMinBatches { get { return ReadInt("MinBatches", 0); } }
        public int RegistryKeyMaxBatches { get { return ReadInt("MaxBatches", 0); } }
        public int RegistryKeyMailroomProcessRestartCounter { get { return ReadInt("MailroomProcessRestartCounter", 0); } }
        public int RegistryKeyMailroomProcessRetryOnError { get { return ReadInt("MailroomProcessRetryOnError", 0); } }
        /// <summary>
        /// The integer is cast unchecked: a number with no matching BatchMode member still becomes
        /// a BatchMode of that value.
        /// </summary>
        public BatchMode RegistryKeyBatchMode { get { return (BatchMode)ReadInt("BatchMode", 0); } }
        public int RegistryKeyMaxUsedCores { get { return ReadInt("MaxUsedCores", 0); } }
        public int RegistryKeyMaxMemoryUsageInMb { get { return ReadInt("MaxMemoryUsageInMb", 0); } }
        /// <summary>Minutes that one task may take in an extraction process.</summary>
        public int RegistryKeyExtractionProcessTimeout { get { return ReadInt("ExtractionProcessTimeout", 10); } }
        public int RegistryKeyExtractionProcessRestartCounter { get { return ReadInt("ExtractionProcessRestartCounter", 0); } }
        public int RegistryKeyExtractionProcessRetryOnError { get { return ReadInt("ExtractionProcessRetryOnError", 0); } }
        public int RegistryKeyMaxPartitions { get { return ReadInt("MaxPartitions", 0); } }

        private static object Read(string name)
        {
            // The key is disposed after each read, so nothing stays open between property
            // accesses.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(RegistryKeyPath))
            {
                return key == null ? null : key.GetValue(name);
            }
        }

        private static string ReadString(string name)
        {
            object value = Read(name);
            return value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static int ReadInt(string name, int defaultValue)
        {
            object value = Read(name);
            // The default applies only to a missing value. Convert.ToInt32 throws for a stored
            // string such as "abc" or for a number outside the int range.
            return value == null ? defaultValue : Convert.ToInt32(value, CultureInfo.InvariantCulture);
        }
    }
}
