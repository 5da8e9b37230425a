/*
 * Replaces the look of non-player characters with a separate figure model. At plugin start it
 * builds one figure template from an embedded asset bundle. Once the body catalog is ready, it
 * adds a PadoruController to every body prefab, and each active controller spawns a figure and
 * refits it every frame to the host's renderer bounds and facing. Hooks on CharacterModel and
 * related methods draw host renderers with a transparent material and send material, overlay and
 * temporary-effect updates to the figure instead. When the host dies, PadoruDeathController throws
 * the figure off as a physics ball, then shrinks and destroys it after the configured time.
 */
using BepInEx;
using BepInEx.Configuration;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using System.Collections.Generic;
using R2API.Utils;
using UnityEngine.Rendering;
using R2API;
using System.Reflection;
using System.IO;
using System.Collections;
using static PadoruGenocide.OffsetProfiles;
using System.Reflection.Emit;
using UnityEngine.Scripting;
using Decalicious;

namespace PadoruGenocide {
    [NetworkCompatibility(CompatibilityLevel.NoNeedForSync, VersionStrictness.DifferentModVersionsAreOk)]
    [BepInDependency("com.bepis.r2api")]
    [BepInPlugin("com.meow.padoruGenocide", "padoruGenocide", "0.4.0")]
    [R2APISubmoduleDependency(nameof(PrefabAPI), nameof(SurvivorAPI), nameof(LoadoutAPI), nameof(BuffAPI), nameof(LanguageAPI), nameof(SoundAPI), nameof(EffectAPI), nameof(UnlockablesAPI), nameof(ResourcesAPI), nameof(NetworkingAPI))]
    public partial class Padoru : BaseUnityPlugin {
        /// <summary>
        /// Holds the figure template. CreatePadoruPrefab first assigns it the cloned body and then
        /// replaces it with a clone of only the ModelBase subtree, so instances carry the model,
        /// its CharacterModel and the asset's own children, such as the sphere-collider ball used
        /// on death.
        /// </summary>
        public static GameObject padoruPrefab;
        public static AssetBundle asset_bundle;
        /// <summary>
        /// Loaded in Awake after the bundle exists; CharacterModel_UpdateRendererMaterials swaps it
        /// in for host renderers.
        /// </summary>
        public static Material transparentMaterial;

        /**
         * CONFIG STUFF
         *  
         */
        internal static ConfigFile config;
        /// <summary>
        /// Read by PadoruDeathController when the host dies: a negative value keeps the ragdoll,
        /// zero starts shrinking at once, and a positive value waits that many seconds.
        /// </summary>
        internal static ConfigEntry<float> padoruPersistenceTime {get;private set;}
        /// <summary>
        /// When false, the UpdateBones hook gives each worm bone its own figure; when true, that
        /// hook is not registered and the worm's PadoruController spawns one figure itself.
        /// </summary>
        internal static ConfigEntry<bool> cursedWorms {get;private set;}
        /// <summary>
        /// When true, the renderer hook is never registered, so hosts keep drawing under their
        /// figures.
        /// </summary>
        internal static ConfigEntry<bool> displayBaseRenderer {get;private set;}
        internal static ConfigEntry<string> interactPickup {get;private set;}
        internal static ConfigEntry<string> interactHeavy {get;private set;}
        internal static ConfigEntry<string> interactDrop {get;private set;}
        internal static ConfigEntry<KeyCode> pickupDropKey {get;private set;}
        internal static ConfigEntry<KeyCode> throwKey {get;private set;}

        /// <summary>
        /// Bind is called on the static config, so this must run after Awake assigns it.
        /// </summary>
        private static void InitConfig() {
            padoruPersistenceTime = config.Bind("Optional Settings","Padoru Persistence time", 7f, "The time in seconds that padorus spend in ragdoll form before annihilation.\n0 will immediately remove padorus.\n-1 will cause them to persist forever.");
            cursedWorms = config.Bind("Optional Settings","Improved Magma Worm", false, "Makes magma worms special.");
            displayBaseRenderer = config.Bind("Debug Settings","Display renderers below padoru", false, "Helps to see how the padoru overlaps with the actual hitbox");
        }

        /**
         * END CONFIG STUFF
         * 
         */

         void Awake() {
            config = Config;
            InitConfig();
             
            // Profiles are inserted with Dictionary.Add, so a second call in the same process
            // would throw on the duplicate keys.
            OffsetProfiles.PopulateProfiles();

            // The bundle must be loaded before CreatePadoruPrefab and the material lookup below,
            // because both read Assets.MainAssetBundle.
            Assets.PopulateAssets();
            CreatePadoruPrefab();
            transparentMaterial = Assets.MainAssetBundle.LoadAsset<Material>("transparentMat");
            // Hooks are registered last, so none of them runs before padoruPrefab and
            // transparentMaterial are set.
            Hook();
        }

