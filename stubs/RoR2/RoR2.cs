// Stand-in for the game's types that the plug-in looks up by name: the lobby's mannequin slot, skins and catalogs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public enum BodyIndex
    {
        None = -1
    }

    public static class BodyCatalog
    {
        static readonly List<GameObject> bodies = new List<GameObject>();

        public static BodyIndex FindBodyIndex(GameObject bodyPrefab)
        {
            if (!bodyPrefab) return BodyIndex.None;
            // An unknown prefab is registered here and given the next free index; the game's
            // BodyCatalog only looks prefabs up in its catalog and gives BodyIndex.None for one it
            // does not hold.
            if (!bodies.Contains(bodyPrefab)) bodies.Add(bodyPrefab);
            return (BodyIndex)bodies.IndexOf(bodyPrefab);
        }
    }

    public class BodyLoadoutManager
    {
        readonly Dictionary<BodyIndex, int> skins = new Dictionary<BodyIndex, int>();

        public int GetSkinIndex(BodyIndex body) => skins.TryGetValue(body, out var skin) ? skin : 0;

        public void SetSkinIndex(BodyIndex body, int skin) => skins[body] = skin;
    }

    public class Loadout
    {
        public BodyLoadoutManager bodyLoadoutManager = new BodyLoadoutManager();
    }

    public class SurvivorDef : ScriptableObject
    {
        public GameObject bodyPrefab;
        public GameObject displayPrefab;
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    public class CharacterModel : MonoBehaviour
    {
    }

    public struct RendererInfo
    {
        public Renderer renderer;
        public Material defaultMaterial;
    }

    public struct GameObjectActivation
    {
        public GameObject gameObject;
        public bool shouldActivate;
    }

    public class SkinDef : ScriptableObject
    {
        public string nameToken;
        public GameObject rootObject;
        public SkinDef[] baseSkins = new SkinDef[0];
        public RendererInfo[] rendererInfos = new RendererInfo[0];
        public GameObjectActivation[] gameObjectActivations = new GameObjectActivation[0];
        RuntimeSkin runtimeSkin;
        bool baked;

        public void Apply(GameObject model)
        {
            if (!baked)
            {
                runtimeSkin = new RuntimeSkin(this);
                baked = true;
            }
            runtimeSkin.Apply(model.transform);
        }
    }

    /// <summary>A skin baked to paths below its rootObject, applied by finding those paths under a model.</summary>
    public class RuntimeSkin
    {
        readonly List<(string path, Material material)> materials = new List<(string, Material)>();
        readonly List<(string path, bool active)> activations = new List<(string, bool)>();

        public RuntimeSkin(SkinDef skin)
        {
            var root = skin.rootObject.transform;
            foreach (var info in skin.rendererInfos)
                materials.Add((Util.BuildPrefabTransformPath(root, info.renderer.transform), info.defaultMaterial));
            foreach (var a in skin.gameObjectActivations)
                activations.Add((Util.BuildPrefabTransformPath(root, a.gameObject.transform), a.shouldActivate));
        }

        public void Apply(Transform model)
        {
            foreach (var (path, material) in materials)
            {
                var r = Part(model, path).GetComponent<Renderer>();
                if (!r) throw new InvalidOperationException("no renderer at '" + path + "' under " + model.name);
                r.sharedMaterial = material;
            }
            foreach (var (path, active) in activations) Part(model, path).gameObject.SetActive(active);
        }

        static Transform Part(Transform model, string path)
        {
            var t = path == null ? null : model.Find(path);
            if (!t) throw new InvalidOperationException("no part '" + path + "' under " + model.name);
            return t;
        }
    }

    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins = new SkinDef[0];

        public int currentSkinIndex { get; private set; } = -1;

        /// <summary>How many times a skin was applied to this model.</summary>
        public int appliedCount { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public IEnumerator ApplySkinAsync(int skinIndex)
        {
            skins[skinIndex].Apply(gameObject);
            currentSkinIndex = skinIndex;
            appliedCount++;
            yield break;
        }
    }

    public static class Util
    {
        /// <summary>The path of transform below root, e.g. "Armature/Gun"; null when transform is not under root.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string BuildPrefabTransformPath(Transform root, Transform transform)
        {
            string path = null;
            for (var t = transform; t != root; t = t.parent)
            {
                if (!t) return null;
                path = path == null ? t.name : t.name + "/" + path;
            }
            return path;
        }
    }
}

namespace RoR2.SurvivorMannequins
{
    public class SurvivorMannequinSlotController : MonoBehaviour
    {
        public SurvivorDef currentSurvivorDef;
        public Loadout currentLoadout = new Loadout();
        public Transform mannequinInstanceTransform;

        /// <summary>The lobby's part: a new survivor rebuilds the mannequin; then the loadout is applied to it.</summary>
        public void Show(SurvivorDef survivor, Loadout loadout)
        {
            bool newSurvivor = survivor != currentSurvivorDef;
            currentSurvivorDef = survivor;
            currentLoadout = loadout;
            if (newSurvivor) RebuildMannequinInstance();
            ApplyLoadoutToMannequinInstance();
        }

        public void RebuildMannequinInstance()
        {
            if (mannequinInstanceTransform) Destroy(mannequinInstanceTransform.gameObject);
            mannequinInstanceTransform = currentSurvivorDef ? Instantiate(currentSurvivorDef.displayPrefab, transform).transform : null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplyLoadoutToMannequinInstance() => global::On.RoR2.SurvivorMannequins.SurvivorMannequinSlotController.Run(this, self => self.ApplyLoadout());

        void ApplyLoadout()
        {
            if (!mannequinInstanceTransform) return;
            var controller = (ModelSkinController)mannequinInstanceTransform.GetComponentInChildren(typeof(ModelSkinController));
            int skin = currentLoadout.bodyLoadoutManager.GetSkinIndex(BodyCatalog.FindBodyIndex(currentSurvivorDef.bodyPrefab));
            if (controller) StartCoroutine(controller.ApplySkinAsync(skin));
        }
    }
}

namespace On.RoR2.SurvivorMannequins
{
    using Slot = global::RoR2.SurvivorMannequins.SurvivorMannequinSlotController;

    /// <summary>Hooks on the slot's methods: each hook is called with orig, the rest of the chain, as a detour would.</summary>
    public static class SurvivorMannequinSlotController
    {
        public delegate void orig_ApplyLoadoutToMannequinInstance(Slot self);

        public delegate void hook_ApplyLoadoutToMannequinInstance(orig_ApplyLoadoutToMannequinInstance orig, Slot self);

        public static event hook_ApplyLoadoutToMannequinInstance ApplyLoadoutToMannequinInstance;

        internal static void Run(Slot self, orig_ApplyLoadoutToMannequinInstance body)
        {
            var next = body;
            foreach (hook_ApplyLoadoutToMannequinInstance hook in ApplyLoadoutToMannequinInstance?.GetInvocationList() ?? new Delegate[0])
            {
                var inner = next;
                next = s => hook(inner, s);
            }
            next(self);
        }
    }
}
