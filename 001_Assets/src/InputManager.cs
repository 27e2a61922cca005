using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

// The pointer and touch input of the 3D view: taps and drags (mouse or one finger), double clicks, a long press on an
// element, whether the pointer is over the UI, and whether a gizmo is being dragged.
public class InputManager : JigSingleton<InputManager>
{
    // What lies under the pointer: any UI, and whether that UI is only the camera's touch pad.
    public struct PointerCollisionData
    {
        public bool IsOverUI;
        public bool IsOnlyOverTouchPad;
    }

    private const float DOUBLE_CLICK_TIME = 0.3f;
    private const float LONG_PRESS_MAX_MOVE = 10f;

    [SerializeField] private LayerMask _gizmoLayer;

    private float _lastClickTime = -1f;
    private float _previousClickTime = -1f;
    private Vector3 _pressPosition;
    private bool _isLongPressPending;

    public static Vector3 MousePosition => Input.touchCount > 0 ? (Vector3)Input.GetTouch(0).position : Input.mousePosition;

    public LayerMask GizmoLayer => _gizmoLayer;
    public bool IsUsingGizmo { get; set; }
    public bool IsPanning => Input.GetMouseButton(1) || Input.GetMouseButton(2) || Input.touchCount >= 2;

    public override void Awake()
    {
        base.Awake();
        if (_gizmoLayer == 0)
            _gizmoLayer = 1 << LayerMask.NameToLayer("Gizmo");
    }

    private void Update()
    {
        if (SingleTouchStarted())
        {
            _previousClickTime = _lastClickTime;
            _lastClickTime = Time.unscaledTime;
            _pressPosition = MousePosition;
            _isLongPressPending = JigSingleton<SelectionManager>.Instance.IsSelectionPossible && !IsPointerOverUIObject();
        }
        UpdateLongPress();
        UpdateShortcuts();
    }

    // The views the keys 1 to 4 show, as the camera button's tooltip names them.
    private static readonly bl_CameraOrbit.CameraView[] ShortcutViews =
        { bl_CameraOrbit.CameraView.Perspective, bl_CameraOrbit.CameraView.OrthoTop, bl_CameraOrbit.CameraView.OrthoRight, bl_CameraOrbit.CameraView.OrthoFront };

    // The workshop's keyboard shortcuts (KeyboardShortcutData, the navigation bar's tooltips): each calls what its button or
    // menu item calls. Move, rotate and scale (W, E, R; a pivot's gizmo takes W and E itself), focus (F), switching to the
    // model or its part (Tab) and grouping (Ctrl+G, Ctrl+Shift+G) have no handler a control calls and stay unbound.
    private void UpdateShortcuts()
    {
        if (!JigSingleton<GameManager>.Instance.IsEditingJig || QuanoRen.UI.UIController.IsFocusingInputfield)
            return;
        var bar = JigSingleton<QuanoRen.UIToolkit.UIManager>.Instance.NavigationBar;
        var selection = JigSingleton<SelectionManager>.Instance;
        if (Ctrl() && Input.GetKeyDown(KeyCode.S))
            bar.OnSaveButtonClicked();
        else if (Ctrl() && Input.GetKeyDown(KeyCode.Z) && InputsCore.Shift())
            bar.OnRedoButtonClicked();
        else if (Ctrl() && Input.GetKeyDown(KeyCode.Z))
            bar.OnUndoButtonClicked();
        else if (Ctrl() && Input.GetKeyDown(KeyCode.DownArrow) && selection.IsSomethingSelected && selection.SelectionSupportsSnapping &&
                 JigSingleton<AccountManager>.Instance.IsPropertyPanelAllowed)
            JigSingleton<GameManager>.Instance.ToggleSnapping(true, QuanoRen.Core.SnapController.SnapMode.SnapToFloor);   // the snap-to-floor button's call, where its section is enabled
        else if (Input.GetKeyDown(KeyCode.Delete) && selection.IsSomethingSelected)
            JigSingleton<ElementManager>.Instance.RemoveSelectedElements();
        for (int i = 0; i < ShortcutViews.Length; i++)
        {
            if (!Ctrl() && Input.GetKeyDown(KeyCode.Alpha1 + i))
                JigSingleton<GameManager>.Instance.CameraOrbit.SetCameraView(ShortcutViews[i]);
        }
    }

