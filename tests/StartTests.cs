using UnityEngine;
using Xunit;

namespace Tests
{
    public class StartTests
    {
        [Fact]
        public void ThePlayerStartsTheGameRunsFramesAndExitsWithTheQuitCode()
        {
            // The room preview makes the smoke run quit with 0 after its ten-second wait, which
            // only passes when the installer ran, the rooms were built and frames advanced the clock.
            var game = new GameProcess();
            string capture = System.IO.Path.Combine(game.DataPath, "rooms.png");
            var run = game.Run(120, "-smoketest", RoomPreviewCapture.Switch + capture);
            Assert.Contains("[SmokeTest] armed", run.Output);
            Assert.True(System.IO.File.Exists(capture), run.Output);
            Assert.Equal(0, run.ExitCode);
        }

        [Fact]
        public void TheGateBlocksTheWorldForModalsAndTheCloseFrameAndHandsEscOnceAFrame()
        {
            using var game = GameSession.Start();
            Assert.False(DorsatorGate.WorldInputBlocked);
            DorsatorGate.DeliveryOrderActive = true;
            Assert.True(DorsatorGate.WorldInputBlocked);
            DorsatorGate.DeliveryOrderActive = false;
            DorsatorGate.TypingInField = true;
            Assert.True(DorsatorGate.WorldInputBlocked);
            DorsatorGate.TypingInField = false;
            // The frame a menu closed on is blocked, the next one is not.
            DorsatorGate.DeliveryOrderClosedFrame = Time.frameCount;
            Assert.True(DorsatorGate.WorldInputBlocked);
            game.Frames(1);
            Assert.False(DorsatorGate.WorldInputBlocked);

            Assert.False(DorsatorGate.EscClaimedThisFrame);
            DorsatorGate.ClaimEsc();
            Assert.True(DorsatorGate.EscClaimedThisFrame);
            game.Frames(1);
            Assert.False(DorsatorGate.EscClaimedThisFrame);

            // Freezing takes walking and the card hands away and gives back what was there.
            var player = Object.FindFirstObjectByType<FirstPersonController>();
            var hands = Object.FindFirstObjectByType<CardInteraction>();
            player.canMove = false;
            DorsatorGate.SetPlayerFrozen(true);
            Assert.False(player.canMove || hands.enabled);
            DorsatorGate.SetPlayerFrozen(false);
            Assert.False(player.canMove);
            Assert.True(hands.enabled);
        }

        [Fact]
        public void TheSmokeLogGuardCatchesErrorsWhileItLives()
        {
            using var game = GameSession.Start();
            var guard = new SmokeLogGuard();
            Debug.LogWarning("a warning is not a failure");
            Assert.False(guard.Failed);
            Debug.LogError("the error it must catch");
            Assert.True(guard.Failed);
            Assert.Contains("the error it must catch", guard.Report);
            guard.Dispose();
            Debug.LogError("after it ended");
            Assert.DoesNotContain("after it ended", guard.Report);
        }
    }
}
