// The host's part: loads the plug-ins as the mod loader does, runs the engine's frames and plays one lobby slot
// whose survivor wears each skin picked on the command line, e.g. `dotnet run --project example -- 1 2 0 dsf`.
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using EltaLia.LobbySkinPreviewFix;
using RoR2;
using RoR2.SurvivorMannequins;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var loader = new GameObject("BepInEx_Manager");
            loader.AddComponent<LobbySkinPreviewFix>();
            if (args.Contains("dsf")) LoadDynamicSkinsFix(loader);
            var slot = new GameObject("MannequinSlot").AddComponent<SurvivorMannequinSlotController>();
            var hero = Hero();
            var loadout = new Loadout();
            RunFrames(1);
            slot.Show(hero, loadout);
            foreach (var pick in args.Where(a => a != "dsf").Select(int.Parse))
            {
                loadout.bodyLoadoutManager.SetSkinIndex(BodyCatalog.FindBodyIndex(hero.bodyPrefab), pick);
                slot.Show(hero, loadout);
                Console.WriteLine(Describe(slot));
                RunFrames(100);
            }
        }

        // Only asked with `dsf`, so that otherwise the other mod's assembly is not loaded at all.
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void LoadDynamicSkinsFix(GameObject loader) => loader.AddComponent<DynamicSkinsFix.DynamicSkinsFix>();

        /// <summary>Runs frames at about 60 per second, so that 100 frames take more than 1.5 s of real time.</summary>
        public static void RunFrames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                PlayerLoop.RunFrame();
                Thread.Sleep(16);
            }
        }

        /// <summary>One line of what the lobby applied: the mannequin, its skin, how often one was applied, and each part's material.</summary>
        public static string Describe(SurvivorMannequinSlotController slot)
        {
            var model = (ModelSkinController)slot.mannequinInstanceTransform.GetComponentInChildren(typeof(ModelSkinController));
            var parts = model.GetComponentsInChildren<Renderer>(true).Where(r => r.sharedMaterial)
                .Select(r => PathOf(r.transform, model.transform) + "=" + r.sharedMaterial.name + (r.enabled ? "" : "(off)"));
            return "lobby: mannequin #" + slot.mannequinInstanceTransform.GetInstanceID() + " skin " + model.currentSkinIndex
                + ", applied " + model.appliedCount + "x: " + string.Join(" ", parts);
        }

        static string PathOf(Transform t, Transform root) => t.parent == root ? t.name : PathOf(t.parent, root) + "/" + t.name;

        /// <summary>
        /// The survivor: a body model with four skins, each giving the plug-in a job, and a display model for the lobby
        /// whose skins are "(Clone)" copies and which lacks Armature/Gun, Sparks and GlowFx and has Cape at its top.
        /// </summary>
        public static SurvivorDef Hero()
        {
            var body = new GameObject("HeroBody");
            var model = Part<CharacterModel>(body.transform, "mdlHero").transform;
            body.AddComponent<ModelLocator>().modelTransform = model;
            var heroMesh = Part<SkinnedMeshRenderer>(model, "HeroMesh");
            var suitMesh = Part<SkinnedMeshRenderer>(model, "Suit/SuitMesh");
            Part<SkinnedMeshRenderer>(model, "MercMesh");
            var skins = new[]
            {
                Skin("skinHeroDefault", null, model, heroMesh),
                Skin("skinHeroGunner", null, model, Part<MeshRenderer>(model, "Armature/Gun"), Part<SkinnedMeshRenderer>(model, "Armature/Cape"), new GameObject("GlowFx").AddComponent<Renderer>()),
                Skin("skinHeroRyoshu", "XION_SKIN_SKINDEF_NAME", model, Part<Renderer>(model, "Sparks")),
                Skin("skinHeroSuit", null, suitMesh.transform.parent, suitMesh, Part<MeshRenderer>(model, "Hat")),
            };
            model.gameObject.AddComponent<ModelSkinController>().skins = skins;

            var display = new GameObject("HeroDisplay");
            foreach (var path in new[] { "HeroMesh", "Cape", "MercMesh", "Suit/SuitMesh" }) Part<SkinnedMeshRenderer>(display.transform, path);
            Part<MeshRenderer>(display.transform, "Hat");
            display.AddComponent<ModelSkinController>().skins = skins.Select(s => Object.Instantiate(s)).ToArray();

            var hero = ScriptableObject.CreateInstance<SurvivorDef>();
            hero.bodyPrefab = body;
            hero.displayPrefab = display;
            return hero;
        }

        static T Part<T>(Transform root, string path) where T : Component, new()
        {
            foreach (var name in path.Split('/'))
            {
                var next = root.Find(name);
                if (next == null)
                {
                    next = new GameObject(name).transform;
                    next.SetParent(root, false);
                }
                root = next;
            }
            return root.gameObject.AddComponent<T>();
        }

        static SkinDef Skin(string name, string nameToken, Transform root, params Renderer[] targets)
        {
            var skin = ScriptableObject.CreateInstance<SkinDef>();
            skin.name = name;
            skin.nameToken = nameToken;
            skin.rootObject = root.gameObject;
            skin.rendererInfos = targets.Select(r => new RendererInfo { renderer = r, defaultMaterial = new Material { name = "mat" + r.name } }).ToArray();
            return skin;
        }
    }
}
