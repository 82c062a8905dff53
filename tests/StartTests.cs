using Xunit;

namespace Tests
{
    public class StartTests
    {
        [Fact]
        public void ThePlayerStartsTheGameRunsFramesAndExitsWithTheQuitCode()
        {
            // The room preview switch makes the smoke run quit with 0 after its ten-second wait,
            // which only passes when the installer ran and frames advanced the clock.
            var run = new GameProcess().Run(120, "-smoketest", RoomPreviewCapture.Switch);
            Assert.Contains("[SmokeTest] armed", run.Output);
            Assert.Equal(0, run.ExitCode);
        }
    }
}
