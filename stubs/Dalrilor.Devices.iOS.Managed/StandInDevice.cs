// Stand-in for an iOS device and usbmuxd, which are not rebuilt. The folder named by the environment
// variable DALRILOR_DEVICES holds one <udid>.json file per connected device; the services of the
// device library answer from that file and keep their state (apps, processes, mounted image, input,
// boot count, driver flag) in it, so one command sees what an earlier one did.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Dalrilor.Devices.iOS.Managed
{
    public class DeviceState
    {
        [JsonIgnore]
        public string Udid { get; set; }

        public int DeviceID { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        public ConnectionType ConnectionType { get; set; }

        public string DeviceName { get; set; }

        public string ProductVersion { get; set; }

        public string BuildVersion { get; set; }

        public string ProductType { get; set; }

        public string DeviceClass { get; set; }

        public string CpuArchitecture { get; set; } = "arm64";

        public int ScreenWidth { get; set; }

        public int ScreenHeight { get; set; }

        public bool SetupCompleted { get; set; }

        public List<DeviceApp> Apps { get; set; } = new List<DeviceApp>();

        public List<DeviceProcess> Processes { get; set; } = new List<DeviceProcess>();

        public string MountedImage { get; set; }

        public List<DeviceInput> Inputs { get; set; } = new List<DeviceInput>();

        public int BootCount { get; set; }

        public bool DriverInstalled { get; set; }

        public int NextProcessId { get; set; } = 1000;

        /// <summary>
        /// Gets the running WebDriverAgent runner, or null.
        /// </summary>
        [JsonIgnore]
        public DeviceProcess WebDriverAgentRunner => this.Processes.FirstOrDefault(p => IsWebDriverAgent(p.BundleIdentifier));

        /// <summary>
        /// A WebDriverAgent runner is a test runner whose bundle identifier contains WebDriverAgent.
        /// </summary>
        public static bool IsWebDriverAgent(string bundleIdentifier) => bundleIdentifier?.Contains("WebDriverAgent") == true;

        /// <summary>
        /// Only WebDriverAgent listens on the device: on port 8100, and 9100 for its MJPEG stream,
        /// while its runner runs.
        /// </summary>
        public bool IsListening(int port) => (port == 8100 || port == 9100) && this.WebDriverAgentRunner != null;

        /// <summary>
        /// Starts a process in place of any process of the same app, with the next process id.
        /// </summary>
        public DeviceProcess Start(DeviceProcess process)
        {
            this.Processes.RemoveAll(p => p.BundleIdentifier == process.BundleIdentifier);
            process.Pid = this.NextProcessId++;
            this.Processes.Add(process);
            return process;
        }
    }

    public class DeviceApp
    {
        public string BundleIdentifier { get; set; }

        public string BundleExecutable { get; set; }

        public string Path { get; set; }

        public string SDKBuild { get; set; }

        public Guid? TestPackageBuild { get; set; }

        public string ApplicationIdentifier { get; set; }

        public bool? GetTaskAllow { get; set; }

        public string SignedBy { get; set; }

        public List<string> PlugIns { get; set; } = new List<string>();
    }

    public class DeviceProcess
    {
        public int Pid { get; set; }

        public string BundleIdentifier { get; set; }

        public string Name { get; set; }

        public List<string> Arguments { get; set; } = new List<string>();

        public Dictionary<string, object> Environment { get; set; } = new Dictionary<string, object>();

        public Dictionary<string, object> Configuration { get; set; } = new Dictionary<string, object>();

        public bool Background { get; set; }

        public string SessionId { get; set; }
    }

    public class DeviceInput
    {
        public string Type { get; set; }

        public int X { get; set; }

        public int Y { get; set; }

        public string Text { get; set; }

        public DateTimeOffset Time { get; set; }
    }

    /// <summary>
    /// Reads and updates the device files of the DALRILOR_DEVICES folder.
    /// </summary>
    public static class StandInDevices
    {
        public const string FolderEnvironmentVariable = "DALRILOR_DEVICES";

        private static readonly object Sync = new object();

        public static string Folder => System.Environment.GetEnvironmentVariable(FolderEnvironmentVariable);

        public static bool IsRunning => !string.IsNullOrEmpty(Folder) && Directory.Exists(Folder);

        public static void EnsureRunning()
        {
            if (!IsRunning)
            {
                throw new MuxerException("Could not connect to usbmuxd: the DALRILOR_DEVICES folder is not set or does not exist.");
            }
        }

        public static IEnumerable<DeviceState> List()
        {
            EnsureRunning();
            return Directory.GetFiles(Folder, "*.json")
                .OrderBy(f => f, StringComparer.Ordinal)
                .Select(f => TryLoad(Path.GetFileNameWithoutExtension(f)))
                .Where(d => d != null)
                .ToList();
        }

        public static DeviceState TryLoad(string udid)
        {
            string path = GetPath(udid);
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    if (!File.Exists(path))
                    {
                        return null;
                    }

                    var state = JsonConvert.DeserializeObject<DeviceState>(File.ReadAllText(path)) ?? new DeviceState();
                    state.Udid = udid;
                    return state;
                }
                catch (Exception ex) when ((ex is IOException || ex is JsonException) && attempt < 20)
                {
                    // The file may be written by another process at this moment.
                    Thread.Sleep(25);
                }
            }
        }

        public static DeviceState Load(string udid)
        {
            EnsureRunning();
            return TryLoad(udid) ?? throw new MuxerException($"The device {udid} is not connected.");
        }

        /// <summary>
        /// Applies a change to the device's state under a lock file, so that processes do not lose
        /// each other's changes, and returns the updated state.
        /// </summary>
        public static DeviceState Update(string udid, Action<DeviceState> change)
        {
            EnsureRunning();
            lock (Sync)
            {
                using (AcquireLock(udid))
                {
                    DeviceState state = Load(udid);
                    change(state);
                    string path = GetPath(udid);
                    File.WriteAllText(path + ".tmp", JsonConvert.SerializeObject(state, Formatting.Indented));
                    File.Move(path + ".tmp", path, true);
                    return state;
                }
            }
        }

        private static string GetPath(string udid) => Path.Combine(Folder ?? string.Empty, udid + ".json");

        private static FileStream AcquireLock(string udid)
        {
            string lockPath = Path.Combine(Path.GetTempPath(), $"dalrilor-device-{udid}.lock");
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    return new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                }
                catch (IOException) when (attempt < 400)
                {
                    Thread.Sleep(25);
                }
            }
        }
    }
}
