// Stand-in for R2API (R2API, R2API.Utils): prefab clones, the sound bank list, reflection helpers and the
// attributes and submodule names that a plug-in declares.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace R2API {
    public static class PrefabAPI {
        // A copy under the new name, kept as a prefab: it plays no part in the scene.
        public static GameObject InstantiateClone(GameObject g, string nameToSet, bool registerNetwork = true) {
            // registerNetwork is ignored here; R2API registers the clone for networking when it is
            // true.
            GameObject copy = UnityEngine.Object.Copy(g, nameToSet);
            copy.prefab = true;
            return copy;
        }
    }

    public static class SoundAPI {
        public static class SoundBanks {
            public static List<byte[]> banks = new List<byte[]>();
            /// <summary>
            /// Only kept here; R2API loads the bank.
            /// </summary>
            public static void Add(byte[] bank) => banks.Add(bank);
        }
    }

    public static class SurvivorAPI { }
    public static class LoadoutAPI { }
    public static class BuffAPI { }
    public static class LanguageAPI { }
    public static class EffectAPI { }
    public static class UnlockablesAPI { }
    public static class ResourcesAPI { }
    public static class NetworkingAPI { }
}

namespace R2API.Utils {
    public enum CompatibilityLevel { NoNeedForSync, EveryoneMustHaveMod }
    public enum VersionStrictness { DifferentModVersionsAreOk, EveryoneNeedSameModVersion }

    public class NetworkCompatibility : Attribute {
        public CompatibilityLevel CompatibilityLevel;
        public VersionStrictness VersionStrictness;
        public NetworkCompatibility(CompatibilityLevel compatibility, VersionStrictness versionStrictness) { CompatibilityLevel = compatibility; VersionStrictness = versionStrictness; }
    }

    public class R2APISubmoduleDependency : Attribute {
        public string[] SubmoduleNames;
        public R2APISubmoduleDependency(params string[] submoduleName) { SubmoduleNames = submoduleName; }
    }

    public static class Reflection {
        public static void SetFieldValue<TValue>(this object instance, string fieldName, TValue value) {
            Type t = instance.GetType();
            FieldInfo f = null;
            for(; f == null && t != null; t = t.BaseType) f = t.GetField(fieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            f.SetValue(instance, value);
        }
    }
}
