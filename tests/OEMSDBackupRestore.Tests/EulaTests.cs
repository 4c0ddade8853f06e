using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OEMSDBackupRestore.Tests
{
    public class EulaTests
    {
        [Fact]
        public void NewPhoneShowsTheAgreementUntilItIsAccepted()
        {
            var phone = new Phone();

            string screen = phone.Start("tap nothere", "tap btnCancel");
            Assert.Contains("== EULAPage\nwbEULA: End user license agreement", screen);
            Assert.Contains("btnAgree: [agree]\nbtnCancel: [cancel]", screen);
            Assert.Contains("no such control: nothere", screen);
            Assert.Equal(0, phone.ExitCode);

            Assert.Contains("== EULAPage", phone.Start("tap btnAgree"));
            Assert.StartsWith("== MainPage", phone.Start());
        }
    }
}
