// Stand-in for the Dalrilor Xcode UI Test client (testmanagerd): launches a test runner on a stand-in
// device and reports it until it is killed; records the input that reaches the device.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Dalrilor.Devices.iOS.Instruments;
using Dalrilor.Devices.iOS.Managed;
using Dalrilor.iOS.Apps;
using Dalrilor.Primitives;

namespace Dalrilor.Devices.iOS.XcuiTest
{
    public interface ITestServerClient
    {
        IPEndPoint EndPoint { get; }
    }

    public interface IXcuiTester
    {
        event EventHandler<StatusEventArgs> StatusUpdate;

        event EventHandler<OutputReceivedEventArgs> OutputReceived;

        Task Launch(string testBundleIdentifier, string moduleName, AppleVersion xctestVersion, Version iosVersion, string udid, Dictionary<string, object> customConfiguration, Dictionary<string, object> customEnvironment, int timeout, Action<string> log, Action<Task> onTaskStarted, Func<Task> sendAppsToBackground, CancellationToken cancellationToken);
    }

    public class XcuiTester : IXcuiTester
    {
        public XcuiTester(IManagedContext context)
        {
            this.Context = context ?? throw new ArgumentNullException(nameof(context));
        }

        public IManagedContext Context { get; }

        public event EventHandler<StatusEventArgs> StatusUpdate;

        public event EventHandler<OutputReceivedEventArgs> OutputReceived;

        /// <summary>
        /// Launches the installed test runner as a process carrying the configuration and
        /// environment, sends the apps to the background and hands over the task that watches the
        /// runner until it ends or <paramref name="cancellationToken"/> is canceled.
        /// </summary>
        public async Task Launch(string testBundleIdentifier, string moduleName, AppleVersion xctestVersion, Version iosVersion, string udid, Dictionary<string, object> customConfiguration, Dictionary<string, object> customEnvironment, int timeout, Action<string> log, Action<Task> onTaskStarted, Func<Task> sendAppsToBackground, CancellationToken cancellationToken)
        {
            _ = testBundleIdentifier ?? throw new ArgumentNullException(nameof(testBundleIdentifier));
            DeviceApp app = StandInDevices.Load(udid).Apps.Find(a => a.BundleIdentifier == testBundleIdentifier)
                ?? throw new InvalidOperationException($"The test runner {testBundleIdentifier} is not installed on the device {udid}.");

            log?.Invoke($"Launching {testBundleIdentifier} ({moduleName}, Xcode UI Test {xctestVersion}) on iOS {iosVersion}");
            this.StatusUpdate?.Invoke(this, new StatusEventArgs("XCTest", "Info", $"Launching {testBundleIdentifier}"));

            var process = new DeviceProcess
            {
                BundleIdentifier = testBundleIdentifier,
                Name = app.BundleExecutable,
                Environment = new Dictionary<string, object>(customEnvironment ?? new Dictionary<string, object>()),
                Configuration = new Dictionary<string, object>(customConfiguration ?? new Dictionary<string, object>()) { ["ModuleName"] = moduleName },
                SessionId = DeviceState.IsWebDriverAgent(testBundleIdentifier) ? Guid.NewGuid().ToString("D").ToUpperInvariant() : null,
            };
            StandInDevices.Update(udid, state => state.Start(process));
            this.OutputReceived?.Invoke(this, new OutputReceivedEventArgs($"Running {moduleName} from {testBundleIdentifier} as process {process.Pid}\n"));

            if (sendAppsToBackground != null)
            {
                await sendAppsToBackground().ConfigureAwait(false);
            }

            onTaskStarted?.Invoke(this.Watch(udid, process.Pid, cancellationToken));
        }

        private async Task Watch(string udid, int pid, CancellationToken cancellationToken)
        {
            try
            {
                while (StandInDevices.TryLoad(udid)?.Processes.Exists(p => p.Pid == pid) == true)
                {
                    await Task.Delay(250, cancellationToken).ConfigureAwait(false);
                }

                this.OutputReceived?.Invoke(this, new OutputReceivedEventArgs($"The test runner (process {pid}) has ended.\n"));
            }
            catch (OperationCanceledException)
            {
            }
        }
    }

    public class XCTestFramework
    {
        public AppleVersion XcodeVersion { get; set; }
    }

    public class XcuiTestBundle
    {
        public XcuiTestBundle(IIpaPackage package)
        {
            this.Package = package ?? throw new ArgumentNullException(nameof(package));
        }

        public IIpaPackage Package { get; }

        /// <summary>
        /// Reads the Xcode build (DTXcodeBuild) of the app's Frameworks/XCTest.framework.
        /// </summary>
        public XCTestFramework GetXCTestFramework()
        {
            Stream stream = this.Package.OpenFile("Frameworks/XCTest.framework/Info.plist") ?? throw new InvalidDataException("The package holds no Frameworks/XCTest.framework.");
            var properties = new Dalrilor.iOS.Common.CoreFoundationPropertyList(stream, false);
            return new XCTestFramework { XcodeVersion = AppleVersion.Parse(properties.GetString("DTXcodeBuild")) };
        }
    }

    public class XcuiTestRecordingClient : IDisposable
    {
        private readonly DeviceServiceStream stream;

        public XcuiTestRecordingClient(Stream stream, AppleVersion buildVersion, bool debug)
        {
            this.stream = stream as DeviceServiceStream;
            if (this.stream?.ServiceName != "com.apple.testmanagerd.lockdown")
            {
                throw new ArgumentException("The stream is not a connection to testmanagerd on a device.", nameof(stream));
            }

            this.BuildVersion = buildVersion ?? throw new ArgumentNullException(nameof(buildVersion));
        }

        public AppleVersion BuildVersion { get; }

        /// <summary>
        /// Calls <paramref name="started"/>, then <paramref name="onAction"/> once for each input that
        /// reaches the device, until <paramref name="onAction"/> returns false or
        /// <paramref name="cancellationToken"/> is canceled. Needs the developer disk image.
        /// </summary>
        public async Task Record(Guid sessionId, string recordingId, string xcodePath, int timeout, int options, Action started, Func<object, bool> onAction, CancellationToken cancellationToken)
        {
            _ = onAction ?? throw new ArgumentNullException(nameof(onAction));
            DeviceState state = StandInDevices.Load(this.stream.Udid);
            if (state.MountedImage == null)
            {
                throw new InvalidOperationException($"testmanagerd is not running on the device {this.stream.Udid}: the developer disk image is not mounted.");
            }

            int seen = state.Inputs.Count;
            started?.Invoke();
            try
            {
                while (true)
                {
                    await Task.Delay(100, cancellationToken).ConfigureAwait(false);
                    List<DeviceInput> inputs = StandInDevices.Load(this.stream.Udid).Inputs;
                    for (seen = Math.Min(seen, inputs.Count); seen < inputs.Count; seen++)
                    {
                        if (!onAction(inputs[seen]))
                        {
                            return;
                        }
                    }
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
            }
        }

        public void Dispose()
        {
        }
    }
}
