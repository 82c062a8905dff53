/*
 * Starts a game session, lets four seconds run, then checks that startup created the player, main
 * camera, card manager, card prefab, room root, backed signs and gallery console.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class WorldStartTests
    {
        [Fact]
        public void TheStartBuildsThePlayerTheManagersAndTheRooms()
        {
            // The using declaration disposes the session when the test ends, even after a failed
            // assertion.
            using var game = GameSession.Start();
            game.Seconds(4f);
            Assert.NotNull(Object.FindFirstObjectByType<FirstPersonController>());
            Assert.NotNull(Camera.main);
            Assert.NotNull(Object.FindFirstObjectByType<CardManager>());
            Assert.NotNull(Object.FindFirstObjectByType<CardSpawner>().cardPrefab);
            Assert.NotNull(GameObject.Find("Rooms"));
            // A loop sign's text reads from its -Z side, so its backboard stands on the +Z side.
            var signs = Object.FindObjectsByType<TextMesh>(FindObjectsSortMode.None).Where(text => text.name.StartsWith("Sign_")).ToList();
            Assert.NotEmpty(signs);
            // localPosition is relative to each sign, so this holds however the sign itself is
            // placed or rotated.
            Assert.All(signs, sign => Assert.True(sign.transform.Find("Backboard").localPosition.z > 0f));
            Assert.NotNull(Object.FindFirstObjectByType<GalleryConsole>());
        }
    }
}