        /// <summary>
        /// The two config-dependent hooks are decided once here; changing those entries later
        /// neither adds nor removes them.
        /// </summary>
        private void Hook() {
            On.RoR2.BodyCatalog.Init += ImplementPadoruController;
            if(!displayBaseRenderer.Value) On.RoR2.CharacterModel.UpdateRendererMaterials += CharacterModel_UpdateRendererMaterials;
            if(!cursedWorms.Value) On.RoR2.WormBodyPositions2.UpdateBones += WormBodyPositions2_UpdateBones;
            On.RoR2.ModelLocator.OnDestroy += SuppressCorpse;
            On.RoR2.TemporaryOverlay.AddToCharacerModel += TemporaryOverlay_AddToCharacerModel;
            On.RoR2.CharacterModel.EnableItemDisplay += CharacterModel_EnableItemDisplay;
            On.RoR2.CharacterModel.UpdateMaterials += CharacterModel_UpdateMaterials;
            On.RoR2.CharacterModel.UpdateOverlays += CharacterModel_UpdateOverlays;
            On.RoR2.CharacterBody.UpdateSingleTemporaryVisualEffect += CharacterBody_UpdateSingleTemporaryVisualEffect;
        }
        /// <summary>
        /// Runs after the original bone update and makes sure every bone has a figure child. A bone
        /// that already holds a PadoruDeathController anywhere below it is skipped, so each bone
        /// gets one figure only once. Every bone figure's death controller points at the worm's own
        /// PadoruController, so all of them react together when that controller goes inactive or
        /// the body dies.
        /// </summary>
        private void WormBodyPositions2_UpdateBones(On.RoR2.WormBodyPositions2.orig_UpdateBones orig, RoR2.WormBodyPositions2 self) {
            orig.Invoke(self);
            foreach(Transform bone in self.bones) {
                PadoruDeathController deathController = bone.GetComponentInChildren<PadoruDeathController>();
                if(!deathController) {
                    GameObject padoruObject = Instantiate(padoruPrefab,bone);

                    // Multiplies every axis by -1.5, so a prefab scale of 1 becomes -1.5: the
                    // figure is mirrored through its origin and made half again as large.
                    padoruObject.transform.localScale *= -1.5f;

                    // Links the figure's model to the worm body, the same way InitializePadoru
                    // links a figure to its host.
                    padoruObject.GetComponentInChildren<CharacterModel>().body = self.characterBody;

                    // The sphere-collider child is the ball that BeginDeathBounce later throws; it
                    // stays hidden until then.
                    GameObject ballObject = padoruObject.GetComponentInChildren<SphereCollider>().gameObject;
                    ballObject.SetActive(false);

                    deathController = padoruObject.AddComponent<PadoruDeathController>();
                    deathController.padoru = padoruObject;
                    deathController.host = self.gameObject;
                    deathController.ball = ballObject;
                    deathController.controller = self.gameObject.GetComponent<PadoruController>();
                }
            }
        }
        /// <summary>
        /// While the controller is active, an overlay meant for the host's model is added to the
        /// figure's CharacterModel instead; otherwise the original target is kept.
        /// </summary>
        private void TemporaryOverlay_AddToCharacerModel(On.RoR2.TemporaryOverlay.orig_AddToCharacerModel orig, TemporaryOverlay self, CharacterModel characterModel) {
            PadoruController pController = self.gameObject.GetComponent<PadoruController>();
            if(pController && pController.active) {
                orig.Invoke(self,pController.padoruObject.GetComponentInChildren<CharacterModel>());
            }else {
                orig.Invoke(self,characterModel);
            }
        }
        /// <summary>
        /// Passes every call straight through to the original.
        /// </summary>
        private void CharacterModel_EnableItemDisplay(On.RoR2.CharacterModel.orig_EnableItemDisplay orig, CharacterModel self, ItemIndex itemIndex) {
            orig.Invoke(self,itemIndex);
        }
        /// <summary>
        /// When the model's own GameObject carries an active PadoruController, the original runs on
        /// the figure's model in place of this one, so this model's materials are not updated by
        /// the call.
        /// </summary>
        private void CharacterModel_UpdateMaterials(On.RoR2.CharacterModel.orig_UpdateMaterials orig, CharacterModel self) {
            PadoruController pController = self.gameObject.GetComponent<PadoruController>();
            if(pController && pController.active) {
                orig.Invoke(pController.padoruObject.GetComponentInChildren<CharacterModel>());
            }else {
                orig.Invoke(self);
            }
        }
        /// <summary>
        /// There are three cases. An active controller on the model's GameObject sends the update
        /// to the figure, and an inactive one updates this model as usual. With no controller at
        /// all, only models named exactly PadoruBody are updated, and every other model skips the
        /// original update.
        /// </summary>
        private void CharacterModel_UpdateOverlays(On.RoR2.CharacterModel.orig_UpdateOverlays orig, CharacterModel self) {
            PadoruController pController = self.gameObject.GetComponent<PadoruController>();
            if(pController && pController.active) {
                orig.Invoke(pController.padoruObject.GetComponentInChildren<CharacterModel>());
            } else if(pController && !pController.active) {
                orig.Invoke(self);
            } else {
                if(self.name == "PadoruBody") orig.Invoke(self);
            }
        }
        private void CharacterBody_UpdateSingleTemporaryVisualEffect(On.RoR2.CharacterBody.orig_UpdateSingleTemporaryVisualEffect orig, CharacterBody self, ref TemporaryVisualEffect tempEffect, string resourceString, float effectRadius, bool active, string childLocatorOverride) {
            // The original runs first so that tempEffect holds whatever effect it created or kept
            // before it is re-parented below.
            orig.Invoke(self, ref tempEffect, resourceString, effectRadius, active, childLocatorOverride);
            PadoruController pController = self.gameObject.GetComponent<PadoruController>();
            // While the figure is shown, the effect follows the figure instead of the hidden host.
            if(tempEffect && pController && pController.active && pController.padoruObject) {
                tempEffect.parentTransform = pController.padoruObject.transform;
            }
        }
        /// <summary>
        /// Clears preserveModel on every ModelLocator before the original OnDestroy runs, so the
        /// original always sees the flag off.
        /// </summary>
        private void SuppressCorpse(On.RoR2.ModelLocator.orig_OnDestroy orig, ModelLocator self) {
            self.preserveModel = false;
            orig.Invoke(self);
        }

