// Stand-in for the Dalrilor instruments client: lists, starts and kills the processes of a stand-in
// device (see Dalrilor.Devices.iOS.Managed/StandInDevice.cs).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dalrilor.Devices.iOS.Managed;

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

    /// <summary>
    /// The instruments service of a stand-in device: lists the installed apps and the running
    /// processes, starts apps, kills processes and sends them to the background.
    /// </summary>
    public class InstrumentsClient : IDisposable
    {
        public InstrumentsClient(string udid)
        {
            this.Udid = udid;
        }

        public string Udid { get; }

        public Task Connect(CancellationToken cancellationToken)
        {
            StandInDevices.Load(this.Udid);
            return Task.CompletedTask;
        }

        public Task Disconnect(CancellationToken cancellationToken) => Task.CompletedTask;

        public Task<IEnumerable<ProcessInfo>> GetRunningProcesses(CancellationToken cancellationToken)
        {
            return Task.FromResult<IEnumerable<ProcessInfo>>(StandInDevices.Load(this.Udid).Processes
                .Select(p => new ProcessInfo { Pid = p.Pid, Name = p.Name, RealAppName = p.Name, BundleIdentifier = p.BundleIdentifier })
                .ToList());
        }

        public Task<IEnumerable<ApplicationInfo>> GetInstalledApplications(CancellationToken cancellationToken)
        {
            return Task.FromResult<IEnumerable<ApplicationInfo>>(StandInDevices.Load(this.Udid).Apps
                .Select(a => new ApplicationInfo { CFBundleIdentifier = a.BundleIdentifier, CFBundleExecutable = a.BundleExecutable })
                .ToList());
        }

        /// <summary>
        /// Starts an installed app as a new process in the foreground, ending any process it had,
        /// and returns the process id.
        /// </summary>
        public Task<int> StartApp(ApplicationInfo app, IEnumerable<string> arguments, bool forAutomation, CancellationToken cancellationToken)
        {
            _ = app ?? throw new ArgumentNullException(nameof(app));
            int pid = 0;
            StandInDevices.Update(this.Udid, state =>
            {
                if (!state.Apps.Any(a => a.BundleIdentifier == app.CFBundleIdentifier))
                {
                    throw new InvalidOperationException($"The app {app.CFBundleIdentifier} is not installed on the device {this.Udid}.");
                }

                pid = state.Start(new DeviceProcess { BundleIdentifier = app.CFBundleIdentifier, Name = app.CFBundleExecutable, Arguments = (arguments ?? Enumerable.Empty<string>()).ToList() }).Pid;
            });
            return Task.FromResult(pid);
        }

        public Task Kill(int pid, CancellationToken cancellationToken)
        {
            StandInDevices.Update(this.Udid, state => state.Processes.RemoveAll(p => p.Pid == pid));
            return Task.CompletedTask;
        }

        /// <summary>
        /// Sends a running process to the background, as the home screen does.
        /// </summary>
        public Task SendToBackground(int pid, CancellationToken cancellationToken)
        {
            StandInDevices.Update(this.Udid, state => state.Processes.Where(p => p.Pid == pid).ToList().ForEach(p => p.Background = true));
            return Task.CompletedTask;
        }

        public void Dispose()
        {
        }
    }
}
