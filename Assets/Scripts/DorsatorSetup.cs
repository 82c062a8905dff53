using UnityEngine;

/// <summary>
/// The world host. It builds in code what the first scene held: the player with its camera, the
/// card managers and their card template, and the menu and HUD managers; then it starts the
/// installers that bring up the look, the caption, the lamps, the rooms, deliveries and screen
/// effects. Anything that already exists is kept, and the installers guard themselves, so a second
/// setup builds nothing twice.
/// </summary>
public sealed class DorsatorSetup : MonoBehaviour
{
    // A 2 m capsule centred on the player object; the eyes sit 0.7 m above its centre.
    const float PlayerHeight = 2f, PlayerRadius = 0.4f, EyeOffset = 0.7f;
    // The card is a unit face in local x and z, thin in y, with its art facing transform.up.
    static readonly Vector3 CardScale = new Vector3(1f, 0.02f, 1f);

    void Awake()
    {
        if (FindFirstObjectByType<FirstPersonController>() == null) BuildPlayer();
        Ensure<CardManager>("CardManager");
        // The minimap starts before the spawner, so its dots are ready for a restored collection.
        Ensure<MinimapManager>("MinimapManager");
        CardSpawner spawner = Ensure<CardSpawner>("CardSpawner");
        if (spawner.cardPrefab == null) spawner.cardPrefab = BuildCardTemplate(spawner.transform);
        _ = ArtCatalog.Instance;
        Ensure<TutorialManager>("TutorialManager");
        Ensure<PauseMenuManager>("PauseMenuManager");
        Ensure<SettingsManager>("SettingsManager");
        Ensure<AppManager>("AppManager");

        DorsatorLook.Install();
        DorsatorCaption.Install();
        DorsatorLamps.Install();
        DorsatorLibrary.Install();
        ArtDelivery.Install();
        DorsatorScreenFX.Install();
    }

    static T Ensure<T>(string name) where T : Component
    {
        T existing = FindFirstObjectByType<T>();
        return existing != null ? existing : new GameObject(name).AddComponent<T>();
    }

    static void BuildPlayer()
    {
        // Built inactive so the controller and the card hands wake with their camera in place.
        var player = new GameObject("Player");
        player.SetActive(false);
        // It stands where the scene had it: at the layout's spawn, facing the delivery pile.
        Vector3 toward = ArtWorldLayout.DumpPoint - ArtWorldLayout.SpawnPos;
        toward.y = 0f;
        player.transform.SetPositionAndRotation(ArtWorldLayout.SpawnPos, Quaternion.LookRotation(toward));
        var body = player.AddComponent<CharacterController>();
        body.height = PlayerHeight;
        body.radius = PlayerRadius;
        body.center = Vector3.zero;

        var eyes = new GameObject("Main Camera");
        eyes.tag = "MainCamera";
        eyes.transform.SetParent(player.transform, false);
        eyes.transform.localPosition = Vector3.up * EyeOffset;
        eyes.AddComponent<Camera>();
        eyes.AddComponent<AudioListener>();

        player.AddComponent<FirstPersonController>();
        player.AddComponent<CardInteraction>();
        player.SetActive(true);
    }

    /// <summary>
    /// The card that every delivered, restored or test card is instantiated from. It waits under an
    /// inactive holder, so it never runs itself while its copies start active.
    /// </summary>
    static GameObject BuildCardTemplate(Transform parent)
    {
        var holder = new GameObject("Card template");
        holder.SetActive(false);
        holder.transform.SetParent(parent, false);
        var card = GameObject.CreatePrimitive(PrimitiveType.Cube);
        card.name = "Card";
        card.transform.SetParent(holder.transform, false);
        card.transform.localScale = CardScale;
        var body = card.AddComponent<Rigidbody>();
        body.mass = 0.4f;
        body.interpolation = RigidbodyInterpolation.Interpolate;
        body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
        card.AddComponent<CardData>();
        card.AddComponent<TradingCardView>();
        return card;
    }
}
