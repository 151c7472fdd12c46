using System;
using System.Collections.Generic;
using System.CommandLine.IO;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

// The tests share process-wide state (environment variables, the current directory), so they run
// one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace XcuitRunner.Tests
{
    internal static class TestSetup
    {
        /// <summary>
        /// Telemetry goes to a closed port on this machine, never off it.
        /// </summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Initialize()
        {
            Environment.SetEnvironmentVariable("APPLICATIONINSIGHTS_CONNECTION_STRING", "InstrumentationKey=00000000-0000-0000-0000-000000000000;IngestionEndpoint=http://127.0.0.1:9/");
        }
    }

    /// <summary>
    /// Runs the program as Main joins it, under a chosen process name, with a test console.
    /// </summary>
    internal class TestProgram : Program
    {
        private readonly string processName;

        public TestProgram(TestConsole console, string processName = "xcuitrunner")
            : base(console)
        {
            this.processName = processName;
        }

        public override string GetProcessName() => this.processName;

        public static async Task<(int ExitCode, string Out, string Error)> RunAsync(string processName, params string[] args)
        {
            var console = new TestConsole();
            int exitCode = await new TestProgram(console, processName).Run(args);
            return (exitCode, console.Out.ToString(), console.Error.ToString());
        }
    }

    /// <summary>
    /// A temporary folder that holds stand-in device files and is named by DALRILOR_DEVICES while
    /// the test runs; also the current directory of the test.
    /// </summary>
    internal sealed class DeviceFolder : IDisposable
    {
        public const string Udid = "0123456789abcdef0123456789abcdef01234567";

        private readonly string previousDirectory = Environment.CurrentDirectory;

        public DeviceFolder(bool create = true)
        {
            this.Path = Directory.CreateTempSubdirectory("xcuitrunner-tests-").FullName;
            this.Devices = System.IO.Path.Combine(this.Path, "devices");
            if (create)
            {
                Directory.CreateDirectory(this.Devices);
            }

            Environment.SetEnvironmentVariable("DALRILOR_DEVICES", this.Devices);
            Environment.CurrentDirectory = this.Path;
        }

        public string Path { get; }

        public string Devices { get; }

        public string AddDevice(string udid = Udid, int deviceId = 1, string connectionType = "USB", string productVersion = "15.0", string cpu = "arm64", bool setupCompleted = true)
        {
            var device = new JObject
            {
                ["DeviceID"] = deviceId,
                ["ConnectionType"] = connectionType,
                ["DeviceName"] = "Test iPhone",
                ["ProductVersion"] = productVersion,
                ["BuildVersion"] = "19A346",
                ["ProductType"] = "iPhone12,1",
                ["DeviceClass"] = "iPhone",
                ["CpuArchitecture"] = cpu,
                ["ScreenWidth"] = 750,
                ["ScreenHeight"] = 1334,
                ["SetupCompleted"] = setupCompleted,
            };
            File.WriteAllText(System.IO.Path.Combine(this.Devices, udid + ".json"), device.ToString());
            return udid;
        }

        public JObject ReadDevice(string udid = Udid) => JObject.Parse(File.ReadAllText(System.IO.Path.Combine(this.Devices, udid + ".json")));

        public void Dispose()
        {
            Environment.CurrentDirectory = this.previousDirectory;
            Environment.SetEnvironmentVariable("DALRILOR_DEVICES", null);
            try
            {
                Directory.Delete(this.Path, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
