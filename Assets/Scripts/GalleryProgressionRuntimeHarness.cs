using System;
using System.Collections;
using UnityEngine;

/// <summary>
/// The -progressiontest check: runs the gallery-learning effect checks and quits with 0 when all
/// of them passed and nothing logged an error, 1 otherwise.
/// </summary>
public static class GalleryProgressionRuntimeHarness
{
    public static IEnumerator Run()
    {
        using (SmokeLogGuard guard = new SmokeLogGuard())
        {
            IEnumerator checks = GalleryProgressionEffectsHarness.Run();
            Exception failure = null;
            while (true)
            {
                // MoveNext is wrapped because C# forbids yield inside a try that has a catch. A
                // failed Require ends the checks after their finally block restored the game.
                bool moved = false;
                try { moved = checks.MoveNext(); }
                catch (Exception ex) { failure = ex; }
                if (!moved) break;
                yield return checks.Current;
            }

            // The log guard can fail the run even when every Require passed.
            if (failure != null || guard.Failed)
            {
                Debug.LogError("[GalleryProgressionRuntimeHarness] FAIL: " + (failure?.ToString() ?? guard.Report));
                Application.Quit(1);
            }
            else
            {
                Application.Quit(0);
            }
        }
    }
}
