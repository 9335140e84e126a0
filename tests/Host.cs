using System;
using System.IO;
using EltaLia.LobbySkinPreviewFix;
using HarmonyLib;
using RoR2;
using RoR2.SurvivorMannequins;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>Plays the host as the example does: a working folder with the config, the loader's GameObject and one lobby slot.</summary>
    public abstract class Host : IDisposable
    {
        readonly TextWriter console = Console.Out;
        readonly StringWriter log = new StringWriter();
        readonly GameObject loader = new GameObject("BepInEx_Manager");
        protected readonly SurvivorMannequinSlotController slot = new GameObject("MannequinSlot").AddComponent<SurvivorMannequinSlotController>();
        protected readonly SurvivorDef hero = Example.Program.Hero();
        protected readonly Loadout loadout = new Loadout();

        protected Host()
        {
            Environment.CurrentDirectory = Directory.CreateTempSubdirectory().FullName;
            Console.SetOut(log);
        }

        protected string Log => log.ToString();

        protected Transform BodyModel => hero.bodyPrefab.GetComponent<ModelLocator>().modelTransform;

        protected Transform Mannequin => slot.mannequinInstanceTransform;

        protected ModelSkinController Skins => Mannequin.GetComponent<ModelSkinController>();

        /// <summary>Loads the plug-in as the loader does, with these config lines, and runs the first frame.</summary>
        protected void Load(string config = "")
        {
            Directory.CreateDirectory("BepInEx/config");
            File.WriteAllText("BepInEx/config/eltalia.lobbyskinpreviewfix.cfg", config);
            loader.AddComponent<LobbySkinPreviewFix>();
            PlayerLoop.RunFrame();
        }

        /// <summary>The player picks a skin in the lobby.</summary>
        protected void Pick(int skin)
        {
            loadout.bodyLoadoutManager.SetSkinIndex(BodyCatalog.FindBodyIndex(hero.bodyPrefab), skin);
            slot.Show(hero, loadout);
        }

        protected int Count(string text) => Log.Split(text).Length - 1;

        public void Dispose()
        {
            Object.Destroy(loader);
            Object.Destroy(slot.gameObject);
            new Harmony("tests").UnpatchAll();
            Console.SetOut(console);
        }
    }
}
