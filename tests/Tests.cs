/*
 * These tests start the plug-in once through the host, then spawn bodies, advance frames and check
 * the figure built for each one. They check its scale, position, heading, materials, sounds, death
 * and settings. The static constructor deletes any saved config before the single start, so that
 * start writes and uses the default values. All tests share that scene and the static settings, so
 * parallel runs are turned off and any test that changes a setting puts it back afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using PadoruGenocide;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using Xunit;
using static Host;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The plug-in starts once a process, through the example's host; the tests share that start and scene.
public class PadoruTests {
    /// <summary>
    /// The path is relative, so each process reads and writes the config under its own working
    /// directory.
    /// </summary>
    const string config = "BepInEx/config/com.meow.padoruGenocide.cfg";
    /// <summary>
    /// Deleting the file before the start lets the next test compare the freshly written defaults
    /// word for word.
    /// </summary>
    static PadoruTests() {
        if(File.Exists(config)) File.Delete(config);
        Host.Start();
    }

    /// <summary>
    /// Spawns at the origin and lets two frames pass before the tests inspect the body and its
    /// figure.
    /// </summary>
    static CharacterBody Shown(string name) {
        CharacterBody body = Spawn(name, Vector3.zero);
        Frames(2);
        return body;
    }
    /// <summary>
    /// Unity reports Euler angles in the range 0 to 360, so a figure facing along negative x reads
    /// 270 rather than -90.
    /// </summary>
    static float Yaw(CharacterBody body) => Figure(body).transform.rotation.eulerAngles.y;

    [Fact]
    public void StartBuildsTheFigurePrefabAndWritesTheSettings() {
        Transform model = Padoru.padoruPrefab.transform.Find("PadoruBody");
        Assert.Equal("PadoruDisplay", Padoru.padoruPrefab.name);
        Assert.Equal(1.45f, model.localScale.y);
        Assert.Equal(-0.81f, Padoru.padoruPrefab.transform.localPosition.y);
        Assert.NotNull(model.GetComponentInChildren<SphereCollider>().GetComponent<Rigidbody>());
        Assert.Null(Assets.MainAssetBundle.LoadAsset<GameObject>("PadoruBody").GetComponent<CharacterModel>());
        Assert.Equal("transparentMat", Padoru.transparentMaterial.name);
        // The three setting values are compared together as one tuple of persistence time, worm
        // option and base renderer option.
        Assert.Equal((7f, false, false), (Padoru.padoruPersistenceTime.Value, Padoru.cursedWorms.Value, Padoru.displayBaseRenderer.Value));
        string text = File.ReadAllText(config);
        // The exact section header, description, default line and value are matched with newline
        // breaks, so a change to the wording or the layout fails this test.
        Assert.Contains("[Debug Settings]\n\n## Helps to see how the padoru overlaps with the actual hitbox\n# Default value: False\nDisplay renderers below padoru = False", text);
        Assert.Contains("## -1 will cause them to persist forever.\n# Default value: 7\nPadoru Persistence time = 7", text);
        Assert.Contains("Improved Magma Worm = False", text);
    }

    [Fact]
    public void SettingsEditedInTheFileTakeEffectAtTheNextStart() {
        // The file sits at the same relative config path under a new temporary directory, which
        // becomes the child process's working directory.
        string dir = Directory.CreateTempSubdirectory().FullName, file = Path.Combine(dir, config);
        // Runs the host assembly as a separate dotnet process with two body names as arguments and
        // returns everything it printed. Each run starts the plug-in anew, so the settings file is
        // read again.
        string Play() {
            var start = new ProcessStartInfo("dotnet", $"\"{typeof(Host).Assembly.Location}\" LemurianBody MagmaWormBody") { WorkingDirectory = dir, RedirectStandardOutput = true };
            using Process process = Process.Start(start);
            return process.StandardOutput.ReadToEnd();
        }
        // The first run finds no file in the new directory and reports the default values.
        Assert.Contains("Padoru Persistence time = 7, Improved Magma Worm = False, Display renderers below padoru = False", Play());
        // Each default in the written file is replaced in place, and the second run must pick up
        // all three new values.
        File.WriteAllText(file, File.ReadAllText(file).Replace("time = 7", "time = 3").Replace("Worm = False", "Worm = True").Replace("padoru = False", "padoru = True"));
        string output = Play();
        Assert.Contains("Padoru Persistence time = 3, Improved Magma Worm = True, Display renderers below padoru = True", output);
        // The number before "s: the killed figure is removed" must fall between 6.5 and 7.5
        // seconds.
        Assert.InRange(float.Parse(Regex.Match(output, @"([\d.]+)s: the killed figure is removed").Groups[1].Value), 6.5f, 7.5f);
        Assert.Contains("0 figures on 4 bones, scale -; 1 figure from its controller", output);
        Assert.Contains("LemurianBody(Clone): figure at", output);
        Assert.Contains("its renderers draw matLemurianBody, matLemurianBody", output);
    }

    [Fact]
    public void EveryBodyInTheCatalogGetsAController() {
        // The host's catalog holds six body prefabs, and each one must have carried a controller.
        Assert.Equal(6, BodyCatalog.allBodyPrefabs.Length);
        Assert.All(BodyCatalog.allBodyPrefabs, p => Assert.NotNull(p.GetComponent<PadoruController>()));
    }

    [Theory]
    [InlineData("LemurianBody", "(1.20, 1.80, 2.20)", 0.1f)]
    [InlineData("JellyfishBody", "(-1.50, -1.00, -1.50)", 0f)]
    [InlineData("BeetleBody", "(1.00, 1.00, 1.60)", 0.1f)]
    [InlineData("WispBody", "(0.80, 1.80, 0.80)", 0.1f)]
    public void EachEnemyIsShownAsAFigureFittedToItsBox(string name, string scale, float lower) {
        // Each row gives the expected local scale of the figure as Unity prints it, and the
        // fraction of the figure's drawn height by which it sinks below the body's lowest solid
        // point. For a beetle whose figure is 2 units tall, the bottom sits 0.2 below; for the
        // jellyfish it is level. The jellyfish's negative scale matches the scale modifier of -1
        // checked at the end of this class.
        CharacterBody body = Shown(name);
        Transform figure = Figure(body).transform;
        Renderer drawn = figure.GetComponentInChildren<SkinnedMeshRenderer>();
        Assert.Equal(scale, figure.localScale.ToString());
        Assert.Equal(body.transform.position.x, figure.position.x, 3);
        Assert.Equal(Lowest(Solid(body)) - lower * drawn.bounds.size.y, Lowest(new[] { drawn }), 3);
    }

    [Fact]
    public void PlayersAndBodiesWithoutAMasterOrAnAIKeepTheirLook() {
        // These three cases cover a player, a body whose master is cleared, and a body whose
        // master loses its AI.
        CharacterBody player = Spawn("CommandoBody", Vector3.zero), orphan = Spawn("BeetleBody", Vector3.zero), idle = Spawn("BeetleBody", Vector3.zero);
        orphan.master = null;
        Object.Destroy(idle.master.GetComponent<BaseAI>());
        Frames(2);
        foreach(CharacterBody body in new[] { player, orphan, idle }) {
            Assert.Null(Figure(body));
            Assert.All(Renderers(body), r => Assert.StartsWith("mat", r.material.name));
        }
    }

    [Fact]
    public void TheFigureFacesTheTargetElseTheWayItsEnemyWalks() {
        CharacterBody walker = Shown("BeetleBody"), aimer = Spawn("BeetleBody", new Vector3(5f, 0f, 0f)), flyer = Spawn("JellyfishBody", Vector3.zero);
        // The aimer targets the walker, which ends up on its negative x side, so it must face 270.
        aimer.master.GetComponent<BaseAI>().skillDriverEvaluation.target = new BaseAI.Target { gameObject = walker.gameObject };
        for(int i = 0; i < 5; i++) {
            // Five steps along negative x set the walker's heading to 270.
            walker.transform.position += new Vector3(-0.1f, 0f, 0f);
            Frames(1);
        }
        // After this small sideways move in the last frame, the walker must still read 270.
        walker.transform.position += new Vector3(0f, 0f, 0.001f);
        // The jellyfish's aim is turned toward positive x, and its figure must face 90.
        flyer.aimOriginTransform.rotation = Quaternion.LookRotation(Vector3.right, Vector3.up);
        Frames(1);
        Assert.Equal(270f, Yaw(walker), 1);
        Assert.Equal(270f, Yaw(aimer), 1);
        Assert.Equal(90f, Yaw(flyer), 1);
    }

    [Fact]
    public void EnemiesDrawTransparentWhilePlayersDrawTheirOwn() {
        CharacterBody enemy = Shown("LemurianBody"), player = Shown("CommandoBody");
        // Enemy renderers keep a single shared material, the transparent one, so only the figure
        // is visible.
        Assert.All(Renderers(enemy), r => Assert.Equal(new[] { Padoru.transparentMaterial }, r.sharedMaterials));
        Assert.All(Renderers(player), r => Assert.Equal("matCommandoBody", r.material.name));
    }

    [Fact]
    public void OverlaysAndEffectsGoOntoTheFigure() {
        CharacterBody body = Shown("LemurianBody");
        // An overlay, the burning state and an item display are applied to the body's model. The
        // overlay must then show on the figure, while the body's own renderers stay transparent
        // only.
        var overlay = body.gameObject.AddComponent<TemporaryOverlay>();
        overlay.material = new Material { name = "overlay" };
        overlay.AddToCharacerModel(body.GetComponentInChildren<CharacterModel>());
        body.burning = true;
        body.GetComponentInChildren<CharacterModel>().EnableItemDisplay((ItemIndex)3);
        Frames(2);
        Assert.Contains(overlay.material, Figure(body).GetComponentInChildren<Renderer>().sharedMaterials);
        Assert.All(Renderers(body), r => Assert.Equal(new[] { Padoru.transparentMaterial }, r.sharedMaterials));
        // The burn effect is moved to the figure's position.
        Assert.Equal(Figure(body).transform.position, body.burnEffect.transform.position);
        Assert.Equal((ItemIndex)3, body.GetComponentInChildren<CharacterModel>().enabledItemDisplays.Single());
    }

    [Fact]
    public void AShownFigurePlaysAPadoruSoundEverySixToTwelveSeconds() {
        CharacterBody body = Spawn("BeetleBody", Vector3.zero);
        body.name = "Singer";
        float start = Time.time;
        TextWriter console = Console.Out;
        var heard = new StringWriter();
        // Console output is captured while the frames run and restored afterwards, and each
        // "padoru" line in it gives the second when a sound played.
        Console.SetOut(heard);
        Frames(1300);
        Console.SetOut(console);
        // The spawn time is put first, so the first gap runs from the spawn to the first sound.
        // Three to five entries and gaps of about 6 to 12 seconds are expected.
        float[] times = Regex.Matches(heard.ToString(), @"([\d.]+)s: padoru[1-4] plays on Singer").Select(m => float.Parse(m.Groups[1].Value)).Prepend(start).ToArray();
        Assert.InRange(times.Length, 3, 5);
        Assert.All(times.Zip(times.Skip(1), (a, b) => b - a), gap => Assert.InRange(gap, 5.99f, 12.1f));
    }

    [Fact]
    public void ADeadEnemysFigureHopsAsABallAndShrinksAway() {
        CharacterBody body = Shown("BeetleBody");
        GameObject figure = Figure(body);
        // Setting health to zero kills the beetle, and one frame later its figure is placed under
        // a parent named "Ball".
        body.healthComponent.health = 0f;
        Frames(1);
        Transform ball = figure.transform.parent;
        float size = figure.transform.localScale.y;
        Assert.Equal("Ball", ball.name);
        float[] heights = Enumerable.Range(0, 200).Select(i => { Frames(1); return figure.transform.position.y; }).ToArray();
        // The height must rise above its start and then drop again within 200 frames.
        Assert.True(heights.Max() > heights[0] && heights.Last() < heights.Max());
        Frames(170);
        Assert.True(figure && figure.transform.localScale.y < size);
        Frames(100);
        // Unity's bool conversion of a destroyed object is false, so this checks that both the
        // figure and the ball are gone.
        Assert.False(figure || ball);
    }

    [Fact]
    public void PersistenceTimeAndAGoneHostRuleTheDeath() {
        // The persistence time is static and shared with the other tests, so it is always reset to
        // the default of 7 at the end.
        try {
            Padoru.padoruPersistenceTime.Value = -1f;
            CharacterBody kept = Shown("BeetleBody"), quick = Shown("BeetleBody");
            // The beetle dies while the value is -1, which means it persists forever. Its figure
            // keeps its size even after the value is set to 0, so the value in force at death is
            // the one that counts.
            kept.healthComponent.health = 0f;
            Frames(1);
            float size = Figure(kept).transform.localScale.y;
            Padoru.padoruPersistenceTime.Value = 0f;
            // Destroying a living body's object must remove its figure within 110 frames.
            Object.Destroy(quick.gameObject);
            Frames(110);
            Assert.False(Figure(quick));
            Frames(350);
            Assert.Equal(size, Figure(kept).transform.localScale.y);
        } finally {
            Padoru.padoruPersistenceTime.Value = 7f;
        }
    }

    [Fact]
    public void NoCorpseIsKept() {
        CharacterBody body = Shown("LemurianBody");
        Transform model = body.GetComponent<ModelLocator>().modelTransform;
        Object.Destroy(body.gameObject);
        // The model must already be gone on the next check, with no frames advanced.
        Assert.False(model);
    }

    [Fact]
    public void AMagmaWormGetsAMirroredFigureOnEachBone() {
        CharacterBody worm = Shown("MagmaWormBody");
        Frames(3);
        Transform[] bones = worm.GetComponent<WormBodyPositions2>().bones;
        // Each bone must carry exactly one death controller, with a negative y scale of -1.5.
        Assert.All(bones, b => Assert.Equal(-1.5f, b.gameObject.GetComponentsInChildren<PadoruDeathController>().Single().transform.localScale.y));
        Assert.Null(Figure(worm));
    }

    [Fact]
    public void HelpersSetUpRenderersAndFindProfiles() {
        var root = new GameObject("Root");
        Material plain = new Material { name = "plain" }, skinned = new Material { name = "skinned" };
        root.AddComponent<MeshRenderer>().material = plain;
        var child = new GameObject("Child");
        child.transform.parent = root.transform;
        child.AddComponent<SkinnedMeshRenderer>().material = skinned;
        // One helper picks up only the plain mesh renderer on the root, and the other only the
        // skinned renderer on the child.
        Assert.Equal(plain, Padoru.RendererDisplaySetup(root).Single().defaultMaterial);
        Assert.Equal(skinned, Padoru.SkinnedRendererDisplaySetup(root).Single().defaultMaterial);
        // Profiles are looked up by the lower-case clone name of the body.
        Assert.Equal(300f, OffsetProfiles.GetProfileFromName("lemurianbody(clone)").diff.z);
        Assert.Equal(-1f, OffsetProfiles.GetProfileFromName("jellyfishbody(clone)").scaleMod);
        Assert.Equal(-0.1f, OffsetProfiles.GetProfileFromName("beetlebody(clone)").diff.y);
    }
}
