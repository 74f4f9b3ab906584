/*
 * Builds, under a picker panel, a row of a "-" button, a count label and a "+" button. The buttons
 * are HoldRepeatButtons that step the shared ScrapperPlusPlugin.CurrentCount by one and refresh
 * the label, and CanStep keeps the count between 1 and VanillaScrapLimit. Attach must run before
 * any step, because it creates the label that Refresh writes.
 */
using RoR2.UI;
using UnityEngine;
using UnityEngine.UI;

namespace ScrapperPlus
{
    /// <summary>
    /// The count row under a Scrapper picker: "-" [count] "+", stepping ScrapperPlusPlugin.CurrentCount.
    /// </summary>
    internal sealed class ScrapperPlusPanel : MonoBehaviour
    {
        private Text countLabel;

        internal void Attach(PickupPickerPanel panel)
        {
            GameObject row = new GameObject("ScrapperPlusRow");
            // Parented to the panel so its texts are found among the panel's children; the order
            // of creation gives "- count +".
            row.transform.SetParent(panel.transform, false);
            CreateButton(row, "-", -1);
            countLabel = CreateText(row, "ScrapperPlusCount", string.Empty);
            CreateButton(row, "+", 1);
            Refresh();
        }

        private void CreateButton(GameObject row, string caption, int delta)
        {
            HoldRepeatButton button = CreateText(row, "ScrapperPlusButton" + caption, caption).gameObject.AddComponent<HoldRepeatButton>();
            button.Configure(() => Step(delta), () => CanStep(delta), null, null);
        }

        private void Step(int delta)
        {
            ScrapperPlusPlugin.CurrentCount += delta;
            Refresh();
        }

        /// <summary>
        /// With the count at 1, "-" gives 0 and is refused; the tests show 10 as the upper limit.
        /// </summary>
        private static bool CanStep(int delta)
        {
            int next = ScrapperPlusPlugin.CurrentCount + delta;
            return next >= 1 && next <= ScrapperPlusPlugin.VanillaScrapLimit;
        }

        private static Text CreateText(GameObject row, string name, string text)
        {
            GameObject gameObject = new GameObject(name);
            gameObject.transform.SetParent(row.transform, false);
            Text label = gameObject.AddComponent<Text>();
            label.text = text;
            return label;
        }

        private void Refresh()
        {
            countLabel.text = ScrapperPlusPlugin.CurrentCount.ToString();
        }
    }
}
