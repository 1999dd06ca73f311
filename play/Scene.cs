// The scene of both builds, as Unity's scene file would hold it: the objects, the game's components on them and their
// serialized fields. Missing art is a blank placeholder; the prefabs the scene refers to wait under an inactive root.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;

public static class Scene
{
    const float Hub = MazeLayout.HubCells * MazeLayout.CellSize / 2f;
    const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
    static readonly Assembly Game = typeof(HubNetwork).Assembly;
    static readonly List<GameObject> roots = new();
    static readonly List<Component> parts = new();
    static Transform prefabs;

    /// <summary>Loads the scene of a build: the devices and the project-wide actions, the objects with their fields, then sceneLoaded.</summary>
    public static void Load(bool server)
    {
        Devices.Attach(Path.Combine(AppContext.BaseDirectory, "InputSystem_Actions.inputactions"));
        roots.Clear();
        parts.Clear();
        prefabs = Root("Prefabs").transform;

        Add<HubNetwork>(Root("Network"), ("heroAnimator", new RuntimeAnimatorController()), ("looks", Enumerable.Range(0, Hero.All.Length)
            .Select(i => new RemoteHero.Look { model = HeroModel(i), materials = new[] { Blank<Material>("M_Hero_Body") } }).ToArray()));
        if (!server)
        {
            Player();
        }
        var world = Root("World");
        Add<DayNightCycle>(world);
        Add<GlobalWind>(world);
        var ground = Root("HubGround");
        ground.transform.position = new Vector3(0, -0.5f, 0);
        Add<BoxCollider>(ground).size = new Vector3(2 * Hub, 1, 2 * Hub);

        var maze = Root("Maze");
        Add<MazeBuilder>(maze);
        Add<MazeFauna>(maze, new[] { "cockroach", "scorpion", "spider", "crawler", "skullhead", "longneck", "slasher", "cyclops" }
            .Select(name => (name, (object)Prefab(name))).ToArray());
        Add<MazeMachines>(maze);
        Add<NightHorde>(maze);
        Add<DejaVuField>(maze);
        Add<Firewood>(maze);

        var hub = Root("Hub");
        Gates(Child(hub, "Gates", Vector3.zero));
        var hearth = Child(hub, "Hearth", new Vector3(0, 0, 8));
        var fire = Child(hearth, "HearthFire", Vector3.zero);
        Shape(hearth, "HearthStones", new Vector3(0, 0.2f, 0), new Vector3(1.6f, 0.4f, 1.6f));   // the ring the fire burns in
        Add<HearthFire>(fire, ("crackle", Add<AudioSource>(fire)), ("fireLight", Add<Light>(Child(fire, "FireLight", Vector3.up))));
        Add<Hearth>(hearth, ("center", Child(hearth, "Center", Vector3.zero).transform));
        var armory = Child(hub, "Armory", new Vector3(-12, 0, 0));
        var guns = new[] { Gun.Kind.Pistol, Gun.Kind.Pistol, Gun.Kind.Rifle, Gun.Kind.Sniper };
        for (int i = 0; i < guns.Length; i++)
        {
            Add<GunRack>(Shape(armory, "GunRack " + i, new Vector3(i * 1.5f, 1, 0), new Vector3(1, 2, 0.2f)), ("slot", i), ("kind", guns[i]));
        }
        var crate = Shape(armory, "AmmoCrate", new Vector3(0, 0.3f, 2), new Vector3(1, 0.6f, 0.6f));
        Shape(crate, "Lid", new Vector3(0, 0.55f, 0), new Vector3(1, 0.1f, 1));
        Add<AmmoCrate>(crate);
        Add<Armory>(armory);
        Add<Mount>(Child(hub, "Mount", new Vector3(10, 0, 10)));
        var tools = new[] { Tool.Kind.Sledgehammer, Tool.Kind.Spade, Tool.Kind.Hatchet, Tool.Kind.Scythe, Tool.Kind.Boombox };
        for (int i = 0; i < tools.Length; i++)
        {
            var tool = Shape(hub, tools[i].ToString(), new Vector3(-4 + 2 * i, 0.15f, -6), new Vector3(0.3f, 0.3f, 1));
            Add<Tool>(tool, ("id", tools[i].ToString().ToLowerInvariant()), ("kind", tools[i]));
            if (tools[i] == Tool.Kind.Boombox) Add<Boombox>(tool);
        }
        Add<DejaVuForge>(Child(hub, "DejaVuForge", new Vector3(8, 0, -8)));
        var ladder = Child(hub, "Ladder", new Vector3(-8, 0, 12));
        var rungs = Add<BoxCollider>(ladder);
        rungs.isTrigger = true;
        rungs.size = new Vector3(1, 4, 0.6f);
        rungs.center = new Vector3(0, 2, 0);
        Add<Ladder>(ladder, ("top", 4f));

        if (!server)
        {
            Client(hub);
        }
        foreach (var part in parts) Fill(part);
        foreach (var root in roots) if (root.transform != prefabs) root.SetActive(true);
        Host.SceneLoaded();
    }

