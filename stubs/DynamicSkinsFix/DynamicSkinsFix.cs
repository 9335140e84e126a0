// Stand-in for the other mod, DynamicSkinsFix: its hook applies skin 0 to the lobby's mannequin before the lobby's own apply.
using BepInEx;
using RoR2;
using RoR2.SurvivorMannequins;
using Hooks = On.RoR2.SurvivorMannequins.SurvivorMannequinSlotController;

namespace DynamicSkinsFix
{
    [BepInPlugin("dynamicskinsfix", "DynamicSkinsFix", "1.0.0")]
    public class DynamicSkinsFix : BaseUnityPlugin
    {
        void Awake()
        {
            Hooks.ApplyLoadoutToMannequinInstance += ApplyZeroFirst;
        }

        static void ApplyZeroFirst(Hooks.orig_ApplyLoadoutToMannequinInstance orig, SurvivorMannequinSlotController self)
        {
            var controller = self.mannequinInstanceTransform ? (ModelSkinController)self.mannequinInstanceTransform.GetComponentInChildren(typeof(ModelSkinController)) : null;
            if (controller) self.StartCoroutine(controller.ApplySkinAsync(0));
            orig(self);
        }
    }
}
