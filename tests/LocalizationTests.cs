using DalraNo.Localization;
using Xunit;

namespace DalraNo.Tests
{
    // Enums named like the program's own, so their resource keys are the real ones.
    public enum DriveState { Forward, Sideways }
    public enum Visibility { Hidden }

    public class LocalizationTests
    {
        [Fact]
        public void GetDisplayNameReadsTheResourceOrMarksItMissing()
        {
            Assert.Equal("Forward", DriveState.Forward.GetDisplayName());
            Assert.Equal("[[Sideways]]", DriveState.Sideways.GetDisplayName());
            // A blank resource counts as missing.
            Assert.Equal("[[Hidden]]", Visibility.Hidden.GetDisplayName());
            Assert.Equal("Turn Left", Resources.DriveState_Left);
        }
    }
}
