// Stand-in for the Dalrilor licensing library. It holds no key of the license issuer, so a license
// file can never be verified here and is always refused. With no license file at all, the program's
// own unlicensed mode applies: valid for five minutes after the first EnsureLicensed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using Dalrilor.Primitives;

namespace Dalrilor.Common.Licensing
{
    /// <summary>
    /// A verified license. Never created by this stand-in, which cannot verify any license.
    /// </summary>
    public class License
    {
        public string MachineId { get; set; }

        public DateTimeOffset Expires { get; set; }

        public int MaximumNumberOfConcurrentDevices { get; set; }

        public Guid LicenseToken { get; set; }
    }

    public class LicenseInformation
    {
        public static readonly TimeSpan UnlicensedPeriod = TimeSpan.FromMinutes(5);

        private readonly string[] licensePaths;
        private readonly List<string> errors = new List<string>();
        private DateTimeOffset? unlicensedSince;

        public LicenseInformation(params string[] licensePaths)
        {
            this.licensePaths = (licensePaths ?? Array.Empty<string>()).Where(p => p != null).ToArray();
        }

        public License Current { get; private set; }

        public IEnumerable<string> LicenseErrors
        {
            get
            {
                if (this.unlicensedSince.HasValue && !this.IsValid)
                {
                    return this.errors.Append($"The unlicensed period of {UnlicensedPeriod.TotalMinutes} minutes has ended.");
                }

                return this.errors;
            }
        }

        public bool IsValid
        {
            get
            {
                if (this.errors.Count > 0)
                {
                    return false;
                }

                return this.Current != null
                    || (this.unlicensedSince.HasValue && DateTimeOffset.UtcNow - this.unlicensedSince.Value < UnlicensedPeriod);
            }
        }

        public void EnsureLicensed(ApplicationType applicationType, DeviceType deviceType)
        {
            this.errors.Clear();
            this.Current = null;

            if (this.licensePaths.Length == 0)
            {
                // The unlicensed period runs from the first check, so checking again does not extend it.
                this.unlicensedSince ??= DateTimeOffset.UtcNow;
                return;
            }

            foreach (string path in this.licensePaths)
            {
                if (!File.Exists(path))
                {
                    this.errors.Add($"The license file '{path}' does not exist.");
                }
                else
                {
                    this.errors.Add($"The license file '{path}' could not be verified for {applicationType} on {deviceType} devices: the license signature is not valid.");
                }
            }
        }
    }

    public static class ComputerId
    {
        /// <summary>
        /// A stable identifier of this machine: a hash of /etc/machine-id where it exists, else of
        /// the machine name and the MAC addresses of its network interfaces.
        /// </summary>
        public static string CalculateComputerId()
        {
            string source = File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : string.Empty;

            if (source.Length == 0)
            {
                var macs = NetworkInterface.GetAllNetworkInterfaces()
                    .Select(n => n.GetPhysicalAddress().ToString())
                    .Where(m => m.Length > 0)
                    .OrderBy(m => m, StringComparer.Ordinal);
                source = Environment.MachineName + "|" + string.Join("|", macs);
            }

            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(source));
            return Convert.ToHexString(hash, 0, 16);
        }
    }
}

namespace Dalrilor.Common.IO.Licensing
{
    using Dalrilor.Common.Licensing;

    public static class LicenseToken
    {
        /// <summary>
        /// Takes one of the license's concurrent-device slots on this machine. Slots are lock files
        /// held open without sharing, so other processes see them taken until the token is disposed.
        /// </summary>
        public static bool Acquire(LicenseInformation license, out IDisposable token)
        {
            _ = license ?? throw new ArgumentNullException(nameof(license));

            int slots = license.Current?.MaximumNumberOfConcurrentDevices ?? 1;
            string directory = Path.Combine(Path.GetTempPath(), "dalrilor-license-tokens");
            Directory.CreateDirectory(directory);

            for (int i = 0; i < slots; i++)
            {
                try
                {
                    token = new FileStream(Path.Combine(directory, $"slot-{i}.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                    return true;
                }
                catch (IOException)
                {
                }
            }

            token = null;
            return false;
        }
    }
}