    /// <summary>The local player: the body with its scripts, the camera on a pivot at eye height.</summary>
    static void Player()
    {
        var player = Root("Player");
        var body = Add<CharacterController>(player);
        body.height = 1.8f;
        body.center = new Vector3(0, 0.9f, 0);
        var pivot = Child(player, "CameraPivot", new Vector3(0, 1.6f, 0));
        var view = Child(pivot, "Camera", Vector3.zero);
        Host.Tag(view, "MainCamera");
        Add<Camera>(view);
        Add<AudioListener>(view);
        Add<HeadBob>(view);
        Add<FirstPersonController>(player, ("cameraPivot", pivot.transform));
        Add<PlayerHealth>(player);
        Add<NightDeath>(player);
        Add<ToolHolder>(player);
        Add<Arsenal>(player);
        Add<Vibe>(player);
        Add<PlayerAudio>(player);
        Add<Whirlwind>(player);
        Add<Cold>(player);
    }

    /// <summary>What only a client shows: effects, the HUDs, the hero picker, sound, sky and the hub's dressing.</summary>
    static void Client(GameObject hub)
    {
        Add<HubCulling>(hub);
        Add<Graffiti>(Root("Graffiti"));
        Add<GunFx>(Root("GunFx"), ("models", Enum.GetNames(typeof(Gun.Kind)).Select(name => Prefab(name)).ToArray()));
        Add<HealthHud>(Root("HealthHud"));
        Add<WoodHud>(Root("WoodHud"));
        Add<VibeHud>(Root("VibeHud"));
        Add<DejaVuHud>(Root("DejaVuHud"));
        Add<TimeOfDayHud>(Root("TimeOfDayHud"));
        var message = Root("ScreenMessage");
        message.AddComponent<RectTransform>();
        Add<Canvas>(message);
        var content = Child(message, "Content", Vector3.zero);
        Add<ScreenMessage>(message, ("group", Add<CanvasGroup>(message)), ("content", content.AddComponent<RectTransform>()),
            ("title", Add<TextMeshProUGUI>(Child(content, "Title", Vector3.zero))), ("body", Add<TextMeshProUGUI>(Child(content, "Body", Vector3.zero))),
            ("ruleTop", Child(content, "RuleTop", Vector3.zero).AddComponent<RectTransform>()),
            ("ruleBottom", Child(content, "RuleBottom", Vector3.zero).AddComponent<RectTransform>()), ("sting", Add<AudioSource>(message)));
        Add<HeroSelect>(Root("HeroSelect"));
        var sound = Root("Soundscape");
        // The island's spots: the workshop, the maple groves, creaking trees and owl perches in them.
        Transform[] Spots(string name, params Vector3[] at) => at.Select((p, i) => Child(sound, name + " " + i, p).transform).ToArray();
        Add<AmbientSoundscape>(sound, ("workshopSpots", Spots("Workshop", new Vector3(-14, 1, -10))),
            ("rustleSpots", Spots("Grove", new Vector3(-38, 2, 36), new Vector3(38, 2, 36), new Vector3(38, 2, -36), new Vector3(-38, 2, -36))),
            ("creakSpots", Spots("CreakingTree", new Vector3(-44, 4, 42), new Vector3(44, 4, -42))),
            ("owlSpots", Spots("OwlPerch", new Vector3(-42, 9, 40), new Vector3(42, 9, -40))));
        // A placeholder under each name the game asks MazeSound for: the beds, the maze's life and dread, the machines.
        Add<MazeSoundscape>(sound, ("clips", Enum.GetNames(typeof(MazeLayout.Zone)).SelectMany(zone => new[] { $"Bed_{zone}_Day", $"Bed_{zone}_Night" })
            .Concat(new[] { "Bed_Tunnel", "Wind_Corridor_Loop", "Wind_High_Loop", "Drone_Dread_Loop", "Heartbeat_Loop", "Heartbeat_Fast_Loop",
                "Bird_Song", "Woodpecker", "Frog_Croak", "Toad_Trill", "Pigeon_Coo", "Crow_Caw", "Fly_Buzz_Loop", "Rat_Squeak", "Scurry", "Bat_Squeak",
                "Owl_Hoot", "Distant_Animal", "Wings_Takeoff", "Metal_Creak", "Gear_Clank", "Water_Drip", "Pebbles_Fall", "Stone_Groan", "Chain_Rattle",
                "Whisper", "Knock_Wall", "Scratch_Wall", "Creature_Breath", "Scream_Distant",
                "Bone_Break", "Fall_Impact_Heavy", "Arrow_Hit_Flesh", "Gear_Hit_Flesh", "Vine_Grow_Loop", "Vine_Chop", "Vine_Tear", "Rock_Crumble",
                "Floor_Collapse", "Stone_Grind_Loop", "Stone_Slam", "Rumble_Distant", "Portcullis_Raise_Loop", "Portcullis_Slam", "Lever_Pull",
                "Gear_Grind_Loop", "Saw_Spin_Loop", "Ratchet", "Chain_Creak_Loop", "Blade_Swish", "Plate_Click", "Arrow_Release", "Arrow_Whoosh",
                "Arrow_Hit_Stone", "Crack_Warning", "Boulder_Roll_Loop", "Boulder_Impact", "Crusher_Slam", "Steam_Hiss_Loop", "Fire_Jet_Loop",
                "Steam_Burst", "Fire_Burst", "Bone_Chimes", "Tin_Cans_Rattle", "Bear_Trap_Open", "Bear_Trap_Snap", "Cough_M", "Cough_F", "Spore_Puff",
                "Mud_Squelch" }).Select(Blank<AudioClip>).ToArray()));
        Add<NightSky>(Root("NightSky"));

        var dust = Child(hub, "Dust", new Vector3(6, 0, 4));
        var emission = Add<ParticleSystem>(dust).emission;
        emission.rateOverTimeMultiplier = 4f;
        Add<GustDriven>(dust);
        Add<HammockSway>(Child(hub, "Hammock", new Vector3(-10, 1, -10)));
        var lantern = Child(hub, "Lantern", new Vector3(3, 2.5f, 8));
        Add<Light>(lantern);
        Add<LightFlicker>(lantern);
        Add<Mowing>(Child(hub, "Mowing", Vector3.zero));
        Add<Mowable>(Child(hub, "Grass", new Vector3(12, 0, -12)));
        Add<BirdFlock>(Child(hub, "Birds", Vector3.zero));
    }

