using System;
using System.IO;
using System.Linq;
using System.Reflection;
using HighFashionHuntress;
using MonoMod.RuntimeDetour;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;
using Xunit;

// The plugin, the catalog and the hooks hold static state: every test starts with a catalog that is
// not yet available, and the tests of this one class do not run in parallel.
public class PluginTests : IDisposable
{
    static readonly string[] SkinNames = { "Magician", "Morning Glory", "Python" };
    /// <summary>
    /// The original writer is kept so that Dispose can restore it, because the stub log source
    /// writes through Console.WriteLine and its lines are captured in log.
    /// </summary>
    readonly TextWriter console = Console.Out;
    readonly StringWriter log = new();

    public PluginTests()
    {
        // A fresh ResourceAvailability starts unavailable, and it drops callbacks queued by
        // earlier tests' plugins, so they cannot run when this test calls SetBodyPrefabs.
        BodyCatalog.availability = new ResourceAvailability();
        Console.SetOut(log);
    }

    public void Dispose() => Console.SetOut(console);

    /// <summary>
    /// AddComponent calls the plugin's Awake through Awoken, as the loader would.
    /// </summary>
    static HighFashionHuntressPlugin LoadPlugin() => new GameObject("HighFashionHuntress").AddComponent<HighFashionHuntressPlugin>();

    static GameObject Model(GameObject body) => body.GetComponent<ModelLocator>().modelTransform.gameObject;

    static SkinDef[] Skins(GameObject body) => Model(body).GetComponent<ModelSkinController>().skins;

    [Fact]
    public void Load_SetsInstanceAndLoggerAndLoadsTheBundle()
    {
        var plugin = LoadPlugin();

        Assert.Same(plugin, HighFashionHuntressPlugin.Instance);
        Assert.Equal("HighFashionHuntress", HighFashionHuntressPlugin.InstanceLogger.SourceName);
    }

    [Fact]
    public void GameShader_IsOnTheSixMaterialsThatTheSkinsUse()
    {
        LoadPlugin();
        var body = ContentManager.HuntressBody();
        ContentManager.SetBodyPrefabs(body);

        // Skip(1) drops the game's default skin. The three added skins have nine renderer entries
        // but six material names (Magician, bowtie, MorningGlory, Morninggloryscarf,
        // matHuntressBody, matCape), so a count of six means entries with the same name share one
        // object.
        var materials = Skins(body).Skip(1).SelectMany(skin => skin.rendererInfos).Select(info => info.defaultMaterial).Distinct().ToArray();
        Assert.Equal(6, materials.Length);
        // The stub's Shader.Find caches one instance per name, so Assert.Same checks that the
        // materials got the game's own shader object.
        Assert.All(materials, material => Assert.Same(Shader.Find("Hopoo Games/Deferred/Standard"), material.shader));
    }

    [Fact]
    public void SkinNames_AreSetEachTimeALanguageLoadsItsStrings()
    {
        LoadPlugin();

        foreach (var language in new[] { new Language("en"), new Language("de") })
        {
            language.LoadStrings();
            Assert.Equal("Default", language.GetLocalizedStringByToken("HUNTRESS_DEFAULT_SKIN_NAME"));
            // LoadStrings clears the table and refills it only from ContentManager.strings, so
            // these tokens resolve again on the second language only if the plugin adds them on
            // every load. An unknown token would come back as itself.
            Assert.Equal(new[] { "Magician", "Morning_Glory", "Python" },
                new[] { "CALRARIO_SKIN_MAGICIAN_NAME", "CALRARIO_SKIN_MORNING_GLORY_NAME", "CALRARIO_SKIN_PYTHON_NAME" }.Select(language.GetLocalizedStringByToken));
        }
    }

