/*
 * Adds three extra skins to the Huntress body from an asset bundle embedded in the assembly, and
 * registers display names for them. Awake loads the bundle, hooks Language.LoadStrings to add the
 * name tokens, and swaps the shaders of six bundled materials. It also defers skin creation until
 * the body catalog is available. Skin creation runs with SkinDef.Awake hooked to a no-op; each
 * skin method builds a SkinDef, appends it to the model's ModelSkinController.skins and writes
 * that array back into BodyCatalog.skins. The static asset bundle is shared state and must be
 * loaded before the shader swap or any skin method reads it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using MonoMod.RuntimeDetour;
using R2API.Utils;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;

namespace R2API.Utils
{
    /// <summary>
    /// Empty marker attribute with no members that can only be applied at assembly level; a
    /// same-named copy is declared in a second namespace below.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public class ManualNetworkRegistrationAttribute : Attribute
    {
    }
}

namespace EnigmaticThunder.Util
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public class ManualNetworkRegistrationAttribute : Attribute
    {
    }
}

namespace HighFashionHuntress
{
    [BepInPlugin("com.calrario.HighFashionHuntress", "HighFashionHuntress", "1.0.0")]
    public class HighFashionHuntressPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Shared by ReplaceShaders and the three skin methods, so it has to be loaded before
        /// either of them runs.
        /// </summary>
        private static AssetBundle assetBundle;
        internal static HighFashionHuntressPlugin Instance { get; private set; }
        /// <summary>
        /// Null until Awake sets Instance; the skin methods' catch blocks log through it.
        /// </summary>
        internal static ManualLogSource InstanceLogger => Instance?.Logger;

        private void Awake()
        {
            // Set first so InstanceLogger is usable by anything this method triggers later.
            Instance = this;
           
            using (var assetStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("HighFashionHuntress.calrariohighfashionhuntress"))
            {
                assetBundle = AssetBundle.LoadFromStream(assetStream);
            }
            
            // Skins need the Huntress prefab from the body catalog, so creation waits until the
            // catalog reports it is available.
            BodyCatalog.availability.CallWhenAvailable(BodyCatalogInit);
            
            // Detours Language.LoadStrings through LanguageLoadStrings so every language load also
            // gets the skin name tokens; the Hook object is not stored, so it stays applied.
            new Hook(typeof(Language).GetMethod(nameof(Language.LoadStrings)), new Action<Action<Language>, Language>(LanguageLoadStrings)).Apply();
            
            ReplaceShaders();
        }
        void ReplaceShaders()
        {
            // Each call loads one material by path, swaps its shader for the game's deferred
            // standard shader found by name, and keeps a reference. These are the same six
            // materials the skin methods later load by path.
            materialsWithRoRShader.Add(LoadMaterialWithReplacedShader("Assets/ResourcesMagician/Magician.mat", "Hopoo Games/Deferred/Standard"));
            materialsWithRoRShader.Add(LoadMaterialWithReplacedShader("Assets/ResourcesMagician/bowtie.mat", "Hopoo Games/Deferred/Standard"));
            materialsWithRoRShader.Add(LoadMaterialWithReplacedShader("Assets/ResourcesFlower/MorningGlory.mat", "Hopoo Games/Deferred/Standard"));
            materialsWithRoRShader.Add(LoadMaterialWithReplacedShader("Assets/ResourcesFlower/Morninggloryscarf.mat", "Hopoo Games/Deferred/Standard"));
            materialsWithRoRShader.Add(LoadMaterialWithReplacedShader("Assets/Resources/matHuntressBody.mat", "Hopoo Games/Deferred/Standard"));
            materialsWithRoRShader.Add(LoadMaterialWithReplacedShader("Assets/Resources/matCape.mat", "Hopoo Games/Deferred/Standard"));
        }
        /// <summary>
        /// LoadAsset returns null when the bundle has no material at materialPath, and mat is then
        /// dereferenced unchecked, so a wrong path throws here and stops Awake.
        /// </summary>
        Material LoadMaterialWithReplacedShader(string materialPath, string shaderName)
        {
            var mat = assetBundle.LoadAsset<Material>(materialPath);
            mat.shader = Shader.Find(shaderName);
            return mat;
        }
        static void LanguageLoadStrings(Action<Language> orig, Language self)
        {
            // The game's strings load first, so the three tokens set after it win. They are set
            // for every language.
            orig(self);
				self.SetStringByToken("CALRARIO_SKIN_MAGICIAN_NAME", "Magician");
				self.SetStringByToken("CALRARIO_SKIN_MORNING_GLORY_NAME", "Morning_Glory");
				self.SetStringByToken("CALRARIO_SKIN_PYTHON_NAME", "Python");
			}
        /// <summary>
        /// Holds the shader-swapped materials added by ReplaceShaders.
        /// </summary>
        private static readonly List<Material> materialsWithRoRShader = new List<Material>();

        /// <summary>
        /// Replacement body for SkinDef.Awake: it never calls orig, so while the hook is applied
        /// Awake does nothing.
        /// </summary>
        static void Nothing(Action<SkinDef> orig, SkinDef self) 
        {
        }
        
        /// <summary>
        /// ScriptableObject.CreateInstance runs Awake at once, before any of the new skin's fields
        /// are filled in; this hook turns that call into a no-op. Each skin method catches its own
        /// exceptions, so Undo is always reached and restores the normal Awake for SkinDefs created
        /// afterwards.
        /// </summary>
        static void BodyCatalogInit()
        {
            var hook = new Hook(typeof(SkinDef).GetMethod("Awake", BindingFlags.NonPublic | BindingFlags.Instance), new Action<Action<SkinDef>, SkinDef>(Nothing));
            hook.Apply();
            
            // Call order fixes the order of the appended skins: if the array held one skin,
            // Magician lands at index 1, Morning Glory at 2 and Python at 3.
            AddHuntressBodyMagicianSkin();
            AddHuntressBodyMorningGlorySkin();
            AddHuntressBodyPythonSkin();
            
            hook.Undo();
        }
        
        static void AddHuntressBodyMagicianSkin()
        {
            string bodyName = "HuntressBody";
            string skinName = "Magician";
            
            // Any exception here is logged and leaves the skins array unchanged, because it is
            // only resized near the end. Examples are First finding no renderer with a given name,
            // or an empty skins array at index 0.
            try
            {
                GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName);
                ModelLocator bodyModelLocator = bodyPrefab.GetComponent<ModelLocator>();
                GameObject model = bodyModelLocator.modelTransform.gameObject;
                ModelSkinController skinController = model.GetComponent<ModelSkinController>();
                // Passing true includes inactive child renderers, so the named meshes are found
                // even when they are disabled.
                Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);
                
                SkinDef newSkin = ScriptableObject.CreateInstance<SkinDef>();
					newSkin.icon = assetBundle.LoadAsset<Sprite>("Assets\\SkinMods\\HighFashionHuntress\\Icons\\MagicianIcon.png");
					newSkin.name = skinName;
					newSkin.nameToken = "CALRARIO_SKIN_MAGICIAN_NAME";
					newSkin.rootObject = model;
					// The controller's first skin is used as the base, so this needs at least one
					// existing skin.
					newSkin.baseSkins = new SkinDef[]
				{
		skinController.skins[0]
    };
					newSkin.unlockableDef = null;
					newSkin.gameObjectActivations = Array.Empty<SkinDef.GameObjectActivation>();
					// Three renderer entries, each matched by renderer name; HuntressMesh and
					// BowMesh share the Magician material. Shadow casting is turned off on all
					// three.
					newSkin.rendererInfos = new CharacterModel.RendererInfo[]
				{
						new CharacterModel.RendererInfo
						{
							defaultMaterial = assetBundle.LoadAsset<Material>("Assets/ResourcesMagician/Magician.mat"),
							defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off,
							ignoreOverlays = false,
							renderer = renderers.First(r => r.name == "HuntressMesh")
						},

						new CharacterModel.RendererInfo
						{
							defaultMaterial = assetBundle.LoadAsset<Material>("Assets/ResourcesMagician/Magician.mat"),
							defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off,
							ignoreOverlays = false,
							renderer = renderers.First(r => r.name == "BowMesh")
						},

						new CharacterModel.RendererInfo
						{
							defaultMaterial = assetBundle.LoadAsset<Material>("Assets/ResourcesMagician/bowtie.mat"),
							defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off,
							ignoreOverlays = false,
							renderer = renderers.First(r => r.name == "HuntressScarfMesh")
						},
				};
					// Only the body mesh is replaced; the bow and scarf keep their meshes and get
					// new materials.
					newSkin.meshReplacements = new SkinDef.MeshReplacement[]
				{
						new SkinDef.MeshReplacement
						{
							mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\HighFashionHuntress\\Meshes\\HuntressMesh.mesh"),
							renderer = renderers.First(r => r.name == "HuntressMesh")
						}
				};
				newSkin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>();
                newSkin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>();
                
                // Grows the array by one and writes the new skin into the last slot: a length of 2
                // becomes 3, and the skin goes to index 2.
                Array.Resize(ref skinController.skins, skinController.skins.Length + 1);
                skinController.skins[skinController.skins.Length - 1] = newSkin;
                
                // Stores the same enlarged array in the catalog's per-body skin table, indexed by
                // the body's index, so catalog lookups see the new skin too.
                BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(bodyPrefab)] = skinController.skins;
            }
            catch(Exception e)
            {
                // Relies on Instance having been set in Awake, since InstanceLogger reads it.
                InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin to \"" + bodyName + "\"");
                InstanceLogger.LogError(e);
            }
        }
        
        /// <summary>
        /// Same steps as the Magician skin, but with the flower materials and mesh. It appends
        /// after whatever skins the array already holds, including Magician if that one succeeded.
        /// </summary>
        static void AddHuntressBodyMorningGlorySkin()
        {
            string bodyName = "HuntressBody";
            string skinName = "Morning Glory";
            
            try
            {
                GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName);
                ModelLocator bodyModelLocator = bodyPrefab.GetComponent<ModelLocator>();
                GameObject model = bodyModelLocator.modelTransform.gameObject;
                ModelSkinController skinController = model.GetComponent<ModelSkinController>();
                Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);
                
                SkinDef newSkin = ScriptableObject.CreateInstance<SkinDef>();
					newSkin.icon = assetBundle.LoadAsset<Sprite>("Assets\\SkinMods\\HighFashionHuntress\\Icons\\Morning GloryIcon.png");
					newSkin.name = skinName;
					newSkin.nameToken = "CALRARIO_SKIN_MORNING_GLORY_NAME";
					newSkin.rootObject = model;
					newSkin.baseSkins = new SkinDef[]
				{
		skinController.skins[0]
			    };
					newSkin.unlockableDef = null;
					newSkin.gameObjectActivations = Array.Empty<SkinDef.GameObjectActivation>();
					newSkin.rendererInfos = new CharacterModel.RendererInfo[]
				{
						new CharacterModel.RendererInfo
						{
							// Bow and body share the flower material, and the scarf gets its own
							// scarf material.
							defaultMaterial = assetBundle.LoadAsset<Material>("Assets/ResourcesFlower/MorningGlory.mat"),
							defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off,
							ignoreOverlays = false,
							renderer = renderers.First(r => r.name == "BowMesh")
						},

						new CharacterModel.RendererInfo
						{
							defaultMaterial = assetBundle.LoadAsset<Material>("Assets/ResourcesFlower/MorningGlory.mat"),
							defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off,
							ignoreOverlays = false,
							renderer = renderers.First(r => r.name == "HuntressMesh")
						},

						new CharacterModel.RendererInfo
						{
							defaultMaterial = assetBundle.LoadAsset<Material>("Assets/ResourcesFlower/Morninggloryscarf.mat"),
							defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off,
							ignoreOverlays = false,
							renderer = renderers.First(r => r.name == "HuntressScarfMesh")
						},
				};
					newSkin.meshReplacements = new SkinDef.MeshReplacement[]
				{
						new SkinDef.MeshReplacement
						{
							// A separate flower body mesh takes the place of the HuntressMesh
							// renderer's mesh.
							mesh = assetBundle.LoadAsset<Mesh>("Assets\\SkinMods\\HighFashionHuntress\\Meshes\\HuntressMeshflower.mesh"),
							renderer = renderers.First(r => r.name == "HuntressMesh")
						}
				};
				newSkin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>();
                newSkin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>();
                
                Array.Resize(ref skinController.skins, skinController.skins.Length + 1);
                skinController.skins[skinController.skins.Length - 1] = newSkin;
                
                BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(bodyPrefab)] = skinController.skins;
            }
            catch (Exception e)
            {
                InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin to \"" + bodyName + "\"");
                InstanceLogger.LogError(e);
            }
        }
        
        /// <summary>
        /// Builds the third skin the same way, with the body and cape materials, and appends it
        /// last.
        /// </summary>
        static void AddHuntressBodyPythonSkin()
        {
            string bodyName = "HuntressBody";
            string skinName = "Python";
            
            try
            {
                GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName);
                ModelLocator bodyModelLocator = bodyPrefab.GetComponent<ModelLocator>();
                GameObject model = bodyModelLocator.modelTransform.gameObject;
                ModelSkinController skinController = model.GetComponent<ModelSkinController>();
                Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);
                
                SkinDef newSkin = ScriptableObject.CreateInstance<SkinDef>();
					newSkin.icon = assetBundle.LoadAsset<Sprite>("Assets\\SkinMods\\HighFashionHuntress\\Icons\\PythonIcon.png");
					newSkin.name = skinName;
					newSkin.nameToken = "CALRARIO_SKIN_PYTHON_NAME";
					newSkin.rootObject = model;
					newSkin.baseSkins = new SkinDef[]
				{
		skinController.skins[0]
					};
					newSkin.unlockableDef = null;
					newSkin.gameObjectActivations = Array.Empty<SkinDef.GameObjectActivation>();
					newSkin.rendererInfos = new CharacterModel.RendererInfo[]
				{
						new CharacterModel.RendererInfo
						{
							// HuntressMesh and BowMesh share the body material, and the scarf
							// renderer gets the cape material.
							defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources/matHuntressBody.mat"),
							defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off,
							ignoreOverlays = false,
							renderer = renderers.First(r => r.name == "HuntressMesh")
						},

						new CharacterModel.RendererInfo
						{
							defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources/matCape.mat"),
							defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off,
							ignoreOverlays = false,
							renderer = renderers.First(r => r.name == "HuntressScarfMesh")
						},

						new CharacterModel.RendererInfo
						{
							defaultMaterial = assetBundle.LoadAsset<Material>("Assets/Resources/matHuntressBody.mat"),
							defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off,
							ignoreOverlays = false,
							renderer = renderers.First(r => r.name == "BowMesh")
						},
				};
					// Unlike the other two skins, this one only changes materials: with no mesh
					// replacements, all three renderers keep their meshes.
					newSkin.meshReplacements = Array.Empty<SkinDef.MeshReplacement>();
					newSkin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>();
                newSkin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>();
                
                Array.Resize(ref skinController.skins, skinController.skins.Length + 1);
                skinController.skins[skinController.skins.Length - 1] = newSkin;
                
                BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(bodyPrefab)] = skinController.skins;
            }
            catch (Exception e)
            {
                // A failure here does not affect the skins already appended by the two earlier
                // methods.
                InstanceLogger.LogWarning("Failed to add \"" + skinName + "\" skin to \"" + bodyName + "\"");
                InstanceLogger.LogError(e);
            }
        }
    }
}
