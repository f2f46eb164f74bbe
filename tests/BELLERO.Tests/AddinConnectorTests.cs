/*
 * Runs the add-in connector as its own process under mono through TestEnvironment.Run and checks
 * its exit code and streams. It covers three cases: wrong arguments print the usage, a connect
 * with no Excel window fails inside its catch, and shutdown_notify closes a running upgrader.
 */
using System.Diagnostics;
using Xunit;

namespace BELLERO.Tests
{
    public class AddinConnectorTests
    {
        [Theory]
        [InlineData()]
        [InlineData("prefix", "toggle")]
        public void BadArgumentsPrintTheUsage(params string[] args)
        {
            var result = TestEnvironment.Run("AddinConnector.exe", args);
            // Both argument sets here end with 255, the same code as the failed connect below.
            Assert.Equal(255, result.code);
            Assert.Contains("Usage: AddinConnector.exe", result.error);
        }

        [Fact]
        public void ConnectWithoutExcelWindowsEndsInItsCatch()
        {
            var result = TestEnvironment.Run("AddinConnector.exe", "BELLERO", "connect");
            Assert.Equal(255, result.code);
            Assert.Contains("FindWindowEx", result.error);
        }

        [Fact]
        public void ShutdownNotifyClosesTheUpgrader()
        {
            string folder = TestEnvironment.NewFolder("upgrade");
            using (Process upgrader = TestEnvironment.StartNamed("SpreadSheetSpaceUpgrade", folder))
            {
                // StartNamed runs the upgrader under its own process name, so this waits until
                // that name is listed before notifying.
                Assert.True(TestEnvironment.WaitFor(() => Process.GetProcessesByName("SpreadSheetSpaceUpgrade").Length > 0, 10000));
                var result = TestEnvironment.Run("AddinConnector.exe", "shutdown_notify");
                Assert.Equal(0, result.code);
                Assert.Contains("Closed", result.output);
                // Up to 10 seconds for the upgrader itself to end, so the reported "Closed" is
                // matched by the process exiting.
                Assert.True(upgrader.WaitForExit(10000));
            }
        }
    }
}
