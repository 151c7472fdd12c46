/*
 * Plain holder pairing a test bundle path with its GUID and identifier.
 */
using System;

namespace XcuitRunner
{
    class CachedTestBundle
    {
        public string Path { get; set; }

        public Guid TestBundleGuid { get; set; }

        public string TestBundleIdentifier { get; set; }
    }
}
