/*
 * Turns a UI element into a press-and-hold repeater. A left press fires one step at once, and
 * Update then fires more steps after a half-second delay and every 0.2 seconds after that. Timing
 * uses unscaled time, so pausing the game does not stall it. Owners call Configure to supply the
 * step action, a canStep gate and start/release callbacks. The gate is checked before the first
 * step and after each repeat, so a hold ends as soon as stepping is no longer allowed.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace ScrapperPlus
{
    internal sealed class HoldRepeatButton : MonoBehaviour,
        IPointerDownHandler, IPointerUpHandler, IPointerExitHandler
    {
        private const float InitialDelay = 0.5f;
        private const float Interval = 0.2f;

        private Action step;
        private Func<bool> canStep;
        private Action onPressStart;
        private Action onRelease;
        private bool holding;
        private float nextStepTime;

        /// <summary>
        /// Any delegate may be null: a null canStep means stepping is always allowed, and null
        /// callbacks are skipped.
        /// </summary>
        internal void Configure(Action step, Func<bool> canStep, Action onPressStart, Action onRelease)
        {
            this.step = step;
            this.canStep = canStep;
            this.onPressStart = onPressStart;
            this.onRelease = onRelease;
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !CanStepNow())
            {
                return;
            }

            onPressStart?.Invoke();
            Step();
            holding = true;
            // Example: a press at unscaled time 10.0 steps once, the next step is due at 10.5, and
            // later steps come about 0.2 seconds apart.
            nextStepTime = Time.unscaledTime + InitialDelay;
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            Stop(true);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            Stop(true);
        }

        private void Update()
        {
            if (!holding)
            {
                return;
            }

            // Re-checked every frame, so a hold ends as soon as the gate turns false, even before
            // the next step is due.
            if (!CanStepNow())
            {
                Stop(true);
                return;
            }

            if (Time.unscaledTime < nextStepTime)
            {
                return;
            }

            Step();
            nextStepTime = Time.unscaledTime + Interval;
            // Checking again right after a step ends the hold, and fires the release callback, on
            // the step that reaches the limit rather than one interval later.
            if (!CanStepNow())
            {
                Stop(true);
            }
        }

        /// <summary>
        /// The holding guard makes release fire at most once per press, even when both pointer-up
        /// and pointer-exit arrive.
        /// </summary>
        private void Stop(bool notify)
        {
            if (!holding)
            {
                return;
            }

            holding = false;
            if (notify)
            {
                onRelease?.Invoke();
            }
        }

        private bool CanStepNow()
        {
            return canStep == null || canStep();
        }

        private void Step()
        {
            step?.Invoke();
        }

        private void OnDisable()
        {
            // Passes false, so disabling the object clears the hold without running the release
            // callback.
            Stop(false);
        }

        private void OnApplicationFocus(bool hasFocus)
        {
            // Losing application focus ends a hold and notifies the release callback, just like
            // letting go of the button.
            if (!hasFocus)
            {
                Stop(true);
            }
        }
    }
}
