using System;
using EvangelionUnit02Mercenary;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;

Addressables.Register("RoR2/Base/Shaders/HGStandard.shader", new Shader { name = "HGStandard" });
var body = new GameObject("MercBody");
var model = new GameObject("mdlMerc");
body.AddComponent<ModelLocator>().modelTransform = model.transform;
// Children are added in this order, and the model has no renderer of its own, so
// GetComponentsInChildren<Renderer> puts MercMesh's renderer at index 3.
foreach (string rendererName in new[] { "MercSword", "MercArmor", "MercCape", "MercMesh" })
{
    var child = new GameObject(rendererName);
    child.transform.SetParent(model.transform);
    child.AddComponent<Renderer>();
}
model.AddComponent<ModelSkinController>().skins = new[]
{
    new SkinDef { name = "skinMercDefault", nameToken = "DEFAULT_SKIN", rootObject = model,
        rendererInfos = Array.Empty<CharacterModel.RendererInfo>(), meshReplacements = Array.Empty<SkinDef.MeshReplacement>() }
};

Engine.Start(new GameObject("BepInEx_Manager").AddComponent<EvangelionUnit02MercenaryPlugin>());

BodyCatalog.Init(body);
var languages = new[] { new Language("en"), new Language("ru"), new Language("fr") };
foreach (Language language in languages)
{
    language.LoadStrings();
}

// Init was given only this body, so FindBodyIndex returns 0 and skins[0] is the array the model's
// ModelSkinController held at Init.
foreach (SkinDef skin in BodyCatalog.skins[(int) BodyCatalog.FindBodyIndex(body)])
{
    Console.WriteLine($"Skin {skin.name}");
    foreach (Language language in languages)
    {
        Console.WriteLine($"  name in {language.name}: {language.GetLocalizedStringByToken(skin.nameToken)}");
    }
    foreach (CharacterModel.RendererInfo info in skin.rendererInfos)
    {
        Console.WriteLine($"  renderer {info.renderer.name}: material {info.defaultMaterial.name}, shader {info.defaultMaterial.shader.name}");
    }
    foreach (SkinDef.MeshReplacement replacement in skin.meshReplacements)
    {
        Console.WriteLine($"  mesh on {replacement.renderer.name}: {replacement.mesh.name}");
    }
}
