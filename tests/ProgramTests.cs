/*
 * Runs the program with --machineId and expects exit code 0 and a single 32-digit uppercase
 * hexadecimal id, with only trailing whitespace after it.
 */
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace XcuitRunner.Tests
{
    public class ProgramTests
    {
        [Fact]
        public async Task MachineIdPrintsTheIdAndStops()
        {
            var (exitCode, output, _) = await TestProgram.RunAsync("xcuitrunner", "--machineId");

            Assert.Equal(0, exitCode);
            Assert.Matches("^[0-9A-F]{32}\\s*$", output);
        }
    }
}