        /// <summary>
        /// Players and the None and Count teams render normally. For other teams, the controller is
        /// searched on the body and its children. An inactive controller, or the figure's own
        /// model, renders normally. Any other renderer is drawn with transparentMaterial and
        /// overlays forced on, which hides the host behind its figure.
        /// </summary>
        private void CharacterModel_UpdateRendererMaterials(On.RoR2.CharacterModel.orig_UpdateRendererMaterials orig, CharacterModel self, Renderer renderer, Material defaultMaterial, bool ignoreOverlays) {
            try {
                TeamIndex teamIndex = self.body.teamComponent.teamIndex;
                if(teamIndex == TeamIndex.Player) {
                    orig.Invoke(self, renderer, defaultMaterial, ignoreOverlays);
                } else if(teamIndex == TeamIndex.None || teamIndex == TeamIndex.Count) {
                    orig.Invoke(self, renderer, defaultMaterial, ignoreOverlays);
                } else {
                    PadoruController padoruController = self.body.gameObject.GetComponentInChildren<PadoruController>();
                    if(!padoruController.active || self.name == "PadoruBody") {
                        orig.Invoke(self, renderer, defaultMaterial, ignoreOverlays);
                    }else {
                        orig.Invoke(self,renderer, transparentMaterial, false);
                        // Elite hosts mark their controller as no longer using the default figure
                        // material.
                        if(self.body.isElite) {
                            padoruController.isDefaultPadoruMaterial = false;
                            foreach(Material material in renderer.sharedMaterials){
                            }
                        }
                    }
                }
            }catch {
                // Any exception, such as a model with no body or team, or a body without a
                // PadoruController, falls back to the original call with its own arguments.
                orig.Invoke(self,renderer, defaultMaterial, ignoreOverlays);
            }
        }

