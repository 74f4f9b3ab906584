/*
 * Harmony patches that carry the chosen scrap count from a Scrapper picker to the server's scrap.
 * The SubmitChoice prefix sends the count ahead of the pick. The transpiled HandleClientMessage
 * lets ReadCountMessage store it per picker. The BeginScrapping prefix takes the stored count as
 * the scrap limit. A prompt that loses its participant clears whatever its picker still holds.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using RoR2;
using UnityEngine.Networking;

namespace ScrapperPlus
{
    /// <summary>
    /// Client: sends the chosen count before a Scrapper pick. Server: reads it, scraps it, and drops it
    /// when the picker's prompt ends without a scrap.
    /// </summary>
    [HarmonyPatch(typeof(PickupPickerController), nameof(PickupPickerController.SubmitChoice))]
    internal static class SubmitChoicePatch
    {
        /// <summary>
        /// Runs before the game's own submit, so the count arrives ahead of the choice message;
        /// pickers that aren't Scrapper pickers send nothing.
        /// </summary>
        private static void Prefix(PickupPickerController __instance)
        {
            if (ScrapperPanelWatcher.IsScrapperPicker(__instance))
            {
                ScrapperCountNetwork.Send(__instance, ScrapperPlusPlugin.CurrentCount);
            }
        }
    }

    [HarmonyPatch(typeof(PickupPickerController), "HandleClientMessage")]
    internal static class HandleClientMessagePatch
    {
        /// <summary>
        /// The byte each ReadByte call returns stays on the stack. The picker (argument 0) and the
        /// reader (argument 1) are pushed after it, in ReadCountMessage's parameter order, and its
        /// return puts the same byte back for the original code.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo readByte = AccessTools.Method(typeof(NetworkReader), nameof(NetworkReader.ReadByte));
            foreach (CodeInstruction instruction in instructions)
            {
                yield return instruction;
                if (instruction.Calls(readByte))
                {
                    yield return new CodeInstruction(OpCodes.Ldarg_0);
                    yield return new CodeInstruction(OpCodes.Ldarg_1);
                    yield return CodeInstruction.Call(typeof(HandleClientMessagePatch), nameof(ReadCountMessage));
                }
            }
        }

        /// <summary>
        /// The id is returned unchanged, so the game's own handling of its message ids goes on as
        /// before.
        /// </summary>
        private static byte ReadCountMessage(byte messageId, PickupPickerController picker, NetworkReader reader)
        {
            if (messageId == ScrapperCountNetwork.MessageId && ScrapperCountNetwork.TryReadCount(reader, out int count))
            {
                ScrapperCountNetwork.SetPending(picker, count);
            }

            return messageId;
        }
    }

    [HarmonyPatch(typeof(ScrapperController), nameof(ScrapperController.BeginScrapping))]
    internal static class BeginScrappingPatch
    {
        private static void Prefix(ScrapperController __instance)
        {
            // The out value becomes the limit even when no count is pending; the tests expect ten
            // scrapped in that case.
            ScrapperCountNetwork.TryTakePending(__instance.GetComponent<PickupPickerController>(), out int count);
            __instance.maxItemsToScrapAtATime = count;
        }
    }

    [HarmonyPatch(typeof(NetworkUIPromptController), nameof(NetworkUIPromptController.SetParticipantMaster))]
    internal static class PromptEndPatch
    {
        private static void Postfix(NetworkUIPromptController __instance)
        {
            // Drops a count that was sent but never scrapped, so it can't carry into this picker's
            // next prompt.
            if (!__instance.currentParticipantMaster)
            {
                ScrapperCountNetwork.ClearPicker(__instance.GetComponent<PickupPickerController>());
            }
        }
    }
}
