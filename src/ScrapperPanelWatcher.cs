/*
 * Polls the scene for an active PickupPickerPanel that belongs to a scrapper and adds a
 * ScrapperPlusPanel to it once. Update first drives the compat retry loop. It then skips scanning
 * while the remembered panel is still active. Otherwise it searches at most every 0.1 seconds of
 * unscaled time and replaces the remembered panel with the first match, or null.
 */
using RoR2;
using RoR2.UI;
using System;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ScrapperPlus
{
    internal sealed class ScrapperPanelWatcher : MonoBehaviour
    {
        private const float ScanInterval = 0.10f;

        private float nextScan;
        private PickupPickerPanel attached;

        private void Update()
        {
            LookingGlassCompat.Tick();

            if (attached && attached.gameObject.activeInHierarchy)
            {
                return;
            }

            if (Time.unscaledTime < nextScan)
            {
                return;
            }

            nextScan = Time.unscaledTime + ScanInterval;
            try
            {
                attached = FindScrapperPanel();
                // The component check stops a panel found again on a later scan from getting a
                // second ScrapperPlusPanel.
                if (attached && !attached.GetComponent<ScrapperPlusPanel>())
                {
                    attached.gameObject.AddComponent<ScrapperPlusPanel>().Attach(attached);
                }
            }
            catch (Exception exception)
            {
                // A scan failure is logged and retried at the next interval, since nextScan was
                // already advanced.
                ScrapperPlusPlugin.Log.LogWarning("ScrapperPlus: panel scan failed: " + exception);
            }
        }

        private static PickupPickerPanel FindScrapperPanel()
        {
            // When several scrapper panels are active, the first one returned wins.
            PickupPickerPanel[] panels = Object.FindObjectsOfType<PickupPickerPanel>();
            for (int index = 0; index < panels.Length; index++)
            {
                PickupPickerPanel panel = panels[index];
                if (panel && panel.gameObject.activeInHierarchy && IsScrapperPicker(panel.pickerController))
                {
                    return panel;
                }
            }

            return null;
        }

        /// <summary>
        /// Applies the same search as LookingGlassCompat.IsScrapperPanel: the picker's object, its
        /// parents, and its children including inactive ones.
        /// </summary>
        internal static bool IsScrapperPicker(PickupPickerController picker)
        {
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