        /// <summary>
        /// Runs after the catalog's own Init, so allBodyPrefabs is filled. It then adds a
        /// controller to each body prefab that lacks one, so every body spawned later carries it.
        /// Worm prefabs get the same component here; Start tells worms apart.
        /// </summary>
        private static void ImplementPadoruController(On.RoR2.BodyCatalog.orig_Init orig) {
            orig.Invoke();

            foreach(GameObject bodyPrefab in BodyCatalog.allBodyPrefabs) {
                if(bodyPrefab.GetComponent<WormBodyPositions2>()) {
                    if(!bodyPrefab.GetComponent<PadoruController>())
                        bodyPrefab.AddComponent<PadoruController>();
                }else {
                    if(!bodyPrefab.GetComponent<PadoruController>())
                        bodyPrefab.AddComponent<PadoruController>();
                }
            }
        }
        /// <summary>
        /// Removes the cloned body's ModelBase, CameraPivot and AimOrigin children. It then returns
        /// a clone of the bundle's PadoruBody asset, not registered for networking, to serve as the
        /// new model.
        /// </summary>
        private GameObject CreateModel(GameObject main, int type) {
            Destroy(main.transform.Find("ModelBase").gameObject);
            Destroy(main.transform.Find("CameraPivot").gameObject);
            Destroy(main.transform.Find("AimOrigin").gameObject);
            string resourceName = "PadoruBody";
            return PrefabAPI.InstantiateClone(Assets.MainAssetBundle.LoadAsset<GameObject>(resourceName),resourceName,false);
        }
        /// <summary>
        /// Clones the stock CommandoBody and swaps its model for the bundle asset under a fresh
        /// ModelBase. It wires ModelLocator, CharacterModel and CharacterBody together, and finally
        /// keeps only the ModelBase subtree as padoruPrefab.
        /// </summary>
        internal void CreatePadoruPrefab() {
            float padoruScale = 1.45f;

            padoruPrefab = PrefabAPI.InstantiateClone(Resources.Load<GameObject>("Prefabs/CharacterBodies/CommandoBody"),"PadoruBody");
            

            GameObject displayPrefab = CreateModel(padoruPrefab,1);

            GameObject modelBase = new GameObject("ModelBase");
            modelBase.transform.parent = padoruPrefab.transform;
            // ModelBase sits 0.81 units below the clone's root, and the model under it is scaled
            // by padoruScale, 1.45 on every axis.
            modelBase.transform.localPosition = new Vector3(0f, -0.81f, 0f);
            modelBase.transform.localRotation = Quaternion.identity;
            modelBase.transform.localScale = Vector3.one;

            Transform model = displayPrefab.transform;
            model.parent = modelBase.transform;
            model.localPosition = Vector3.zero;
            model.localRotation = Quaternion.identity;
            model.localScale = new Vector3(padoruScale,padoruScale,padoruScale);
            
            ModelLocator modelLocator = padoruPrefab.GetComponent<ModelLocator>();
            modelLocator.modelTransform = model;
            modelLocator.modelBaseTransform = modelBase.transform;

            CharacterModel characterModel = displayPrefab.AddComponent<CharacterModel>();
            characterModel.body = null;

            // Lists every SkinnedMeshRenderer in the asset; index 0 is read below, so the asset
            // needs at least one.
            characterModel.baseRendererInfos = SkinnedRendererDisplaySetup(displayPrefab);

            CharacterBody characterBody = padoruPrefab.GetComponent<CharacterBody>();
            characterBody.bodyIndex = BodyIndex.None;
            characterBody.baseNameToken = "PADORU_NAME";
            characterBody.subtitleNameToken = "PADORU_SUBTITLE";
            characterBody.bodyFlags = CharacterBody.BodyFlags.ImmuneToExecutes;
            characterBody.rootMotionInMainState = false;

            characterModel.autoPopulateLightInfos = true;
            characterModel.invisibilityCount = 0;
            characterModel.temporaryOverlays = new List<TemporaryOverlay>();

            characterModel.body = characterBody;

            // Sets the private mainSkinnedMeshRenderer field through reflection, using the first
            // renderer info.
            Reflection.SetFieldValue(characterModel,"mainSkinnedMeshRenderer",characterModel.baseRendererInfos[0].renderer.gameObject.GetComponent<SkinnedMeshRenderer>());
            // Only the ModelBase subtree is kept, cloned as a networked prefab named
            // PadoruDisplay. The body components above it are not part of the template, which is
            // why spawning code assigns CharacterModel.body by hand.
            padoruPrefab = PrefabAPI.InstantiateClone(padoruPrefab.GetComponent<ModelLocator>().modelBaseTransform.gameObject,"PadoruDisplay",true);

        }
        /// <summary>
        /// Builds one RendererInfo per MeshRenderer on the object and its children, with shadows on
        /// and overlays allowed. Reading .material gives each renderer its own material instance.
        /// </summary>
        public static CharacterModel.RendererInfo[] RendererDisplaySetup(GameObject obj) {
            MeshRenderer[] renderers = obj.GetComponentsInChildren<MeshRenderer>();

            CharacterModel.RendererInfo[] rendererInfos = new CharacterModel.RendererInfo[renderers.Length];
            for(int i = 0; i < renderers.Length; i++) {
                rendererInfos[i] = new CharacterModel.RendererInfo {
                    defaultMaterial = renderers[i].material,
                    renderer = renderers[i],
                    defaultShadowCastingMode = ShadowCastingMode.On,
                    ignoreOverlays = false
                };
            }

            return rendererInfos;
        }
        /// <summary>
        /// Does the same as RendererDisplaySetup for SkinnedMeshRenderer; an object with none
        /// yields an empty array.
        /// </summary>
        public static CharacterModel.RendererInfo[] SkinnedRendererDisplaySetup(GameObject obj) {
            SkinnedMeshRenderer[] renderers = obj.GetComponentsInChildren<SkinnedMeshRenderer>();

            CharacterModel.RendererInfo[] rendererInfos = new CharacterModel.RendererInfo[renderers.Length];
            for(int i = 0; i < renderers.Length; i++) {
                rendererInfos[i] = new CharacterModel.RendererInfo {
                    defaultMaterial = renderers[i].material,
                    renderer = renderers[i],
                    defaultShadowCastingMode = ShadowCastingMode.On,
                    ignoreOverlays = false
                };
            }

            return rendererInfos;
        }
    }
    
