/*
 * Starts the library on a fresh fixture and checks that configuration initialized, that MTBFocus
 * has its concrete type, and that an unknown name gives null.
 */
using Xunit;
using ZENLELIO.MTB.MicControl;

namespace MTBCtrlCan29Stands.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartCreatesEveryConfiguredComponentAndInitializes()
        {
            // Disposal stops the library and deletes the fixture's temporary configuration copy.
            using (StandFixture stand = new StandFixture())
            {
                Assert.True(stand.Root.Configuration.IsInitialized);
                Assert.IsType<MTBCtrlFocusCan29Stands>(stand.Root.GetComponentFullConfig("MTBFocus"));
                Assert.Null(stand.Root.GetComponentFullConfig("MTBNoSuchPart"));
            }
        }
    }
}
