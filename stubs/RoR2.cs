// Stand-in for the game (namespace RoR2): a plain stand-in with the types that the plugin calls, and
// in RoR2.ContentManagement the game's content: its HuntressBody and the hand-off to BodyCatalog.
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.Rendering;

namespace RoR2
{
    public enum BodyIndex
    {
        None = -1,
    }

    public class ResourceAvailability
    {
        bool available;
        Action onAvailable;

        public void CallWhenAvailable(Action callback)
        {
            if (available)
                callback();
            else
                onAvailable += callback;
        }

        internal void MakeAvailable()
        {
            available = true;
            var callbacks = onAvailable;
            onAvailable = null;
            callbacks?.Invoke();
        }
    }

    public static class BodyCatalog
    {
        static GameObject[] bodyPrefabs = Array.Empty<GameObject>();

        public static ResourceAvailability availability = new();
        public static SkinDef[][] skins = Array.Empty<SkinDef[]>();

        public static GameObject FindBodyPrefab(string bodyName) => bodyPrefabs.FirstOrDefault(prefab => prefab.name == bodyName);

        public static BodyIndex FindBodyIndex(GameObject bodyPrefab) => (BodyIndex)Array.IndexOf(bodyPrefabs, bodyPrefab);

        internal static void SetBodyPrefabs(GameObject[] prefabs)
        {
            bodyPrefabs = prefabs;
            skins = prefabs.Select(prefab => prefab.GetComponent<ModelLocator>().modelTransform.gameObject.GetComponent<ModelSkinController>().skins).ToArray();
            availability.MakeAvailable();
        }
    }

    public class Language
    {
        readonly Dictionary<string, string> stringsByToken = new();

        public Language(string name) => this.name = name;

        public string name { get; }

        /// <summary>
        /// Every language gets the same strings here, whatever its name; the game reads each
        /// language's own files.
        /// </summary>
        public void LoadStrings()
        {
            stringsByToken.Clear();
            foreach (var (token, text) in ContentManager.strings)
                SetStringByToken(token, text);
        }

        public void SetStringByToken(string token, string localizedString) => stringsByToken[token] = localizedString;

        public string GetLocalizedStringByToken(string token) => stringsByToken.TryGetValue(token, out var text) ? text : token;
    }

    public class UnlockableDef : ScriptableObject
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

        // The game prepares a skin here from its fields; the stand-in has nothing to prepare.
        private void Awake()
        {
        }

        public struct GameObjectActivation
        {
        }

        public struct MeshReplacement
        {
            public Renderer renderer;
            public Mesh mesh;
        }

        public struct MinionSkinReplacement
        {
        }

        public struct ProjectileGhostReplacement
        {
        }
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins;
    }

    public class CharacterModel : MonoBehaviour
    {
        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
        }
    }
}

namespace RoR2.ContentManagement
{
    public static class ContentManager
    {
        internal static readonly Dictionary<string, string> strings = new() { ["HUNTRESS_DEFAULT_SKIN_NAME"] = "Default" };

        /// <summary>Hands BodyCatalog the game's body prefabs and makes it available.</summary>
        public static void SetBodyPrefabs(params GameObject[] bodyPrefabs) => BodyCatalog.SetBodyPrefabs(bodyPrefabs);

        /// <summary>Builds the game's HuntressBody: a model with three renderers and one default skin.</summary>
        public static GameObject HuntressBody()
        {
            var body = new GameObject("HuntressBody");
            var model = new GameObject("mdlHuntress");
            model.transform.SetParent(body.transform);
            body.AddComponent<ModelLocator>().modelTransform = model.transform;
            var material = new Material { name = "matHuntress", shader = Shader.Find("Hopoo Games/Deferred/Standard") };
            var defaultSkin = ScriptableObject.CreateInstance<SkinDef>();
            defaultSkin.name = "skinHuntressDefault";
            defaultSkin.nameToken = "HUNTRESS_DEFAULT_SKIN_NAME";
            defaultSkin.icon = new Sprite { name = "texHuntressSkinDefault" };
            defaultSkin.rootObject = model;
            defaultSkin.rendererInfos = new[] { "HuntressMesh", "BowMesh", "HuntressScarfMesh" }.Select(rendererName =>
            {
                var child = new GameObject(rendererName);
                child.transform.SetParent(model.transform);
                return new CharacterModel.RendererInfo { renderer = child.AddComponent<Renderer>(), defaultMaterial = material };
            }).ToArray();
            defaultSkin.meshReplacements = Array.Empty<SkinDef.MeshReplacement>();
            model.AddComponent<ModelSkinController>().skins = new[] { defaultSkin };
            return body;
        }
    }
}