    /// <summary>
    /// Holds per-body adjustments for the figure, keyed by the lower-cased GameObject name.
    /// </summary>
    public static class OffsetProfiles {
        public struct OffsetProfile {
            /// <summary>
            /// Multiplies the host's bounds size to get the figure's scale; a negative value
            /// mirrors the figure.
            /// </summary>
            public float scaleMod;
            /// <summary>
            /// Offsets expressed as fractions of the figure's measured size. UpdatePadoru reads
            /// only y, which moves the figure up by padoruSize.y * diff.y, and z, which moves it
            /// along the computed forward by padoruSize.z * diff.z.
            /// </summary>
            public Vector3 diff;

            public OffsetProfile(float scaleMod, Vector3 diff) {
                this.scaleMod = scaleMod;
                this.diff = diff;
            }
        }

        /// <summary>
        /// Returned for any name without a profile: scale 1 and a downward shift of a tenth of the
        /// figure's height.
        /// </summary>
        public static OffsetProfile nullProfile;

        public static Dictionary<string,OffsetProfile> profiles = new Dictionary<string, OffsetProfile>();

        public static void PopulateProfiles() {
            nullProfile = new OffsetProfile(1f,new Vector3(0f,-0.1f,0f));
            // Keys are lower-cased on insert, so the mixed-case jellyfish entry still matches a
            // lower-cased body name.
            AddProfile("lemurianbody(clone)",1f,0f,-0.1f,300f);
            AddProfile("jellyfishbody(Clone)",-1f,0f,0f,0f);
        }

        /// <summary>
        /// Callers must pass a lower-cased name, as UpdatePadoru does. For example,
        /// LemurianBody(Clone) becomes lemurianbody(clone) and gets scale 1 with diff (0, -0.1,
        /// 300).
        /// </summary>
        public static OffsetProfile GetProfileFromName(string name) {
            if(profiles.ContainsKey(name)) {
                return profiles[name];
            } else return nullProfile;
        }
        /// <summary>
        /// Dictionary.Add throws if two names collide after lower-casing.
        /// </summary>
        private static void AddProfile(string name,float mod,float x, float y, float z) {
            profiles.Add(name.ToLower(),new OffsetProfile(mod, new Vector3(x,y,z)));
        }
    } 
    
    public static class Assets {
        public static AssetBundle MainAssetBundle = null;
        public static void PopulateAssets() {
            // The bundle loads only once per process, guarded by this null check.
            if (MainAssetBundle == null) {
                using (Stream bundleStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("PadoruGenocide.padorubundle"))
                {
                    MainAssetBundle = AssetBundle.LoadFromStream(bundleStream);
                }
            }

            // The soundbank has no such guard, so each call adds another copy to SoundAPI.
            using (Stream soundbankStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("PadoruGenocide.PadoruSoundbank.bnk"))
            {
                // Reads the whole resource into one array sized from the stream length.
                byte[] soundbank = new byte[soundbankStream.Length];
                soundbankStream.Read(soundbank, 0, soundbank.Length);
                R2API.SoundAPI.SoundBanks.Add(soundbank);
            }
        }
    }

    /// <summary>
    /// Added to every body prefab. In Start it decides whether its host gets a figure; each frame
    /// it then spawns the figure once and refits it. The hooks read active and padoruObject to send
    /// model updates to the figure.
    /// </summary>
    public class PadoruController : MonoBehaviour {

        public CharacterBody characterBody; 

        protected TeamIndex teamIndex;
        protected BaseAI hostAI;
        protected Transform origin;

