using Newtonsoft.Json;
using System;
using System.IO;

namespace KVM.Protocol
{
    /// <summary>
    /// The switching manager's settings: settings.json in the settings folder.
    /// </summary>
    public class GlobalSettings
    {
        public const string FileName = "settings.json";

        /// <summary>
        /// This is the folder until Load is given another; Load keeps it when passed null.
        /// </summary>
        private static string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "KVM-SwitchingManager");

        /// <summary>
        /// Holds defaults until Load replaces it; Save always writes this instance.
        /// </summary>
        public static GlobalSettings Current { get; private set; } = new GlobalSettings();

        /// <summary>
        /// Network interface id (its name on Linux); empty: loopback.
        /// </summary>
        public string NetworkInterfaceName { get; set; } = string.Empty;
        /// <summary>
        /// Status answers from unknown extenders create them. With the defaults below, the 15 s TTL
        /// spans three 5 s broadcast intervals.
        /// </summary>
        public bool ExtenderAutoAdd { get; set; } = true;
        /// <summary>
        /// Seconds between two status broadcasts.
        /// </summary>
        public int ExtenderTTLTimerIntervall { get; set; } = 5;
        /// <summary>
        /// Seconds without an answer before an extender is inactive.
        /// </summary>
        public int ExtenderTTL { get; set; } = 15;
        public bool RestoreLastConnection { get; set; }
        public bool EnableUSBHIDSharing { get; set; }
        public bool EnableUSB2Sharing { get; set; }
        /// <summary>
        /// Only a new file gets the running assembly's version. A loaded file's value replaces it,
        /// and Load saves that value back.
        /// </summary>
        public string ProtocolBuildVersion { get; set; } = typeof(GlobalSettings).Assembly.GetName().Version.ToString();
        public string FailoverPeer { get; set; } = string.Empty;
        public string MultiCastGroupStartAddress { get; set; } = "239.1.0.1";
        public string MultiCastGroupEndAddress { get; set; } = "239.1.255.254";
        public string MgsMultiCastGroupStartAddress { get; set; } = "239.2.0.1";
        public string MgsMultiCastGroupEndAddress { get; set; } = "239.2.255.254";
        public bool UserSystemEnabled { get; set; }
        public int LoginTTL { get; set; } = 60;
        public string ActiveDirectoryDomain { get; set; } = string.Empty;
        public string FallbackScenarioName { get; set; } = string.Empty;
        public bool DhcpOnly { get; set; }
        public bool EnableUsb2Mode { get; set; }
        public int BackupTimeHour { get; set; } = 2;
        public int BackupTimeMinute { get; set; }
        public int MaxBackupFileCountDatabase { get; set; } = 10;
        public int MaxBackupFileCountSettings { get; set; } = 10;
        /// <summary>
        /// Forwards raw requests and responses; most routes answer 409 while it is on.
        /// </summary>
        public bool APIAdvancedMode { get; set; }

        /// <summary>
        /// Uses the given settings folder (created when missing) and loads its settings file.
        /// </summary>
        public static void Load(string settingsFolder)
        {
            // Null keeps the current folder; the full path keeps later file paths independent of
            // the working directory.
            folder = Path.GetFullPath(settingsFolder ?? folder);
            Directory.CreateDirectory(folder);
            string file = GetSettingsFilePath(FileName);
            // A missing file gives defaults.
            Current = File.Exists(file) ? JsonConvert.DeserializeObject<GlobalSettings>(File.ReadAllText(file)) : new GlobalSettings();
            // Writes the file back, so it exists afterwards and holds every property, including
            // ones added since it was last written.
            Save();
        }

        public static void Save()
        {
            File.WriteAllText(GetSettingsFilePath(FileName), JsonConvert.SerializeObject(Current, Formatting.Indented));
        }

        /// <summary>
        /// The settings folder, with a trailing separator.
        /// </summary>
        public static string GetSettingsFilePath()
        {
            return GetSettingsFilePath(string.Empty);
        }

        public static string GetSettingsFilePath(string file)
        {
            // This is plain concatenation: an empty name gives the folder with a trailing
            // separator.
            return folder + Path.DirectorySeparatorChar + file;
        }
    }
}
