/*
 * Installs a Harmony prefix on an external picker-panel hook that may load after this plugin,
 * retrying from Tick. Tick makes one attempt every two seconds, up to fifteen attempts. TryApply
 * stops further tries once the patch is in place, or when the hook method is missing or patching
 * throws. For panels whose picker has a ScrapperController nearby, the prefix calls the passed-in
 * panel handler itself and skips the hooked method. Every other panel, and any failure, falls
 * through to the hooked code.
 */
using System;
using System.Reflection;
using HarmonyLib;
using RoR2;
using RoR2.UI;
using UnityEngine;

namespace ScrapperPlus
{
    /// <summary>
    /// Keeps LookingGlass's picker panel hook for other pickers but sends Scrapper panels
    /// through the original panel handler directly.
    /// </summary>
    internal static class LookingGlassCompat
    {
        private const string HookTypeName = "LookingGlass.CommandItemCount.CommandItemCountClass";
        private const string HookMethodName = "PickupPickerPanel";
        private const int MaxAttempts = 15;
        private const float RetryInterval = 2f;

        private static Harmony harmony;
        private static int attempts;
        private static float nextAttempt;

        internal static bool Applied { get; private set; }

        internal static void Initialize(Harmony instance)
        {
            harmony = instance;
        }

        internal static void Tick()
        {
            if (Applied || harmony == null)
            {
                return;
            }

            if (Time.unscaledTime < nextAttempt)
            {
                return;
            }

            // The next time is set before the limit check, so after the limit Tick still counts
            // attempts every two seconds but makes no more tries.
            nextAttempt = Time.unscaledTime + RetryInterval;
            attempts++;
            if (attempts > MaxAttempts)
            {
                return;
            }

            // Only the last allowed attempt logs that the hook type is absent, so a type that
            // loads late does not cause repeated messages.
            TryApply(attempts == MaxAttempts);
        }

        private static void TryApply(bool finalAttempt)
        {
            Type hookType = AccessTools.TypeByName(HookTypeName);
            if (hookType == null)
            {
                if (finalAttempt)
                {
                    ScrapperPlusPlugin.Log.LogInfo("ScrapperPlus: LookingGlass not detected, compatibility layer skipped.");
                }

                return;
            }

            MethodInfo original = hookType.GetMethod(
                HookMethodName,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (original == null)
            {
                // Setting attempts to the limit makes the next Tick exceed it and end retries,
                // since the type exists and waiting will not change its methods.
                attempts = MaxAttempts;
                ScrapperPlusPlugin.Log.LogWarning("ScrapperPlus: LookingGlass was found but its picker hook has changed; compatibility layer skipped.");
                return;
            }

            try
            {
                MethodInfo prefix = typeof(LookingGlassCompat).GetMethod(
                    nameof(Prefix),
                    BindingFlags.NonPublic | BindingFlags.Static);
                harmony.Patch(original, prefix: new HarmonyMethod(prefix));
                Applied = true;
                ScrapperPlusPlugin.Log.LogInfo("ScrapperPlus: LookingGlass compatibility layer active (Scrapper panel hooks bypassed).");
            }
            catch (Exception exception)
            {
                // A failed patch also ends retries the same way, so the error is logged once.
                attempts = MaxAttempts;
                ScrapperPlusPlugin.Log.LogWarning("ScrapperPlus: failed to install the LookingGlass compatibility layer: " + exception);
            }
        }

        /// <summary>
        /// Harmony fills __args with the hooked method's arguments in order; this expects index 0
        /// to be the handler delegate, 1 the panel and 2 the option array. Returning false makes
        /// Harmony skip the hooked method after the handler has run directly; returning true lets
        /// the hooked method run as usual.
        /// </summary>
        private static bool Prefix(object[] __args)
        {
            try
            {
                if (__args == null || __args.Length < 3)
                {
                    return true;
                }

                PickupPickerPanel panel = __args[1] as PickupPickerPanel;
                // Uses Unity's overloaded bool conversion, so a destroyed panel counts as missing
                // along with a null or wrong-typed argument.
                if (!panel || !IsScrapperPanel(panel))
                {
                    return true;
                }

                Action<PickupPickerPanel, PickupPickerController.Option[]> handler =
                    __args[0] as Action<PickupPickerPanel, PickupPickerController.Option[]>;
                PickupPickerController.Option[] options = __args[2] as PickupPickerController.Option[];
                if (handler == null || options == null)
                {
                    return true;
                }

                handler(panel, options);
                return false;
            }
            catch (Exception exception)
            {
                ScrapperPlusPlugin.Log.LogWarning("ScrapperPlus: LookingGlass bypass failed, falling back to their code: " + exception);
                return true;
            }
        }

        /// <summary>
        /// Searches the picker's own object, its parents, and its children including inactive ones,
        /// so a ScrapperController at any of those places counts.
        /// </summary>
        private static bool IsScrapperPanel(PickupPickerPanel panel)
        {
            PickupPickerController picker = panel.pickerController;
            if (!picker)
            {
                return false;
            }

            return picker.GetComponent<ScrapperController>() != null
                || picker.GetComponentInParent<ScrapperController>() != null
                || picker.GetComponentInChildren<ScrapperController>(true) != null;
        }
    }
}
