/*
 * Checks that debug mode stays off when the command line carries no debug argument.
 */
using DalraNo.Reliability;
using Xunit;

namespace DalraNo.Tests
{
    public class ReliabilityTests
    {
        [Fact]
        public void DebugIsOffWithoutTheDebugArgument()
        {
            Assert.False(DebugMode.DetectCommandLineDebug());
            Assert.False(DebugMode.Debug);
        }
    }
}
