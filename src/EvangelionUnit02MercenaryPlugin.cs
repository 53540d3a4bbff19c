/*
 * Adds a new skin to the game's Mercenary body, using assets from an asset bundle embedded in this
 * assembly. Start loads the bundle, puts the game's HGStandard shader on the skin's material,
 * hooks language loading to supply the skin's display name, and defers building the skin until the
 * body catalog is available. Skin creation runs with SkinDef.Awake suppressed by a temporary hook.
 * It fills the SkinDef from bundle assets and appends it to both the model's skin controller and
 * the body catalog. Each field assignment is wrapped, so a failure logs which field caused it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Permissions;
using BepInEx;
using BepInEx.Logging;
using MonoMod.RuntimeDetour;
using MonoMod.RuntimeDetour.HookGen;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;
#pragma warning disable CS0618

namespace EvangelionUnit02Mercenary
{
    [BepInPlugin("com.CyteNex.EvangelionUnit02Mercenary", "EvangelionUnit02Mercenary", "1.0.0")]
    public class EvangelionUnit02MercenaryPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set in Start; until then InstanceLogger is null.
        /// </summary>
        internal static EvangelionUnit02MercenaryPlugin Instance { get; private set; }
        internal static ManualLogSource InstanceLogger => Instance?.Logger;

        /// <summary>
        /// Keeps each bundle material whose shader was replaced.
        /// </summary>
        private static readonly List<Material> materialsWithRoRShader = new List<Material>();
        /// <summary>
        /// Loaded once in Start and read later by shader replacement and skin creation, so both
        /// depend on Start having run.
        /// </summary>
        private static AssetBundle assetBundle;
        
        private void Start()
        {
            Instance = this;

            // The bundle is loaded synchronously, so the stream can be disposed as soon as
            // LoadFromStream returns, and ReplaceShaders below can already read from the bundle.
            using (Stream manifestResourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("EvangelionUnit02Mercenary.cytenexevangelionunit02mercenary"))
            {
                assetBundle = AssetBundle.LoadFromStream(manifestResourceStream);
            }

            // Skin creation needs FindBodyPrefab and BodyCatalog.skins, so it waits until the
            // catalog is available.
            BodyCatalog.availability.CallWhenAvailable(BodyCatalogInit);
            // Detours Language.LoadStrings so the skin name token is set again each time a
            // language's strings load.
            HookEndpointManager.Add(typeof(Language).GetMethod(nameof(Language.LoadStrings)),
                new Action<Action<Language>, Language>(LanguageLoadStrings));
            ReplaceShaders();
        }

        private static void ReplaceShaders()
        {
            LoadMaterialsWithReplacedShader("RoR2/Base/Shaders/HGStandard.shader", 
                "Assets/Resources/matMercEva02.mat");
        }

        /// <summary>
        /// WaitForCompletion blocks until the game's shader is loaded, then that one shader is
        /// assigned to every listed bundle material.
        /// </summary>
        private static void LoadMaterialsWithReplacedShader(string shaderPath, params string[] materialPaths)
        {
            Shader shader = Addressables.LoadAssetAsync<Shader>(shaderPath).WaitForCompletion();
            foreach (var materialPath in materialPaths)
            {
                Material mat = assetBundle.LoadAsset<Material>(materialPath);
                mat.shader = shader;
                materialsWithRoRShader.Add(mat);
            }
        }

        /// <summary>
        /// orig runs first so the game's own strings exist; then the English name is set for every
        /// language and overwritten only for "ru". For example, a language named "RU" lowercases to
        /// "ru" and gets the Russian name, while "en" keeps the English one.
        /// </summary>
        private static void LanguageLoadStrings(Action<Language> orig, Language self)
        {
            orig(self);
            self.SetStringByToken("CYTENEX_SKIN_EVANGELIONUNIT02MERCENARYSKIN_NAME", "Evangelion Unit-02");
            switch (self.name.ToLower())
            {
                case "ru":
                {
                    self.SetStringByToken("CYTENEX_SKIN_EVANGELIONUNIT02MERCENARYSKIN_NAME", "Евангелион Модуль-02");
                    break;
                }
            }
        }

        /// <summary>
        /// Hook body for SkinDef.Awake that never calls orig, so Awake's own code is skipped while
        /// the hook is installed.
        /// </summary>
        private static void Nothing(Action<SkinDef> orig, SkinDef self){}

        private static void BodyCatalogInit()
        {
            // CreateInstance<SkinDef> calls Awake immediately, before any fields are filled. The
            // no-op hook therefore wraps skin creation and is removed afterward so other SkinDefs
            // behave normally.
            MethodInfo Awake = typeof(SkinDef).GetMethod("Awake", BindingFlags.NonPublic | BindingFlags.Instance);
            HookEndpointManager.Add(Awake, new Action<Action<SkinDef>, SkinDef>(Nothing));
            AddMercBodyEvangelionUnit02MercenarySkinSkin();
            // A new delegate over the same static method compares equal to the one added, so
            // Remove matches the earlier hook.
            HookEndpointManager.Remove(Awake, new Action<Action<SkinDef>, SkinDef>(Nothing));
        }

        private static void AddMercBodyEvangelionUnit02MercenarySkinSkin()
        {
            var bodyNameToAddSkinTo = "MercBody";
            var skinNameToken = "EvangelionUnit02MercenarySkin";

            try
            {
                // Unity's bool conversion treats a missing or destroyed object as false.
                GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(bodyNameToAddSkinTo);

                if (!bodyPrefab)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinNameToken}\" skin because \"{bodyNameToAddSkinTo}\" doesn't exist");
                    return;
                }

                ModelLocator modelLocator = bodyPrefab.GetComponent<ModelLocator>();
                if (!modelLocator)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinNameToken}\" skin to \"{bodyNameToAddSkinTo}\" " +
                                              $"because it doesn't have \"{nameof(ModelLocator)}\" component");
                    return;
                }

                GameObject model = modelLocator.modelTransform.gameObject;
                ModelSkinController skinController = model ? model.GetComponent<ModelSkinController>() : null;

                if (!skinController)
                {
                    InstanceLogger.LogWarning($"Failed to add \"{skinNameToken}\" skin to \"{bodyNameToAddSkinTo}\" " +
                                              $"because it doesn't have \"{nameof(ModelSkinController)}\" component");
                    return;
                }

                // Passing true includes inactive renderers; the fixed index 3 used below depends
                // on this list's order.
                Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);

                var skin = ScriptableObject.CreateInstance<SkinDef>();

                // Each label passed to TryCatchThrow becomes the FieldException message logged by
                // the catch below.
                TryCatchThrow("Icon", () =>
                {
                    skin.icon = assetBundle.LoadAsset<Sprite>("Assets\\SkinMods\\EvangelionUnit02Mercenary\\Icons\\EvangelionUnit02MercenarySkinIcon.png");
                });

                skin.name = skinNameToken;
                skin.nameToken = "CYTENEX_SKIN_EVANGELIONUNIT02MERCENARYSKIN_NAME";
                skin.rootObject = model;

                TryCatchThrow("Base Skins", () =>
                {
                    // The controller's first skin is used as the base, so this skin is applied on
                    // top of it.
                    skin.baseSkins = new []
                    {
                        skinController.skins[0]
                    };
                });
                TryCatchThrow("Unlockable Name", () =>
                {
                    skin.unlockableDef = null;
                });
                TryCatchThrow("Game Object Activations", () =>
                {
                    skin.gameObjectActivations = Array.Empty<SkinDef.GameObjectActivation>();
                });
                TryCatchThrow("Renderer Infos", () =>
                {
                    skin.rendererInfos = new CharacterModel.RendererInfo[]
                    {
                        new CharacterModel.RendererInfo
                        {
                            // Same bundle path whose shader ReplaceShaders replaced in Start.
                            defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources/matMercEva02.mat"),
                            defaultShadowCastingMode = ShadowCastingMode.On,
                            ignoreOverlays = false,
                            renderer = renderers[3]
                        }
                    };
                });
                TryCatchThrow("Mesh Replacements", () =>
                {
                    // Swaps the mesh on the same renderer that receives the material above.
                    skin.meshReplacements = new []
                    {
                        new SkinDef.MeshReplacement
                        {
                            mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\EvangelionUnit02Mercenary\\Meshes\\MercMesh.mesh"),
                            renderer = renderers[3]
                        }
                    };
                });
                TryCatchThrow("Minion Skin Replacements", () =>
                {
                    skin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>();
                });
                TryCatchThrow("Projectile Ghost Replacements", () =>
                {
                    skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>();
                });

                // Insert our new skin into the body's skin array
                Array.Resize(ref skinController.skins, skinController.skins.Length + 1);
                // Fills the new last slot. For example, with 4 existing skins the array grows to 5
                // and index 4 holds this skin.
                skinController.skins[skinController.skins.Length - 1] = skin;

                // Array.Resize allocates a new array, so the catalog entry for this body is
                // repointed at it; otherwise the catalog would keep the old array without the new
                // skin.
                BodyCatalog.skins[(int) BodyCatalog.FindBodyIndex(bodyPrefab)] = skinController.skins;
            }
            catch (FieldException e)
            {
                // Reached when any wrapped field assignment threw. The message names the field,
                // and the inner exception holds the original error.
                InstanceLogger.LogWarning($"Failed to add \"{skinNameToken}\" skin to \"{bodyNameToAddSkinTo}\"");
                InstanceLogger.LogWarning($"Field causing issue: {e.Message}");
                InstanceLogger.LogError(e.InnerException);
            }
            catch (Exception e)
            {
                InstanceLogger.LogWarning($"Failed to add \"{skinNameToken}\" skin to \"{bodyNameToAddSkinTo}\"");
                InstanceLogger.LogError(e);
            }
        }


        /// <summary>
        /// Carries a field label as its message and the original failure as its inner exception.
        /// </summary>
        private class FieldException : Exception
        {
            public FieldException(string message, Exception innerException) : base(message, innerException){}
        }

        /// <summary>
        /// A null action does nothing; any exception is rethrown wrapped, with the label as
        /// context.
        /// </summary>
        private static void TryCatchThrow(string message, Action action)
        {
            try
            {
                action?.Invoke();
            }
            catch (Exception e)
            {
                throw new FieldException(message, e);
            }
        }
    }
}
