// Stand-in for uGUI's EventSystem: the current one and the selected object. Pointer input comes from the runner's
// `click` (see Runner.UGUI.cs) and from ExecuteEvents called directly.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> s_Systems = new List<EventSystem>();
        GameObject m_Selected;

        public static EventSystem current
        {
            get
            {
                s_Systems.RemoveAll(s => s == null);
                return s_Systems.Count > 0 ? s_Systems[s_Systems.Count - 1] : null;
            }
        }

        public GameObject currentSelectedGameObject => m_Selected;
        public bool alreadySelecting { get; private set; }
        public bool sendNavigationEvents { get; set; } = true;

        // The object under the simulated pointer, set while the runner clicks.
        internal static GameObject PointerTarget { get; set; }

        protected override void OnEnable() => s_Systems.Add(this);
        protected override void OnDisable() => s_Systems.Remove(this);

        public void SetSelectedGameObject(GameObject selected) => SetSelectedGameObject(selected, new BaseEventData(this));

        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            if (alreadySelecting || selected == m_Selected) return;
            alreadySelecting = true;
            ExecuteEvents.Execute(m_Selected, pointer, ExecuteEvents.deselectHandler);
            m_Selected = selected;
            ExecuteEvents.Execute(m_Selected, pointer, ExecuteEvents.selectHandler);
            alreadySelecting = false;
        }

        public bool IsPointerOverGameObject() => PointerTarget != null;
        public bool IsPointerOverGameObject(int pointerId) => PointerTarget != null;

        // The UI object under the pointer, if any (only the simulated pointer's target here).
        public void RaycastAll(PointerEventData eventData, System.Collections.Generic.List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            if (PointerTarget != null) raycastResults.Add(new RaycastResult { gameObject = PointerTarget, screenPosition = eventData.position });
        }
    }

    public struct RaycastResult
    {
        public GameObject gameObject { get; set; }
        public Vector2 screenPosition { get; set; }
        public float distance { get; set; }
        public bool isValid => gameObject != null;
    }
}
