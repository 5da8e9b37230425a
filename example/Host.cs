// The host's part: the game's content, the loader and a short run in the stand-in game. It loads the
// plug-in as the loader does, inits the catalog, starts a run, spawns the player and the enemies named
// on the command line (all when none) and prints what a player would see and hear.
using System;
using System.Collections.Generic;
using System.Linq;
using PadoruGenocide;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// Registers body prefabs for a player and five enemies in Resources.content, adds the Padoru
/// component, builds the catalog and a Run, then plays a scripted 700-frame timeline on spawned
/// copies through Time.Frame. Start must come before Spawn, because Spawn loads the prefabs by path
/// and BodyCatalog.Init reads every one of them through LoadAll. The static plugin field holds the
/// component and also marks Start as done. Figure, Renderers, Solid, Lowest and Materials read back
/// each body's PadoruController figure and its model renderers, so Report and the timeline can
/// print the two side by side.
/// </summary>
public static class Host {
    public static readonly string[] enemies = { "LemurianBody", "JellyfishBody", "BeetleBody", "WispBody", "MagmaWormBody" };
    static Padoru plugin;

    // Once a process: the game's content, the plug-in's start, the catalog and a run.
    public static void Start() {
        // The engine-style bool is false for null and for a destroyed component, so while the
        // plug-in lives a second call returns at once and nothing is built again.
        if(plugin) return;
        Vector3 V(float x, float y, float z) => new Vector3(x, y, z);
        // Each part is a renderer type with its local centre and size under the model, and
        // Renderer.bounds is a unit cube scaled by it: Commando's box centred at 0.9 with height
        // 1.8 runs from y 0 to 1.8, standing on the ground.
        Body("CommandoBody", TeamIndex.Player, true, (typeof(MeshRenderer), V(0f, 0.9f, 0f), V(0.6f, 1.8f, 0.4f)));
        Body("LemurianBody", TeamIndex.Monster, true, (typeof(MeshRenderer), V(0f, 0.75f, 0f), V(1.2f, 1.5f, 2f)), (typeof(MeshRenderer), V(0f, 1.6f, 0.9f), V(0.5f, 0.4f, 0.6f)));
        Body("JellyfishBody", TeamIndex.Monster, false, (typeof(MeshRenderer), V(0f, 3f, 0f), V(1.5f, 1f, 1.5f)));
        // The particle part floats at y 6, but Solid skips it because a mesh is present, so the
        // beetle's lowest point is 0.5 - 0.5 = 0.
        Body("BeetleBody", TeamIndex.Monster, true, (typeof(MeshRenderer), V(0f, 0.5f, 0f), V(1f, 1f, 1.6f)), (typeof(ParticleSystemRenderer), V(0f, 6f, 0f), V(0.2f, 0.2f, 0.2f)));
        // Only particle renderers, so Solid falls back to them: lowest point 1 - 0.6 = 0.4.
        Body("WispBody", TeamIndex.Monster, false, (typeof(ParticleSystemRenderer), V(0f, 1f, 0f), V(0.8f, 1.2f, 0.8f)), (typeof(ParticleSystemRenderer), V(0f, 2f, 0f), V(0.4f, 0.4f, 0.4f)));
        GameObject worm = Body("MagmaWormBody", TeamIndex.Monster, true, (typeof(MeshRenderer), V(0f, 1f, 0f), V(2f, 2f, 2f)));
        worm.AddComponent<WormBodyPositionsDriver>();
        // Four children, Bone0 to Bone3; each frame UpdateBones sets them one to four units behind
        // the head, and Instantiate's copy points the array at the clone's own bones.
        worm.AddComponent<WormBodyPositions2>().bones = Enumerable.Range(0, 4).Select(i => Child(worm.transform, "Bone" + i)).ToArray();
        // Creating the component runs BaseUnityPlugin's constructor, which opens the config file
        // named by Padoru's BepInPlugin GUID, and AddComponent then calls Awake at once, all
        // before the catalog is built.
        plugin = new GameObject("BepInEx_Manager").AddComponent<Padoru>();
        // Goes through the On.RoR2 hook and fills allBodyPrefabs from every
        // Prefabs/CharacterBodies/ path; Resources.Load flags each as a prefab asset, so from here
        // the prefabs play no part in frames and their transforms refuse a new parent.
        BodyCatalog.Init();
        new GameObject("Run").AddComponent<Run>();
    }

