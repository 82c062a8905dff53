/*
 * Keeps one persistent manager object across scene loads and applies frame-rate, VSync and texture
 * settings. When no canvases are assigned in the inspector, it builds error and loading overlays
 * in code, then runs a timed, staged startup sequence behind the loading overlay. Errors pass
 * through a first-in, first-out queue: ShowError enqueues a message and starts a display coroutine
 * only when nothing is on screen, and DismissError shows the next one. DismissError is reached
 * from the OK button, Escape or the timeout. Frame rate and VSync are read from PlayerPrefs during
 * startup and written back on pause, focus loss and destroy.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System;
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// Central application manager that handles app-wide settings, initialization, and global state
/// </summary>
public class AppManager : MonoBehaviour
{
    [Header("Performance Settings")]
    [SerializeField] private int targetFrameRate = 60;
    [SerializeField] private bool enableVSync = true;
    /// <summary>
    /// Converted to a global mipmap limit in SetupPerformanceSettings rather than used as a pixel
    /// cap directly.
    /// </summary>
    [SerializeField] private int maxTextureSize = 1024;
    
    [Header("Error Handling")]
    [SerializeField] private Canvas errorCanvas;
    [SerializeField] private TextMeshProUGUI errorText;
    /// <summary>
    /// Measured in unscaled seconds by ShowNextError, so the timeout still runs while
    /// Time.timeScale is zero.
    /// </summary>
    [SerializeField] private float errorDisplayDuration = 5f;
    
    [Header("Loading System")]
    [SerializeField] private Canvas loadingCanvas;
    [SerializeField] private TextMeshProUGUI loadingText;
    [SerializeField] private Slider loadingProgress;
    [SerializeField] private bool showLoadingOnStart = true;
    
    // Singleton instance
    public static AppManager Instance { get; private set; }
    
    // Error handling queue
    private Queue<string> errorQueue = new Queue<string>();
    /// <summary>
    /// Guard that keeps a single ShowNextError coroutine displaying at a time; set when a message
    /// is dequeued and cleared only by DismissError.
    /// </summary>
    private bool isShowingError = false;
    
    void Awake()
    {
        // Singleton pattern
        if (Instance != null && Instance != this)
        {
            // A second manager removes its whole GameObject and returns before touching Instance
            // or building UI, so the first instance's canvases and settings stay in use.
            Destroy(gameObject);
            return;
        }
        
        Instance = this;
        DontDestroyOnLoad(gameObject);
        
        // Initialize performance settings
        SetupPerformanceSettings();
        
        // Create UI elements if they don't exist
        CreateErrorSystem();
        // Both builders run in Awake so the canvases exist before Start's coroutine shows the
        // loading overlay and before any other component's Start can call ShowError.
        CreateLoadingSystem();
    }
    
    void Start()
    {
        StartCoroutine(InitializeApp());
    }
    
    void SetupPerformanceSettings()
    {
        // Set target frame rate
        Application.targetFrameRate = targetFrameRate;
        
        // Configure VSync
        QualitySettings.vSyncCount = enableVSync ? 1 : 0;
        
        // Set texture limits for better memory management
        QualitySettings.globalTextureMipmapLimit = Mathf.RoundToInt(Mathf.Log(maxTextureSize, 2)) - 10;
        
        // Force garbage collection and unload unused assets
        GC.Collect();
        // UnloadUnusedAssets returns an AsyncOperation that is not awaited here, so the unload
        // finishes in the background.
        Resources.UnloadUnusedAssets();
    }
    
    void CreateErrorSystem()
    {
        // Only when nothing is assigned in the inspector; an assigned canvas is used as it is, and
        // errorText then has to be assigned too, because CreateErrorUI is what sets it.
        if (errorCanvas == null)
        {
            // Create error canvas
            GameObject errorCanvasObj = new GameObject("ErrorCanvas");
            DontDestroyOnLoad(errorCanvasObj);
            errorCanvas = errorCanvasObj.AddComponent<Canvas>();
            errorCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Sorts above the loading canvas (500), so an error raised during startup is drawn
            // over the loading screen.
            errorCanvas.sortingOrder = 1000;
            
            CanvasScaler scaler = errorCanvasObj.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            
            errorCanvasObj.AddComponent<GraphicRaycaster>();
            
            // Create error panel
            CreateErrorUI();
        }
        
        // Hidden until ShowNextError has a message to display.
        errorCanvas.gameObject.SetActive(false);
    }
    
    /// <summary>
    /// Builds a full-screen dimming overlay with a centred 500x200 panel holding a title, the
    /// message text and an OK button.
    /// </summary>
    void CreateErrorUI()
    {
        // Error overlay
        GameObject overlay = new GameObject("ErrorOverlay");
        overlay.transform.SetParent(errorCanvas.transform);
        RectTransform overlayRect = overlay.AddComponent<RectTransform>();
        overlayRect.anchorMin = Vector2.zero;
        overlayRect.anchorMax = Vector2.one;
        overlayRect.offsetMin = Vector2.zero;
        overlayRect.offsetMax = Vector2.zero;
        
        Image overlayImage = overlay.AddComponent<Image>();
        overlayImage.color = new Color(0, 0, 0, 0.8f);
        
        // Error panel
        GameObject panel = new GameObject("ErrorPanel");
        panel.transform.SetParent(overlay.transform);
        RectTransform panelRect = panel.AddComponent<RectTransform>();
        panelRect.sizeDelta = new Vector2(500, 200);
        panelRect.anchorMin = new Vector2(0.5f, 0.5f);
        panelRect.anchorMax = new Vector2(0.5f, 0.5f);
        panelRect.pivot = new Vector2(0.5f, 0.5f);
        panelRect.anchoredPosition = Vector2.zero;
        
        Image panelImage = panel.AddComponent<Image>();
        panelImage.color = new Color(0.05f, 0.05f, 0.05f, 0.97f);
        var panelOutline = panel.AddComponent<Outline>();
        panelOutline.effectColor = new Color(1f, 1f, 1f, 0.18f);
        panelOutline.effectDistance = new Vector2(2, 2);
        
        GameObject title = new GameObject("ErrorTitle");
        title.transform.SetParent(panel.transform);
        RectTransform titleRect = title.AddComponent<RectTransform>();
        titleRect.sizeDelta = new Vector2(450, 30);
        titleRect.anchorMin = new Vector2(0.5f, 1f);
        titleRect.anchorMax = new Vector2(0.5f, 1f);
        titleRect.pivot = new Vector2(0.5f, 1f);
        titleRect.anchoredPosition = new Vector2(0, -10);
        
        TextMeshProUGUI titleText = title.AddComponent<TextMeshProUGUI>();
        titleText.text = GameCopy.Get("AppManager.artworld");
        titleText.font = DorsatorUI.Display;
        titleText.fontSize = 18f;
        titleText.fontStyle = FontStyles.Bold;
        titleText.color = new Color(1f, 1f, 1f, 0.55f);
        titleText.alignment = TextAlignmentOptions.Center;
        
        // Error message
        GameObject message = new GameObject("ErrorMessage");
        message.transform.SetParent(panel.transform);
        RectTransform messageRect = message.AddComponent<RectTransform>();
        messageRect.sizeDelta = new Vector2(450, 100);
        messageRect.anchorMin = new Vector2(0.5f, 0.5f);
        messageRect.anchorMax = new Vector2(0.5f, 0.5f);
        messageRect.pivot = new Vector2(0.5f, 0.5f);
        messageRect.anchoredPosition = new Vector2(0, 10);
        
        // Replaces errorText with the generated component; ShowNextError writes each dequeued
        // message into it.
        errorText = message.AddComponent<TextMeshProUGUI>();
        errorText.font = DorsatorUI.Body;
        errorText.fontSize = 14f;
        errorText.color = Color.white;
        errorText.alignment = TextAlignmentOptions.Center;
        errorText.textWrappingMode = TextWrappingModes.Normal;
        
        // Close button — produced with the shelf's own button treatment
        Button closeButton = DorsatorUI.Button(panel.transform, GameCopy.Get("AppManager.ok"),
            new Color(1f, 1f, 1f, 0.12f), DismissError, 14f);
        DorsatorUI.Place(closeButton.transform as RectTransform,
            new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
            new Vector2(0, 10), new Vector2(100, 30));
    }
    
    void CreateLoadingSystem()
    {
        if (loadingCanvas == null)
        {
            // Create loading canvas
            GameObject loadingCanvasObj = new GameObject("LoadingCanvas");
            DontDestroyOnLoad(loadingCanvasObj);
            loadingCanvas = loadingCanvasObj.AddComponent<Canvas>();
            loadingCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
            loadingCanvas.sortingOrder = 500;
            
            CanvasScaler scaler = loadingCanvasObj.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            
            loadingCanvasObj.AddComponent<GraphicRaycaster>();
            
            CreateLoadingUI();
        }
        
        // Applies to an inspector-assigned canvas as well as a generated one.
        loadingCanvas.gameObject.SetActive(showLoadingOnStart);
    }
    
    void CreateLoadingUI()
    {
        GameObject background = new GameObject("LoadingBackground");
        background.transform.SetParent(loadingCanvas.transform);
        RectTransform bgRect = background.AddComponent<RectTransform>();
        bgRect.anchorMin = Vector2.zero;
        bgRect.anchorMax = Vector2.one;
        bgRect.offsetMin = Vector2.zero;
        bgRect.offsetMax = Vector2.zero;
        Image bgImage = background.AddComponent<Image>();
        bgImage.color = new Color(0, 0, 0, 0.95f);

        GameObject loadingTextObj = new GameObject("LoadingText");
        loadingTextObj.transform.SetParent(loadingCanvas.transform);
        RectTransform textRect = loadingTextObj.AddComponent<RectTransform>();
        textRect.sizeDelta = new Vector2(400, 50);
        textRect.anchorMin = new Vector2(0.5f, 0.5f);
        textRect.anchorMax = new Vector2(0.5f, 0.5f);
        textRect.pivot = new Vector2(0.5f, 0.5f);
        textRect.anchoredPosition = new Vector2(0, 50);
        loadingText = loadingTextObj.AddComponent<TextMeshProUGUI>();
        loadingText.text = GameCopy.Get("AppManager.dorsator");
        loadingText.font = DorsatorUI.Display;
        loadingText.fontSize = 24f;
        loadingText.color = Color.white;
        loadingText.alignment = TextAlignmentOptions.Center;
        loadingText.fontStyle = FontStyles.Bold;

        GameObject progressObj = new GameObject("LoadingProgress");
        progressObj.transform.SetParent(loadingCanvas.transform);
        RectTransform progRect = progressObj.AddComponent<RectTransform>();
        progRect.sizeDelta = new Vector2(300, 20);
        progRect.anchorMin = new Vector2(0.5f, 0.5f);
        progRect.anchorMax = new Vector2(0.5f, 0.5f);
        progRect.pivot = new Vector2(0.5f, 0.5f);
        progRect.anchoredPosition = new Vector2(0, 0);
        
        // Ruled graphite track rather than a rounded pill bar.
        Image progBgImage = progressObj.AddComponent<Image>();
        progBgImage.color = new Color(1f, 1f, 1f, 0.15f);
        
        // The 0 to 1 range matches the progress values InitializeApp passes, from 0.1 up to 1.
        loadingProgress = progressObj.AddComponent<Slider>();
        loadingProgress.minValue = 0f;
        loadingProgress.maxValue = 1f;
        loadingProgress.value = 0f;
        
        // Create fill area
        GameObject fillArea = new GameObject("Fill");
        fillArea.transform.SetParent(progressObj.transform);
        RectTransform fillRect = fillArea.AddComponent<RectTransform>();
        fillRect.anchorMin = Vector2.zero;
        fillRect.anchorMax = Vector2.one;
        fillRect.offsetMin = Vector2.zero;
        fillRect.offsetMax = Vector2.zero;
        
        Image fillImage = fillArea.AddComponent<Image>();
        fillImage.color = Color.white;

        // The fill starts stretched over the whole track; the Slider then resizes it from its
        // value, so at 0.5 it covers half the track.
        loadingProgress.fillRect = fillRect;
        loadingProgress.targetGraphic = fillImage;
    }
    
    /// <summary>
    /// Runs five steps in sequence, each waiting at least 0.5 seconds, so startup takes about 2.5
    /// seconds. If a step's action throws, that step reports the error and skips its wait, and the
    /// remaining steps still run.
    /// </summary>
    IEnumerator InitializeApp()
    {
        if (showLoadingOnStart)
        {
            loadingCanvas.gameObject.SetActive(true);
        }
        
        // Step through initialization as loading progresses through the app
        yield return StartCoroutine(InitializeStep(GameCopy.Get("AppManager.starting"), 0.1f));
        yield return StartCoroutine(InitializeStep(GameCopy.Get("AppManager.connecting"), 0.3f));
        yield return StartCoroutine(InitializeStep(GameCopy.Get("AppManager.preferences"), 0.5f, LoadUserPreferences));
        yield return StartCoroutine(InitializeStep(GameCopy.Get("AppManager.systems"), 0.8f, InitializeSystems));
        yield return StartCoroutine(InitializeStep(GameCopy.Get("AppManager.ready"), 1f));
        
        // The explicit Archive -> exhibition handoff owns the loading screen.
        // Keep the app manager initialized, but never curtain later scenes.
        if (loadingCanvas != null)
            loadingCanvas.gameObject.SetActive(false);
    }
    
    /// <summary>
    /// Updates the label and bar first, then runs the optional action. The try/catch wraps only the
    /// action, because C# does not allow yield return inside a try block that has a catch clause.
    /// </summary>
    IEnumerator InitializeStep(string message, float progress, Action action = null)
    {
        if (loadingText != null)
            loadingText.text = message;
        
        if (loadingProgress != null)
            loadingProgress.value = progress;
        
        try
        {
            action?.Invoke();
        }
        catch (Exception e)
        {
            ShowError(GameCopy.Format("AppManager.initialization_failed_e_message", e.Message));
            yield break;
        }
        
        // WaitForSeconds counts scaled time, unlike the error timer, so this pause lengthens or
        // stalls with Time.timeScale.
        yield return new WaitForSeconds(0.5f); // Minimum time for progress to feel smooth
    }
    
    /// <summary>
    /// Replaces the inspector values with stored ones, using defaults of 60 and 1 (VSync on) when
    /// no key exists. A stored EnableVSync of 0 sets vSyncCount to 0.
    /// </summary>
    void LoadUserPreferences()
    {
        // Load user preferences from PlayerPrefs
        targetFrameRate = PlayerPrefs.GetInt("TargetFrameRate", 60);
        enableVSync = PlayerPrefs.GetInt("EnableVSync", 1) == 1;
        
        // Apply loaded preferences
        Application.targetFrameRate = targetFrameRate;
        QualitySettings.vSyncCount = enableVSync ? 1 : 0;
    }
    
    /// <summary>
    /// Runs as the step at 0.8 progress in InitializeApp.
    /// </summary>
    void InitializeSystems()
    {
        // Force garbage collection
        System.GC.Collect();
        Resources.UnloadUnusedAssets();
    }
    
    /// <summary>
    /// Show an error message to the user
    /// </summary>
    public void ShowError(string message)
    {
        // Every message is queued. A display coroutine is started only when none is showing;
        // otherwise the message waits until DismissError pulls it.
        errorQueue.Enqueue(message);
        
        if (!isShowingError)
        {
            StartCoroutine(ShowNextError());
        }
        
        // Logged immediately, even when the message is still waiting in the queue.
        Debug.LogError($"App Error: {message}");
    }
    
    /// <summary>
    /// Shows one message, then waits until the display duration has elapsed or the canvas has been
    /// hidden by OK or Escape.
    /// </summary>
    IEnumerator ShowNextError()
    {
        if (errorQueue.Count == 0)
            yield break;
        
        isShowingError = true;
        string message = errorQueue.Dequeue();
        
        if (errorText != null)
            errorText.text = message;
        
        if (errorCanvas != null)
            errorCanvas.gameObject.SetActive(true);
        
        // Display the error for a few seconds
        float timer = 0f;
        // The loop ends early as soon as something else deactivates the canvas.
        while (timer < errorDisplayDuration && errorCanvas.gameObject.activeInHierarchy)
        {
            timer += Time.unscaledDeltaTime;
            yield return null; // Wait for next frame without time scale
        }
        
        // Auto-dismiss after timeout
        if (errorCanvas.gameObject.activeInHierarchy)
            DismissError();
    }
    
    /// <summary>
    /// Dismiss the current error message
    /// </summary>
    public void DismissError()
    {
        if (errorCanvas != null)
            errorCanvas.gameObject.SetActive(false);
        
        isShowingError = false;
        
        // Show next error if any are queued
        if (errorQueue.Count > 0)
            StartCoroutine(ShowNextError());
    }
    
    /// <summary>
    /// Show loading screen
    /// </summary>
    public void ShowLoading(string message = null)
    {
        // Only null falls back to the localized default; an empty string clears the label. The
        // progress bar keeps its last value.
        if (message == null)
            message = GameCopy.Get("AppManager.loading");
        
        if (loadingText != null)
            loadingText.text = message;
        
        if (loadingCanvas != null)
            loadingCanvas.gameObject.SetActive(true);
    }
    
    /// <summary>
    /// Hide loading screen
    /// </summary>
    public void HideLoading()
    {
        if (loadingCanvas != null)
            loadingCanvas.gameObject.SetActive(false);
    }
    
    /// <summary>
    /// Update loading progress
    /// </summary>
    public void SetLoadingProgress(float progress, string message = null)
    {
        // Values are not clamped here; the Slider clamps them to its 0 to 1 range, so 1.5 shows as
        // full.
        if (loadingProgress != null)
            loadingProgress.value = progress;
        
        // A null message leaves the current label unchanged.
        if (message != null && loadingText != null)
            loadingText.text = message;
    }
    
    /// <summary>
    /// Escape acts only while an error is visible; each press dismisses one message, and any queued
    /// message appears at once.
    /// </summary>
    void Update()
    {
        // Handle global escape key for closing dialogs
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            // Close error first
            if (errorCanvas != null && errorCanvas.gameObject.activeInHierarchy)
            {
                // Called before dismissing so this Escape press is claimed by the error panel.
                DorsatorGate.ClaimEsc();
                DismissError();
                return; // allow and consume Esc
            }
        }
    }
    
    void OnApplicationPause(bool pauseStatus)
    {
        // Saves when the app is paused.
        if (pauseStatus)
        {
            // App is being paused - save important data
            SaveUserPreferences();
        }
    }
    
    void OnApplicationFocus(bool hasFocus)
    {
        // Also saves on focus loss, so preferences are written even when no pause event arrives.
        if (!hasFocus)
        {
            // App lost focus - save preferences
            SaveUserPreferences();
        }
    }
    
    void SaveUserPreferences()
    {
        // The saved values are the fields, which change only through the inspector or
        // LoadUserPreferences, so this writes back what was configured or loaded.
        PlayerPrefs.SetInt("TargetFrameRate", targetFrameRate);
        PlayerPrefs.SetInt("EnableVSync", enableVSync ? 1 : 0);
        // PlayerPrefs.Save flushes the pending values to storage instead of waiting for
        // application exit.
        PlayerPrefs.Save();
    }
    
    void OnDestroy()
    {
        // Saves a final time when the manager is destroyed.
        SaveUserPreferences();
    }
}
