using System.Collections.Generic;

namespace XcuitRunner.Stubs
{
    /// <summary>
    /// Provides access to the current directory and the environment variables.
    /// </summary>
    public interface IEnvironment
    {
        string CurrentDirectory { get; }

        /// <summary>
        /// Returns the variables as a non-generic dictionary, the shape the resolver helpers take.
        /// </summary>
        System.Collections.IDictionary GetEnvironmentVariables();
    }
}
