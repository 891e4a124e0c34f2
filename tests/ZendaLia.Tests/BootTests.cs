using Xunit;

namespace ZendaLia.Tests
{
    public class BootTests
    {
        // Nothing configured: the splash shows the first-start help, and after it the settings screen.
        [Fact]
        public void BootShowsFirstStartHelpThenSettings()
        {
            using (var phone = new DeviceHarness())
            {
                var first = phone.Screen();
                Assert.StartsWith("[SplashActivity]", first);
                Assert.Contains("dialog \"Before you start\"", first);
                phone.Run("dialog positive");
                Assert.StartsWith("[WebSettings]", phone.WaitFor("[WebSettings]"));
            }
        }
    }
}
