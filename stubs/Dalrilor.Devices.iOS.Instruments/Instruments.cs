// Stand-in for the Dalrilor instruments client: lists, starts and kills the processes of a stand-in
// device (see Dalrilor.Devices.iOS.Managed/StandInDevice.cs).
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Dalrilor.Devices.iOS.Instruments
{
    public class ProcessInfo
    {
        public int Pid { get; set; }

        public string Name { get; set; }

        public string RealAppName { get; set; }

        public string BundleIdentifier { get; set; }
    }

    public class ApplicationInfo
    {
        public string CFBundleIdentifier { get; set; }

        public string CFBundleExecutable { get; set; }
    }

    public class RunningProcess
    {
        public string Name { get; set; }

        public int ProcessId { get; set; }

        public string CommandLine { get; set; }
    }

    public class OutputReceivedEventArgs : EventArgs
    {
        public OutputReceivedEventArgs(string output)
        {
            this.Output = output;
        }

        public string Output { get; }
    }

    public class StatusEventArgs : EventArgs
    {
        public StatusEventArgs(string category, string level, string message)
        {
            this.Category = category;
            this.Level = level;
            this.Message = message;
        }

        public string Category { get; }

        public string Level { get; }

        public string Message { get; }
    }

    public class InstrumentsClient : IDisposable
    {
        public InstrumentsClient(string udid)
        {
            this.Udid = udid;
        }

        public string Udid { get; }

        public Task Connect(CancellationToken cancellationToken) => throw new NotImplementedException("InstrumentsClient");

        public Task Disconnect(CancellationToken cancellationToken) => throw new NotImplementedException("InstrumentsClient");

        public Task<IEnumerable<ProcessInfo>> GetRunningProcesses(CancellationToken cancellationToken) => throw new NotImplementedException("InstrumentsClient");

        public Task<IEnumerable<ApplicationInfo>> GetInstalledApplications(CancellationToken cancellationToken) => throw new NotImplementedException("InstrumentsClient");

        public Task<int> StartApp(ApplicationInfo app, IEnumerable<string> arguments, bool forAutomation, CancellationToken cancellationToken) => throw new NotImplementedException("InstrumentsClient");

        public Task Kill(int pid, CancellationToken cancellationToken) => throw new NotImplementedException("InstrumentsClient");

        public void Dispose()
        {
        }
    }
}
