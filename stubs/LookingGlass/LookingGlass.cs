// Stand-in for the LookingGlass mod (no registry serves it): its picker hook, which shows item counts on PickupPickerPanel.
using System;
using System.Linq;
using BepInEx;
using HarmonyLib;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.UI;

namespace LookingGlass
{
    [BepInPlugin("droppod.lookingglass", "LookingGlass", "1.0.0")]
    public class LookingGlassPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            new Harmony("LookingGlass").Patch(
                AccessTools.Method(typeof(PickupPickerPanel), nameof(PickupPickerPanel.SetPickupOptions)),
                new HarmonyMethod(typeof(CommandItemCount.CommandItemCountClass), "Hook"));
        }
    }
}

namespace LookingGlass.CommandItemCount
{
    public class CommandItemCountClass
    {
        private static bool inOrig;

        private static bool Hook(PickupPickerPanel __instance, PickupPickerController.Option[] options)
        {
            if (inOrig) return true;
            inOrig = true;
            try { new CommandItemCountClass().PickupPickerPanel((panel, o) => panel.SetPickupOptions(o), __instance, options); }
            finally { inOrig = false; }
            return false;
        }

        public void PickupPickerPanel(Action<PickupPickerPanel, PickupPickerController.Option[]> orig, PickupPickerPanel self, PickupPickerController.Option[] options)
        {
            orig(self, options);
            CharacterMaster master = self.pickerController.GetComponent<NetworkUIPromptController>().currentParticipantMaster;
            GameObject counts = new GameObject("LookingGlassCounts");
            counts.transform.SetParent(self.transform, false);
            counts.AddComponent<Text>().text = "LookingGlass counts: " + string.Join(", ", options.Select(o => master.inventory[o.pickupIndex]));
        }
    }
}