        /// <summary>
        /// The spawned figure instance; it stays null until Update calls InitializePadoru.
        /// </summary>
        public GameObject padoruObject;
        /// <summary>
        /// Host and figure renderer lists without particle renderers, used only to measure bounds.
        /// </summary>
        protected List<CharacterModel.RendererInfo> hostValidRendererInfos;
        protected List<CharacterModel.RendererInfo> padoruValidRendererInfos;

        /// <summary>
        /// Set to false by the renderer hook for elite hosts.
        /// </summary>
        public bool isDefaultPadoruMaterial;

        protected bool dieFlag = true;
        /// <summary>
        /// Starts true. Start clears it for players, for hosts without AI and on any setup failure,
        /// and BeginDeathBounce clears it on death.
        /// </summary>
        public bool active = true;
        /// <summary>
        /// Set in Start when the body has a WormBodyPositionsDriver.
        /// </summary>
        public bool isWorm = false;
        public bool chainMade = false;

        protected PadoruDeathController deathController;

        public GameObject ballObject;

        /// <summary>
        /// Position at the last grounded frame; UpdatePadoru uses it to turn the figure along its
        /// movement.
        /// </summary>
        protected Vector3 prevPos;
        
        void Awake() {

        }

        protected void Start() {
            // Setup only happens inside a run; outside one, the defaults stay as they are.
            if(Run.instance) {
                try{
                    characterBody = GetComponent<CharacterBody>();
                    teamIndex = GetComponent<TeamComponent>().teamIndex;
                    // A missing master or model throws here and the catch turns the controller off,
                    // and a missing AI turns it off too, so such bodies never get a figure.
                    hostAI = characterBody.master.GetComponentInChildren<BaseAI>();
                    // A missing master or model throws here and the catch turns the controller
                    // off. A missing AI turns it off too, so such bodies never get a figure.
                    if(!hostAI) active = false;
                    hostValidRendererInfos = InitializeValidRendererInfos(characterBody.gameObject.GetComponentInChildren<CharacterModel>().baseRendererInfos);
                    prevPos = characterBody.transform.position;

                    dieFlag = true;
                    
                    if(teamIndex == TeamIndex.Player) {
                        active = false;
                    }

                    if(GetComponent<WormBodyPositionsDriver>()) isWorm = true;
                }catch {
                    active = false;
                }
            }
        }
        /// <summary>
        /// Non-worm hosts spawn a figure once and refit it every frame. Worm hosts do this only
        /// when cursedWorms is on, because the second condition holds exactly when both isWorm and
        /// cursedWorms are true.
        /// </summary>
        private void Update() {
            if(Run.instance && active) {
                if(!isWorm) {
                    if(!padoruObject) InitializePadoru();
                    UpdatePadoru();
                }
                if (Padoru.cursedWorms.Value == isWorm && isWorm)
                {
                    if(!padoruObject) InitializePadoru();
                    UpdatePadoru();
                }
            }
        }
        /// <summary>
        /// Spawns the figure at the center of the host's renderer bounds, facing the host's aim
        /// origin. It collects the figure's renderers for bounds, ties its model to the host body
        /// and hides its ball. It then adds the death controller that later throws and removes the
        /// figure.
        /// </summary>
        private void InitializePadoru() {
            Bounds bounds = GetBoundsFromRendererInfos(hostValidRendererInfos);
            Vector3 center = bounds.center;
            padoruObject = Instantiate(Padoru.padoruPrefab,center,characterBody.aimOriginTransform.rotation);
            padoruValidRendererInfos = InitializeValidRendererInfos(padoruObject.GetComponentInChildren<CharacterModel>().baseRendererInfos);

            padoruObject.GetComponentInChildren<CharacterModel>().body = characterBody;

            ballObject = padoruObject.GetComponentInChildren<SphereCollider>().gameObject;
            ballObject.SetActive(false);

            deathController = padoruObject.AddComponent<PadoruDeathController>();
            deathController.padoru = padoruObject;
            deathController.host = characterBody.gameObject;
            deathController.ball = ballObject;
            deathController.controller = this;
        }
        private void UpdatePadoru() {
            
            // Both bounds are measured again every frame, so the figure follows the host's
            // animation and size changes.
            Bounds bounds = GetBoundsFromRendererInfos(hostValidRendererInfos);
            Vector3 center = bounds.center;
            Vector3 size = bounds.size;

            OffsetProfile profile = OffsetProfiles.GetProfileFromName(characterBody.name.ToLower());
            float scaleMod = profile.scaleMod;
            Vector3 diff = profile.diff;
            
            padoruObject.transform.position = center;
            // The scale is the host's bounds size times scaleMod. A host 1 wide, 2 tall and 1 deep
            // with scale 1 gives a figure scaled (1, 2, 1).
            padoruObject.transform.localScale = size * scaleMod;

            Bounds padoruBounds = GetBoundsFromRendererInfos(padoruValidRendererInfos);
            Vector3 padoruCenter = padoruBounds.center;
            Vector3 padoruSize = padoruBounds.size;

            // The bottom of the host's bounds minus the bottom of the figure's bounds. A host with
            // center y 1 and height 2 has its bottom at 0; a figure with center y 1.5 and height 1
            // has its bottom at 1, so the offset is -1 and the figure drops by one unit.
            float scaleOffset = center.y - size.y / 2f - (padoruCenter.y - padoruSize.y / 2f);

            // Takes the host rotation's Euler angles as a vector with the yaw component removed,
            // then normalizes that vector; the result is the direction used for the z offset.
            Vector3 forward = characterBody.transform.rotation.eulerAngles - characterBody.transform.rotation.eulerAngles.y * Vector3.up;
            forward.Normalize();

            padoruObject.transform.position += forward * (padoruSize.z * diff.z);
            padoruObject.transform.position += Vector3.up * (padoruSize.y * diff.y + scaleOffset);

            // hostAI is always set here, because Start turns the controller off when it is
            // missing. An aim target makes the figure look at that target.
            if(hostAI.hasAimTarget) {
                BaseAI.Target target = hostAI.skillDriverEvaluation.target;
                padoruObject.transform.LookAt(target.gameObject.transform, Vector3.up);
            } else {
                // On the ground, the figure faces its movement since the last grounded frame, but
                // only if it moved more than about 0.003 units. In the air, it copies the aim
                // origin's rotation.
                if(characterBody.characterMotor && characterBody.characterMotor.isGrounded) {
                    Vector3 delta = characterBody.transform.position - prevPos;
                    prevPos = characterBody.transform.position;
                    if(delta.sqrMagnitude > 0.00001f) {
                        padoruObject.transform.rotation = Quaternion.LookRotation(delta.normalized,Vector3.up);
                    }
                }else {
                    padoruObject.transform.rotation = characterBody.aimOriginTransform.rotation;
                }
            }
        }

