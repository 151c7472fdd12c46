// Stand-in for NetEscapades.Extensions.Logging.RollingFile, which the package registry does not serve.
// A small file logger: one file per period (<FileName><yyyyMMddHH>.<Extension>), and a new numbered
// file once the current one passes FileSizeLimit.
using System;
using System.IO;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace NetEscapades.Extensions.Logging.RollingFile
{
    public enum PeriodicityOptions
    {
        Daily,
        Hourly,
    }

    public class FileLoggerOptions
    {
        public string FileName { get; set; } = "logs-";

        public string LogDirectory { get; set; } = "Logs";

        public int? FileSizeLimit { get; set; } = 10 * 1024 * 1024;

        public string Extension { get; set; } = "txt";

        public PeriodicityOptions Periodicity { get; set; } = PeriodicityOptions.Daily;
    }

    public static class FileLoggerExtensions
    {
        public static ILoggingBuilder AddFile(this ILoggingBuilder builder, Action<FileLoggerOptions> configure)
        {
            var options = new FileLoggerOptions();
            configure?.Invoke(options);
            builder.Services.AddSingleton<ILoggerProvider>(new FileLoggerProvider(options));
            return builder;
        }
    }

    public sealed class FileLoggerProvider : ILoggerProvider
    {
        private readonly FileLoggerOptions options;
        private readonly object sync = new object();

        public FileLoggerProvider(FileLoggerOptions options)
        {
            this.options = options ?? throw new ArgumentNullException(nameof(options));
        }

        public ILogger CreateLogger(string categoryName) => new FileLogger(this, categoryName);

        public void Dispose()
        {
        }

        /// <summary>
        /// Each line is appended to the file at once, under the lock, on the thread that logs. The
        /// library's provider instead queues messages and writes them in batches from a background
        /// task, and it deletes the oldest files past its retained-file limit. Here no log file is
        /// ever deleted.
        /// </summary>
        internal void Write(string line)
        {
            lock (this.sync)
            {
                Directory.CreateDirectory(this.options.LogDirectory);
                string stamp = DateTime.Now.ToString(this.options.Periodicity == PeriodicityOptions.Hourly ? "yyyyMMddHH" : "yyyyMMdd");
                string path = Path.Combine(this.options.LogDirectory, $"{this.options.FileName}{stamp}.{this.options.Extension}");
                for (int i = 1; this.options.FileSizeLimit.HasValue && File.Exists(path) && new FileInfo(path).Length >= this.options.FileSizeLimit; i++)
                {
                    path = Path.Combine(this.options.LogDirectory, $"{this.options.FileName}{stamp}_{i:000}.{this.options.Extension}");
                }

                File.AppendAllText(path, line + Environment.NewLine);
            }
        }

        private sealed class FileLogger : ILogger
        {
            private readonly FileLoggerProvider provider;
            private readonly string category;

            public FileLogger(FileLoggerProvider provider, string category)
            {
                this.provider = provider;
                this.category = category;
            }

            public IDisposable BeginScope<TState>(TState state) => null;

            public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
            {
                if (!this.IsEnabled(logLevel))
                {
                    return;
                }

                string line = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz} [{logLevel}] {this.category}: {formatter(state, exception)}";
                this.provider.Write(exception == null ? line : line + Environment.NewLine + exception);
            }
        }
    }
}
