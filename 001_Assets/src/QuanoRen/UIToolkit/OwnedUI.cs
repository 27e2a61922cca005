using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace QuanoRen.UIToolkit
{
    /// <summary>
    /// UI that a UI Toolkit panel opens outside itself (a uGUI picker or popup) and that must follow
    /// that panel: the panel shown last owns it. By its <see cref="OwnedUIRules"/> it is dismissed when
    /// the owner's content moves or the owner hides, or it covers the owner while it is alive.
    /// </summary>
    public static class OwnedUI
    {
        private const long ALIVE_CHECK_MS = 100;

        private class Entry
        {
            public JigPanel Owner;
            public Component UI;
            public Func<bool> IsAlive;
            public Action<OwnedUIRules> Dismiss;
            public OwnedUIRules Rules;
            public IVisualElementScheduledItem AliveCheck;
        }

        private static readonly List<Entry> _entries = new List<Entry>();

        public static int Count => _entries.Count;

        /// <summary>Ties <paramref name="ui"/> to the panel shown last; nothing happens when no panel is shown.</summary>
        public static void Add(Component ui, Func<bool> isAlive, Action<OwnedUIRules> dismiss, OwnedUIRules rules)
        {
            JigPanel owner = JigPanel.LastShown;
            if (owner == null || ui == null)
            {
                return;
            }

            // Opening it again replaces its earlier entry.
            foreach (Entry old in _entries.FindAll(e => e.UI == ui))
            {
                Remove(old);
            }

            var entry = new Entry { Owner = owner, UI = ui, IsAlive = isAlive, Dismiss = dismiss, Rules = rules };
            _entries.Add(entry);
            entry.AliveCheck = owner.schedule.Execute(() => CheckAlive(entry)).Every(ALIVE_CHECK_MS);

            if ((rules & OwnedUIRules.CoverOwner) != 0)
            {
                owner.SetCovered(entry, true);
            }
        }

        /// <summary>The owners' content has scrolled or resized: anchored UI no longer sits by its anchor.</summary>
        public static void ContentMoved()
        {
            foreach (Entry entry in _entries.ToArray())
            {
                if ((entry.Rules & OwnedUIRules.Anchored) != 0)
                {
                    DismissEntry(entry, OwnedUIRules.Anchored);
                }
            }
        }

        internal static void OwnerHidden(JigPanel owner)
        {
            foreach (Entry entry in _entries.ToArray())
            {
                if (entry.Owner != owner)
                {
                    continue;
                }

                if ((entry.Rules & OwnedUIRules.Anchored) != 0)
                {
                    DismissEntry(entry, OwnedUIRules.Anchored);
                }
                else if ((entry.Rules & OwnedUIRules.CloseOnHide) != 0)
                {
                    DismissEntry(entry, OwnedUIRules.CloseOnHide);
                }
                else
                {
                    Remove(entry);
                }
            }
        }

        private static void CheckAlive(Entry entry)
        {
            if (!Alive(entry))
            {
                Remove(entry);
            }
        }

        private static bool Alive(Entry entry)
        {
            return entry.UI != null && (entry.IsAlive == null || entry.IsAlive());
        }

        private static void DismissEntry(Entry entry, OwnedUIRules reason)
        {
            bool alive = Alive(entry);
            Remove(entry);
            if (alive)
            {
                entry.Dismiss?.Invoke(reason);
            }
        }

        private static void Remove(Entry entry)
        {
            if (!_entries.Remove(entry))
            {
                return;
            }

            entry.AliveCheck?.Pause();
            if ((entry.Rules & OwnedUIRules.CoverOwner) != 0)
            {
                entry.Owner.SetCovered(entry, false);
            }
        }
    }
}
