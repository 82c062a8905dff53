using UnityEngine;
using Xunit;

namespace Tests
{
    public class WorldStartTests
    {
        [Fact]
        public void TheStartBuildsThePlayerTheManagersAndTheRooms()
        {
            using var game = GameSession.Start();
            game.Seconds(4f);
            Assert.NotNull(Object.FindFirstObjectByType<FirstPersonController>());
            Assert.NotNull(Camera.main);
            Assert.NotNull(Object.FindFirstObjectByType<CardManager>());
            Assert.NotNull(Object.FindFirstObjectByType<CardSpawner>().cardPrefab);
            Assert.NotNull(GameObject.Find("Rooms"));
            Assert.NotNull(Object.FindFirstObjectByType<GalleryConsole>());
        }
    }
}
