/*
 * Checks that the phone harness answers a bad command with a single error line and leaves the
 * screen unchanged. It also walks through importing the sample configuration against a test server
 * and opening one connection's page.
 */
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

namespace ZendaLia.Tests
{
    public class StartTests
    {
        // A command the phone does not know, or an id not on the screen: one line of error, and the phone goes on.
        [Theory]
        [InlineData("frobnicate now", "error: unknown command frobnicate; commands: screen, ")]
        [InlineData("tap noSuchView", "error: no view noSuchView")]
        public void BadCommandAnswersOneErrorLine(string command, string error)
        {
            using (var phone = new DeviceHarness())
            {
                var before = phone.Screen();
                var said = phone.Run(command);
                Assert.StartsWith(error, said);
                // The answer without its trailing newlines must equal its first line, so it holds
                // one line only.
                Assert.Equal(said.TrimEnd('\n'), said.Split('\n')[0]);
                // A bad command leaves the screen exactly as it was.
                Assert.Equal(before, phone.Screen());
            }
        }

        // The README's walkthrough: open the sample file, confirm, the list shows its connections, tap one -> its page.
        [Fact]
        public void SampleConfigImportThenOpenConnectionPage()
        {
            using (var server = new ServerHarness())
            using (var phone = new DeviceHarness())
            {
                var file = Path.Combine(phone.DataDir, "Sample.KaratConfig");
                // The sample's port 5080 is replaced by the test server's port wherever it is the
                // whole text of an element.
                File.WriteAllText(file, File.ReadAllText(Sample()).Replace(">5080<", ">" + server.Port + "<"));
                Assert.Contains("dialog: Restore the configuration from this file?", phone.Run("open " + file));
                var list = phone.Run("dialog positive");
                Assert.StartsWith("[UserConnectionList]", list);
                Assert.Contains("\"Local Karat (http)\"", list);
                Assert.Contains("\"Local Karat (https)\"", list);
                phone.Run("tap btnAdminList");
                phone.Run("item 0");
                // Waits for the page text that carries the AppId.
                var page = phone.WaitFor("AppId: ");
                Assert.StartsWith("[MainActivity]", page);
                Assert.Contains("page " + server.Url + "/karat/ \"Karat AppId ", page);
                Assert.Contains("Firms: F1 Firm One", page);
                // The server logs the connection test to /karat/test together with its firm list.
                Assert.Contains("/karat/test -> 200 Firms:F1^Firm One", server.Output);
            }
        }

        /// <summary>
        /// CallerFilePath fills in this source file's path at compile time, so the sample is found
        /// two folders up under samples, wherever the tests run.
        /// </summary>
        static string Sample([CallerFilePath] string self = "") => Path.Combine(Path.GetDirectoryName(self), "..", "..", "samples", "Sample.KaratConfig");
    }
}
