/*
 * Fetches the configured update manifest and reports whether a newer release exists for this
 * build's channel and platform. CheckNow reloads config and checks its preconditions, then starts
 * the Check coroutine. Check sends a GET request whose body BoundedDownload caps at 64 KiB, and
 * enforces its own deadline. ReadManifest validates every release entry, picks the highest
 * matching version and compares it with the running version. Every outcome goes through SetState,
 * which raises Changed for listeners. The request and check fields hold in-flight work so
 * OnDisable can abort it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;

public sealed class PlaytestUpdates : MonoBehaviour
{
    public enum UpdateState
    {
        Idle, Checking, NotConfigured, UpToDate, UpdateAvailable,
        Offline, InvalidResponse, ConfigurationError, NoRelease
    }

    public const int TimeoutSeconds = 12;
    /// <summary>
    /// The cap is enforced twice: once from the Content-Length header and once from the bytes
    /// actually received.
    /// </summary>
    public const int MaximumManifestBytes = 64 * 1024;

    UnityWebRequest request;
    Coroutine check;
    string statusKey = "PlaytestUpdates.idle";
    string downloadUrl = "";
    string releasePageUrl = "";

    public UpdateState State { get; private set; }
    public string AvailableVersion { get; private set; } = "";
    public bool IsChecking => State == UpdateState.Checking;
    /// <summary>
    /// A release that offers only a page leaves downloadUrl empty, so this stays false even while
    /// an update is available.
    /// </summary>
    public bool CanOpenDownload => State == UpdateState.UpdateAvailable &&
        PlaytestConfig.IsSafeHttpsUrl(downloadUrl);
    public bool CanOpenReleasePage => PlaytestConfig.IsSafeHttpsUrl(ReleasePageUrl);

    public event Action Changed;

    public string StatusText => State == UpdateState.UpdateAvailable
        ? GameCopy.Format("PlaytestUpdates.available", AvailableVersion)
        : GameCopy.Get(statusKey);

    /// <summary>
    /// A page from the chosen release wins. Otherwise the configured page is used, but only while
    /// config is Ready.
    /// </summary>
    string ReleasePageUrl => releasePageUrl.Length > 0 ? releasePageUrl
        : PlaytestConfig.ConfigState == PlaytestConfigState.Ready
            ? PlaytestConfig.Current.releasePageUrl : "";

    /// <summary>
    /// The previous candidate is cleared before any precondition check, so a failed check never
    /// leaves stale URLs behind. isActiveAndEnabled is tested again after SetState because Changed
    /// handlers run inside it and may disable this component before the coroutine starts.
    /// </summary>
    public void CheckNow()
    {
        if (IsChecking || !isActiveAndEnabled) return;
        PlaytestConfig.Reload();
        ClearCandidate();
        if (PlaytestConfig.ConfigState != PlaytestConfigState.Ready)
        {
            SetState(UpdateState.ConfigurationError,
                PlaytestConfig.ConfigState == PlaytestConfigState.Missing
                    ? "PlaytestUpdates.config_missing"
                    : "PlaytestUpdates.config_invalid");
            return;
        }
        if (PlaytestConfig.Current.updateManifestUrl.Length == 0)
        {
            SetState(UpdateState.NotConfigured, "PlaytestUpdates.not_configured");
            return;
        }
        if (PlaytestConfig.BuildState != PlaytestConfigState.Ready)
        {
            SetState(UpdateState.ConfigurationError, "PlaytestUpdates.build_invalid");
            return;
        }
        SetState(UpdateState.Checking, "PlaytestUpdates.checking");
        if (!isActiveAndEnabled) return;
        check = StartCoroutine(Check(PlaytestConfig.Current.updateManifestUrl,
            PlaytestConfig.Build));
    }

    /// <summary>
    /// With redirectLimit 0, redirects are not followed, and a 3xx response is reported as invalid.
    /// The separate deadline uses realtimeSinceStartup, so time scaling cannot stretch it.
    /// </summary>
    IEnumerator Check(string url, PlaytestBuildInfo current)
    {
        var handler = new BoundedDownload();
        request = new UnityWebRequest(url, "GET", handler, null)
        {
            timeout = TimeoutSeconds,
            redirectLimit = 0,
            disposeDownloadHandlerOnDispose = true
        };
        request.SetRequestHeader("Accept", "application/json");
        request.SetRequestHeader("Cache-Control", "no-cache");
        UnityWebRequestAsyncOperation operation = null;
        try { operation = request.SendWebRequest(); }
        catch (Exception) { SetState(UpdateState.Offline, "PlaytestUpdates.offline"); }
        // If SendWebRequest threw, the request is disposed and the coroutine ends with the Offline
        // state already set.
        if (operation == null) { DisposeRequest(); check = null; yield break; }
        var deadline = Time.realtimeSinceStartup + TimeoutSeconds;
        while (!operation.isDone && Time.realtimeSinceStartup < deadline) yield return null;
        if (!operation.isDone)
        {
            request.Abort();
            SetState(UpdateState.Offline, "PlaytestUpdates.offline");
        }
        else if (handler.Exceeded)
            SetState(UpdateState.InvalidResponse, "PlaytestUpdates.invalid_response");
        else if (request.responseCode >= 300 && request.responseCode < 400)
            SetState(UpdateState.InvalidResponse, "PlaytestUpdates.invalid_response");
        else if (request.result != UnityWebRequest.Result.Success)
            SetState(UpdateState.Offline, "PlaytestUpdates.offline");
        else
        {
            try { ReadManifest(handler.Text, current); }
            catch (Exception exception) when (PlaytestConfig.InvalidData(exception))
            {
                ClearCandidate();
                SetState(UpdateState.InvalidResponse, "PlaytestUpdates.invalid_response");
            }
        }
        DisposeRequest();
        check = null;
    }

    /// <summary>
    /// The whole manifest is rejected if any entry is malformed, including entries for other
    /// channels. Releases must number 1 to 128, and each channel/platform/version identity must be
    /// unique. Example: a beta/windows build at 1.2 with entries 1.3 beta/windows and 2.0
    /// stable/windows considers only 1.3, which is newer, so the result is UpdateAvailable with
    /// 1.3.
    /// </summary>
    void ReadManifest(string json, PlaytestBuildInfo current)
    {
        var manifest = PlaytestConfig.ParseObject(json);
        PlaytestConfig.RequireSchema(manifest);
        if (!(manifest["releases"] is JArray releases) || releases.Count == 0 ||
            releases.Count > 128) throw new FormatException();
        var identities = new HashSet<string>(StringComparer.Ordinal);
        Version best = null;
        string bestVersion = "", bestDownload = "", bestPage = "";
        foreach (var item in releases)
        {
            if (!(item is JObject release)) throw new FormatException();
            var releaseVersion = PlaytestConfig.Text(release, "version", false);
            var channel = PlaytestConfig.Text(release, "channel", false);
            var platform = PlaytestConfig.Text(release, "platform", false);
            var download = PlaytestConfig.Text(release, "downloadUrl", true);
            var page = PlaytestConfig.Text(release, "releasePageUrl", true);
            if (!PlaytestConfig.TryVersion(releaseVersion, out var parsed) ||
                !PlaytestConfig.ValidChannel(channel) ||
                !PlaytestConfig.ValidPlatform(platform) ||
                download.Length == 0 && page.Length == 0 ||
                download.Length > 0 && !PlaytestConfig.IsSafeHttpsUrl(download) ||
                page.Length > 0 && !PlaytestConfig.IsSafeHttpsUrl(page) ||
                !identities.Add(channel + "/" + platform + "/" + releaseVersion))
                throw new FormatException();
            if (channel != current.channel || platform != current.platform) continue;
            // Only a strictly greater version replaces the current best, so among equal versions
            // the first entry wins.
            if (best == null || parsed.CompareTo(best) > 0)
            {
                best = parsed; bestVersion = releaseVersion;
                bestDownload = download; bestPage = page;
            }
        }
        // When no entry matches, the state is NoRelease and the running version is never parsed.
        // An unparsable running version throws and becomes InvalidResponse in Check.
        if (best == null) { SetState(UpdateState.NoRelease, "PlaytestUpdates.no_release"); return; }
        if (!PlaytestConfig.TryVersion(current.version, out var applicationVersion))
            throw new FormatException();
        // An equal or older best release counts as up to date.
        if (best.CompareTo(applicationVersion) <= 0)
        {
            SetState(UpdateState.UpToDate, "PlaytestUpdates.up_to_date");
            return;
        }
        // Candidate fields are written only after every check that can throw has passed.
        AvailableVersion = bestVersion;
        downloadUrl = bestDownload;
        releasePageUrl = bestPage;
        SetState(UpdateState.UpdateAvailable, "PlaytestUpdates.available");
    }

    public bool OpenDownload()
    {
        if (!CanOpenDownload) return false;
        Application.OpenURL(downloadUrl);
        return true;
    }

    public bool OpenReleasePage()
    {
        var url = ReleasePageUrl;
        if (!PlaytestConfig.IsSafeHttpsUrl(url)) return false;
        Application.OpenURL(url);
        return true;
    }

    void ClearCandidate()
    {
        AvailableVersion = "";
        downloadUrl = releasePageUrl = "";
    }

    /// <summary>
    /// State and status key are both set before Changed fires, so handlers see a consistent
    /// StatusText.
    /// </summary>
    void SetState(UpdateState state, string key)
    {
        State = state;
        statusKey = key;
        Changed?.Invoke();
    }

    void DisposeRequest()
    {
        request?.Dispose();
        request = null;
    }

    /// <summary>
    /// The coroutine is stopped first so it cannot touch the request after disposal. Moving from
    /// Checking to Idle lets a later CheckNow start again.
    /// </summary>
    void OnDisable()
    {
        if (check != null) StopCoroutine(check);
        check = null;
        if (request != null) { request.Abort(); DisposeRequest(); }
        if (IsChecking) SetState(UpdateState.Idle, "PlaytestUpdates.cancelled");
    }

    /// <summary>
    /// Copies each received chunk into a fixed 64 KiB array. The 8192-byte array passed to the base
    /// class is the receive buffer. Text decodes with throwOnInvalid set, so invalid UTF-8 throws
    /// instead of being replaced.
    /// </summary>
    sealed class BoundedDownload : DownloadHandlerScript
    {
        readonly byte[] bytes = new byte[MaximumManifestBytes];
        int length;
        public bool Exceeded { get; private set; }
        public string Text => new System.Text.UTF8Encoding(false, true)
            .GetString(bytes, 0, length);

        public BoundedDownload() : base(new byte[8192]) { }

        protected override void ReceiveContentLengthHeader(ulong contentLength)
        {
            if (contentLength > MaximumManifestBytes) Exceeded = true;
        }

        protected override bool ReceiveData(byte[] data, int dataLength)
        {
            // The bound uses subtraction so that length plus dataLength cannot overflow. Example:
            // with 65000 bytes held, a 1000-byte chunk exceeds the remaining 536 bytes and sets
            // Exceeded.
            if (Exceeded || dataLength < 0 ||
                dataLength > MaximumManifestBytes - length)
            {
                Exceeded = true;
                return false;
            }
            if (dataLength == 0) return true;
            // A null or short buffer stops the transfer without setting Exceeded, so Check reports
            // it as Offline.
            if (data == null || dataLength > data.Length) return false;
            Buffer.BlockCopy(data, 0, bytes, length, dataLength);
            length += dataLength;
            return true;
        }
    }
}
