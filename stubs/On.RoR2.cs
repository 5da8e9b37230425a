// Stand-in for the game's generated hooks (On.RoR2): for each hooked method an orig_X and a hook_X
// delegate and an event X. The game's method calls Invoke X, which hands the added handler the original,
// or runs the original when no handler is added.
using UnityEngine;
using R = RoR2;

namespace On.RoR2 {
    public static class BodyCatalog {
        public delegate void orig_Init();
        public delegate void hook_Init(orig_Init orig);
        public static event hook_Init Init;
        /// <summary>
        /// With several handlers the multicast event calls each in turn with the same original, so
        /// each may run it; MonoMod's generated hooks nest them instead, each handler's orig
        /// running the next.
        /// </summary>
        internal static void InvokeInit(orig_Init orig) { if(Init != null) Init(orig); else orig(); }
    }

    public static class CharacterModel {
        public delegate void orig_UpdateRendererMaterials(R.CharacterModel self, Renderer renderer, Material defaultMaterial, bool ignoreOverlays);
        public delegate void hook_UpdateRendererMaterials(orig_UpdateRendererMaterials orig, R.CharacterModel self, Renderer renderer, Material defaultMaterial, bool ignoreOverlays);
        public static event hook_UpdateRendererMaterials UpdateRendererMaterials;
        internal static void InvokeUpdateRendererMaterials(orig_UpdateRendererMaterials orig, R.CharacterModel self, Renderer renderer, Material defaultMaterial, bool ignoreOverlays) {
            if(UpdateRendererMaterials != null) UpdateRendererMaterials(orig, self, renderer, defaultMaterial, ignoreOverlays); else orig(self, renderer, defaultMaterial, ignoreOverlays);
        }

        public delegate void orig_EnableItemDisplay(R.CharacterModel self, R.ItemIndex itemIndex);
        public delegate void hook_EnableItemDisplay(orig_EnableItemDisplay orig, R.CharacterModel self, R.ItemIndex itemIndex);
        public static event hook_EnableItemDisplay EnableItemDisplay;
        internal static void InvokeEnableItemDisplay(orig_EnableItemDisplay orig, R.CharacterModel self, R.ItemIndex itemIndex) {
            if(EnableItemDisplay != null) EnableItemDisplay(orig, self, itemIndex); else orig(self, itemIndex);
        }

        public delegate void orig_UpdateMaterials(R.CharacterModel self);
        public delegate void hook_UpdateMaterials(orig_UpdateMaterials orig, R.CharacterModel self);
        public static event hook_UpdateMaterials UpdateMaterials;
        internal static void InvokeUpdateMaterials(orig_UpdateMaterials orig, R.CharacterModel self) { if(UpdateMaterials != null) UpdateMaterials(orig, self); else orig(self); }

        public delegate void orig_UpdateOverlays(R.CharacterModel self);
        public delegate void hook_UpdateOverlays(orig_UpdateOverlays orig, R.CharacterModel self);
        public static event hook_UpdateOverlays UpdateOverlays;
        internal static void InvokeUpdateOverlays(orig_UpdateOverlays orig, R.CharacterModel self) { if(UpdateOverlays != null) UpdateOverlays(orig, self); else orig(self); }
    }

    public static class WormBodyPositions2 {
        public delegate void orig_UpdateBones(R.WormBodyPositions2 self);
        public delegate void hook_UpdateBones(orig_UpdateBones orig, R.WormBodyPositions2 self);
        public static event hook_UpdateBones UpdateBones;
        internal static void InvokeUpdateBones(orig_UpdateBones orig, R.WormBodyPositions2 self) { if(UpdateBones != null) UpdateBones(orig, self); else orig(self); }
    }

    public static class ModelLocator {
        public delegate void orig_OnDestroy(R.ModelLocator self);
        public delegate void hook_OnDestroy(orig_OnDestroy orig, R.ModelLocator self);
        public static event hook_OnDestroy OnDestroy;
        internal static void InvokeOnDestroy(orig_OnDestroy orig, R.ModelLocator self) { if(OnDestroy != null) OnDestroy(orig, self); else orig(self); }
    }

    public static class TemporaryOverlay {
        public delegate void orig_AddToCharacerModel(R.TemporaryOverlay self, R.CharacterModel characterModel);
        public delegate void hook_AddToCharacerModel(orig_AddToCharacerModel orig, R.TemporaryOverlay self, R.CharacterModel characterModel);
        public static event hook_AddToCharacerModel AddToCharacerModel;
        internal static void InvokeAddToCharacerModel(orig_AddToCharacerModel orig, R.TemporaryOverlay self, R.CharacterModel characterModel) {
            if(AddToCharacerModel != null) AddToCharacerModel(orig, self, characterModel); else orig(self, characterModel);
        }
    }

    public static class CharacterBody {
        public delegate void orig_UpdateSingleTemporaryVisualEffect(R.CharacterBody self, ref R.TemporaryVisualEffect tempEffect, string resourceString, float effectRadius, bool active, string childLocatorOverride);
        public delegate void hook_UpdateSingleTemporaryVisualEffect(orig_UpdateSingleTemporaryVisualEffect orig, R.CharacterBody self, ref R.TemporaryVisualEffect tempEffect, string resourceString, float effectRadius, bool active, string childLocatorOverride);
        public static event hook_UpdateSingleTemporaryVisualEffect UpdateSingleTemporaryVisualEffect;
        internal static void InvokeUpdateSingleTemporaryVisualEffect(orig_UpdateSingleTemporaryVisualEffect orig, R.CharacterBody self, ref R.TemporaryVisualEffect tempEffect, string resourceString, float effectRadius, bool active, string childLocatorOverride) {
            if(UpdateSingleTemporaryVisualEffect != null) UpdateSingleTemporaryVisualEffect(orig, self, ref tempEffect, resourceString, effectRadius, active, childLocatorOverride);
            else orig(self, ref tempEffect, resourceString, effectRadius, active, childLocatorOverride);
        }
    }
}
