// Stand-in for the game's API (RoR2, RoR2.CharacterAI): the bodies, models, overlays, effects, worms and
// catalog that the plug-in touches, each doing the game's part plainly and calling its hook (On.RoR2).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace RoR2 {
    public enum BodyIndex { None = -1 }
    public enum ItemIndex { None = -1 }
    public enum TeamIndex { None = -1, Player, Monster, Count }

    public class Run : MonoBehaviour {
        public static Run instance;
        void Awake() => instance = this;
    }

    public static class BodyCatalog {
        public static GameObject[] allBodyPrefabs = new GameObject[0];
        public static void Init() => On.RoR2.BodyCatalog.InvokeInit(() => allBodyPrefabs = Resources.LoadAll<GameObject>("Prefabs/CharacterBodies"));
    }

    public class TeamComponent : MonoBehaviour {
        public TeamIndex teamIndex;
    }

    public class HealthComponent : MonoBehaviour {
        public float health = 100f;
        public bool alive => health > 0f;
    }

    public class CharacterMotor : MonoBehaviour {
        public bool isGrounded;
    }

    public class CharacterMaster : MonoBehaviour { }

    public class CharacterBody : MonoBehaviour {
        [Flags] public enum BodyFlags { None = 0, ImmuneToExecutes = 1 }
        public BodyIndex bodyIndex;
        public string baseNameToken, subtitleNameToken;
        public BodyFlags bodyFlags;
        public bool rootMotionInMainState, isElite, burning;
        public CharacterMaster master;
        public Transform aimOriginTransform;
        public TemporaryVisualEffect burnEffect;
        public TeamComponent teamComponent => GetComponent<TeamComponent>();
        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public CharacterMotor characterMotor => GetComponent<CharacterMotor>();

        void Update() => UpdateSingleTemporaryVisualEffect(ref burnEffect, "Prefabs/TemporaryVisualEffects/BurnEffect", 1f, burning, "");
        public void UpdateSingleTemporaryVisualEffect(ref TemporaryVisualEffect tempEffect, string resourceString, float effectRadius, bool active, string childLocatorOverride) {
            On.RoR2.CharacterBody.InvokeUpdateSingleTemporaryVisualEffect(UpdateEffect, this, ref tempEffect, resourceString, effectRadius, active, childLocatorOverride);
        }
        // Makes the effect, following this body, while active; removes it when not.
        static void UpdateEffect(CharacterBody self, ref TemporaryVisualEffect tempEffect, string resourceString, float effectRadius, bool active, string childLocatorOverride) {
            if(active && !tempEffect) {
                // The game instantiates the prefab loaded from resourceString; here the effect is
                // a bare object named after the path's last part, such as BurnEffect.
                tempEffect = new GameObject(resourceString.Substring(resourceString.LastIndexOf('/') + 1)).AddComponent<TemporaryVisualEffect>();
                tempEffect.parentTransform = self.transform;
            } else if(!active && tempEffect) {
                Destroy(tempEffect.gameObject);
                tempEffect = null;
            }
        }
    }

    public class TemporaryVisualEffect : MonoBehaviour {
        public Transform parentTransform;
        void LateUpdate() {
            if(parentTransform) transform.position = parentTransform.position;
        }
    }

    public class TemporaryOverlay : MonoBehaviour {
        public Material material;
        public void AddToCharacerModel(CharacterModel characterModel) => On.RoR2.TemporaryOverlay.InvokeAddToCharacerModel((s, m) => m.temporaryOverlays.Add(s), this, characterModel);
    }

    public class CharacterModel : MonoBehaviour {
        public struct RendererInfo {
            public Renderer renderer;
            public Material defaultMaterial;
            public ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
        }
        public CharacterBody body;
        public RendererInfo[] baseRendererInfos = new RendererInfo[0];
        public bool autoPopulateLightInfos;
        public int invisibilityCount;
        public List<TemporaryOverlay> temporaryOverlays = new List<TemporaryOverlay>();
        public List<ItemIndex> enabledItemDisplays = new List<ItemIndex>();
        SkinnedMeshRenderer mainSkinnedMeshRenderer;
        List<Material> overlayMaterials = new List<Material>();

        void LateUpdate() {
            UpdateOverlays();
            UpdateMaterials();
        }
        public void UpdateOverlays() => On.RoR2.CharacterModel.InvokeUpdateOverlays(s => s.overlayMaterials = s.temporaryOverlays.Where(o => o).Select(o => o.material).ToList(), this);
        public void UpdateMaterials() => On.RoR2.CharacterModel.InvokeUpdateMaterials(s => {
            foreach(RendererInfo info in s.baseRendererInfos) s.UpdateRendererMaterials(info.renderer, info.defaultMaterial, info.ignoreOverlays);
        }, this);
        public void UpdateRendererMaterials(Renderer renderer, Material defaultMaterial, bool ignoreOverlays) => On.RoR2.CharacterModel.InvokeUpdateRendererMaterials((s, r, m, i) => r.sharedMaterials = new[] { m }.Concat(i ? new Material[0] : s.overlayMaterials).ToArray(), this, renderer, defaultMaterial, ignoreOverlays);
        public void EnableItemDisplay(ItemIndex itemIndex) => On.RoR2.CharacterModel.InvokeEnableItemDisplay((s, i) => s.enabledItemDisplays.Add(i), this, itemIndex);
    }

    public class ModelLocator : MonoBehaviour {
        public bool preserveModel;
        public Transform modelTransform, modelBaseTransform;
        // With preserveModel the model leaves the body and stays as a corpse.
        void OnDestroy() => On.RoR2.ModelLocator.InvokeOnDestroy(s => {
            if(s.preserveModel && s.modelTransform) s.modelTransform.parent = null;
        }, this);
    }

    public class WormBodyPositionsDriver : MonoBehaviour { }

    public class WormBodyPositions2 : MonoBehaviour {
        public Transform[] bones = new Transform[0];
        public CharacterBody characterBody => GetComponent<CharacterBody>();
        void Update() => UpdateBones();
        // The segments trail behind the head, one unit apart.
        public void UpdateBones() => On.RoR2.WormBodyPositions2.InvokeUpdateBones(s => {
            for(int i = 0; i < s.bones.Length; i++) s.bones[i].position = s.transform.position - s.transform.forward * (i + 1);
        }, this);
    }

    public struct LayerIndex {
        public int intVal;
        public static LayerIndex ragdoll = new LayerIndex { intVal = 13 };
    }

    public static class Util {
        // What a player would hear.
        public static void PlaySound(string soundString, GameObject gameObject) => Console.WriteLine($"{Time.time:0.00}s: {soundString} plays on {gameObject.name}");
    }
}

namespace RoR2.CharacterAI {
    public class BaseAI : MonoBehaviour {
        public class Target {
            public GameObject gameObject;
        }
        public struct SkillDriverEvaluation {
            public Target target;
        }
        public SkillDriverEvaluation skillDriverEvaluation;
        public bool hasAimTarget => skillDriverEvaluation.target != null && skillDriverEvaluation.target.gameObject;
    }
}
