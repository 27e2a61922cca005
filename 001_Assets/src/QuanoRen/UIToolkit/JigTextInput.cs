using UnityEngine;
using UnityEngine.UIElements;

namespace QuanoRen.UIToolkit
{
    /// <summary>
    /// Text entry behaviour shared by every document: Escape, or Return in a single-line field, ends the
    /// edit and gives the keyboard back to the app's shortcuts.
    /// </summary>
    public static class JigTextInput
    {
        public static void Setup(VisualElement content)
        {
            content.RegisterCallback<KeyDownEvent>(OnKeyDown, TrickleDown.TrickleDown);
        }

        private static void OnKeyDown(KeyDownEvent evt)
        {
            if (!(evt.target is VisualElement target))
            {
                return;
            }

            TextField field = target as TextField ?? FindField(target);
            if (field == null)
            {
                return;
            }

            bool endsEdit = evt.keyCode == KeyCode.Escape
                            || (!field.multiline && (evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.KeypadEnter));
            if (endsEdit)
            {
                field.Blur();
            }
        }

        private static TextField FindField(VisualElement element)
        {
            for (VisualElement current = element; current != null; current = current.parent)
            {
                if (current is TextField field)
                {
                    return field;
                }
            }

            return null;
        }
    }
}
