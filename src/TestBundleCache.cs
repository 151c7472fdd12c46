/*
 * Keeps signed copies of test bundles in a cache directory. Each copy is named after the source
 * file plus a GUID computed from the source file's contents. GetOrAddTestBundle reuses a cached
 * copy when its stamped build GUID equals that content GUID. Otherwise it copies the source,
 * stamps the GUID into it and signs it with a signer from IpaSignerFactory.
 */
using Dalrilor.Common.Licensing;
using Dalrilor.iOS;
using Dalrilor.iOS.Apps;
using Dalrilor.iOS.CodeSigning;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace XcuitRunner
{
    internal class TestBundleCache : ITestBundleCache
    {
        /// <summary>
        /// With the default empty value, Path.Combine leaves the bare file name, so signed copies
        /// are written to the current directory.
        /// </summary>
        public string TestBundleCacheDirectory { get; internal set; } = string.Empty;

        public TestBundleCache(LicenseInformation license)
        {
            this.License = license ?? throw new ArgumentNullException(nameof(license));

            // The factory captures this instance and reads License each time it is called. It can
            // be replaced through the internal setter.
            this.IpaSignerFactory = (CodeSignSettings settings) => new IpaSigner(settings, this.License);
        }

        public Func<CodeSignSettings, IIpaSigner> IpaSignerFactory { get; internal set; }
        public LicenseInformation License { get; private set; }

        /// <summary>
        /// gets the test bundle guid.
        /// </summary>
        /// <param name="testBundlePath">The test bundle path.</param>
        /// <returns><![CDATA[System.Guid]]>.</returns>
        public static Guid GetTestBundleGuid(string testBundlePath)
        {
            byte[]? hash;

            using (Stream packageStream = File.OpenRead(testBundlePath))
            using (SHA1 sha1 = SHA1.Create())
            {
                hash = sha1.ComputeHash(packageStream);
            }

            var guidData = new byte[16];
            Array.Copy(hash, 0, guidData, 0, 16);

            // Set the version in time_hi_and_version to 5
            guidData[6] = (byte)((guidData[6] & 0x0f) | 0x50);

            // Set the variant in clock_seq_hi_and_reserved
            guidData[8] = (byte)((guidData[8] & 0x3f) | 0x80);

            // Swap the time_low, time_mid and time_hi_and_version
            Array.Reverse(guidData, 0, 4);
            // The Guid(byte[]) constructor reads its first three fields little-endian. Reversing
            // them here makes the GUID's text form show the hash bytes in their original order.
            Array.Reverse(guidData, 4, 2);
            Array.Reverse(guidData, 6, 2);

            return new Guid(guidData);
        }

        /// <summary>
        /// gets the or add test bundle.
        /// </summary>
        /// <param name="testBundlePath">The test bundle path.</param>
        /// <param name="codeSignSettings">The code sign settings.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns><![CDATA[System.Threading.Tasks.Task<CachedTestBundle>]]>.</returns>
        public async Task<CachedTestBundle> GetOrAddTestBundle(string testBundlePath, CodeSignSettings codeSignSettings, CancellationToken cancellationToken)
        {
            // Guid.Empty stands for "no usable cached copy". It stays that way unless a stamp is
            // read from an existing file.
            var testBundleGuid = Guid.Empty;
            Guid latestVersion = GetTestBundleGuid(testBundlePath);

            // The GUID is part of the file name, so changed source contents lead to a new file. A
            // mismatch below therefore means the copy is missing, unreadable or has no matching
            // stamp.
            string signedTestBundlePath = Path.Combine(this.TestBundleCacheDirectory, $"{Path.GetFileNameWithoutExtension(testBundlePath)}-{latestVersion}-signed.ipa");
            string testBundleIdentifier;

            using (Stream packageStream = File.OpenRead(testBundlePath))
            using (IIpaPackage package = IpaFactory.Open(packageStream, true))
            {
                testBundleIdentifier = package.AppId;
            }

            // A cached file that cannot be opened or read is deleted, so the rebuild below starts
            // from a fresh copy.
            if (File.Exists(signedTestBundlePath))
            {
                try
                {
                    using (Stream packageStream = File.OpenRead(signedTestBundlePath))
                    using (IIpaPackage package = IpaFactory.Open(packageStream, true))
                    {
                        testBundleGuid = package.GetTestPackageBuild();
                    }
                }
                catch (Exception)
                {
                    testBundleGuid = Guid.Empty;
                    File.Delete(signedTestBundlePath);
                }
            }

            if (testBundleGuid != latestVersion)
            {
                try
                {
                    // Create a copy of the original test bundle we can use for signing
                    File.Copy(testBundlePath, signedTestBundlePath, true);

                    using (Stream packageStream = File.Open(signedTestBundlePath, FileMode.Open, FileAccess.ReadWrite))
                    using (IIpaPackage package = IpaFactory.Open(packageStream, false))
                    {
                        package.SetTestPackageBuild(latestVersion);

                        await this.IpaSignerFactory(codeSignSettings).SignAsync(package, cancellationToken).ConfigureAwait(false);
                    }
                }
                catch (Exception)
                {
                    // A copy that was partly stamped or signed is removed before the exception is
                    // rethrown, so no half-built file stays in the cache.
                    File.Delete(signedTestBundlePath);
                    throw;
                }

            }

            return new CachedTestBundle
            {
                Path = signedTestBundlePath,
                TestBundleGuid = latestVersion,
                TestBundleIdentifier = testBundleIdentifier,
            };
        }
    }
}
