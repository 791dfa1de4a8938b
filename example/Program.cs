using System.Reflection;
using UnityEngine;

// Does the editor's part: builds the scene, sets the scripts' serialized fields as a scene file
// would, and plays frames with the keys that a user types.
public static class Scene
{
    private static Spell prefab;

    public static Player Build()
    {
        Engine.Clear();

        // Ground on layer 8: a floor, a lower floor past its edge at x 5, and a wall.
        Box(new(-2.5f, -0.5f, 0), new(15, 1, 2));
        Box(new(10, -3.5f, 0), new(10, 1, 2));
        Box(new(-4, 2, 0), new(1, 4, 2));
        LayerMask ground = 1 << 8;

        var spell = new GameObject();
        prefab = spell.AddComponent<Spell>();
        Set(prefab, ("graphic", Child(spell, 0)),
            ("ps1", Child(spell, 0).AddComponent<ParticleSystem>()), ("ps2", Child(spell, 0).AddComponent<ParticleSystem>()),
            ("speed", 8f), ("gravity", 2f), ("holdTime", 0.3f), ("lifetime", 3f), ("layerMask", ground));

        var body = new GameObject();
        body.AddComponent<Rigidbody>();
        var box = body.AddComponent<BoxCollider>();
        box.size = new(0.5f, 1.8f, 0.5f);
        box.center = new(0, 0.9f, 0);
        Child(body, 0).AddComponent<Animator>();
        var player = body.AddComponent<Player>();
        Set(player, ("maxSpeed", 5f), ("speedLerpK", 10f), ("jumpSpeed", 6f), ("fallDelay", 0.15f),
            ("spell", prefab), ("castPoint", Child(body, 1.2f).transform), ("castTime", 0.5f),
            ("animationLerpK", 10f), ("ground", ground));
        return player;
    }

    // Holds the keys, joined by + ("-" for none), for that many frames of 1/60 s.
    public static void Play(string keys, int frames)
    {
        Input.held = keys.Split('+').Where(k => k != "-").Select(Enum.Parse<KeyCode>).ToHashSet();
        for (int i = 0; i < frames; i++)
        {
            Engine.Step(1 / 60f);
        }
    }

    // The spells in the scene, not the prefab.
    public static List<Spell> Spells() =>
        Engine.objects.Select(o => o.GetComponent<Spell>()).Where(s => s != null && s != prefab).ToList();

    // Once its ps2 plays.
    public static bool Impact(Spell spell) =>
        ((ParticleSystem)Field(spell, "ps2").GetValue(spell)).isPlaying;

    public static object Value(Animator animator, string name) =>
        animator.values.GetValueOrDefault(Animator.StringToHash(name));

    public static void Main()
    {
        var player = Build();
        var model = player.GetComponentInChildren<Animator>();
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            var words = line.Split();
            Play(words[0], int.Parse(words[1]));
            Console.WriteLine($"t {Time.time:0.00} position {player.transform.position} velocity {player.GetComponent<Rigidbody>().velocity}" +
                $" facing {model.transform.forward.x:0.00} animator velocity {Value(model, "velocity"):0.00} isGrounded {Value(model, "isGrounded")}");
            foreach (var spell in Spells())
            {
                Console.WriteLine($"spell {spell.transform.position}{(spell.transform.parent != null ? " held" : "")}{(Impact(spell) ? " impact" : "")}");
            }
        }
    }

    private static void Box(Vector3 center, Vector3 size)
    {
        var box = new GameObject { layer = 8 }.AddComponent<BoxCollider>();
        box.center = center;
        box.size = size;
    }

    private static GameObject Child(GameObject parent, float height)
    {
        var child = new GameObject();
        child.transform.parent = parent.transform;
        child.transform.localPosition = new(0, height, 0);
        return child;
    }

    private static FieldInfo Field(object script, string name) =>
        script.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);

    // Sets private [SerializeField] fields by name, as a scene file would.
    private static void Set(object script, params (string name, object value)[] fields)
    {
        foreach (var (name, value) in fields)
        {
            Field(script, name).SetValue(script, value);
        }
    }
}