    // The left button (or one finger) held still on an element for the long-press time raises ElementLongPressed with
    // that element; its release then selects nothing.
    private void UpdateLongPress()
    {
        if (!_isLongPressPending)
            return;
        if (Input.touchCount > 1 || NoTouch() || IsUsingGizmo || (MousePosition - _pressPosition).magnitude > LONG_PRESS_MAX_MOVE)
        {
            _isLongPressPending = false;
            return;
        }
        if (Time.unscaledTime - _lastClickTime < GlobalSettings.LongPressDuration)
            return;
        _isLongPressPending = false;
        if (Camera.main == null || !Physics.Raycast(Camera.main.ScreenPointToRay(MousePosition), out var hit, 5000f, JigSingleton<GameManager>.Instance.LayerMask) ||
            !(hit.collider.CompareTag("element") || hit.collider.CompareTag("ObjectDIY")))
            return;
        JigSingleton<SelectionManager>.Instance.SetShouldCancelNextSelection(true);
        EventManager.TriggerEvent(Events.ElementLongPressed, hit.collider.gameObject);
    }

    public bool Ctrl() => InputsCore.Ctrl();

    public bool NoTouch() => Input.touchCount == 0 && !Input.GetMouseButton(0);

    public bool SingleTouchStarted() => Input.touchCount == 1 ? Input.GetTouch(0).phase == TouchPhase.Began : Input.touchCount == 0 && Input.GetMouseButtonDown(0);

    public bool SingleTouchEnded() => Input.touchCount == 1 ? Input.GetTouch(0).phase == TouchPhase.Ended : Input.touchCount == 0 && Input.GetMouseButtonUp(0);

    public bool TouchMoved(int index) =>
        Input.touchCount > index ? Input.GetTouch(index).phase == TouchPhase.Moved : index == 0 && Input.touchCount == 0 && Input.GetMouseButton(0);

    public bool TouchEnded(int index) =>
        Input.touchCount > index ? Input.GetTouch(index).phase == TouchPhase.Ended : index == 0 && Input.touchCount == 0 && Input.GetMouseButtonUp(0);

    // The last two presses came within the double-click time.
    public bool DoubleClicking() => _previousClickTime >= 0f && _lastClickTime - _previousClickTime <= DOUBLE_CLICK_TIME;

    public bool TryGetTouchPosition(out Vector3 position)
    {
        position = MousePosition;
        return Input.touchCount > 0 || Input.GetMouseButton(0) || Input.GetMouseButtonDown(0) || Input.GetMouseButtonUp(0);
    }

    public bool IsPointerOverUIObject() => EventSystem.current != null &&
        (Input.touchCount > 0 ? EventSystem.current.IsPointerOverGameObject(Input.GetTouch(0).fingerId) : EventSystem.current.IsPointerOverGameObject());

    // Over UI other than the given objects (and their children).
    public bool IsPointerOverUIExcept(List<GameObject> except, out PointerCollisionData data)
    {
        data = default;
        if (EventSystem.current == null)
            return false;
        var results = new List<RaycastResult>();
        EventSystem.current.RaycastAll(new PointerEventData(EventSystem.current) { position = MousePosition }, results);
        if (results.Count == 0)
            return false;
        GameObject target = results[0].gameObject;
        foreach (GameObject go in except)
            if (go != null && (target == go || target.transform.IsChildOf(go.transform)))
                return false;
        data.IsOverUI = true;
        data.IsOnlyOverTouchPad = target.GetComponentInParent<bl_OrbitTouchPad>() != null;
        return true;
    }
}