    /// <summary>The four gate walls on the hub's sides, each facing out, with the parts MazeGates finds by name.</summary>
    static void Gates(GameObject holder)
    {
        var walls = new Transform[4];
        for (int i = 0; i < walls.Length; i++)
        {
            var facing = Quaternion.Euler(0, 90 * i, 0);
            var wall = Child(holder, "GateWall " + i, facing * new Vector3(0, 0, Hub));
            wall.transform.rotation = facing;
            // Door A stands on +x and B on -x, each held at its jamb and reaching to the seam, with its seal edge
            // there; MazeGates slides A toward +x and B toward -x, into the wall.
            foreach (var (name, side) in new[] { ("A", 1), ("B", -1) })
            {
                Shape(Child(wall, "GateDoor_" + name, new Vector3(3.4f * side, 0, 0)), "GateDoor_" + name, new Vector3(-1.7f * side, 3, 0), new Vector3(3.4f, 6, 0.6f));
                Shape(wall, "GateEdge_" + name, new Vector3(0.1f * side, 3, 0), new Vector3(0.2f, 6, 0.8f));
            }
            Shape(wall, "GateBlock", new Vector3(0, 3, 0.5f), new Vector3(7, 6, 0.4f));
            // The seam's core and glow are only drawn: nothing to walk into once the doors are open.
            Object.DestroyImmediate(Shape(wall, "SeamCore", new Vector3(0, 3, -0.31f), new Vector3(0.05f, 6, 0.02f)).GetComponent<Collider>());
            Object.DestroyImmediate(Shape(wall, "SeamGlow", new Vector3(0, 3, -0.32f), new Vector3(0.3f, 6, 0.02f)).GetComponent<Collider>());
            walls[i] = wall.transform;
        }
        Add<MazeGates>(holder, ("walls", walls));
    }

    /// <summary>A root object, kept inactive until the whole scene is in place.</summary>
    static GameObject Root(string name)
    {
        var made = new GameObject(name);
        made.SetActive(false);
        roots.Add(made);
        return made;
    }

    static GameObject Child(GameObject parent, string name, Vector3 at)
    {
        var made = new GameObject(name);
        made.transform.SetParent(parent.transform, false);
        made.transform.localPosition = at;
        return made;
    }

