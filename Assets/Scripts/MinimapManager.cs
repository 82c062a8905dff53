using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

/// <summary>
/// Manages a minimap showing card locations relative to the player.
/// Pink dot in center represents player, white dots represent cards.
/// </summary>
public class MinimapManager : MonoBehaviour
{
    [Header("Minimap Settings")]
    [Tooltip("Key to toggle minimap visibility")]
    [SerializeField] private KeyCode toggleKey = KeyCode.N;
    
    [Tooltip("Size of the minimap in screen space")]
    [SerializeField] private float minimapSize = 200f;
    
    [Tooltip("Height above player for minimap camera")]
    [SerializeField] private float cameraHeight = 50f;
    
    [Tooltip("How much area the minimap shows (orthographic size)")]
    [SerializeField] private float viewRadius = 25f;
    
    [Tooltip("Corner offset from screen edge")]
    [SerializeField] private Vector2 cornerOffset = new Vector2(20f, 20f);
    
    [Header("Visual Settings")]
    [Tooltip("Color of player dot on minimap")]
    [SerializeField] private Color playerColor = new Color(1f, 0.33f, 0.47f); // Pink
    
    [Tooltip("Color of card dots on minimap")]
    [SerializeField] private Color cardColor = new Color(1f, 1f, 1f, 0.85f);   // White

    [Tooltip("Color of pinned card dots")]
    [SerializeField] private Color pinnedCardColor = new Color(1f, 1f, 1f, 0.4f); // Dim white
    
    [Tooltip("Size of dots on minimap")]
    [SerializeField] private float dotSize = 8f;
    
    [Tooltip("Opacity of minimap background")]
    [SerializeField, Range(0f, 1f)] private float backgroundOpacity = 0.7f;
    
    // References
    private Camera minimapCamera;
    private Canvas minimapCanvas;
    private RawImage minimapDisplay;
    private RenderTexture minimapTexture;
    private Transform playerTransform;
    private GameObject dotContainer;
    private List<GameObject> cardDots = new List<GameObject>();
    // One tracked dot per card, carrying its own CardData reference.
    private List<MinimapCardTracker> trackers = new List<MinimapCardTracker>();

    private Camera mainCamera;
    private Transform cameraParent;
    
    void Start()
    {
        InitializeComponents();
        CreateMinimapUI();
        CreateMinimapCamera();
        UpdateCardDots();
        HideMinimap(); // Start hidden
    }
    
    void InitializeComponents()
    {
        mainCamera = Camera.main;
        if (mainCamera == null)
        {
            mainCamera = FindFirstObjectByType<Camera>();
        }
        
        if (mainCamera != null)
            playerTransform = mainCamera.transform;
        else
            Debug.LogError("Minimap: No camera found for player reference!");
    }
    
    void CreateMinimapUI()
    {
        // Create Canvas
        GameObject canvasGO = new GameObject("MinimapCanvas");
        minimapCanvas = canvasGO.AddComponent<Canvas>();
        minimapCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // A high sorting order keeps the overlay above other screen-space canvases with lower
        // values.
        minimapCanvas.sortingOrder = 100;
        
        CanvasScaler scaler = canvasGO.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920, 1080);
        
        canvasGO.AddComponent<GraphicRaycaster>();
        
        // Create background panel
        GameObject panel = new GameObject("MinimapPanel");
        panel.transform.SetParent(minimapCanvas.transform);
        
        RectTransform panelRect = panel.AddComponent<RectTransform>();
        panelRect.sizeDelta = new Vector2(minimapSize, minimapSize);
        // Anchor and pivot at the top-right corner, so the negative offset pushes the panel inward
        // from that corner.
        panelRect.anchorMin = new Vector2(1, 1);
        panelRect.anchorMax = new Vector2(1, 1);
        panelRect.pivot = new Vector2(1, 1);
        panelRect.anchoredPosition = new Vector2(-cornerOffset.x, -cornerOffset.y);
        
        Image panelImage = panel.AddComponent<Image>();
        panelImage.color = new Color(0, 0, 0, backgroundOpacity);
        // A hairline cool-white rim lifts the dark panel off the scene.
        Outline panelRim = panel.AddComponent<Outline>();
        panelRim.effectColor = new Color(1f, 1f, 1f, 0.18f);
        panelRim.effectDistance = new Vector2(2f, 2f);
        
        // Create display (shows the rendered texture)
        GameObject display = new GameObject("MinimapDisplay");
        display.transform.SetParent(panel.transform);
        