    // A body prefab: team, motor, health, aim origin and a model child whose renderers are the given parts.
    static GameObject Body(string name, TeamIndex team, bool grounded, params (Type type, Vector3 at, Vector3 size)[] parts) {
        var body = new GameObject(name);
        body.AddComponent<TeamComponent>().teamIndex = team;
        body.AddComponent<HealthComponent>();
        body.AddComponent<CharacterMotor>().isGrounded = grounded;
        var characterBody = body.AddComponent<CharacterBody>();
        Transform modelBase = Child(body.transform, "ModelBase"), model = Child(modelBase, "mdl" + name);
        Child(body.transform, "CameraPivot");
        characterBody.aimOriginTransform = Child(body.transform, "AimOrigin");
        // LookRotation of (0, 0, -1) turns the aim origin back along -z, a yaw of 180 degrees,
        // while a spawned body keeps the identity rotation.
        characterBody.aimOriginTransform.rotation = Quaternion.LookRotation(new Vector3(0f, 0f, -1f), Vector3.up);
        var locator = body.AddComponent<ModelLocator>();
        // With this set, ModelLocator's OnDestroy lifts the model off the body, which Main checks
        // at frame 150.
        locator.preserveModel = true;
        locator.modelTransform = model;
        locator.modelBaseTransform = modelBase;
        var material = new Material { name = "mat" + name };
        var characterModel = model.gameObject.AddComponent<CharacterModel>();
        characterModel.body = characterBody;
        characterModel.baseRendererInfos = parts.Select((part, i) => {
            Transform t = Child(model, "Part" + i);
            t.localPosition = part.at;
            t.localScale = part.size;
            var renderer = (Renderer)t.gameObject.AddComponent(part.type);
            renderer.material = material;
            return new CharacterModel.RendererInfo { renderer = renderer, defaultMaterial = material };
        }).ToArray();
        Resources.content["Prefabs/CharacterBodies/" + name] = body;
        return body;
    }

    static Transform Child(Transform parent, string name) {
        Transform t = new GameObject(name).transform;
        t.parent = parent;
        return t;
    }

    // A body from the catalog, with a master; enemies' masters hold an AI.
    public static CharacterBody Spawn(string name, Vector3 at) {
        // Instantiate copies the whole hierarchy as "<name>(Clone)" at the given point; an unknown
        // name makes Load give null, and Instantiate then fails.
        var body = Object.Instantiate(Resources.Load<GameObject>("Prefabs/CharacterBodies/" + name), at, Quaternion.identity).GetComponent<CharacterBody>();
        body.master = new GameObject(name.Replace("Body", "Master")).AddComponent<CharacterMaster>();
        if(body.teamComponent.teamIndex != TeamIndex.Player) body.master.gameObject.AddComponent<BaseAI>();
        return body;
    }

    public static void Frames(int count) {
        for(int i = 0; i < count; i++) Time.Frame();
    }

    public static GameObject Figure(CharacterBody body) => body.GetComponent<PadoruController>().padoruObject;
    public static IEnumerable<Renderer> Renderers(CharacterBody body) => body.GetComponentInChildren<CharacterModel>().baseRendererInfos.Select(i => i.renderer);
    // The renderers that make an enemy's box: particles only when it has nothing else.
    public static IEnumerable<Renderer> Solid(CharacterBody body) {
        Renderer[] solid = Renderers(body).Where(r => !(r is ParticleSystemRenderer)).ToArray();
        return solid.Length > 0 ? solid : Renderers(body);
    }
    /// <summary>
    /// The bottom of the lowest box: for Lemurian's parts, 0.75 - 0.75 = 0 and 1.6 - 0.2 = 1.4,
    /// giving 0. Min throws on an empty sequence.
    /// </summary>
    public static float Lowest(IEnumerable<Renderer> renderers) => renderers.Min(r => r.bounds.center.y - r.bounds.extents.y);
    static string Materials(Renderer r) => string.Join("+", r.sharedMaterials.Select(m => m ? m.name : "none"));

    static void Report(CharacterBody body) {
        GameObject figure = Figure(body);
        string look = "keeps its own look";
        if(figure) {
            Transform t = figure.transform;
            look = $"figure at {t.position}, scale {t.localScale}, facing {t.rotation.eulerAngles.y:0}, feet at {Lowest(figure.GetComponentsInChildren<Renderer>()):0.00} (enemy's lowest {Lowest(Solid(body)):0.00})";
        }
        Console.WriteLine($"{body.name}: {look}; its renderers draw {string.Join(", ", Renderers(body).Select(Materials))}");
    }

