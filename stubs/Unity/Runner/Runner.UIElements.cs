// The runner's reach into UI Toolkit: `click`, `press` and `type` find a displayed element of an active UIDocument by name
// (else an unnamed one by the text it shows) or by path (`Parent/Child`, each a named ancestor in order, optionally
// after the document's object path); `screen` lists the displayed elements that show
// text, with their document's object path and their element path (named elements, not Unity's own unity-* parts).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine.UIElements;

namespace UnityEngine
{
    public static partial class Runner
    {
        static VisualElement FindElement(string nameOrPath)
        {
            foreach (UIDocument doc in UIDocument.Active().ToArray())
            {
                VisualElement root = doc.rootVisualElement;
                if (root == null) continue;
                string[] parts = PathIn(doc, nameOrPath);
                VisualElement found = root.SelfAndDescendants()
                    .Where(e => e.name == parts[parts.Length - 1] && e.IsDisplayed() && HasNamedAncestors(e, parts))
                    .LastOrDefault();
                if (found != null) return found;
            }
            foreach (UIDocument doc in UIDocument.Active().ToArray())
            {
                string[] parts = PathIn(doc, nameOrPath);
                VisualElement found = doc.rootVisualElement?.SelfAndDescendants()
                    .Where(e => string.IsNullOrEmpty(e.name) && (e as TextElement)?.text == parts[parts.Length - 1] && e.IsDisplayed() && HasNamedAncestors(e, parts))
                    .LastOrDefault();
                if (found != null) return found;
            }
            return null;
        }

        // A path as `screen` prints it starts with the document's object path.
        static string[] PathIn(UIDocument doc, string nameOrPath)
        {
            string docPath = PathOf(doc.gameObject) + "/";
            return (nameOrPath.StartsWith(docPath) ? nameOrPath.Substring(docPath.Length) : nameOrPath).Split('/');
        }

        static bool HasNamedAncestors(VisualElement e, string[] parts)
        {
            int i = parts.Length - 2;
            for (VisualElement p = e.hierarchy.parent; p != null && i >= 0; p = p.hierarchy.parent)
                if (p.name == parts[i]) i--;
            return i < 0;
        }

        static partial void ClickElement(string target, ref bool handled)
        {
            VisualElement element = FindElement(target);
            if (element == null) return;
            handled = true;
            Rect bound = element.worldBound;
            Vector2 at = float.IsNaN(bound.x) ? Vector2.zero : bound.center;
            using (var down = PointerDownEvent.At(at, 1)) element.SendEvent(down);
            FocusController focus = element.focusController;
            Focusable focusable = Ancestors(element).FirstOrDefault(e => e.canGrabFocus);
            if (focusable != null) focusable.Focus();
            else (focus?.focusedElement as VisualElement)?.Blur();
            using (var up = PointerUpEvent.At(at, 1)) element.SendEvent(up);
            using (var click = ClickEvent.At(at, 1)) element.SendEvent(click);
        }

        // The element the pointer holds (`press NAME`) until it is released, its centre and where the pointer is (panel space).
        static VisualElement s_PressedElement;
        static Vector2 s_PressedAt, s_PointerAt;

        static partial void PressElement(string target, ref bool handled)
        {
            VisualElement element = FindElement(target);
            if (element == null) return;
            handled = true;
            Rect bound = element.worldBound;
            s_PressedElement = element;
            s_PressedAt = s_PointerAt = float.IsNaN(bound.x) ? Vector2.zero : bound.center;
            using (var down = PointerDownEvent.At(s_PressedAt, 1)) element.SendEvent(down);
        }

        // A move while an element is held: X Y from its centre, right and up, its box spanning 100 each way as a uGUI
        // rect does (the stand-in reads no .uss, so an element's laid-out size is not the app's).
        static partial void DragElement(Vector2 offset, ref bool handled)
        {
            if (s_PressedElement == null) return;
            handled = true;
            Rect bound = s_PressedElement.worldBound;
            Vector2 size = float.IsNaN(bound.width) ? new Vector2(100f, 100f) : bound.size;
            s_PointerAt = s_PressedAt + new Vector2(offset.x * size.x, -offset.y * size.y) / 100f;
            using (var move = PointerMoveEvent.At(s_PointerAt)) s_PressedElement.SendEvent(move);
        }

        static partial void ReleaseElement()
        {
            VisualElement element = s_PressedElement;
            s_PressedElement = null;
            if (element == null) return;
            using (var up = PointerUpEvent.At(s_PointerAt, 1)) element.SendEvent(up);
        }

        static IEnumerable<VisualElement> Ancestors(VisualElement e)
        {
            for (; e != null; e = e.hierarchy.parent) yield return e;
        }

        static partial void TypeIntoElement(string target, string text, ref bool handled)
        {
            VisualElement element = FindElement(target);
            TextField field = element as TextField ?? element?.Q<TextField>();
            if (field == null) return;
            handled = true;
            field.Focus();
            field.SelectAll();
            foreach (char c in text)
                using (var key = KeyDownEvent.GetPooled(c, KeyCode.None, EventModifiers.None)) field.SendEvent(key);
            field.Blur();
        }

        static partial void ShowDocument(Component component, string path, List<string> lines)
        {
            if (!(component is UIDocument doc) || doc.rootVisualElement == null) return;
            foreach (VisualElement e in doc.rootVisualElement.SelfAndDescendants())
            {
                if (!e.IsDisplayed() || Ancestors(e).Skip(1).Any(a => a is TextField)) continue;
                string text = e is TextField field ? field.value : (e as TextElement)?.text;
                if (!string.IsNullOrEmpty(text)) lines.Add($"{path}/{ElementPath(e, doc.rootVisualElement)}: {Regex.Replace(text, "<[^>]+>", "")}");
            }
        }

        static string ElementPath(VisualElement e, VisualElement root)
        {
            var parts = new List<string>();
            for (VisualElement p = e; p != null && p != root; p = p.hierarchy.parent)
                if (!string.IsNullOrEmpty(p.name) && !p.name.StartsWith("unity-")) parts.Insert(0, p.name);
            if (string.IsNullOrEmpty(e.name)) parts.Add(e.GetType().Name);
            return string.Join("/", parts);
        }
    }
}
