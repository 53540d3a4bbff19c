/*
 * Runs the plugin against the stub engine and game, then checks the shader on the bundle's
 * material, the skin added to the Mercenary, the warnings for bodies it can't build, and the
 * localized names. StartPlugin registers the shader, fills the catalog, then starts the plugin
 * while catching console output, where the stub log source writes. Body builds test bodies with or
 * without their locator, skin controller or fourth renderer.
 */
using System;
using System.IO;
using System.Reflection;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;

namespace EvangelionUnit02Mercenary.Tests
{
    // One class, so that tests sharing the static game and hooks don't run side by side.
    public class PluginTests
    {
        /// <summary>
        /// xUnit makes a new class instance for each test, so each test registers its own shader,
        /// overwriting the previous one under the same key, and Assert.Same checks that this very
        /// object reached the plugin.
        /// </summary>
        private readonly Shader shader = new Shader();

        /// <summary>
        /// The catalog is filled before the plugin starts, so anything Start queues through
        /// BodyCatalog.availability runs at once inside CallWhenAvailable, and its warnings land in
        /// the captured log.
        /// </summary>
        private string StartPlugin(params GameObject[] bodies)
        {
            Addressables.Register("RoR2/Base/Shaders/HGStandard.shader", shader);
            BodyCatalog.Init(bodies);
            TextWriter console = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            Engine.Start(new GameObject("BepInEx_Manager").AddComponent<EvangelionUnit02MercenaryPlugin>());
            Console.SetOut(console);
            return log.ToString();
        }

        private static GameObject Body(string name, bool withLocator = true, bool withController = true, int rendererCount = 4)
        {
            var body = new GameObject(name);
            if (!withLocator)
            {
                return body;
            }
            var model = new GameObject("mdl" + name);
            body.AddComponent<ModelLocator>().modelTransform = model.transform;
            for (int i = 0; i < rendererCount; i++)
            {
                var child = new GameObject("renderer" + i);
                child.transform.SetParent(model.transform);
                child.AddComponent<Renderer>();
            }
            if (withController)
            {
                // The default skin is made with new, not CreateInstance, so the stub's Awake check
                // doesn't run, and it gets a rootObject anyway.
                model.AddComponent<ModelSkinController>().skins = new[] { new SkinDef { rootObject = model } };
            }
            return body;
        }

        [Fact]
        public void StartGivesTheBundlesMaterialTheGamesShader()
        {
            StartPlugin();

            // LoadAsset stores the object it creates on first load, so this returns the same
            // Material the plugin loaded, and its shader can be checked with Assert.Same.
            var bundle = (AssetBundle) typeof(EvangelionUnit02MercenaryPlugin)
                .GetField("assetBundle", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Assert.Same(shader, bundle.LoadAsset<Material>("Assets/Resources/matMercEva02.mat").shader);
        }

        [Fact]
        public void SkinIsAddedToTheMercenaryOnceTheCatalogIsReady()
        {
            GameObject merc = Body("MercBody");
            // The Mercenary comes second, so FindBodyIndex gives 1 and the checks read catalog
            // entry 1.
            StartPlugin(Body("CommandoBody"), merc);

            GameObject model = merc.GetComponent<ModelLocator>().modelTransform.gameObject;
            SkinDef[] skins = model.GetComponent<ModelSkinController>().skins;
            // Index 3 is renderer3, the fourth child, since the model itself has no renderer.
            Renderer fourthRenderer = model.GetComponentsInChildren<Renderer>(true)[3];
            // Init stored the controller's array as it was then, so this passes only if the
            // catalog entry and the controller's skins end up as one array object.
            Assert.Same(skins, BodyCatalog.skins[(int) BodyCatalog.FindBodyIndex(merc)]);
            Assert.Equal(2, skins.Length);
            SkinDef skin = skins[1];
            Assert.Equal("EvangelionUnit02MercenarySkin", skin.name);
            Assert.Equal("CYTENEX_SKIN_EVANGELIONUNIT02MERCENARYSKIN_NAME", skin.nameToken);
            Assert.Equal("EvangelionUnit02MercenarySkinIcon", skin.icon.name);
            Assert.Same(model, skin.rootObject);
            Assert.Equal(new[] { skins[0] }, skin.baseSkins);
            CharacterModel.RendererInfo rendererInfo = Assert.Single(skin.rendererInfos);
            Assert.Same(fourthRenderer, rendererInfo.renderer);
            Assert.Same(shader, rendererInfo.defaultMaterial.shader);
            SkinDef.MeshReplacement meshReplacement = Assert.Single(skin.meshReplacements);
            Assert.Same(fourthRenderer, meshReplacement.renderer);
            Assert.Equal("MercMesh", meshReplacement.mesh.name);
            // The stub's Awake check must still fire after start: a hook still registered on
            // SkinDef.Awake through HookEndpointManager would run in its place.
            Assert.Throws<InvalidOperationException>(() => ScriptableObject.CreateInstance<SkinDef>());
        }

        /// <summary>
        /// The cases are: no MercBody at all, no ModelLocator, no ModelSkinController, and only
        /// three renderers, so the fourth is missing.
        /// </summary>
        [Theory]
        [InlineData("CommandoBody", true, true, 4, "because \"MercBody\" doesn't exist")]
        [InlineData("MercBody", false, true, 4, "doesn't have \"ModelLocator\" component")]
        [InlineData("MercBody", true, false, 4, "doesn't have \"ModelSkinController\" component")]
        [InlineData("MercBody", true, true, 3, "Field causing issue: Renderer Infos")]
        public void SkinIsNotAddedToABodyItCantBeBuiltFor(string bodyName, bool withLocator, bool withController, int rendererCount, string warning)
        {
            string log = StartPlugin(Body(bodyName, withLocator, withController, rendererCount));

            Assert.Contains(warning, log);
            // Bodies without a locator or controller get an empty array from Init, and the others
            // keep just their default skin, so no entry may hold more than one.
            Assert.All(BodyCatalog.skins, skins => Assert.True(skins.Length <= 1));
        }

        [Theory]
        [InlineData("RU", "Евангелион Модуль-02")]
        [InlineData("fr", "Evangelion Unit-02")]
        public void SkinIsNamedInEachLanguage(string languageName, string skinName)
        {
            StartPlugin();
            var language = new Language(languageName);

            // The stub's own LoadStrings sets only DEFAULT_SKIN, so the skin name checked next
            // must come from whatever Start attached to this call, and the DEFAULT_SKIN check
            // shows the stub's body still ran.
            language.LoadStrings();

            Assert.Equal(skinName, language.GetLocalizedStringByToken("CYTENEX_SKIN_EVANGELIONUNIT02MERCENARYSKIN_NAME"));
            Assert.Equal("Default", language.GetLocalizedStringByToken("DEFAULT_SKIN"));
        }
    }
}
