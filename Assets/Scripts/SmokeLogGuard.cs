using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Watches the log while it lives: every error, exception and failed assertion is recorded, so
/// a self-check can fail on problems that did not throw into it.
/// </summary>
public sealed class SmokeLogGuard : IDisposable
{
    private readonly List<string> entries = new List<string>();
    private bool disposed;

    public SmokeLogGuard()
    {
        Application.logMessageReceived += Record;
    }

    public bool Failed { get { lock (entries) return entries.Count > 0; } }

    /// <summary>
    /// The recorded entries, one per line ("Exception: message" followed by its stack).
    /// </summary>
    public string Report { get { lock (entries) return string.Join(Environment.NewLine, entries); } }

    private void Record(string condition, string stackTrace, LogType type)
    {
        if (type != LogType.Error && type != LogType.Exception && type != LogType.Assert) return;
        string entry = type + ": " + condition
            + (string.IsNullOrEmpty(stackTrace) ? "" : Environment.NewLine + stackTrace.TrimEnd());
        lock (entries) entries.Add(entry);
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        Application.logMessageReceived -= Record;
    }
}