    static void Main(string[] args) {
        Start();
        Console.WriteLine($"Settings: Padoru Persistence time = {Padoru.padoruPersistenceTime.Value}, Improved Magma Worm = {Padoru.cursedWorms.Value}, Display renderers below padoru = {Padoru.displayBaseRenderer.Value}");
        Transform model = Padoru.padoruPrefab.transform.Find("PadoruBody");
        Console.WriteLine($"Figure prefab {Padoru.padoruPrefab.name}: model {model.name}, scale {model.localScale}, offset {Padoru.padoruPrefab.transform.localPosition}; material {Padoru.transparentMaterial.name}");

        CharacterBody player = Spawn("CommandoBody", Vector3.zero);
        // Names from the command line, else all five; the i-th foe stands 6 * (i + 1) units along
        // x, so the first at 6 and the fifth at 30.
        CharacterBody[] foes = (args.Length > 0 ? args : enemies).Select((n, i) => Spawn(n, new Vector3(6f * (i + 1), 0f, 0f))).ToArray();
        if(foes.Length > 1) foes[1].master.GetComponent<BaseAI>().skillDriverEvaluation.target = new BaseAI.Target { gameObject = player.gameObject };
        // The second foe burns, or the first when only one is named, as Math.Min(1, 0) is 0.
        CharacterBody burning = foes[Math.Min(1, foes.Length - 1)];
        GameObject killed = null;
        for(int frame = 1; frame <= 700; frame++) {
            // Moved before each of the first 50 frames, 0.05 each, so the first foe has gone 2.5
            // units along z when frame 50 reports.
            if(frame <= 50) foes[0].transform.position += new Vector3(0f, 0f, 0.05f);
            Time.Frame();
            if(frame == 50) {
                Console.WriteLine($"{Time.time:0.00}s: {foes[0].name} walked forward; {(foes.Length > 1 ? foes[1].name + " aims at the player" : "")}");
                foreach(CharacterBody body in foes.Prepend(player)) Report(body);
                var overlay = foes[0].gameObject.AddComponent<TemporaryOverlay>();
                overlay.material = new Material { name = "overlayMat" };
                overlay.AddToCharacerModel(foes[0].GetComponentInChildren<CharacterModel>());
                burning.burning = true;
            }
            // Two frames on, because Time.Frame lists its behaviours at the start: the burn effect
            // made in frame 51's Update gets no LateUpdate until frame 52, so only then has it
            // moved onto the body.
            if(frame == 52) {
                Console.WriteLine($"Overlay on {foes[0].name}: its figure draws {Materials(Figure(foes[0]).GetComponentInChildren<Renderer>())}; its renderers draw {string.Join(", ", Renderers(foes[0]).Select(Materials))}");
                Console.WriteLine($"Burn on {burning.name} at {burning.burnEffect.transform.position}; its figure at {Figure(burning).transform.position}, the body at {burning.transform.position}");
            }
            if(frame == 100) {
                killed = Figure(foes[0]);
                foes[0].healthComponent.health = 0f;
                Console.WriteLine($"{Time.time:0.00}s: {foes[0].name} is killed");
            }
            if(frame > 100 && frame <= 250 && frame % 10 == 0) Console.WriteLine($"{Time.time:0.00}s: the killed figure's height {killed.transform.position.y:0.00}");
            if(frame == 150) {
                // Destroy runs each component's OnDestroy before destroying the children, so
                // ModelLocator can lift the model out first; the destroyed body's components can
                // still be read afterwards, which the next line relies on.
                Object.Destroy(foes[0].gameObject);
                Console.WriteLine($"{Time.time:0.00}s: the dead body is removed; {(foes[0].GetComponent<ModelLocator>().modelTransform ? "a corpse stayed" : "no corpse stayed")}");
            }
            if(frame == 200 && foes.Length > 2) Object.Destroy(foes[2].gameObject);
            if(frame == 201 && foes.Length > 2) Console.WriteLine($"{Time.time:0.00}s: {foes[2].name} is gone without dying; its figure rides its {Figure(foes[2]).transform.parent.name}");
            // killed != null is a plain reference check and !killed the engine-style one, so this
            // fires once, in the frame the figure is destroyed, and then drops it.
            if(killed != null && !killed) {
                Console.WriteLine($"{Time.time:0.00}s: the killed figure is removed");
                killed = null;
            }
        }
        // Where(w) drops bodies without a WormBodyPositions2 and also destroyed ones, since
        // Destroy flags every component of a destroyed object.
        foreach(WormBodyPositions2 worm in foes.Select(f => f.GetComponent<WormBodyPositions2>()).Where(w => w)) {
            PadoruDeathController[] onBones = worm.bones.Select(b => b.GetComponentInChildren<PadoruDeathController>()).Where(d => d).ToArray();
            Console.WriteLine($"{worm.name}: {onBones.Length} figures on {worm.bones.Length} bones, scale {(onBones.Length > 0 ? onBones[0].transform.localScale.ToString() : "-")}; {(Figure(worm.characterBody) ? 1 : 0)} figure from its controller");
        }
    }
}
