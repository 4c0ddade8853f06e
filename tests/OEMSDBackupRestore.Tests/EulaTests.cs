/*
 * Checks that the licence page greets each start until it is agreed to, and that cancelling ends
 * the app with exit code 0; the assembly attribute below makes every test class in this assembly
 * run one at a time.
 */
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OEMSDBackupRestore.Tests
{
    public class EulaTests
    {
        [Fact]
        public void AgreementShowsUntilAcceptedAndCancelEndsTheApp()
        {
            var phone = new Phone();

            string screen = phone.Start("tap nothere", "tap btnCancel");
            Assert.Contains("== EULAPage\nwbEULA: End user license agreement", screen);
            Assert.Contains("btnAgree: [agree]\nbtnCancel: [cancel]", screen);
            Assert.Contains("no such control: nothere\n== EULAPage", screen);
            Assert.DoesNotContain("tile:", screen);
            Assert.Equal(0, phone.ExitCode);

            screen = phone.Start("tap btnAgree");
            Assert.StartsWith("== EULAPage", screen);
            Assert.Contains("== MainPage", screen);
            Assert.StartsWith("== MainPage", phone.Start());
        }
    }
}
