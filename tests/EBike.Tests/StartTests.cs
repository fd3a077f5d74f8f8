using Xunit;

namespace EBike.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartScreenListsTheSavedBike()
        {
            new RunningApp();
            RunningApp.UntilShown<Pages.ListOfDevicesPage>();
            RunningApp.Until(() => RunningApp.Text.Contains(RunningApp.BikeName), "the saved bike");
        }
    }
}
