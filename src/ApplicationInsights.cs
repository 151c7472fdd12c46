/*
 * Sends usage telemetry to Application Insights. The constructor tags every item sent through the
 * client with machine, license, host, operating-system and build details. Each Track method sends
 * one item and then flushes at once, so nothing waits in the buffer.
 */
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Extensibility;
using Dalrilor.Common.Licensing;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.NetworkInformation;

namespace XcuitRunner
{
    class ApplicationInsights
    {
        private readonly TelemetryClient client;

        public ApplicationInsights(LicenseInformation license)
        {
            TelemetryConfiguration configuration = TelemetryConfiguration.CreateDefault();
            this.client = new TelemetryClient(configuration);
            this.client.InstrumentationKey = "<INSTRUMENTATION_KEY>";

            this.client.Context.Device.Id = ComputerId.CalculateComputerId();
            // Null when the license has no current entry, because the null-conditional stops
            // before LicenseToken is read.
            this.client.Context.User.Id = license.Current?.LicenseToken.ToString();
            this.client.Context.Cloud.RoleInstance = ComputerId.CalculateComputerId();
            this.client.Context.Cloud.RoleName = Environment.MachineName;
            this.client.Context.Device.OperatingSystem = System.Runtime.InteropServices.RuntimeInformation.OSDescription;
            this.client.Context.Component.Version = ThisAssembly.AssemblyFileVersion;
        }

        /// <summary>
        /// Leaves client null, so a subclass built this way must override the virtual members it
        /// calls.
        /// </summary>
        protected ApplicationInsights()
        {
        }

        public virtual void TrackRequest(string name, DateTimeOffset startTime, TimeSpan duration)
        {
            // Every request is recorded with response code 200 and success true, whatever the
            // caller measured.
            this.client.TrackRequest(name, startTime, duration, "200", true);

            this.client.Flush();
        }

        public virtual void TrackEvent(string name, IDictionary<string, string> properties)
        {
            this.client.TrackEvent(name, properties);

            this.client.Flush();
        }

        public void TrackException(Exception ex)
        {
            this.client.TrackException(ex);

            this.client.Flush();
        }

        public virtual void Flush()
        {
            this.client.Flush();
        }
    }
}
