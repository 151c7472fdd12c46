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

        public Task Launch(string testBundleIdentifier, string moduleName, AppleVersion xctestVersion, Version iosVersion, string udid, Dictionary<string, object> customConfiguration, Dictionary<string, object> customEnvironment, int timeout, Action<string> log, Action<Task> onTaskStarted, Func<Task> sendAppsToBackground, CancellationToken cancellationToken)
        {
            throw new NotImplementedException("XcuiTester.Launch");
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
        public XcuiTestRecordingClient(Stream stream, AppleVersion buildVersion, bool debug)
        {
            throw new NotImplementedException("XcuiTestRecordingClient");
        }

        public Task Record(Guid sessionId, string recordingId, string xcodePath, int timeout, int options, Action started, Func<object, bool> onAction, CancellationToken cancellationToken)
        {
            throw new NotImplementedException("XcuiTestRecordingClient.Record");
        }

        public void Dispose()
        {
        }
    }
}