        RectTransform displayRect = display.AddComponent<RectTransform>();
        displayRect.anchorMin = Vector2.zero;
        displayRect.anchorMax = Vector2.one;
        displayRect.offsetMin = Vector2.zero;
        displayRect.offsetMax = Vector2.zero;
        
        minimapDisplay = display.AddComponent<RawImage>();
        
        // Create dot container
        GameObject dots = new GameObject("DotContainer");
        dots.transform.SetParent(panel.transform);
        
        RectTransform dotsRect = dots.AddComponent<RectTransform>();
        dotsRect.anchorMin = Vector2.zero;
        dotsRect.anchorMax = Vector2.one;
        dotsRect.offsetMin = Vector2.zero;
        dotsRect.offsetMax = Vector2.zero;
        
        // The dot container is created after the display, so it draws on top of the camera image.
        dotContainer = dots;
        
        // Create player dot (always in center)
        CreatePlayerDot();
    }
    
    void CreateMinimapCamera()
    {
        // Camera parent to follow player
        GameObject parentGO = new GameObject("MinimapCameraParent");
        cameraParent = parentGO.transform;
        
        GameObject camGO = new GameObject("MinimapCamera");
        camGO.transform.SetParent(cameraParent);
        minimapCamera = camGO.AddComponent<Camera>();
        
        // Orthographic top-down view
        minimapCamera.orthographic = true;
        minimapCamera.orthographicSize = viewRadius;
        minimapCamera.transform.localPosition = new Vector3(0, cameraHeight, 0);
        // A 90 degree pitch looks straight down, so world X maps to image X and world Z to image
        // Y, matching the dot conversion.
        minimapCamera.transform.localRotation = Quaternion.Euler(90f, 0, 0);
        
        // Render settings - only show important layers
        minimapCamera.cullingMask = LayerMask.GetMask("Default");
        minimapCamera.clearFlags = CameraClearFlags.SolidColor;
        minimapCamera.backgroundColor = new Color(0.03f, 0.03f, 0.03f, 1f);
        
        // Create render texture
        minimapTexture = new RenderTexture(256, 256, 16);
        minimapTexture.Create();
        minimapCamera.targetTexture = minimapTexture;
        
        // Assign to display
        minimapDisplay.texture = minimapTexture;
    }
    
    void CreatePlayerDot()
    {
        GameObject dot = new GameObject("PlayerDot");
        dot.transform.SetParent(dotContainer.transform);
        
        RectTransform rect = dot.AddComponent<RectTransform>();
        rect.sizeDelta = new Vector2(dotSize, dotSize);
        rect.anchoredPosition = Vector2.zero; // Always center
        
        Image img = dot.AddComponent<Image>();
        img.color = playerColor;
        img.sprite = CreateCircleSprite();
    }
    
    void UpdateCardDots()
    {
        // Clear existing card dots
        foreach (var dot in cardDots)
        {
            // Entries may already be destroyed with their card. Unity's null check skips those.
            if (dot != null) Destroy(dot);
        }
        cardDots.Clear();
        // Trackers live on the dot objects, so they are cleared together with the dots to keep
        // both lists matched.
        trackers.Clear();
        
        // Create dots for all cards
        foreach (CardData card in CardData.All)
        {
            CreateCardDot(card);
        }
    }
    
    // Card dots stay smaller than the player marker, and very large
    // collections shave them down a touch further.
    private float CardDotSize() => Mathf.Clamp(dotSize - CardData.All.Count / 150f, 2.5f, dotSize) * 0.7f;

    void CreateCardDot(CardData card)
    {
        GameObject dot = new GameObject($"CardDot_{card.GetCardId()}");
        dot.transform.SetParent(dotContainer.transform);

        RectTransform rect = dot.AddComponent<RectTransform>();
        float size = CardDotSize();
        rect.sizeDelta = new Vector2(size, size);

        Image img = dot.AddComponent<Image>();
        img.color = card.IsPinned() ? pinnedCardColor : cardColor;
        img.sprite = CreateCircleSprite();

        // Store reference to card and read its position directly
        MinimapCardTracker tracker = dot.AddComponent<MinimapCardTracker>();
        tracker.targetCard = card;
        tracker.dotRect = rect;
        tracker.dotImage = img;
        tracker.lastPinned = card.IsPinned();

        trackers.Add(tracker);
        cardDots.Add(dot);
    }
    
    /// <summary>
    /// Create a simple circle sprite for dots
    /// </summary>
    Sprite CreateCircleSprite()
    {
        int size = 32;
        Texture2D texture = new Texture2D(size, size);
        Color[] pixels = new Color[size * size];
        
        Vector2 center = new Vector2(size / 2f, size / 2f);
        // A radius two pixels short of half leaves a clear margin, so the circle does not touch
        // the sprite edge.
        float radius = size / 2f - 2f;
        
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float distance = Vector2.Distance(new Vector2(x, y), center);
                pixels[y * size + x] = distance <= radius ? Color.white : Color.clear;
            }
        }
        
        texture.SetPixels(pixels);
        texture.Apply();
        
        return Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
    }
    
    void Update()
    {
        // Toggle minimap visibility. The gamepad map button is ignored while
        // a lamp or a card is carried or the art parcel tool owns input.
        bool gamepadMap = GamepadInput.MapPressed
            && !DorsatorLamps.IsCarryingLamp
            && !ArtParcelTool.OwnsInput
            && FindFirstObjectByType<CardInteraction>()?.HeldCard == null;
        // The keyboard key and the gamepad button both respect the world input block, so neither
        // can open the map behind a blocking screen.
        if ((Input.GetKeyDown(toggleKey) || gamepadMap) && !DorsatorGate.WorldInputBlocked)
        {
            ToggleMinimap();
        }
        
        // Update display if visible
        if (playerTransform != null && minimapCanvas.gameObject.activeInHierarchy)
        {
            UpdateCameraPosition();
            UpdateDotPositions();
        }
    }
    
    void UpdateCameraPosition()
    {
        // Follow player position but only X and Z
        Vector3 playerPos = playerTransform.position;
        // Y is fixed at zero so the child camera stays cameraHeight above the world origin plane
        // rather than above the player's height.
        cameraParent.position = new Vector3(playerPos.x, 0, playerPos.z);
    }
    
    void UpdateDotPositions()
    {
        Vector3 playerPos = playerTransform.position;
        float mapRadius = minimapSize / 2f;
        
        // Update card dot positions between player and card
        foreach (MinimapCardTracker tracker in trackers)
        {
            // Skip dots whose tracker or card has been destroyed.
            if (tracker == null || tracker.targetCard == null) continue;
            
            Vector3 cardPos = tracker.targetCard.transform.position;
            Vector3 offset = cardPos - playerPos;
            
            // Convert world offset to minimap coordinates (X,Z to screen X,Y)
            Vector2 minimapOffset = new Vector2(
                (offset.x / viewRadius) * mapRadius,
                (offset.z / viewRadius) * mapRadius
            );
            
            // Clamp to minimap bounds
            minimapOffset = Vector2.ClampMagnitude(minimapOffset, mapRadius - dotSize);
            
            tracker.dotRect.anchoredPosition = minimapOffset;

            // Re-tint only on pin-state change
            bool pinned = tracker.targetCard.IsPinned();
            // lastPinned caches the tint so Image.color is only assigned when the pin state flips.
            // This avoids a UI rebuild every frame.
            if (pinned != tracker.lastPinned)
            {
                tracker.lastPinned = pinned;
                tracker.dotImage.color = pinned ? pinnedCardColor : cardColor;
            }
        }
    }
    
    /// <summary>
    /// Refresh minimap when cards are added/removed
    /// </summary>
    public void RefreshCardDots()
    {
        UpdateCardDots();
    }
    
    /// <summary>
    /// Toggle minimap visibility
    /// </summary>
    public void ToggleMinimap()
    {
        bool isVisible = minimapCanvas.gameObject.activeInHierarchy;
        // Canvas and camera switch together, so the render texture is not redrawn while the map is
        // hidden.
        minimapCanvas.gameObject.SetActive(!isVisible);
        minimapCamera.gameObject.SetActive(!isVisible);
    }
    
    /// <summary>
    /// Hide minimap
    /// </summary>
    public void HideMinimap()
    {
        minimapCanvas.gameObject.SetActive(false);
        minimapCamera.gameObject.SetActive(false);
    }
    
    void OnDestroy()
    {
        if (minimapTexture != null)
        {
            // Release frees the GPU memory. The RenderTexture object itself is not destroyed here.
            minimapTexture.Release();
        }
    }
}

/// <summary>
/// Component to track a card and its dot on the minimap
/// </summary>
public class MinimapCardTracker : MonoBehaviour
{
    public CardData targetCard;
    public RectTransform dotRect;
    public Image dotImage;
    public bool lastPinned;
}
