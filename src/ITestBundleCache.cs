using System.Threading;
using System.Threading.Tasks;
using Dalrilor.iOS;

namespace XcuitRunner
{
    /// <summary>
    /// A cache that keeps track of signed WebDriverAgent apps. Because signing WebDriverAgent
    /// can take a while, the cache ensures that no app has to be resigned.
    /// </summary>
    internal interface ITestBundleCache
    {
        /// <summary>
        /// Check if the given test bundle is signed with the specified identifier, and if it isn't, sign it.
        /// </summary>
        /// <param name="testBundlePath">
        /// The path to the WebDriverAgent bundle.
        /// </param>
        /// <param name="codeSignSettings">
        /// The settings used to sign the test bundle.
        /// </param>
        /// <param name="cancellationToken">
        /// A cancellation token.
        /// </param>
        /// <returns>
        /// A task which represents the asynchronous operation.
        /// </returns>
        Task<CachedTestBundle> GetOrAddTestBundle(string testBundlePath, CodeSignSettings codeSignSettings, CancellationToken cancellationToken);
    }
}
