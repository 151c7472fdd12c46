/*
 * Tests `run --appium` against a minimal NuGet feed that an HttpListener serves on a free loopback
 * port. The constructor starts the listener and the background Serve loop, then points the program
 * at the feed through the process-wide NUGET_SERVER_URL variable. Dispose clears that variable and
 * closes the listener, which ends Serve. Serve answers the flat-container version index from
 * Versions and any v2 package download with one zip from CreatePackage. The tests run the program
 * through TestProgram.RunAsync and check the .ipa written into the DeviceFolder and the error
 * text.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace XcuitRunner.Tests
{
    /// <summary>
    /// `run --appium` against a NuGet feed that the test serves on the loopback address.
    /// </summary>
    public class AppiumTests : IDisposable
    {
        /// <summary>
        /// The feed returns these in this order, which is not sorted. 0.94.0 has builds for Xcode
        /// 11.6 and 12.4, and 0.96.0 has two 12.4 builds that differ only by "B" and "a".
        /// </summary>
        private static readonly string[] Versions = { "0.94.0-xcode-11.6", "0.94.0-xcode-12.4", "1.0.0-xcode-12.4", "0.95.1-xcode-12.4", "0.96.0-B-xcode-12.4", "0.96.0-a-xcode-12.4" };

        private readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// The program writes the chosen WebDriverAgent .ipa into this folder's Path.
        /// </summary>
        private readonly DeviceFolder folder = new DeviceFolder();

        public AppiumTests()
        {
            // Binding to port 0 makes the OS choose a free port; the listener is stopped at once
            // so that the HttpListener can take the port.
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            // The prefix ends in "/" because HttpListener requires it.
            string url = $"http://127.0.0.1:{((IPEndPoint)port.LocalEndpoint).Port}/";
            port.Stop();

            this.listener.Prefixes.Add(url);
            this.listener.Start();
            // The discarded task runs until Close makes GetContextAsync throw.
            _ = Task.Run(this.Serve);
            Environment.SetEnvironmentVariable("NUGET_SERVER_URL", url);
        }

        [Fact]
        public async Task AppiumPicksTheNewestXcodeBuildAndWritesItsWebDriverAgent()
        {
            var (_, output, error) = await TestProgram.RunAsync("xcuitrunner", "run", "--appium", "0.94.0");

            byte[] expected;
            // CreatePackage zips the assembly that holds this resource, so the written .ipa must
            // match these bytes exactly.
            using (var resource = Dalrilor.WebDriverAgent.Resources.WebDriverAgent)
            using (var copy = new MemoryStream())
            {
                resource.CopyTo(copy);
                expected = copy.ToArray();
            }

            // With no --xcode, 0.94.0 resolves to its 12.4 build rather than 11.6, and the file
            // name carries the full package version.
            Assert.Equal(expected, File.ReadAllBytes(Path.Combine(this.folder.Path, "WebDriverAgent-0.94.0-xcode-12.4.ipa")));
            Assert.DoesNotContain("Could not find a WebDriverAgent", error);

            // Equal candidates are ordered ordinally, where "a" comes after "B".
            await TestProgram.RunAsync("xcuitrunner", "run", "--appium", "0.96.0");
            // Of the two 0.96.0 candidates, the "a" build sorts last, and it is the one written.
            Assert.True(File.Exists(Path.Combine(this.folder.Path, "WebDriverAgent-0.96.0-a-xcode-12.4.ipa")));
        }

        [Fact]
        public async Task AppiumListsTheVersionsItCannotMatch()
        {
            var unknownAppium = await TestProgram.RunAsync("xcuitrunner", "run", "--appium", "9.9");
            Assert.Equal(-1, unknownAppium.ExitCode);
            Assert.Contains($"Available versions are:{Environment.NewLine}- 0.94.0{Environment.NewLine}- 0.95.1{Environment.NewLine}", unknownAppium.Error);
            Assert.DoesNotContain("- 1.0.0", unknownAppium.Error);

            // 0.94.0 exists, but it has no 13.0 build, so the run fails and lists 11.6 and 12.4.
            var unknownXcode = await TestProgram.RunAsync("xcuitrunner", "run", "--appium", "0.94.0", "--xcode", "13.0");
            Assert.Equal(-1, unknownXcode.ExitCode);
            Assert.Contains($"Available Xcode versions for Appium version 0.94.0 are:{Environment.NewLine}- 11.6{Environment.NewLine}- 12.4{Environment.NewLine}", unknownXcode.Error);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("NUGET_SERVER_URL", null);
            // Closing the listener makes the pending GetContextAsync in Serve throw, which ends
            // the loop.
            this.listener.Close();
            this.folder.Dispose();
        }

        private async Task Serve()
        {
            while (this.listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    // Any exception here is taken to mean the listener was closed, so the loop
                    // returns.
                    context = await this.listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }

                string path = context.Request.Url.AbsolutePath;
                byte[] body = null;
                if (path == "/v3-flatcontainer/dalrilor.webdriveragent/index.json")
                {
                    // For example, this produces
                    // {"versions":["0.94.0-xcode-11.6","0.94.0-xcode-12.4",...]}.
                    body = Encoding.UTF8.GetBytes("{\"versions\":[\"" + string.Join("\",\"", Versions) + "\"]}");
                }
                else if (path.StartsWith("/api/v2/package/Dalrilor.WebDriverAgent/", StringComparison.Ordinal))
                {
                    // Every version under this path gets the same package.
                    body = CreatePackage();
                }

                // Other paths get a 404 with an empty body.
                context.Response.StatusCode = body == null ? 404 : 200;
                await context.Response.OutputStream.WriteAsync(body ?? Array.Empty<byte>());
                context.Response.Close();
            }
        }

        /// <summary>
        /// A package whose DLL carries the WebDriverAgent resource: the stand-in assembly does.
        /// </summary>
        private static byte[] CreatePackage()
        {
            using (var stream = new MemoryStream())
            {
                // leaveOpen is true so that disposing the archive writes the zip's central
                // directory into the stream without closing it; only after that does ToArray hold
                // a complete zip.
                using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, true))
                {
                    archive.CreateEntryFromFile(typeof(Dalrilor.WebDriverAgent.Resources).Assembly.Location, "lib/netstandard1.0/Dalrilor.WebDriverAgent.dll");
                }

                return stream.ToArray();
            }
        }
    }
}
