/*
 * Loads the plug-in through Host's Load, drives the stubbed lobby slot and then checks the
 * plug-in's Harmony prefixes, its config file, its log lines and the mannequin's hierarchy. Log
 * checks match exact lines in the BepInEx stub's "[Level  :Source] text" format, so a change to a
 * message or to its level breaks them. One theory runs the Example program in a separate dotnet
 * process, so the plug-in loads fresh against a config file written just before. Timing and skin
 * baking come from the UnityEngine and RoR2 stubs: PlayerLoop frames, WaitForSecondsRealtime and
 * SkinDef baking its RuntimeSkin once.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using HarmonyLib;
using RoR2;
using RoR2.SurvivorMannequins;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests
{
    public class JobTests : Host
    {
        [Fact]
        public void LoadingBindsTheOptionsAndPatchesTheLobbyTheSkinApplyAndThePathBuilder()
        {
            Load();
            Assert.Contains("[Info   :LobbySkinPreviewFix] Hook preview skin lobby terpasang.", Log);
            // Bind writes each missing key into the file, with bools in lower case, so a fresh
            // load must leave both options at their defaults under [General].
            string config = File.ReadAllText("BepInEx/config/eltalia.lobbyskinpreviewfix.cfg");
            Assert.Contains("[General]", config);
            Assert.Contains("RemoveDynamicSkinsFixZeroFirst = true", config);
            Assert.Contains("LogDiagnostics = false", config);
            Assert.Equal("Pre", Prefix(typeof(SurvivorMannequinSlotController).GetMethod("ApplyLoadoutToMannequinInstance")));
            Assert.Equal("PreApply", Prefix(typeof(ModelSkinController).GetMethod("ApplySkinAsync")));
            Assert.Equal("PrePath", Prefix(typeof(Util).GetMethod("BuildPrefabTransformPath")));
        }

        /// <summary>
        /// Assert.Single also fails when a method carries more than one prefix, so a second patch
        /// on the same method breaks the first test.
        /// </summary>
        static string Prefix(MethodBase method) => Assert.Single(Harmony.GetPatchInfo(method).Prefixes).PatchMethod.Name;

        /// <summary>
        /// Each row gives the extra argument, the option's value, whether the detach is logged and
        /// how many times a skin is applied; for example, "dsf" with false keeps the hook, so skin
        /// 0 and then skin 1 make 2 applications.
        /// </summary>
        [Theory]
        [InlineData("dsf", "true", true, 1)]
        [InlineData("dsf", "false", false, 2)]
        [InlineData(null, "true", false, 1)]
        public void ZeroFirstIsDetachedOnlyWhenTheOtherModIsLoadedAndTheOptionIsOn(string mod, string option, bool detached, int applied)
        {
            Directory.CreateDirectory("BepInEx/config");
            // The file is written before the child starts, so the child's Bind finds the key and
            // keeps the given value instead of adding the default.
            File.WriteAllText("BepInEx/config/eltalia.lobbyskinpreviewfix.cfg", "[General]\nRemoveDynamicSkinsFixZeroFirst = " + option + "\n");
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, ArgumentList = { typeof(Example.Program).Assembly.Location, "1" } };
            if (mod != null) start.ArgumentList.Add(mod);
            using var example = Process.Start(start);
            // The output is read to its end before WaitForExit, so a full output pipe cannot block
            // the child while the test waits for it.
            string output = example.StandardOutput.ReadToEnd();
            example.WaitForExit();
            Assert.Equal(detached, output.Contains("[Info   :LobbySkinPreviewFix] Hook ApplyZeroFirst DynamicSkinsFix dilepas"));
            // No row may log that ApplyZeroFirst was not found, whether or not the other mod is
            // loaded.
            Assert.DoesNotContain("ApplyZeroFirst tidak ditemukan", output);
            // With ZeroFirst still hooked, skin 0 is applied before the picked one.
            Assert.Contains("skin 1, applied " + applied + "x", output);
        }

        [Fact]
        public void PickingAnotherSkinRebuildsTheMannequinAndAppliesItOnce()
        {
            Load();
            Pick(0);
            // The first mannequin is kept so the test can see that the rebuild destroys it; the
            // Object bool operator gives false once it is destroyed.
            var first = Mannequin;
            Pick(1);
            Assert.False(first);
            Assert.Equal(1, Skins.currentSkinIndex);
            // A count of 1 shows that the rebuilt mannequin's fresh controller applied the skin
            // exactly once, not once before and once after the rebuild.
            Assert.Equal(1, Skins.appliedCount);
            Assert.Contains("[Info   :LobbySkinPreviewFix] Skin lobby ganti 0 -> 1: mannequin dibuat ulang.", Log);
            var rebuilt = Mannequin;
            // Picking the same skin again must keep the mannequin and only apply the skin a second
            // time.
            Pick(1);
            Assert.Same(rebuilt, Mannequin);
            Assert.Equal(2, Skins.appliedCount);
            Assert.Equal(1, Count("mannequin dibuat ulang"));
        }

        [Fact]
        public void DiagnosticsLogThreeLinesOneAndAHalfSecondsAfterTheMannequinAppears()
        {
            // LogDiagnostics is bound under [Debug], so the option is read from that section and
            // not from [General].
            Load("[Debug]\nLogDiagnostics = true\n");
            Pick(2);
            PlayerLoop.RunFrame();
            // Nothing is logged one frame after the pick, so the diagnostics wait instead of
            // running at once.
            Assert.DoesNotContain("[Diag]", Log);
            Example.Program.RunFrames(100);
            Assert.Equal(3, Count("[Diag]"));
            Assert.Contains("[Diag] renderer HeroDisplay(Clone): HeroMesh{on,mesh=null,mat=null} Cape{on,mesh=null,mat=null} MercMesh{on,mesh=null,mat=matSparks}", Log);
            Assert.Contains("[Diag] skin aktif: skinHeroRyoshu root=mdlHero target=[MercMesh ]", Log);
            // The last line is checked only up to the first two skins, so its full list of four
            // skins is not pinned down.
            Assert.Contains("[Diag] model=HeroDisplay(Clone) mau=2 current=2 skins(4)=[0:skinHeroDefault 1:skinHeroGunner", Log);
        }

        [Fact]
        public void CloneSkinsOnTheMannequinAreReplacedByTheBodysOriginals()
        {
            Load();
            Pick(0);
            // Assert.Equal compares the arrays element by element, so each slot must hold the
            // body's own SkinDef and not the display prefab's copy.
            Assert.Equal(BodyModel.GetComponent<ModelSkinController>().skins, Skins.skins);
            Assert.Contains("[Info   :LobbySkinPreviewFix] Lobby: 4 skin salinan di HeroDisplay(Clone) diganti ke SkinDef asli.", Log);
        }

        [Fact]
        public void CloneSkinsAreMatchedByNameWhenTheArraysDifferAndWarnedOncePerBodyWhenNoneMatches()
        {
            Load();
            var originals = BodyModel.GetComponent<ModelSkinController>().skins;
            var display = hero.displayPrefab.GetComponent<ModelSkinController>();
            // Leaving two skins in another order makes the arrays differ in length, so the plug-in
            // can only pair skins by name: 3 and then 0.
            display.skins = new[] { display.skins[3], display.skins[0] };
            Pick(1);
            Assert.Equal(new[] { originals[3], originals[0] }, Skins.skins);

            var stranger = Example.Program.Hero();
            stranger.bodyPrefab.name = "StrangerBody";
            var clones = stranger.displayPrefab.GetComponent<ModelSkinController>().skins;
            // Renaming every copy leaves no name to match, so the mannequin keeps its copies and a
            // warning is logged.
            foreach (var clone in clones) clone.name = "Other(Clone)";
            slot.Show(stranger, loadout);
            // The second Show for the same body must not log the warning again.
            slot.Show(stranger, loadout);
            Assert.Equal(clones, Skins.skins);
            Assert.Equal(1, Count("[Warning:LobbySkinPreviewFix] Lobby: SkinDef asli untuk StrangerBody tidak ketemu (skin tubuh: 4)."));
        }

        [Fact]
        public void MissingPartsAreMovedOrMadeSoTheSkinApplies()
        {
            Load();
            // Skin 1 points at parts the mannequin lacks; without substitutes, RuntimeSkin.Apply
            // throws, Step logs the exception and currentSkinIndex is never set to 1.
            Pick(1);
            Assert.Equal(1, Skins.currentSkinIndex);
            Assert.Null(Mannequin.Find("Cape"));
            var cape = Mannequin.Find("Armature/Cape").GetComponent<SkinnedMeshRenderer>();
            Assert.True(cape.enabled);
            Assert.Equal("matCape", cape.sharedMaterial.name);
            var gun = Mannequin.Find("Armature/Gun");
            Assert.NotNull(gun.GetComponent<MeshFilter>());
            // The made-up Gun has a MeshFilter but its renderer stays disabled, as does GlowFx's,
            // so the substitutes draw nothing.
            Assert.False(gun.GetComponent<MeshRenderer>().enabled);
            Assert.False(Mannequin.Find("GlowFx").GetComponent<MeshRenderer>().enabled);
            Assert.Contains("[Info   :LobbySkinPreviewFix] Lobby: 3 bagian model yang hilang dibuatkan pengganti untuk skin 'skinHeroGunner'.", Log);
        }

        [Fact]
        public void RyoshuSkinIsRebakedOntoMercMeshOncePerSkinDef()
        {
            var body = BodyModel.GetComponent<ModelSkinController>();
            // Applying skin 2 on the body before Load bakes that SkinDef's RuntimeSkin early, and
            // the plug-in must still move its target onto MercMesh.
            body.StartCoroutine(body.ApplySkinAsync(2));
            Load();
            Pick(2);
            Assert.Equal(2, Skins.currentSkinIndex);
            Assert.Equal("matSparks", Mannequin.Find("MercMesh").GetComponent<Renderer>().sharedMaterial.name);
            // The target moves onto MercMesh, so no Sparks part is made on the mannequin.
            Assert.Null(Mannequin.Find("Sparks"));
            Pick(0);
            Pick(2);
            // Once for the mannequin's "(Clone)" copy and once for the original that replaces it.
            Assert.Equal(2, Count("[Info   :LobbySkinPreviewFix] Ryoshu: 1 target dipindah dari partikel ke MercMesh."));
        }

        [Fact]
        public void RyoshuSkinWithoutMercMeshIsWarnedAbout()
        {
            Load();
            // MercMesh is removed from the body model before the pick, which leaves the skin no
            // mesh to move its target onto.
            Object.Destroy(BodyModel.Find("MercMesh").gameObject);
            Pick(2);
            Assert.Contains("[Warning:LobbySkinPreviewFix] Ryoshu: MercMesh tidak ketemu.", Log);
        }

        [Fact]
        public void SkinWithPartsOutsideItsRootGetsTheNearestAncestorWithACharacterModel()
        {
            Load();
            var skins = BodyModel.GetComponent<ModelSkinController>().skins;
            Pick(3);
            // Picking skin 3 changes the body's SkinDef itself: its rootObject becomes the body
            // model, the nearest ancestor with a CharacterModel.
            Assert.Same(BodyModel.gameObject, skins[3].rootObject);
            Assert.Equal("matSuitMesh", Mannequin.Find("Suit/SuitMesh").GetComponent<Renderer>().sharedMaterial.name);
            Assert.Contains("[Info   :LobbySkinPreviewFix] Skin 'skinHeroSuit': rootObject Suit -> mdlHero (1 bagian berada di luar rootObject lama).", Log);
            // GlowFx lies outside the body, under no CharacterModel: the root stays.
            Pick(1);
            Assert.Same(BodyModel.gameObject, skins[1].rootObject);
        }

        [Fact]
        public void PathOfAPartOutsideTheParentIsThePartsOwnName()
        {
            Load();
            var parent = new GameObject("PathParent").transform;
            var inner = new GameObject("Inner").transform;
            inner.SetParent(parent, false);
            var leaf = new GameObject("Leaf").transform;
            leaf.SetParent(inner, false);
            var stray = new GameObject("Stray").transform;
            // A part under the parent keeps the usual path, built from the names below the parent.
            Assert.Equal("Inner/Leaf", Util.BuildPrefabTransformPath(parent, leaf));
            Assert.Equal("Stray", Util.BuildPrefabTransformPath(parent, stray));
            // The stub returns null for a part outside the parent, but the prefix gives the part's
            // own name; the repeated call must not log it again.
            Assert.Equal("Stray", Util.BuildPrefabTransformPath(parent, stray));
            Assert.Equal(1, Count("[Info   :LobbySkinPreviewFix] Bagian 'Stray' berada di luar 'PathParent'; dilewati supaya skin tetap bisa dipasang."));
        }
    }
}