        /// <summary>
        /// Drops particle renderers so effects do not stretch the bounds. If every renderer is a
        /// particle renderer, all of them are kept so the list is not left empty.
        /// </summary>
        protected List<CharacterModel.RendererInfo> InitializeValidRendererInfos(CharacterModel.RendererInfo[] rendererInfos) {
            List<CharacterModel.RendererInfo> rendererInfoList = new List<CharacterModel.RendererInfo>();
            
            foreach(CharacterModel.RendererInfo info in rendererInfos) {
                if(info.renderer.GetType() != typeof(ParticleSystemRenderer)) rendererInfoList.Add(info);
            }
            if(rendererInfoList.Count == 0) {
                foreach(CharacterModel.RendererInfo info in rendererInfos) {
                    rendererInfoList.Add(info);
                }   
            }

            return rendererInfoList;
        }
        /// <summary>
        /// Returns the union of every renderer's world bounds, built from per-axis minimum and
        /// maximum values.
        /// </summary>
        protected Bounds GetBoundsFromRendererInfos(List<CharacterModel.RendererInfo> rendererInfos) {
            // The first entry seeds the minimum and maximum values, so an empty list throws here.
            CharacterModel.RendererInfo focus = rendererInfos[0];
            float maxX = focus.renderer.bounds.center.x + focus.renderer.bounds.extents.x;
            float minX = focus.renderer.bounds.center.x - focus.renderer.bounds.extents.x;
            float maxY = focus.renderer.bounds.center.y + focus.renderer.bounds.extents.y;
            float minY = focus.renderer.bounds.center.y - focus.renderer.bounds.extents.y;
            float maxZ = focus.renderer.bounds.center.z + focus.renderer.bounds.extents.z;
            float minZ = focus.renderer.bounds.center.z - focus.renderer.bounds.extents.z;

            foreach(CharacterModel.RendererInfo info in rendererInfos) {
                Vector3 extents = info.renderer.bounds.extents;
                Vector3 center = info.renderer.bounds.center;
                if(center.x + extents.x > maxX) {
                    maxX = center.x + extents.x;
                }
                if(center.x - extents.x < minX) {
                    minX = center.x - extents.x;
                }
                if(center.y + extents.y > maxY) {
                    maxY = center.y + extents.y;
                }
                if(center.y - extents.y < minY) {
                    minY = center.y - extents.y;
                }
                if(center.z + extents.z > maxZ) {
                    maxZ = center.z + extents.z;
                }
                if(center.z - extents.z < minZ) {
                    minZ = center.z - extents.z;
                }
            }

            // Take two boxes: one with center (0,1,0) and extents (1,1,1), and one with center
            // (2,0,0) and extents (0.5,0.5,0.5). X spans -1 to 2.5 and y spans -1 to 2, giving a
            // center of (0.75, 0.5, 0) and a size of (3.5, 3, 2).
            Vector3 newCenter = new Vector3(maxX + minX, maxY + minY, maxZ + minZ) / 2f;
            Vector3 newSize = new Vector3(maxX - minX, maxY - minY, maxZ - minZ);

            return new Bounds(newCenter,newSize);
        }
    }

