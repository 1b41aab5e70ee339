/*
 * Builds a small game world from text lines and runs it in fixed time steps. Each line has any
 * text after '#' removed and is split on whitespace. A line starting with "at" is queued as a
 * timed event; any other line builds ground, lava, walls, areas, traps or creatures at once. The
 * constructor installs fresh ZoneSystem and Pathfinding singletons, so one World is live at a
 * time, and Dispose destroys what it built and clears them. Tick advances Time.time, fires the due
 * events and then updates the AI of every living creature. A line that cannot be read is reported
 * with its line number and skipped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// The host's part: builds a world from the lines of a world file with the stand-ins, and ticks
/// every creature's AI while advancing game time. Ground is listed before what stands on it.
/// </summary>
public sealed class World : IDisposable
{
    private readonly List<GameObject> objects = new List<GameObject>();
    /// <summary>
    /// Each event keeps its 1-based source line so that an unreadable event can be reported when it
    /// fires, not when it is read.
    /// </summary>
    private readonly List<(float At, string[] Words, int Line)> events = new List<(float, string[], int)>();
    /// <summary>
    /// Event times and Seconds count from the moment the world was built, not from the global
    /// clock.
    /// </summary>
    private readonly float start = Time.time;
    public readonly Dictionary<string, Character> Creatures = new Dictionary<string, Character>();
    public float RunSeconds = 60f;

    public World(params string[] lines)
    {
        ZoneSystem.instance = new ZoneSystem();
        Pathfinding.instance = new Pathfinding();
        for (var i = 0; i < lines.Length; i++)
        {
            // Splitting on a null separator array splits on any whitespace. For example, "wall 0 8
            // 6 2 0.5 # x" gives the words wall, 0, 8, 6, 2 and 0.5.
            var words = lines[i].Split('#')[0].Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) continue;
            var line = i + 1;
            Read(words, line, w =>
            {
                // "at 5 hit H 1 0 5" queues At=5 with the words hit H 1 0 5. Only the time is
                // parsed now; the rest is checked when the event fires.
                if (w[0] == "at") events.Add((Number(w[1]), w.Skip(2).ToArray(), line));
                else Build(w);
            });
        }
    }

    public Character this[string name] => Creatures[name];
    public float Seconds => Time.time - start;

    public void Tick(float dt)
    {
        Time.time += dt;
        // The due events are copied first so they can be removed while looping. Several events due
        // in one tick fire in file order, not time order, and an event at time 0 or earlier fires
        // on the first tick.
        foreach (var due in events.Where(e => e.At <= Seconds).ToList())
        {
            events.Remove(due);
            Console.WriteLine($"t={Seconds:0.0}s {string.Join(" ", due.Words)}");
            Read(due.Words, due.Line, Happen);
        }
        // Creatures are snapshotted and dead ones skipped. Players have no MonsterAI, so GetBaseAI
        // can be null and is skipped by ?..
        foreach (var creature in Creatures.Values.Where(c => !c.IsDead()).ToList()) creature.GetBaseAI()?.UpdateAI(dt);
    }

    public void Run(float seconds)
    {
        // The 0.05 s margin absorbs float drift. Run(1.5) from 0 ticks 15 times: after 14 ticks
        // Seconds is about 1.4, which is below 1.45, so one more tick reaches 1.5 and stops.
        // Without the margin, a sum like 1.4999 would add a 16th tick.
        for (var end = Seconds + seconds - 0.05f; Seconds < end;) Tick(0.1f);
    }

    public void Dispose()
    {
        // A trap's area is a child of the trap and is also in this list. Destroying the trap
        // removes the area first, and the later Destroy of the area does nothing.
        foreach (var each in objects) Object.Destroy(each);
        ZoneSystem.instance = null;
        Pathfinding.instance = null;
    }

    private static void Read(string[] words, int line, Action<string[]> action)
    {
        // Only these three exception types are reported; any other exception propagates to the
        // caller of Build, Happen or the constructor.
        try { action(words); }
        catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is KeyNotFoundException)
        { Console.WriteLine($"line {line}: cannot read '{string.Join(" ", words)}'"); }
    }

    private void Build(string[] w)
    {
        // Missing words raise IndexOutOfRangeException and bad numbers raise FormatException, and
        // Read reports both.
        switch (w[0])
        {
            case "water": ZoneSystem.instance.m_waterLevel = Number(w[1]); break;
            case "run": RunSeconds = Number(w[1]); break;
            case "lava": ZoneSystem.instance.m_lava.Add(Area(w, 0f, 100f)); break;
            case "ground":
                // The box spans from 50 below the given height up to it, so its top face is the
                // ground. Field "ground -40 -40 40 40 32" gives centre (0, 7, 0), size (80, 50,
                // 80) and top at 32.
                var ground = Area(w, Number(w[5]) - 50f, 50f);
                Add<BoxCollider>("ground", "terrain", ground.center).size = ground.size;
                break;
            case "wall":
                // The wall's base stands on the ground at x, z. The words give width, height and
                // depth. "wall 0 8 6 2 0.5" on Field spans x -3..3, y 32..34 and z 7.75..8.25.
                var wall = Add<BoxCollider>("wall", "piece", At(w[1], w[2]));
                wall.gameObject.AddComponent<Piece>();
                wall.size = new Vector3(Number(w[3]), Number(w[4]), Number(w[5]));
                wall.center = Vector3.up * (wall.size.y / 2f);
                break;
            case "fire":
                Add<SphereCollider>("fire", "Default", At(w[1], w[2]), Number(w[3])).gameObject.AddComponent<EffectArea>().m_type = EffectArea.Type.Fire;
                break;
            case "smoke": Add<SphereCollider>("smoke", "smoke", At(w[1], w[2]), Number(w[3])); break;
            case "trap":
                // The trap object has a Piece but no collider. Its reach is a child trigger sphere
                // whose Aoe radius equals the sphere radius and which hits friendly targets.
                var trap = Add<Piece>("trap", "piece", At(w[1], w[2]));
                var area = Add<SphereCollider>("trap area", "Default", trap.transform.position, Number(w[3]));
                area.transform.parent = trap.transform;
                var aoe = area.gameObject.AddComponent<Aoe>();
                aoe.m_hitFriendly = true;
                aoe.m_radius = area.radius;
                aoe.m_damage.m_blunt = Number(w[4]);
                break;
            case "player": Creature<Player>(w[1], "Player", w[2], w[3], Array.Empty<string>()); break;
            // Options start at w[5], and "tamed" is appended last, so it is applied after the
            // other options.
            case "tame": Creature<Character>(w[1], w[2], w[3], w[4], w.Skip(5).Append("tamed").ToArray()); break;
            case "wild": Creature<Character>(w[1], w[2], w[3], w[4], Array.Empty<string>()); break;
            default: throw new FormatException();
        }
    }

    private void Happen(string[] w)
    {
        // The creature is looked up before the verb, so an unknown name is reported even when the
        // verb is unknown too.
        var creature = Creatures[w[1]];
        switch (w[0])
        {
            case "hit":
                // The hit point lies one direction-length behind the creature. "hit H 1 0 5" on H
                // at (10, 32, 0) gives dir (1, 0, 0), point (9, 32, 0) and blunt 5. A sixth word
                // names the attacker.
                var hit = new HitData { m_dir = new Vector3(Number(w[2]), 0f, Number(w[3])), m_attacker = w.Length > 5 ? Creatures[w[5]] : null };
                hit.m_point = creature.transform.position - hit.m_dir;
                hit.m_damage.m_blunt = Number(w[4]);
                creature.Damage(hit);
                break;
            case "tame": creature.SetTamed(true); break;
            // "none" clears the follow target. Any other name must be a creature with a MonsterAI.
            case "follow": ((MonsterAI)creature.GetBaseAI()).SetFollowTarget(w[2] == "none" ? null : Creatures[w[2]].gameObject); break;
            case "move": creature.transform.position = At(w[2], w[3]); break;
            default: throw new FormatException();
        }
    }

    /// <summary>A creature with its network view, body and, for all but players, a MonsterAI.</summary>
    private void Creature<T>(string name, string kind, string x, string z, string[] options) where T : Character, new()
    {
        // The collider's centre is raised by half its height so its base rests on the ground
        // point.
        var body = Add<CapsuleCollider>(kind, "character", At(x, z));
        body.radius = typeof(T) == typeof(Player) ? 0.4f : 0.5f;
        body.height = typeof(T) == typeof(Player) ? 1.8f : 1.2f;
        body.center = Vector3.up * (body.height / 2f);
        // The view is attached before the creature, because AddComponent runs the creature's Awake
        // immediately.
        var view = body.gameObject.AddComponent<ZNetView>();
        var creature = body.gameObject.AddComponent<T>();
        creature.m_name = name;
        foreach (var option in options)
        {
            if (option == "tamed") creature.SetTamed(true);
            else if (option == "remote") view.m_remote = true;
            else if (option == "ridden") creature.m_ridden = true;
            else if (option.StartsWith("set=")) view.GetZDO().Set(option.Substring(4), true);
            else if (!option.StartsWith("follow=")) throw new FormatException();
        }
        if (typeof(T) != typeof(Player)) body.gameObject.AddComponent<MonsterAI>();
        // A repeated name replaces the earlier entry, but the earlier object stays built and is
        // still ticked nowhere.
        Creatures[name] = creature;
        foreach (var option in options.Where(o => o.StartsWith("follow=")))
            ((MonsterAI)creature.GetBaseAI()).SetFollowTarget(Creatures[option.Substring(7)].gameObject);
    }

    private T Add<T>(string name, string layer, Vector3 position, float radius = 0f) where T : Component, new()
    {
        // An unknown layer name gives layer -1.
        var go = new GameObject(name) { layer = LayerMask.NameToLayer(layer) };
        go.transform.position = position;
        objects.Add(go);
        var component = go.AddComponent<T>();
        if (component is SphereCollider sphere) // every sphere here is an area: fire, smoke, a trap's reach
        {
            sphere.radius = radius;
            sphere.isTrigger = true;
        }
        return component;
    }

    /// <summary>A point on the ground, or at height 0 where there is none.</summary>
    private static Vector3 At(string x, string z)
    {
        // If ZoneSystem finds no solid height under x, z, the point is placed at y 0.
        var point = new Vector3(Number(x), 1000f, Number(z));
        point.y = ZoneSystem.instance.GetSolidHeight(point, out var ground) ? ground : 0f;
        return point;
    }

    private static Bounds Area(string[] w, float bottom, float height)
    {
        float x1 = Number(w[1]), z1 = Number(w[2]), x2 = Number(w[3]), z2 = Number(w[4]);
        // Corners may come in either order. "lava 0 0 10 -4" gives centre (5, 50, -2) and size
        // (10, 100, 4).
        return new Bounds(new Vector3((x1 + x2) / 2f, bottom + height / 2f, (z1 + z2) / 2f), new Vector3(Math.Abs(x2 - x1), height, Math.Abs(z2 - z1)));
    }

    /// <summary>
    /// Parsing uses the invariant culture so that "0.5" reads the same under every locale.
    /// </summary>
    private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);
}
