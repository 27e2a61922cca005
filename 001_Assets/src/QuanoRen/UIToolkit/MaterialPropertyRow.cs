using System;
using UnityEngine.UIElements;

namespace QuanoRen.UIToolkit
{
    /// <summary>
    /// One material property in the advanced tools panel: its row view with the property's name.
    /// Subclasses bind the row's control to the property; <see cref="Cleanup"/> unbinds it.
    /// </summary>
    public abstract class MaterialPropertyRow : VisualElement
    {
        private const string USS_BASE = "material-property-row";

        private Action _cleanup;

        protected MaterialPropertyRow(VisualTreeAsset template, string label)
        {
            AddToClassList(USS_BASE);
            template?.CloneTree(this);

            var labelElement = this.Q<Label>("Label");
            if (labelElement != null)
            {
                labelElement.text = label;
            }
        }

        /// <summary>Runs <paramref name="undo"/> when the row is cleaned up.</summary>
        protected void OnCleanup(Action undo)
        {
            _cleanup += undo;
        }

        public void Cleanup()
        {
            Action cleanup = _cleanup;
            _cleanup = null;
            cleanup?.Invoke();
            RemoveFromHierarchy();
        }
    }
}
