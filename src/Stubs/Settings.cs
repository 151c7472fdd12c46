using System;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Configuration;
using System.IO;
using System.Reflection;

namespace XcuitRunner.Stubs
{
    /// <summary>
    /// Reads the "iosdeploy" section and turns its paths into absolute paths.
    /// </summary>
    public class Settings
    {
        private IConfigurationSection config;

        public Settings()
            : this(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "appsettings.json"))
        { }

        public Settings(string settingsPath)
        {
            // BasePath is the settings file's directory and anchors relative paths from the file.
            string basePath = Path.GetDirectoryName(settingsPath);

            this.BasePath = basePath;
            string fileName = Path.GetFileName(settingsPath);

            // The JSON file is optional: without it every key reads null.
            IConfigurationRoot configRoot = new ConfigurationBuilder()
                .SetBasePath(basePath)
                .AddJsonFile(fileName, optional: true)
                .Build();

            this.config = configRoot.GetSection("iosdeploy");
        }

        public string DeveloperDiskDir
        {
            get
            {
                return this.GetPath("developerDiskDir");
            }
        }

        public string LicensePath
        {
            get
            {
                return this.GetPath("licensePath");
            }
        }

        private string BasePath
        {
            get;
            set;
        }

        /// <summary>
        /// Null stays null; otherwise slashes are normalised, variables expanded and relative paths
        /// rooted at BasePath.
        /// </summary>
        private string GetPath(string key)
        {
            string path = this.GetValue(key);

            if (path == null)
            {
                return null;
            }

            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // On Unix platforms, change all backslashes to forward slashes.
                // This makes configuring paths easier from Windows-based systems,
                // where system paths use backslashes.
                path = path.Replace("\\", "/");
            }

            // Expansion happens after the slash change, so backslashes inside variable values are
            // kept.
            path = System.Environment.ExpandEnvironmentVariables(path);

            // If the path is relative, combine it with the base path
            if (!Path.IsPathRooted(path))
            {
                path = Path.Combine(this.BasePath, path);
            }
            return path;
        }

        private string GetValue(string key)
        {
            return this.config[key];
        }
    }
}
