/*
 * Checks that a started plug-in is initialized and serves its config page with the GlobalMqttOnly
 * field and the note that accounts are not started. Another page name must not get that field.
 */
using Xunit;

namespace HSPI_RendarenTuya.Tests
{
    public class StartTests
    {
        [Fact]
        public void PluginStartsRegistersTheConfigPageAndServesIt()
        {
            using (Harness harness = new Harness())
            {
                Assert.True(harness.Plugin.IsInitialized);
                string page = harness.Run("page RendarenTuyaConfig");
                Assert.Contains("name='GlobalMqttOnly'", page);
                Assert.Contains("Accounts are not started", page);
                Assert.DoesNotContain("name='GlobalMqttOnly'", harness.Run("page SomeOtherPage"));
            }
        }
    }
}
