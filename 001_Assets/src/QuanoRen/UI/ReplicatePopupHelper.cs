/*
 * Turns a list of typed replicate entries into dropdown options and shows them in a popup whose
 * Apply button runs whichever option is current. BuildOptions wraps each entry in a closure that
 * resolves the targets, applies the action to them, then reports the notification and the targets
 * through the caller's callbacks. ShowReplicatePopup takes those options, and no entry's work runs
 * until Apply is pressed.
 */
using System;
using System.Collections.Generic;

namespace QuanoRen.UI
{
    public static class ReplicatePopupHelper
    {
        public struct ReplicateOption<T>
        {
            public string Label;
            public string Notification;
            public Func<List<T>> GetTargets;
            public Action<List<T>> ApplyAction;
        }

        /// <summary>
        /// Builds PopupPanelControllerV2 dropdown options from a list of ReplicateOption entries.
        /// The setNotification callback receives the entry's notification string.
        /// The setTargets callback receives the resolved target list after apply.
        /// </summary>
        public static List<PopupPanelControllerV2.DropdownOption> BuildOptions<T>(
            List<ReplicateOption<T>> entries,
            Action<string> setNotification,
            Action<List<T>> setTargets)
        {
            var options = new List<PopupPanelControllerV2.DropdownOption>(entries.Count);
            foreach (var entry in entries)
            {
                var captured = entry;
                options.Add(new PopupPanelControllerV2.DropdownOption(captured.Label, () =>
                {
                    // GetTargets is called once per run, so ApplyAction and setTargets both
                    // receive the same list instance.
                    var targets = captured.GetTargets();
                    captured.ApplyAction(targets);
                    setNotification(captured.Notification);
                    setTargets(targets);
                }));
            }
            return options;
        }

        public static void ShowReplicatePopup(
            string title,
            string info,
            List<PopupPanelControllerV2.DropdownOption> options,
            Action onApplied = null)
        {
            var popup = PopupPanelControllerV2.CreatePopup(title, "", info);
            popup.SetHeaderIcon(popup._infoIcon, JigUtilities.HexToColor("5465FC"));
            // The selection callback is empty because the chosen option is read from
            // CurrentDropdownAction only when Apply is pressed.
            popup.CreateDropdown(options, _ => { });
            popup.Show(
                new NewPopupButton("Apply", () =>
                {
                    // If no option is current, nothing is applied, but onApplied still runs.
                    popup.CurrentDropdownAction?.Invoke();
                    onApplied?.Invoke();
                }, isPrimary: true),
                new NewPopupButton("Cancel")
            );
        }
    }
}
