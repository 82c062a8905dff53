using System;
using System.Collections;
using System.Reflection;
using UnityEngine;

/// <summary>
/// Self-check for the toy visitors' feelings: a visitor who likes both the art and its hanging
/// looks pleased, mixed verdicts look curious, two dislikes look displeased, and the face relaxes
/// when the thought ends. The body must never carry a collider.
/// </summary>
public static class ToyVisitorRuntimeHarness
{
    public static IEnumerator Run()
    {
        // It builds fixtures in the scene and waits on frames, so it runs only in smoke isolation.
        if (!DorsatorSystems.IsSmokeTest)
            throw new InvalidOperationException("Toy visitor harness requires smoke isolation.");
        // Fixtures sit high above the gallery centre so scene geometry cannot interfere.
        var root = new GameObject("[ToyVisitorRuntimeHarness]");
        root.transform.position = ArtWorldLayout.GalleryCenter + Vector3.up * 120f;
        try
        {
            var visitor = new GameObject("Toy visitor fixture");
            visitor.transform.SetParent(root.transform, false);
            var toy = ToyVisitorVisual.Create(visitor.transform, 7, GalleryNavigation.PlayerStandingHeight(), 1f);
            var presence = visitor.AddComponent<ExhibitionVisitorPresence>();
            presence.Initialize(1, null, null, true, true, 1f);
            Require(toy.GetComponentsInChildren<Collider>(true).Length == 0, "The toy visitor's body carries a collider.");
            Require(toy.StandingHeight > 0f && toy.NavigationRadius > 0f &&
                toy.EyePosition.y > visitor.transform.position.y, "The toy visitor has no usable size or eyes.");

            var card = Card(root.transform, "toy-visitor-fixture", "Toy Fixture");
            yield return Feel(presence, toy, card,
                VisitorReaction.Evaluate(2.4, true, false, 0, 0, 1.5f, true, 0), ToyVisitorEmotion.Pleased);
            yield return Feel(presence, toy, card,
                VisitorReaction.Evaluate(2.4, true, false, 2, 0, 1.5f, true, 1), ToyVisitorEmotion.Curious);
            yield return Feel(presence, toy, card,
                VisitorReaction.Evaluate(0.48, true, false, 2, 0, 1.5f, true, 0), ToyVisitorEmotion.Displeased);
            presence.StopObserving();
            yield return null; yield return null;
            Require(toy.Expression.emotion == ToyVisitorEmotion.Neutral, "The toy visitor kept a feeling after its thought ended.");
            Debug.LogWarning("[ToyVisitorRuntimeHarness] PASS — pleased, curious, displeased and neutral faces follow the visitor's thoughts.");
        }
        finally
        {
            UnityEngine.Object.Destroy(root);
        }
    }

    private static IEnumerator Feel(ExhibitionVisitorPresence presence, ToyVisitorVisual toy, CardData card,
        VisitorReaction reaction, ToyVisitorEmotion expected)
    {
        presence.Observe(card, reaction, 20f);
        yield return null; yield return null;
        Require(toy.Expression.emotion == expected,
            "The toy visitor shows " + toy.Expression.emotion + " where its thought asks for " + expected + ".");
        GameObject eyes = expected == ToyVisitorEmotion.Pleased ? toy.Expression.pleasedEyes
            : expected == ToyVisitorEmotion.Curious ? toy.Expression.curiousEyes : toy.Expression.displeasedEyes;
        Require(eyes.activeSelf && !toy.Expression.neutralEyes.activeSelf, "The toy visitor's eyes do not match its feeling.");
    }

    private static CardData Card(Transform parent, string id, string title)
    {
        var gameObject = new GameObject(title);
        gameObject.transform.SetParent(parent, false);
        // The card stays inactive so its own components do not run; it is marked pinned the way
        // the visitor harness does.
        gameObject.SetActive(false);
        var card = gameObject.AddComponent<CardData>();
        card.id = id;
        card.title = title;
        typeof(CardData).GetField("isPinned", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(card, true);
        return card;
    }

    private static void Require(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException("[ToyVisitorRuntimeHarness] " + message);
    }
}