    [Fact]
    public void Skins_AreAddedAfterTheDefaultOnceTheCatalogIsAvailable()
    {
        LoadPlugin();
        var body = ContentManager.HuntressBody();
        var model = Model(body);
        // The renderers are taken before the catalog runs, so the check below proves that the
        // skins use the model's existing renderers.
        var renderers = model.GetComponentsInChildren<Renderer>(true);
        ContentManager.SetBodyPrefabs(body);

        var skins = Skins(body);
        // SetBodyPrefabs stores each controller's array before the availability callbacks run, so
        // this holds only if the added skins end up in one array held by both the controller and
        // the catalog.
        Assert.Same(skins, BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(body)]);
        Assert.Equal(new[] { "skinHuntressDefault" }.Concat(SkinNames), skins.Select(skin => skin.name));
        Assert.All(skins.Skip(1), skin =>
        {
            Assert.Same(skins[0], Assert.Single(skin.baseSkins));
            Assert.Same(model, skin.rootObject);
            Assert.Null(skin.unlockableDef);
            Assert.All(skin.rendererInfos, info => Assert.Contains(info.renderer, renderers));
        });
        // Each line holds the name token, the icon name, renderer=material pairs in the skin's
        // order, then renderer:mesh for each mesh replacement. Python has no mesh replacement.
        Assert.Equal(new[]
        {
            "CALRARIO_SKIN_MAGICIAN_NAME MagicianIcon HuntressMesh=Magician BowMesh=Magician HuntressScarfMesh=bowtie HuntressMesh:HuntressMesh",
            "CALRARIO_SKIN_MORNING_GLORY_NAME Morning GloryIcon BowMesh=MorningGlory HuntressMesh=MorningGlory HuntressScarfMesh=Morninggloryscarf HuntressMesh:HuntressMeshflower",
            "CALRARIO_SKIN_PYTHON_NAME PythonIcon HuntressMesh=matHuntressBody HuntressScarfMesh=matCape BowMesh=matHuntressBody",
        }, skins.Skip(1).Select(skin => string.Join(" ", new[] { skin.nameToken, skin.icon.name }
            .Concat(skin.rendererInfos.Select(info => info.renderer.name + "=" + info.defaultMaterial.name))
            .Concat(skin.meshReplacements.Select(replacement => replacement.renderer.name + ":" + replacement.mesh.name)))));
    }

    [Fact]
    public void Skins_AreAddedAtLoadWhenTheCatalogIsAlreadyAvailable_SkippingSkinDefAwakeForThoseAlone()
    {
        int awakes = 0;
        // The hook is applied only after the body is built, so the default skin's Awake is not
        // counted.
        var awakeCounter = new Hook(typeof(SkinDef).GetMethod("Awake", BindingFlags.NonPublic | BindingFlags.Instance),
            new Action<Action<SkinDef>, SkinDef>((orig, self) => { awakes++; orig(self); }));
        var body = ContentManager.HuntressBody();
        ContentManager.SetBodyPrefabs(body);
        awakeCounter.Apply();
        try
        {
            LoadPlugin();
            // Four skins: the default plus the three added ones.
            Assert.Equal(4, Skins(body).Length);
            Assert.Equal(0, awakes);

            ScriptableObject.CreateInstance<SkinDef>();
            // A plain CreateInstance still counts, so the hook works and skipping Awake applies
            // only to the plugin's skins.
            Assert.Equal(1, awakes);
        }
        finally
        {
            // Undo runs in finally so that a failed assertion cannot leave SkinDef.Awake patched
            // for later tests.
            awakeCounter.Undo();
        }
    }

    [Theory]
    [InlineData("no HuntressBody")]
    [InlineData("a renderer missing")]
    [InlineData("a model with no skins")]
    public void SkinThatCannotBeBuilt_IsSkippedWithAWarningAndTheError(string fault)
    {
        var body = ContentManager.HuntressBody();
        var model = Model(body);
        if (fault == "a renderer missing")
            model.GetComponentsInChildren<Renderer>(true).First(renderer => renderer.name == "BowMesh").name = "Bow";
        if (fault == "a model with no skins")
            model.GetComponent<ModelSkinController>().skins = Array.Empty<SkinDef>();
        // With an empty catalog, FindBodyPrefab("HuntressBody") gives null.
        ContentManager.SetBodyPrefabs(fault == "no HuntressBody" ? Array.Empty<GameObject>() : new[] { body });

        LoadPlugin();

        var lines = log.ToString().Split(Environment.NewLine);
        foreach (var skinName in SkinNames)
        {
            int warning = Array.IndexOf(lines, $"[Warning:HighFashionHuntress] Failed to add \"{skinName}\" skin to \"HuntressBody\"");
            Assert.True(warning >= 0, $"no warning for {skinName}");
            // The next line must be the logged exception, whose text starts with its full type
            // name.
            Assert.StartsWith("[Error  :HighFashionHuntress] System.", lines[warning + 1]);
        }
        // The body's controller keeps only what it had: the default skin, or nothing when its
        // skins were emptied.
        Assert.Equal(fault == "a model with no skins" ? 0 : 1, Skins(body).Length);
    }
}
