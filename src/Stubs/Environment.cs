using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace XcuitRunner.Stubs
{
    /// <summary>
    /// Gets information about the current environment.
    /// </summary>
    internal class Environment : IEnvironment
    {
        /// <summary>
        /// Gets the current directory in which the application is running.
        /// </summary>
        public string CurrentDirectory
        {
            // Read on each access, so a directory change during the run shows here.
            get { return System.Environment.CurrentDirectory; }
        }

        /// <summary>
        /// Retrieves the value of an environment variable from the current process.
        /// </summary>
        /// <returns>A dictionary that contains all environment variable names and their values;
        /// otherwise, an empty dictionary if no environment variables are found.</returns>
        public IDictionary GetEnvironmentVariables()
        {
            // Returns a snapshot taken at call time; later changes to the process environment are
            // not reflected.
            return System.Environment.GetEnvironmentVariables();
        }
    }
}
