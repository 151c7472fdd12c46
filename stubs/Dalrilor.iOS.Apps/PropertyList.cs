// Stand-in for the Dalrilor iOS common library: reads the Core Foundation keys of a bundle's
// Info.plist (XML or binary) with plist-cil.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Claunia.PropertyList;

namespace Dalrilor.iOS.Common
{
    /// <summary>
    /// The Core Foundation keys of a bundle's Info.plist.
    /// </summary>
    public class CoreFoundationPropertyList
    {
        public CoreFoundationPropertyList(Stream stream, bool leaveOpen)
        {
            try
            {
                this.Dictionary = ReadDictionary(stream);
            }
            finally
            {
                if (!leaveOpen)
                {
                    stream.Dispose();
                }
            }
        }

        /// <summary>
        /// Gets every key of the property list.
        /// </summary>
        public NSDictionary Dictionary { get; }

        public string BundleIdentifier => this.GetString("CFBundleIdentifier");

        public string BundleExecutable => this.GetString("CFBundleExecutable");

        public IList<string> BundleSupportedPlatforms => (this.Dictionary.ObjectForKey("CFBundleSupportedPlatforms") as NSArray)?.OfType<NSString>().Select(p => p.Content).ToList() ?? new List<string>();

        /// <summary>
        /// Gets the SDK build the bundle was built with (DTSDKBuild).
        /// </summary>
        public string SdkBuild => this.GetString("DTSDKBuild");

        /// <summary>
        /// Returns the string value of a key, or null when absent or not a string.
        /// </summary>
        public string GetString(string key) => (this.Dictionary.ObjectForKey(key) as NSString)?.Content;

        /// <summary>
        /// Reads a property list whose root is a dictionary; an empty stream gives an empty one.
        /// </summary>
        internal static NSDictionary ReadDictionary(Stream stream)
        {
            var buffer = new MemoryStream();
            stream.CopyTo(buffer);
            if (buffer.Length == 0)
            {
                return new NSDictionary();
            }

            return PropertyListParser.Parse(buffer.ToArray()) as NSDictionary ?? throw new InvalidDataException("The property list is not a dictionary.");
        }
    }
}
