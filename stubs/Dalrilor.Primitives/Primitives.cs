// Stand-in for Dalrilor.Primitives: enums and version types shared by the Dalrilor libraries.
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace Dalrilor.Primitives
{
    public enum ApplicationType
    {
        QUnknown,
        XcuiTestRunner,
        Desktop,
    }

    public enum DeviceType
    {
        QiOS,
        iOS,
    }

    /// <summary>
    /// CPU architectures as a bit set, so a fat binary can hold several.
    /// </summary>
    [Flags]
    public enum CpuType
    {
        Invalid = 0,
        ARMv7 = 1,
        ARMv7s = 2,
        ARM64 = 4,
        ARM64e = 8,
        X86 = 16,
        X86_64 = 32,
    }

    /// <summary>
    /// An Apple build version such as 19A346: major number, minor letter and build number.
    /// </summary>
    public class AppleVersion : IComparable<AppleVersion>
    {
        private static readonly Regex Pattern = new Regex("^([0-9]+)([A-Z])([0-9]+)([a-z]?)$");

        public AppleVersion(int major, char minor, int build, string revision = "")
        {
            this.Major = major;
            this.Minor = minor;
            this.Build = build;
            this.Revision = revision ?? string.Empty;
        }

        public int Major { get; }

        public char Minor { get; }

        public int Build { get; }

        public string Revision { get; }

        public static AppleVersion Parse(string value)
        {
            Match match = Pattern.Match(value?.Trim() ?? throw new ArgumentNullException(nameof(value)));
            if (!match.Success)
            {
                throw new FormatException($"'{value}' is not a valid Apple build version.");
            }

            return new AppleVersion(int.Parse(match.Groups[1].Value), match.Groups[2].Value[0], int.Parse(match.Groups[3].Value), match.Groups[4].Value);
        }

        public int CompareTo(AppleVersion other)
        {
            if (other == null)
            {
                return 1;
            }

            int result = this.Major.CompareTo(other.Major);
            result = result != 0 ? result : this.Minor.CompareTo(other.Minor);
            result = result != 0 ? result : this.Build.CompareTo(other.Build);
            return result != 0 ? result : string.CompareOrdinal(this.Revision, other.Revision);
        }

        public override string ToString() => $"{this.Major}{this.Minor}{this.Build}{this.Revision}";
    }
}
