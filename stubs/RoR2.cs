// Stand-in for the game (RoR2), which can't be had here. BodyCatalog.Init stands for the game filling its catalog.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace RoR2
{
    public class ResourceAvailability
    {
        private Action onAvailable;
        private bool available;

        public void CallWhenAvailable(Action callback)
        {
            onAvailable += callback;
            if (available)
            {
                MakeAvailable();
            }
        }

        public void MakeAvailable()
        {
            available = true;
            onAvailable?.Invoke();
            onAvailable = null;
        }
    }

    public enum BodyIndex
    {
    }

    public static class BodyCatalog
    {
        public static readonly ResourceAvailability availability = new ResourceAvailability();
        public static SkinDef[][] skins;
        private static GameObject[] bodyPrefabs;

        public static void Init(params GameObject[] newBodyPrefabs)
        {
            bodyPrefabs = newBodyPrefabs;
            skins = Array.ConvertAll(bodyPrefabs, body => body.GetComponent<ModelLocator>()?.modelTransform.gameObject
                .GetComponent<ModelSkinController>()?.skins ?? Array.Empty<SkinDef>());
            availability.MakeAvailable();
        }

        public static GameObject FindBodyPrefab(string bodyName) => Array.Find(bodyPrefabs, body => body.name == bodyName);

        public static BodyIndex FindBodyIndex(GameObject bodyObject) => (BodyIndex) Array.IndexOf(bodyPrefabs, bodyObject);
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins;
    }

    public class CharacterModel
    {
        public struct RendererInfo
        {
            public Material defaultMaterial;
            public ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
            public Renderer renderer;
        }
    }

    public class UnlockableDef
    {
    }

    public class SkinDef : ScriptableObject
    {
        public Sprite icon;
        public string nameToken;
        public GameObject rootObject;
        public SkinDef[] baseSkins;
        public UnlockableDef unlockableDef;
        public GameObjectActivation[] gameObjectActivations;
        public CharacterModel.RendererInfo[] rendererInfos;
        public MeshReplacement[] meshReplacements;
        public MinionSkinReplacement[] minionSkinReplacements;
        public ProjectileGhostReplacement[] projectileGhostReplacements;

        public struct GameObjectActivation
        {
        }

        public struct MeshReplacement
        {
            public Mesh mesh;
            public Renderer renderer;
        }

        public struct MinionSkinReplacement
        {
        }

        public struct ProjectileGhostReplacement
        {
        }

        // The game's own skins are filled before they wake.
        private void Awake()
        {
            if (!rootObject)
            {
                throw new InvalidOperationException("SkinDef woke unfilled");
            }
        }
    }

    public class Language
    {
        public readonly string name;
        private readonly Dictionary<string, string> strings = new Dictionary<string, string>();

        public Language(string name) => this.name = name;

        public void LoadStrings()
        {
            // Only one fixed string is set here, while the game's LoadStrings reads the language's
            // string files.
            SetStringByToken("DEFAULT_SKIN", "Default");
        }

        public void SetStringByToken(string token, string localizedString) => strings[token] = localizedString;

        /// <summary>
        /// A token missing here gives the token itself, while the game first tries the English
        /// strings.
        /// </summary>
        public string GetLocalizedStringByToken(string token) => strings.GetValueOrDefault(token, token);
    }
}