    /// <summary>A blank box standing in for a model: a cube with its renderer and collider.</summary>
    static GameObject Shape(GameObject parent, string name, Vector3 at, Vector3 size)
    {
        var made = GameObject.CreatePrimitive(PrimitiveType.Cube);
        made.name = name;
        made.transform.SetParent(parent.transform, false);
        made.transform.localPosition = at;
        made.transform.localScale = size;
        return made;
    }

    /// <summary>A blank prefab: an object under the inactive root, so that its copies come out active.</summary>
    static GameObject Prefab(string name, params Type[] components)
    {
        var made = new GameObject(name, components);
        made.transform.SetParent(prefabs, false);
        return made;
    }

    /// <summary>
    /// A blank hero facing +z, arms hanging: the bones the scripts ask its Animator for, as empty objects named as a
    /// humanoid avatar maps them, from the chest up and out to each finger's three joints.
    /// </summary>
    static GameObject HeroModel(int i)
    {
        var model = Prefab("Hero" + i, typeof(Animator));
        var chest = Child(model, "Chest", new Vector3(0, 1.3f, 0));
        Child(Child(chest, "Neck", new Vector3(0, 0.15f, 0)), "Head", new Vector3(0, 0.12f, 0));
        foreach (var (side, x) in new[] { ("Left", -0.18f), ("Right", 0.18f) })
        {
            var arm = Child(chest, side + "UpperArm", new Vector3(x, 0.1f, 0));
            var hand = Child(Child(arm, side + "LowerArm", new Vector3(0, -0.28f, 0)), side + "Hand", new Vector3(0, -0.25f, 0));
            foreach (var (finger, z) in new[] { ("Thumb", 0.03f), ("Index", 0.025f), ("Middle", 0.005f), ("Ring", -0.015f), ("Little", -0.033f) })
            {
                var joint = Child(hand, side + finger + "Proximal", new Vector3(0, finger == "Thumb" ? -0.03f : -0.09f, z));
                Child(Child(joint, side + finger + "Intermediate", new Vector3(0, -0.035f, 0)), side + finger + "Distal", new Vector3(0, -0.025f, 0));
            }
        }
        return model;
    }

    static T Blank<T>(string name) where T : Object => (T)Blank(typeof(T), name);

    static Object Blank(Type type, string name) =>
        type == typeof(Material) ? new Material((Shader)null) { name = name }
        : type == typeof(AudioClip) ? AudioClip.Create(name, 1, 1, 44100, false)
        : null;

    /// <summary>Adds a component and sets its serialized fields by name, as the scene file does.</summary>
    static T Add<T>(GameObject target, params (string name, object value)[] fields) where T : Component
    {
        var added = target.AddComponent<T>();
        foreach (var (name, value) in fields)
        {
            FieldInfo field = null;
            for (var t = typeof(T); field == null; t = t.BaseType) field = t.GetField(name, Fields);
            field.SetValue(added, value);
        }
        parts.Add(added);
        return added;
    }

    /// <summary>
    /// What the scene file holds beyond the named fields: each reference to one of the scene's scripts or its camera points to
    /// the one there is, each missing material and clip is a blank one (a list of them holds one), other lists and strings are
    /// empty rather than null, and a script's serializable groups of fields are filled the same way.
    /// </summary>
    static void Fill(object target)
    {
        for (var t = target.GetType(); t.Assembly == Game; t = t.BaseType)
            foreach (var field in t.GetFields(Fields))
            {
                if (field.IsInitOnly || !field.IsPublic && !field.IsDefined(typeof(SerializeField))) continue;
                var type = field.FieldType;
                var value = field.GetValue(target);
                if (value == null || value is Object o && o == null) field.SetValue(target, value = Default(type, field.Name));
                if (value is Array items && Group(type.GetElementType())) foreach (var item in items) Fill(item);
                else if (value != null && Group(type)) Fill(value);
            }
    }

    static object Default(Type type, string name)
    {
        if (type == typeof(Camera) || type.Assembly == Game && typeof(Component).IsAssignableFrom(type))
        {
            var found = parts.Where(type.IsInstanceOfType).ToArray();
            return found.Length == 1 ? found[0] : null;
        }
        if (Group(type)) return Activator.CreateInstance(type, true);
        if (type == typeof(string)) return "";
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) return Activator.CreateInstance(type);
        var element = type.IsArray ? type.GetElementType() : null;
        if (element == null) return Blank(type, name);
        var one = Group(element) ? Activator.CreateInstance(element, true) : Blank(element, name);
        var list = Array.CreateInstance(element, one == null ? 0 : 1);
        if (one != null) list.SetValue(one, 0);
        return list;
    }

    static bool Group(Type type) => type.Assembly == Game && type.IsClass && type.IsDefined(typeof(SerializableAttribute)) && !typeof(Object).IsAssignableFrom(type);
}
