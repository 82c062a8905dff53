using UnityEngine;
using UnityEngine.AI;

/// <summary>
/// The toy visitor's body: a cardboard torso, a round head with dot eyes and two arms. It has
/// renderers only, no collider, so it never blocks the player, the cards or a line of sight. Its
/// DotEyeToyExpression shows how the visitor feels about the work it is looking at.
/// </summary>
public sealed class ToyVisitorVisual : MonoBehaviour
{
    /// <summary>The toy stands a little shorter than the player it visits with.</summary>
    private const float HeightShare = 0.82f;

    public float NavigationRadius { get; private set; }
    public float StandingHeight { get; private set; }
    public Vector3 EyePosition => head != null ? head.TransformPoint(eyeLocal) : transform.position + Vector3.up * StandingHeight;
    public DotEyeToyExpression Expression { get; private set; }

    private Transform head, body;
    private Vector3 eyeLocal;
    private float tempo;
    private ExhibitionVisitorPresence presence;
    private NavMeshAgent agent;

    public static ToyVisitorVisual Create(Transform parent, int seed, float playerStandingHeight, float movementTempo)
    {
        float height = Mathf.Max(0.5f, playerStandingHeight) * HeightShare;
        var root = new GameObject("Toy visitor");
        // Built inactive so the expression wakes with its pivots and eyes already in place.
        root.SetActive(false);
        root.transform.SetParent(parent, false);
        var toy = root.AddComponent<ToyVisitorVisual>();
        toy.StandingHeight = height;
        toy.NavigationRadius = GalleryNavigation.VisitorRadius * playerStandingHeight / 2f;
        toy.tempo = movementTempo;

        var random = new System.Random(seed);
        Color card = Color.HSVToRGB((float)random.NextDouble(), 0.35f, 0.85f);
        Color ink = new Color(0.08f, 0.07f, 0.07f);

        // An unscaled body pivot carries torso, head and arms, so the torso's box scale never skews them.
        toy.body = new GameObject("Body").transform;
        toy.body.SetParent(root.transform, false);
        Part(PrimitiveType.Cube, toy.body, "Torso", new Vector3(0f, height * 0.36f, 0f),
            new Vector3(0.46f, height * 0.62f, 0.24f), card);
        var headPivot = new GameObject("Head pivot").transform;
        headPivot.SetParent(toy.body, false);
        headPivot.localPosition = Vector3.up * height * 0.72f;
        toy.head = Part(PrimitiveType.Sphere, headPivot, "Head", new Vector3(0f, height * 0.14f, 0f),
            Vector3.one * height * 0.28f, Color.Lerp(card, Color.white, 0.5f)).transform;
        // The eyes sit on the front of the head, a little above its centre.
        toy.eyeLocal = new Vector3(0f, 0.12f, 0.45f);

        var expression = root.AddComponent<DotEyeToyExpression>();
        expression.headPivot = headPivot;
        expression.leftArmPivot = Arm(toy.body, -1, height, card);
        expression.rightArmPivot = Arm(toy.body, 1, height, card);
        expression.neutralEyes = Eyes(toy.head, "Neutral eyes", new Vector3(1f, 1f, 1f), 0f, ink);
        expression.curiousEyes = Eyes(toy.head, "Curious eyes", new Vector3(1.35f, 1.35f, 1f), 0f, ink);
        expression.pleasedEyes = Eyes(toy.head, "Pleased eyes", new Vector3(1.3f, 0.45f, 1f), 0f, ink);
        expression.displeasedEyes = Eyes(toy.head, "Displeased eyes", new Vector3(1.2f, 0.5f, 1f), 18f, ink);
        expression.emotion = ToyVisitorEmotion.Neutral;
        toy.Expression = expression;
        root.SetActive(true);
        return toy;
    }

    private void Start()
    {
        presence = GetComponentInParent<ExhibitionVisitorPresence>();
        agent = GetComponentInParent<NavMeshAgent>();
    }

    private void Update()
    {
        if (presence == null) presence = GetComponentInParent<ExhibitionVisitorPresence>();
        VisitorReaction reaction = presence != null ? presence.CurrentReaction : null;
        Expression.SetEmotion(DotEyeToyExpression.ResolveReaction(reaction != null,
            reaction != null && reaction.Art.Positive, reaction != null && reaction.Arrangement.Positive));
        // A walking sway whose beat follows the visitor's tempo; it stills when the agent stops.
        float speed = agent != null ? Mathf.Clamp01(agent.velocity.magnitude) : 0f;
        body.localRotation = Quaternion.Euler(0f, 0f, Mathf.Sin(Time.time * 7f * tempo) * 5f * speed);
    }

    private static GameObject Part(PrimitiveType shape, Transform parent, string name, Vector3 localPosition,
        Vector3 scale, Color color)
    {
        var part = GameObject.CreatePrimitive(shape);
        part.name = name;
        // Removed at once, not at the end of the frame, so no query ever meets the toy's body.
        DestroyImmediate(part.GetComponent<Collider>());
        part.transform.SetParent(parent, false);
        part.transform.localPosition = localPosition;
        part.transform.localScale = scale;
        part.GetComponent<Renderer>().material = new Material(Shader.Find("Standard")) { color = color };
        return part;
    }

    private static Transform Arm(Transform body, int side, float height, Color color)
    {
        var pivot = new GameObject(side < 0 ? "Left arm pivot" : "Right arm pivot").transform;
        pivot.SetParent(body, false);
        pivot.localPosition = new Vector3(side * 0.27f, height * 0.62f, 0f);
        Part(PrimitiveType.Cube, pivot, "Arm", new Vector3(side * 0.04f, -height * 0.17f, 0f),
            new Vector3(0.08f, height * 0.34f, 0.08f), color);
        return pivot;
    }

    private static GameObject Eyes(Transform head, string name, Vector3 shape, float tilt, Color ink)
    {
        var eyes = new GameObject(name);
        eyes.transform.SetParent(head, false);
        for (int side = -1; side <= 1; side += 2)
        {
            var dot = Part(PrimitiveType.Sphere, eyes.transform, "Eye", new Vector3(side * 0.17f, 0.12f, 0.45f),
                Vector3.Scale(Vector3.one * 0.13f, shape), ink);
            dot.transform.localRotation = Quaternion.Euler(0f, 0f, -side * tilt);
        }
        eyes.SetActive(false);
        return eyes;
    }
}