    /// <summary>
    /// Lives on each figure. While its controller is active, it plays a random sound every 6 to 12
    /// seconds. Once the controller is gone or the host's health reports dead, it throws the figure
    /// as a ball and starts its removal.
    /// </summary>
    public class PadoruDeathController : MonoBehaviour {
        private float soundTimer;
        public PadoruController controller;

        public GameObject padoru;
        public GameObject host;
        public GameObject ball;

        private bool alive;

        void Awake() {

        }

        void Start() {
            // The first sound comes 6 to 12 seconds after spawn.
            soundTimer = UnityEngine.Random.Range(6f,12f);
            alive = true;
        }

        void FixedUpdate() {
            if(Run.instance && alive) {
                if(controller.active) {
                    soundTimer-=Time.fixedDeltaTime;
                    if(soundTimer <= 0f) {
                        soundTimer = UnityEngine.Random.Range(6f,12f);
                        PlaySoundRandom();
                    }
                }
                // BeginDeathBounce sets alive to false, so this branch and its coroutine start
                // only once.
                if(!controller || !controller.characterBody.healthComponent.alive) {
                    BeginDeathBounce();
                    StartCoroutine(ShrinkPadoru(Padoru.padoruPersistenceTime.Value));
                }
            }
        }

        /// <summary>
        /// A negative duration exits at once and leaves the ragdoll in place; zero skips the wait
        /// and starts shrinking immediately.
        /// </summary>
        private IEnumerator ShrinkPadoru(float deathDuration) {
            if(deathDuration<0f) yield break;
            float deathTimer = deathDuration;
            while(deathTimer>0f) {
                deathTimer-=Time.fixedDeltaTime;
                yield return new WaitForFixedUpdate();
            }
            // Each step multiplies the current scale by a smaller factor, so the shrinking speeds
            // up. After ten frames the scale is about 0.99·0.98·…·0.91 ≈ 0.63 of the start, and it
            // is near zero well before the loop ends.
            for(float mod = 1f; mod > 0f; mod-=0.01f){
                padoru.transform.localScale*=mod;
                yield return new WaitForEndOfFrame();
            }
            // The ball is destroyed along with the figure, which was re-parented under it.
            Destroy(ball);
            Destroy(padoru);
            
            
        }
        /// <summary>
        /// Turns the controller off so the hooks stop redirecting to the figure. It detaches the
        /// ball, re-parents the figure under it and moves it to the ragdoll layer. It then launches
        /// it with one random impulse.
        /// </summary>
        public void BeginDeathBounce() {
            alive = false;
            if(controller) {
                controller.active = false;
            }
            ball.SetActive(true);
            ball.transform.parent = null;
            padoru.transform.parent = ball.transform;
            ball.layer = LayerIndex.ragdoll.intVal;
            
            // A random angle of about one full turn gives a unit direction on the ground plane. A
            // horizontal force of 0 to 12 and an upward force of 5 to 20 are added to it.
            float angle = UnityEngine.Random.Range(0f,6.28f);
            Vector3 direction = Vector3.forward * (float)System.Math.Sin(angle) + Vector3.right * (float)System.Math.Cos(angle);
            float force = UnityEngine.Random.Range(0f,12f);
            float yForce = UnityEngine.Random.Range(5f,20f);

            Vector3 execForce = direction * force + Vector3.up * yForce;

            ball.GetComponentInChildren<Rigidbody>().AddForce(execForce,ForceMode.Impulse);
        }
        
        private void PlaySoundRandom() {
            // The int overload of Random.Range excludes its upper bound, so val runs from 1 to 4
            // and the event names from padoru1 to padoru4.
            int val = UnityEngine.Random.Range(1,5);
            string sound = "padoru"+val.ToString();
            // The sound plays on the host object, not on the figure.
            RoR2.Util.PlaySound(sound,host);
        }
    }
}
