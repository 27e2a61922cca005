/*
 * Runs an interactive snapping session on the current selection. In the object modes the user
 * marks a vertex or face on the selected object and then one on another object, and the selected
 * object is moved (and, for faces, rotated) so the two marks meet. The pivot modes move the pivot
 * modifier to a single picked face or vertex, and SnapToFloor hands the selection to a utility and
 * ends at once. ToggleSnapping starts a session through StartSnapping and Init. Each Update then
 * runs PerformRayCast, which shows hover markers through HandleSelection, SelectFace and
 * SelectVertex; a mouse-up calls PlaceSnapPoint, which places markers and, once both are placed,
 * calls Connect and then SnapByFace or SnapByVertex. The two VisualMarker instances,
 * _currentSnapMode and the captured objects are shared across these calls, and StopSnapping resets
 * them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace QuanoRen.Core
{
    public class SnapController : MonoBehaviour
    {
        /// <summary>
        /// Set to true by StartSnapping, but StopSnapping only flags _turnOffThisFrame, so readers
        /// later in the same frame still see true until LateUpdate clears it.
        /// </summary>
        public bool IsSnapping { get; private set; }

        [SerializeField] GameObject _snapCrossPrefab;
        [SerializeField] GameObject _snapPointPrefab;
        /// <summary>
        /// Passed to IsPointerOverUIExcept when deciding whether a mouse-down or mouse-up over UI
        /// aborts the session; AddUIClickFilter appends to it at runtime.
        /// </summary>
        [SerializeField] List<GameObject> uiClickFilter;
        /// <summary>
        /// Passed to SetMarkerScale for both markers on each frame in which the mouse or the camera
        /// moved.
        /// </summary>
        [SerializeField] float _relativeSize = 0.5f;

        /// <summary>
        /// Reset to false at the start of every PerformRayCast and in StopSnapping; Connect stops
        /// the session without snapping whenever it is true.
        /// </summary>
        bool _isAncestorOfOriginal = false;

        /// <summary>
        /// Filled only when a multi-selection blocks snapping; GetSnapDisabledText returns it, and
        /// StartSnapping adds it to its error log.
        /// </summary>
        string _snapDisabledMessage = "";

        /// <summary>
        /// Lets StopSnapping defer clearing IsSnapping to LateUpdate, so the markers just placed
        /// can still be repositioned and scaled during this frame.
        /// </summary>
        bool _turnOffThisFrame = false;

        Camera _camera;
        /// <summary>
        /// The object being snapped, captured by Init: either the pivot modifier target or the
        /// selected element. Connect requires it to be non-null.
        /// </summary>
        GameObject _originalObject;
        /// <summary>
        /// Recorded by SelectFace or SelectVertex when called with isChild true; PerformRayCast
        /// always passes false, so in this file it is only ever cleared.
        /// </summary>
        GameObject _originalObjectsChild;
        /// <summary>
        /// The object under the second marker. Set on hover in SelectFace or SelectVertex and
        /// required to be non-null by Connect.
        /// </summary>
        GameObject _otherObject;

        // contains triangle adjacency maps, keyed by mesh.
        // used when doing coplanar selections, for faster lookups.
        readonly Dictionary<Mesh, HashSet<int>[]> _adjacencyCache = new();

        /// <summary>
        /// The first marker sits on the original object, or on any hit surface in the pivot modes;
        /// the second marker sits on the target. Each one fires its own placement action.
        /// </summary>
        VisualMarker _firstVisualMarker;
        VisualMarker _secondVisualMarker;

        /// <summary>
        /// While this is None, Update does nothing. StopSnapping sets it back to None as its last
        /// step.
        /// </summary>
        SnapMode _currentSnapMode = SnapMode.None;

        /// <summary>
        /// Notification hooks for UI listeners. Each one is invoked with a null check, so listeners
        /// are optional.
        /// </summary>
        public Action OnPlacedFirstSnapPoint;
        public Action OnPlacedSecondSnapPoint;
        public Action OnStartedSnapObjectToFace;
        public Action OnStartedSnapObjectToVertex;
        public Action OnStartedSnapPivotToFace;
        public Action OnStartedSnapPivotToVertex;
        public Action OnStartedSnapToFloor;
        public Action OnEndedSnapping;
        /// <summary>
        /// OnSnapAllowed and OnSnapDisabled fire from SetIsSnappingAllowed on every selection
        /// change, not only when the state flips.
        /// </summary>
        public Action OnSnapAllowed;
        public Action OnSnapDisabled;
        const string _multiselectDisabledMessage = "Please select a single object to snap";
        /// <summary>
        /// Refreshed on every PerformRayCast from the InputManager or the Space key. It suppresses
        /// the target cursor and, through IsPanningOrOrbiting, placement.
        /// </summary>
        bool _isPanning = false;
        /// <summary>
        /// Both values are stored at the end of each active Update and compared on the next one by
        /// ShouldSkipRaycast.
        /// </summary>
        Vector3 _lastMousePosition;
        Vector3 _lastCameraPosition;
        /// <summary>
        /// A camera move in world units. For example, a drift of 0.03 with the mouse still counts
        /// as "not moved", so the raycast and the rescale are skipped.
        /// </summary>
        const float CAMERA_MOVE_THRESHOLD = 0.05f;
        /// <summary>
        /// Both hover flags are recomputed only when the raycast is not skipped. On still frames
        /// they keep their previous values, which SetCursor and PlaceSnapPoint keep using.
        /// </summary>
        bool _isHoveringOverElement;
        bool _isDescendantOfOriginal;
        /// <summary>
        /// Holds the most recent non-gizmo hit handed to HandleSelection.
        /// </summary>
        RaycastHit _lastRaycastHit;
        /// <summary>
        /// Drawn as a red wire box by OnDrawGizmos.
        /// </summary>
        Bounds _debugBounds;

     

        public enum SnapMode { None, ObjectToVertex, ObjectToFace, PivotToVertex, PivotToFace, SnapToFloor }

        /// <summary>
        /// Ignores null and objects that are already in the list, so the list holds no duplicates.
        /// </summary>
        public void AddUIClickFilter(GameObject uiObject)
        {
            if (uiObject != null && !uiClickFilter.Contains(uiObject))
            {
                uiClickFilter.Add(uiObject);
            }
        }

        /// <summary>
        /// In the pivot modes only the first marker is used, and a single click both places it and
        /// ends the session.
        /// </summary>
        bool IsPivotMode => _currentSnapMode == SnapMode.PivotToFace ||
                            _currentSnapMode == SnapMode.PivotToVertex;
        /// <summary>
        /// Written only by OnSelectionChanged and false by default. Until the first selection
        /// change event, StartSnapping refuses every mode except SnapToFloor.
        /// </summary>
        bool IsSnappingAllowed { get; set; }
        /// <summary>
        /// PlaceSnapPoint ignores a mouse-up while this is true, so releasing after a camera drag
        /// does not place a marker.
        /// </summary>
        bool IsPanningOrOrbiting => JigSingleton<GameManager>.Instance.CameraOrbit.IsOrbiting || _isPanning;

        /// <summary>
        /// True only when the mouse has not moved at all and the camera moved less than
        /// CAMERA_MOVE_THRESHOLD since the previous active Update.
        /// </summary>
        bool ShouldSkipRaycast => _lastMousePosition == Input.mousePosition && 
                                  Vector3.Distance(_camera.transform.position, _lastCameraPosition) 
                                  < CAMERA_MOVE_THRESHOLD;

        /// <summary>
        /// Gets the camera from GameManager and creates both markers with the same prefabs and this
        /// transform. Their placement callbacks forward to the public placement actions.
        /// </summary>
        void Start()
        {
            _camera = JigSingleton<GameManager>.Instance.MainCamera;

            _firstVisualMarker = new VisualMarker();
            _firstVisualMarker.Init(_snapPointPrefab, _snapCrossPrefab, transform, () => OnPlacedFirstSnapPoint?.Invoke());

            _secondVisualMarker = new VisualMarker();
            _secondVisualMarker.Init(_snapPointPrefab, _snapCrossPrefab, transform, () => OnPlacedSecondSnapPoint?.Invoke());
        }

        /// <summary>
        /// Runs after every Update in the frame, so IsSnapping turns false only once the whole
        /// frame has seen the final state.
        /// </summary>
        void LateUpdate()
        {
            // allows us to skip raycasting when snapping is no longer necessary.
            // this still allows the marks which were just placed to be repositioned/scaled.
            if (_turnOffThisFrame)
            {
                IsSnapping = false;
                _turnOffThisFrame = false;
            }
        }

        /// <summary>
        /// The steps run in a fixed order: the Escape check, the raycast and click handling, the
        /// marker rescale when the view changed, and finally recording the mouse and camera.
        /// Recording last is what lets ShouldSkipRaycast compare against the previous frame.
        /// </summary>
        void Update()
        {
            if (_currentSnapMode == SnapMode.None || !IsSnapping)
            {
                return;
            }

            if (Input.GetKeyDown(KeyCode.Escape))
            {
                StopSnapping();
                return;
            }


            // _____ PERFORM RAYCAST _____
            PerformRayCast();

            if (ShouldSkipRaycast == false)
            {
                // set the scale of shown decals (viewing angle, relative size)
                UpdateMarkerScales();
            }

            _lastMousePosition = Input.mousePosition;
            _lastCameraPosition = _camera.transform.position;
        }


        /// <summary>
        /// Called by StartSnapping after the mode is set, because IsPivotMode decides which object
        /// becomes the original. With no target it logs an error and returns before it disables
        /// selection or hides any UI.
        /// </summary>
        void Init()
        {
            GameObject selected = null;
            if (IsPivotMode)
            {
                selected = JigSingleton<ElementManager>.Instance.PivotModifierTarget != null ? 
                           JigSingleton<ElementManager>.Instance.PivotModifierTarget.gameObject : null;
            }
            else
            {
                selected = JigSingleton<SelectionManager>.Instance.SelectedElement;
            }

            if (selected == null)
            {
                Debug.LogError("Tried to start snapping, but no selection found.");
                return;
            }

            _originalObject = selected;

            // Stops clicks made during snapping from changing the selection; StopSnapping turns
            // selection back on.
            JigSingleton<SelectionManager>.Instance.SelectionEnable = false;

            // disable gizmo 
            JigSingleton<GizmoManager>.Instance.HideAllGizmos();

            // Hide toolbar
            var toolbarController = JigSingleton<QuanoRen.UI.UIController>.Instance.MainCanvasController.ToolBarController;

            if (toolbarController.ReplicatePanelController.IsOn)
            {
                // The replicate panel is closed without reselecting elements, so the selection
                // stays as Init found it.
                toolbarController.ReplicatePanelController.Hide(reselectElements: false);
            }

            toolbarController.Hide();

            // Clears any markers left from an earlier session before hovering starts.
            _firstVisualMarker.Reset();
            _secondVisualMarker.Reset();
        }

        /// <summary>
        /// Only markers reporting IsValid are rescaled, and nothing happens if Start has not yet
        /// set the camera.
        /// </summary>
        void UpdateMarkerScales()
        {
            if (_camera == null)
            {
                return;
            }
            if (_firstVisualMarker.IsValid)
            {
                _firstVisualMarker.SetMarkerScale(_camera, _relativeSize);
            }
            if (_secondVisualMarker.IsValid)
            {
                _secondVisualMarker.SetMarkerScale(_camera, _relativeSize);
            }
        }

        /// <summary>
        /// Ends the session and restores the editor. It clears the captured objects and flags,
        /// re-enables selection, resets both markers, notifies listeners and drops the target
        /// cursor. In Edit view with a target still present it brings back the gizmo (pivot modes)
        /// or the toolbar.
        /// </summary>
        public void StopSnapping()
        {
            _turnOffThisFrame = true;

            _originalObject = null;
            _isAncestorOfOriginal = false;
            _originalObjectsChild = null;
            _otherObject = null;
            _isHoveringOverElement = false;
            _isDescendantOfOriginal = false;
            

            JigSingleton<SelectionManager>.Instance.SelectionEnable = true;

            _firstVisualMarker.Reset();
            _secondVisualMarker.Reset();

            OnEndedSnapping?.Invoke();
            
            // Passing false twice makes SetCursor drop the target cursor if it is showing.
            SetCursor(false, false);

            // IsPivotMode is read here, so this check must run before _currentSnapMode is reset
            // below; otherwise a pivot session would always take the toolbar branch.
            if ((IsPivotMode ? JigSingleton<ElementManager>.Instance.PivotModifierTarget != null :
                    JigSingleton<SelectionManager>.Instance.IsSomethingSelected)
                && JigSingleton<GameManager>.Instance.CurrentView == GameManager.AppView.Edit)
            {
                if (IsPivotMode)
                {
                    JigSingleton<GizmoManager>.Instance.TurnOnGizmo();
                }
                else
                {
                    // Show toolbar
                    JigSingleton<QuanoRen.UI.UIController>.Instance.MainCanvasController.ToolBarController
                    .Show(JigSingleton<SelectionManager>.Instance.SelectedElement);
                    JigSingleton<QuanoRen.UI.UIController>.Instance.MainCanvasController.ToolBarController.SelectLastUsedButton(true);
                }

            }
            // Setting None also makes Update return early from the next frame on, even before
            // LateUpdate clears IsSnapping.
            _currentSnapMode = SnapMode.None;
        }

        /// <summary>
        /// The only blocking rule here is a selection count above one. For example, with two
        /// elements selected the multi-selection message is stored, OnSnapDisabled fires and the
        /// method returns false.
        /// </summary>
        bool SetIsSnappingAllowed()
        {
            // no snapping for multi-selection
            if (JigSingleton<SelectionManager>.Instance.SelectionCount > 1)
            {
                _snapDisabledMessage = _multiselectDisabledMessage;
                OnSnapDisabled?.Invoke();
                return false;
            }

            OnSnapAllowed?.Invoke();
            return true;
        }

        public string GetSnapDisabledText()
        {
            return _snapDisabledMessage;
        }

        /// <summary>
        /// Builds the prompt from the mode and the first marker. For example, ObjectToFace with the
        /// first marker placed gives "Select face to snap to", and PivotToVertex gives "Select
        /// vertex to place pivot". None and SnapToFloor give an empty string.
        /// </summary>
        public string GetCurrentInstructionText()
        {
            string surface = "";

            if (_currentSnapMode == SnapMode.ObjectToFace || _currentSnapMode == SnapMode.PivotToFace)
            {
                surface = "face";
            }
            else if (_currentSnapMode == SnapMode.ObjectToVertex || _currentSnapMode == SnapMode.PivotToVertex)
            {
                surface = "vertex";
            }

            string result = "";

            switch (_currentSnapMode)
            {
                case SnapMode.ObjectToVertex:
                case SnapMode.ObjectToFace:
                    result = _firstVisualMarker.IsPlaced ?
                        "Select " + surface + " to snap to" : "Select " + surface + " on selected object";
                    break;
                case SnapMode.PivotToVertex:
                case SnapMode.PivotToFace:
                    result = "Select " + surface + " to place pivot";
                    break;
                case SnapMode.None:
                default:
                    break;
            }
            return result;

        }
        /// <summary>
        /// Passing true starts a session in the given mode; passing false stops the current one
        /// whatever mode was given.
        /// </summary>
        public void ToggleSnapping(bool isOn, SnapMode mode)
        {
            if (isOn)
            {
                StartSnapping(mode);
                return;
            }

            StopSnapping();
        }

        /// <summary>
        /// SnapToFloor bypasses IsSnappingAllowed, so it works even with a multi-selection.
        /// IsSnapping and the mode are set before Init because Init reads IsPivotMode.
        /// </summary>
        void StartSnapping(SnapMode mode)
        {
            if (IsSnappingAllowed == false && mode != SnapMode.SnapToFloor)
            {
                Debug.LogError("Tried to start snapping but snapping is not allowed" +
                               " at the current moment because: " + GetSnapDisabledText());
                return;
            }

            IsSnapping = true;
            _currentSnapMode = mode;
            Init();
            
            switch (mode)
            {
                case SnapMode.ObjectToFace:
                    OnStartedSnapObjectToFace?.Invoke();
                    return;
                case SnapMode.ObjectToVertex:
                    OnStartedSnapObjectToVertex?.Invoke();
                    return;
                case SnapMode.PivotToFace:
                    OnStartedSnapPivotToFace?.Invoke();
                    return;
                case SnapMode.PivotToVertex:
                    OnStartedSnapPivotToVertex?.Invoke();
                    return;
                case SnapMode.SnapToFloor:
                    OnStartedSnapToFloor?.Invoke();
                    // SnapToFloor finishes inside this call: it snaps the selection and then calls
                    // StopSnapping, so no raycast frame runs.
                    SnapSelectionToFloor();
                    return;
            }
        }

        /// <summary>
        /// Walks up from the candidate itself, so a hit on parentObj counts as a descendant as
        /// well. Returns false when either argument is null.
        /// </summary>
        bool IsDescendantOf(GameObject candidate, GameObject parentObj)
        {
            if (candidate == null || parentObj == null)
                return false;

            Transform current = candidate.transform;
            while (current != null)
            {
                if (current.gameObject == parentObj)
                    return true;

                current = current.parent;
            }

            return false;
        }

        /// <summary>
        /// Does the per-frame hover work and the mouse handling. Hover raycasting runs only when
        /// ShouldSkipRaycast is false, but panning, the cursor and the clicks are checked every
        /// active frame.
        /// </summary>
        void PerformRayCast()
        {
            _isAncestorOfOriginal = false;

            // The ray is built from the current mouse position even on skipped frames, where it is
            // not used.
            Ray ray = _camera.ScreenPointToRay(Input.mousePosition);

            if (ShouldSkipRaycast == false)
            {
                // _______ QUICK RAYCAST - Check if hovering over or near origin selection _______
                _isDescendantOfOriginal = false;
                _isHoveringOverElement = false;

                if (Physics.Raycast(ray, out RaycastHit hit))
                {
                    _isHoveringOverElement = true;

                    // Skip gizmo layers
                    if (hit.collider.gameObject.layer == LayerMask.NameToLayer("Gizmo"))
                        return;

                    // Perform more expensive selection logic
                    _isDescendantOfOriginal = IsDescendantOf(hit.collider.gameObject, _originalObject);

                    _lastRaycastHit = hit;
                    // isChild is always false here, so SelectFace and SelectVertex attach markers
                    // to _originalObject's transform rather than to the hit child.
                    HandleSelection(_lastRaycastHit, _isDescendantOfOriginal, false);
                }
                else
                {
                    // Allow deselection
                    if (_firstVisualMarker.IsPlaced == false)
                    {
                        _firstVisualMarker.SetHover(false);
                    }

                    if (_secondVisualMarker.IsPlaced == false)
                    {
                        _secondVisualMarker.SetHover(false);
                    }
                }

                ResetNonPlacedMarkers();
            }

            _isPanning = JigSingleton<InputManager>.Instance.IsPanning
                         || Input.GetKey(KeyCode.Space);

            SetCursor(_isHoveringOverElement, _isDescendantOfOriginal);

            // A left mouse-down over UI outside uiClickFilter ends the session, unless the only UI
            // under the pointer is the touchpad.
            if (Input.GetMouseButtonDown(0) && 
                JigSingleton<InputManager>.Instance.IsPointerOverUIExcept(uiClickFilter, out var data) && 
                !data.IsOnlyOverTouchPad)
            {
                StopSnapping();
                return;
            }

            // Check for mouse up to “place” the snap point
            if (Input.GetMouseButtonUp(0))
            {
                PlaceSnapPoint();
            }
        }

        /// <summary>
        /// Handles a left mouse-up: it either aborts for UI clicks, or places the next marker and,
        /// in the pivot modes or once both markers are placed, applies the result.
        /// </summary>
        void PlaceSnapPoint()
        {
            if (IsPanningOrOrbiting)
                return;

            // Over UI that is not the touchpad, the session always ends. Over the touchpad alone
            // it ends only when neither marker is hovered, so a touchpad release while hovering a
            // marker goes on to placement.
            if (JigSingleton<InputManager>.Instance.IsPointerOverUIExcept(uiClickFilter, out var data))
            {
                // only abort snapping when not hovering over any marker and the touchpad shortcut (touch/down) is clicked
                bool skipTouchPadTouch = _firstVisualMarker.IsHovering == false &&
                                         _secondVisualMarker.IsHovering == false && 
                                         data.IsOnlyOverTouchPad;
                
                // this prevents clicking on the toobar/cycle/other UI from performing random snaps.
                bool interactingWithUI = data.IsOnlyOverTouchPad == false;

                if (skipTouchPadTouch || interactingWithUI)
                {
                    StopSnapping();
                    return;
                }
            }

            // Uses the hover flag from the last raycast that was not skipped, not a fresh raycast.
            if (_isHoveringOverElement)
            {
                // Pointer still over a UI object: this release places nothing, but the session
                // continues.
                if (JigSingleton<InputManager>.Instance.IsPointerOverUIObject())
                {
                    return;
                }

                // The pivot modes use only the first marker. Placing the pivot calls StopSnapping
                // when a pivot modifier exists.
                if (IsPivotMode)
                {
                    if (_currentSnapMode == SnapMode.PivotToFace)
                    {
                        PlaceFacePivot();
                    }
                    else if (_currentSnapMode == SnapMode.PivotToVertex)
                    {
                        PlaceVertexPivot();
                    }

                    return;
                }

                // Object snapping code handles both placing and connecting.
                if (_firstVisualMarker.IsValidAndHovered && !_firstVisualMarker.IsPlaced)
                {
                    _firstVisualMarker.Place();
                }

                if (_firstVisualMarker.IsPlaced && _secondVisualMarker.IsValidAndHovered && !_secondVisualMarker.IsPlaced)
                {
                    _secondVisualMarker.Place();
                    Connect();
                }
            }
        }

        /// <summary>
        /// The target cursor is shown in pivot mode over any hit; before the first placement only
        /// over the original; and after the first placement, until the second, only over other
        /// objects. Panning always suppresses it.
        /// </summary>
        void SetCursor(bool isHovering, bool isHoveringOverOriginal)
        {
            bool isTargetCursorNeeded = false;

            if (isHovering && !_isPanning)
            {
                if (IsPivotMode)
                {
                    isTargetCursorNeeded = true;
                }
                else if (!_firstVisualMarker.IsPlaced && isHoveringOverOriginal)
                {
                    isTargetCursorNeeded = true;
                }
                else if (_firstVisualMarker.IsPlaced && !_secondVisualMarker.IsPlaced && !isHoveringOverOriginal)
                {
                    isTargetCursorNeeded = true;
                }
            }

            if (isTargetCursorNeeded == false)
            {
                // Only a Target cursor is reset, so any other cursor type set elsewhere is left
                // alone.
                if (QuanoRen.UI.Utils.CursorUtils.CurrentType == QuanoRen.UI.Utils.CursorType.Target)
                {
                    QuanoRen.UI.Utils.CursorUtils.SetCursor(QuanoRen.UI.Utils.CursorType.Default);
                }
            }
            else
            {
                QuanoRen.UI.Utils.CursorUtils.SetCursor(QuanoRen.UI.Utils.CursorType.Target);
            }
        }

        /// <summary>
        /// Works on every selected element, not on _originalObject, and ends the session right
        /// away. If nothing is selected it logs an error and returns without calling StopSnapping.
        /// </summary>
        void SnapSelectionToFloor()
        {
            if (JigSingleton<SelectionManager>.Instance.SelectedElements.Count < 1)
            {
                Debug.LogError("Tried to snap selection to floor but there are no selected elements.");
                return;
            }

            JigUtilities.SnapGameObjectsToFloor(JigSingleton<SelectionManager>.Instance.SelectedElements);
            StopSnapping();
        }

        /// <summary>
        /// The pivot modes force isOriginal to true, so any surface under the mouse drives the
        /// first marker. The object modes route hits on the original to the first marker and all
        /// other hits to the second.
        /// </summary>
        void HandleSelection(RaycastHit hit, bool isOriginal, bool isChild)
        {
            switch (_currentSnapMode)
            {
                case SnapMode.ObjectToVertex:
                    SelectVertex(hit, isOriginal, isChild);
                    return;

                case SnapMode.ObjectToFace:
                    SelectFace(hit, isOriginal, isChild);
                    return;

                case SnapMode.PivotToVertex:
                    SelectVertex(hit, isOriginal: true, isChild);
                    return;

                case SnapMode.PivotToFace:
                    SelectFace(hit, isOriginal: true, isChild);
                    return;

                case SnapMode.None:
                default:
                    Debug.LogError("SnapController called HandleSelection but no snap mode is set.");
                    return;
            }
        }


        // Helper: transforms a triangle's 3 vertices to world space.
        // Input: triIndex - the triangle index in the mesh's flattened array (triIndex * 3)
        void TransformTriangleToWorld(int triIndex, int[] triangles, Vector3[] vertices,
                                      Transform transform, out Vector3 p0, out Vector3 p1, out Vector3 p2)
        {
            // Triangle number to index-buffer offset. For example, triIndex 4 reads index entries
            // 12, 13 and 14.
            int startIndex = triIndex * 3;

            p0 = transform.TransformPoint(vertices[triangles[startIndex]]);
            p1 = transform.TransformPoint(vertices[triangles[startIndex + 1]]);
            p2 = transform.TransformPoint(vertices[triangles[startIndex + 2]]);
        }

        // Compute the center of a single triangle in world space.
        // Input: triIndex - index in flattened triangles array
        Vector3 GetSingleTriangleCenter(int triIndex, Mesh mesh, Transform hitTransform)
        {
            // Unity's Mesh.triangles and Mesh.vertices return new arrays on each access, which is
            // why the flood fill below reads them once and passes them down.
            int[] triangles = mesh.triangles;
            Vector3[] vertices = mesh.vertices;

            // transform the triangle's 3 vertices into world space
            TransformTriangleToWorld(triIndex, triangles, vertices, hitTransform, out Vector3 w0, out Vector3 w1, out Vector3 w2);

            // average the three corners of the triangle
            return (w0 + w1 + w2) / 3f;
        }


        // Build an adjacency list for a mesh: each triangle maps to neighbors that share an edge
        HashSet<int>[] BuildTriangleAdjacency(Mesh mesh)
        {
            // Two triangles become neighbours only if they share an edge by vertex indices.
            // Triangles whose corners merely coincide in position through duplicated vertices are
            // not linked.
            int[] triangles = mesh.triangles;
            // The index buffer holds three entries per triangle, so 12 entries give 4 triangles.
            int triangleCount = triangles.Length / 3;
            HashSet<int>[] adjacency = new HashSet<int>[triangleCount];

            for (int i = 0; i < triangleCount; i++)
            {
                adjacency[i] = new HashSet<int>();
            }

            // Dictionary: edge -> (firstTriangle, secondTriangle)
            Dictionary<Edge, (int, int)> edgeToTriangles = new Dictionary<Edge, (int, int)>();

            // Go through all triangles and their edges
            for (int i = 0; i < triangleCount; i++)
            {
                int startIndex = i * 3;

                AddEdge(edgeToTriangles, i, triangles[startIndex], triangles[startIndex + 1]);
                AddEdge(edgeToTriangles, i, triangles[startIndex + 1], triangles[startIndex + 2]);
                AddEdge(edgeToTriangles, i, triangles[startIndex + 2], triangles[startIndex]);
            }

            // Fill adjacency list from shared edges
            foreach (var kvp in edgeToTriangles)
            {
                int first = kvp.Value.Item1;
                int second = kvp.Value.Item2;

                // An edge seen by only one triangle is a border and adds no neighbour. Third and
                // later triangles on an edge are ignored by AddEdge, so they are not linked
                // through it.
                if (first != -1 && second != -1)
                {
                    adjacency[first].Add(second);
                    adjacency[second].Add(first);
                }
            }

            return adjacency;
        }

        // Add an edge to the dictionary; keep track of both triangles sharing it
        void AddEdge(Dictionary<Edge, (int, int)> map, int triangleIndex, int vertex1, int vertex2)
        {
            // Sorting the two indices makes (5, 2) and (2, 5) the same key, so both directions of
            // a shared edge meet in one entry.
            Edge edge = new Edge { V1 = Mathf.Min(vertex1, vertex2), V2 = Mathf.Max(vertex1, vertex2) };

            // The first triangle is stored with -1 as a placeholder, and the second replaces it.
            // Any further triangle on the same edge is dropped.
            if (!map.ContainsKey(edge))
            {
                map[edge] = (triangleIndex, -1);
            }
            else if (map[edge].Item2 == -1)
            {
                map[edge] = (map[edge].Item1, triangleIndex);
            }
        }

        // Edge struct with value equality and hash for dictionary keys
        private struct Edge : IEquatable<Edge>
        {
            public int V1;
            public int V2;

            public readonly bool Equals(Edge other)
            {
                return V1 == other.V1 && V2 == other.V2;
            }

            public override readonly bool Equals(object obj)
            {
                return obj is Edge && Equals((Edge)obj);
            }

            public override readonly int GetHashCode()
            {
                // Mixes both indices. For example, V1 = 2 and V2 = 5 give (2 * 397) ^ 5 = 794 ^ 5
                // = 799.
                return (V1 * 397) ^ V2;
            }
        }

        // Check if triangle is on the same plane as the original
        bool IsCoPlanarEnough(int triIndex, int[] triangles, Vector3[] vertices, Transform hitTransform,
                              Vector3 planeN, float planeD, float epsilon)
        {
            TransformTriangleToWorld(triIndex, triangles, vertices, hitTransform, out Vector3 p0, out Vector3 p1, out Vector3 p2);

            Vector3[] corners = { p0, p1, p2 };

            for (int i = 0; i < corners.Length; i++)
            {
                // Check distance of this corner to the plane
                float dist = Mathf.Abs(Vector3.Dot(planeN, corners[i]) + planeD);
                if (dist > epsilon)
                {
                    // Not co-planar enough
                    return false;
                }
            }

            // All corners are close enough, so triangle is co-planar
            return true;
        }

        // Get the center of the face from a selected triangle.
        Vector3 GetCoPlanarFaceCenter(Mesh mesh, int hitTriangleIndex, Transform hitTransform)
        {
            int[] triangles = mesh.triangles;
            Vector3[] vertices = mesh.vertices;

            // Get the selected triangle's corners in world space
            TransformTriangleToWorld(hitTriangleIndex, triangles, vertices, hitTransform,
                                     out Vector3 cornerA, out Vector3 cornerB, out Vector3 cornerC);

            // Compute the plane of this selected triangle
            Vector3 normal = Vector3.Cross(cornerB - cornerA, cornerC - cornerA).normalized;
            float planeDistance = -Vector3.Dot(normal, cornerA); // Plane equation: n·x + d = 0

            // Retrieve or build adjacency data for this mesh
            if (!_adjacencyCache.TryGetValue(mesh, out var adjacency))
            {
                adjacency = BuildTriangleAdjacency(mesh);
                _adjacencyCache[mesh] = adjacency;
            }

            // ------------------------------------------------------
            // Flood fill across triangles that are:
            //  1) Co-planar (closeness measured by a tolerance)
            //  2) Connected by edges
            // ------------------------------------------------------
            HashSet<int> visitedTriangles = new HashSet<int>();
            Queue<int> triangleQueue = new Queue<int>();

            triangleQueue.Enqueue(hitTriangleIndex);

            while (triangleQueue.Count > 0)
            {
                int currentTri = triangleQueue.Dequeue();
                // A triangle can be queued several times before it is visited, so this check stops
                // it being processed twice.
                if (visitedTriangles.Contains(currentTri))
                    continue;

                // A triangle that fails is not marked visited, so it can be tested again when
                // another neighbour reaches it. The fill never crosses it.
                if (IsCoPlanarEnough(currentTri, triangles, vertices, hitTransform, normal, planeDistance, epsilon: 0.005f))
                {
                    visitedTriangles.Add(currentTri);

                    // Add neighbors to queue
                    foreach (int neighbor in adjacency[currentTri])
                    {
                        if (!visitedTriangles.Contains(neighbor))
                        {
                            triangleQueue.Enqueue(neighbor);
                        }
                    }
                }
            }

            // ------------------------------------------------------
            // Compute the average center of all visited triangles
            // ------------------------------------------------------
            Vector3 centerSum = Vector3.zero;
            int cornerCount = 0;

            foreach (int triIndex in visitedTriangles)
            {
                TransformTriangleToWorld(triIndex, triangles, vertices, hitTransform, out var c0, out var c1, out var c2);
                centerSum += c0 + c1 + c2;
                cornerCount += 3;
            }

            // The hit triangle normally passes its own plane test and keeps the set non-empty;
            // this branch covers the case where even it is rejected.
            if (cornerCount == 0)
            {
                // Fallback: if no co-planar triangles, return just the single triangle's center
                return GetSingleTriangleCenter(hitTriangleIndex, mesh, hitTransform);
            }

            return centerSum / cornerCount;
        }

        /// <summary>
        /// Hover handler for the face modes. It clears hover, drops unplaced markers and then
        /// honours placement order: hits on the original only before the first marker is placed,
        /// and other hits only between the first and second placements. The marker goes to the
        /// flood-filled face center and uses the hit normal.
        /// </summary>
        void SelectFace(RaycastHit hit, bool isOriginal, bool isChild)
        {
            _firstVisualMarker.SetHover(false);
            _secondVisualMarker.SetHover(false);

            ResetNonPlacedMarkers();

            if (isOriginal)
            {
                if (_firstVisualMarker.IsPlaced)
                {
                    return;
                }
            }
            else
            {
                if (_secondVisualMarker.IsPlaced || !_firstVisualMarker.IsPlaced)
                {
                    return;
                }
            }

            Collider collider = hit.collider;
            // A face needs a MeshCollider with a mesh, because the flood fill reads that mesh's
            // triangles; other collider types are rejected with an error.
            if (collider is not MeshCollider meshCollider || meshCollider.sharedMesh == null)
            {
                Debug.LogError("Could not find mesh collider on object.");
                return;
            }

            int hitTriangleIndex = hit.triangleIndex;
            // The triangle index is -1 when the hit did not come from a usable mesh triangle;
            // without it the flood fill has no start.
            if (hitTriangleIndex == -1)
            {
                Debug.LogWarning("Raycast did not hit a triangle. Ensure MeshCollider is present and non-convex.");
                return;
            }

            Vector3 normal = hit.normal;
            Mesh mesh = meshCollider.sharedMesh;

            // Find the co-planar face center
            Vector3 faceCenterWorld = GetCoPlanarFaceCenter(mesh, hitTriangleIndex, collider.transform);

            // Original object handling
            if (isOriginal || IsPivotMode)
            {
                if (isChild)
                {
                    _originalObjectsChild = collider.gameObject;
                    _firstVisualMarker.ShowCrossMarker(_originalObjectsChild.transform, normal, faceCenterWorld);
                }
                else
                {
                    _firstVisualMarker.ShowCrossMarker(_originalObject.transform, normal, faceCenterWorld);
                }
            }
            else
            {
                _otherObject = collider.gameObject;
                _secondVisualMarker.ShowCrossMarker(_otherObject.transform, normal, faceCenterWorld);
            }
        }

        /// <summary>
        /// Hover handler for the vertex modes, with the same placement-order guards as SelectFace.
        /// It snaps to the nearest vertex of the MeshFilter's mesh on the hit collider's object,
        /// not to the collider's own mesh.
        /// </summary>
        void SelectVertex(RaycastHit hit, bool isOriginal, bool isChild)
        {
            _firstVisualMarker.SetHover(false);
            _secondVisualMarker.SetHover(false);

            ResetNonPlacedMarkers();

            if (isOriginal)
            {
                if (_firstVisualMarker.IsPlaced)
                {
                    return;
                }
            }
            else
            {
                if (_secondVisualMarker.IsPlaced || !_firstVisualMarker.IsPlaced)
                {
                    return;
                }
            }

            if (!hit.collider.TryGetComponent(out MeshFilter meshFilter))
            {
                Debug.LogWarning("No MeshFilter found on object " + hit.collider.gameObject.name);
                return;
            }

            Vector3[] verts = meshFilter.mesh.vertices;

            // Convert hit point to local space (for comparing with local mesh verts)
            Transform hitTransform = hit.collider.transform;
            // The vertices are compared in local space, so the nearest vertex is chosen by local
            // distance, which differs from world distance on a non-uniformly scaled object.
            Vector3 localHit = hitTransform.InverseTransformPoint(hit.point);

            // Find closest vertex in local space
            float closestDist = float.PositiveInfinity;
            Vector3 closestVert = Vector3.zero;

            // A linear scan over every vertex on each hover frame. Ties keep the first vertex
            // found, because the comparison is strict.
            foreach (var v in verts)
            {
                float dist = Vector3.Distance(localHit, v);
                if (dist < closestDist)
                {
                    closestDist = dist;
                    closestVert = v;
                }
            }

            // Convert vertex back to world space
            Vector3 worldVert = hitTransform.TransformPoint(closestVert);

            // Show marker
            if (isOriginal || IsPivotMode)
            {
                if (isChild)
                {
                    _originalObjectsChild = hit.collider.gameObject;
                    _firstVisualMarker.ShowPointerMarker(_originalObjectsChild.transform, worldVert);
                }
                else
                {
                    _firstVisualMarker.ShowPointerMarker(_originalObject.transform, worldVert);
                }
            }
            else
            {
                _otherObject = hit.collider.gameObject;
                _secondVisualMarker.ShowPointerMarker(_otherObject.transform, worldVert);
            }
        }

        /// <summary>
        /// Markers that are placed or hovered are kept. The select methods clear hover just before
        /// calling this, so any unplaced marker is reset there and then shown again only if the new
        /// hit passes the guards.
        /// </summary>
        void ResetNonPlacedMarkers()
        {
            if (!_firstVisualMarker.IsPlaced && !_firstVisualMarker.IsHovering)
            {
                _firstVisualMarker.Reset();
            }

            if (!_secondVisualMarker.IsPlaced && !_secondVisualMarker.IsHovering)
            {
                _secondVisualMarker.Reset();
            }
        }

        /// <summary>
        /// Moves the pivot to the first marker and turns its forward axis along the marked face
        /// normal. When the normal is within about 8 degrees of vertical (|dot| &gt; 0.99),
        /// Vector3.right replaces up as the LookRotation up hint. If no pivot modifier exists it
        /// only logs, and the session stays open.
        /// </summary>
        void PlaceFacePivot()
        {
            if (JigSingleton<ElementManager>.Instance.TryGetPivotModifier(out var pivotModifier))
            {
                pivotModifier.SetWorldPosition(_firstVisualMarker.MarkerGO.transform.position);

                Vector3 upReference = Vector3.up;

                if (Mathf.Abs(Vector3.Dot(_firstVisualMarker.Normal, upReference)) > 0.99f)
                {
                    upReference = Vector3.right;
                }

                Quaternion rotation = Quaternion.LookRotation(_firstVisualMarker.Normal, upReference);
                pivotModifier.SetWorldRotation(rotation);

                StopSnapping();
            }
            else
            {
                Debug.LogError("Tried to get pivot modifier while calling PlaceFacePivot() but it was null.");
            }
        }

        /// <summary>
        /// Sets the position only and leaves the pivot rotation unchanged. Like PlaceFacePivot, it
        /// ends the session only when a pivot modifier exists.
        /// </summary>
        void PlaceVertexPivot()
        {
            if (JigSingleton<ElementManager>.Instance.TryGetPivotModifier(out var pivotModifier))
            {
                pivotModifier.SetWorldPosition(_firstVisualMarker.MarkerGO.transform.position);

                StopSnapping();
            }
            else
            {
                Debug.LogError("Tried to get pivot modifier while calling PlaceVertexPivot() but it was null.");
            }
        }

        /// <summary>
        /// Runs right after the second marker is placed. Any failed check returns without stopping,
        /// so the placed markers stay on screen.
        /// </summary>
        void Connect()
        {
            // we don't want to attempt any snapping logic
            // when the user was hovering over an invalid element.
            if (_isAncestorOfOriginal)
            {
                StopSnapping();
                return;
            }

            // Both captured objects and both placed markers are needed; SnapByFace and
            // SnapByVertex read all of them.
            bool isReadyToSnap = _originalObject != null && _otherObject != null;

            bool markerResultsValid = _firstVisualMarker.IsValidAndPlaced 
                                      && _secondVisualMarker.IsValidAndPlaced;

            if (isReadyToSnap == false || markerResultsValid == false)
            {
                return;
            }

            switch (_currentSnapMode)
            {
                case SnapMode.ObjectToVertex:
                    SnapByVertex();
                    break;
                case SnapMode.ObjectToFace:
                    SnapByFace();
                    break;
                default:
                    Debug.LogError("Called Connect but _currentSnapMode is incorrect.");
                    break;
            }

            // The session ends after every snap attempt that reaches the switch, including the
            // error case.
            StopSnapping();
        }

        // Aligns the original object with the target using a second reference vector for stable rotation.
        void SnapByFace()
        {
            Vector3 targetPos = _secondVisualMarker.MarkerGO.transform.position;
            Vector3 n1 = _firstVisualMarker.Normal;                  // original normal
            Vector3 n2 = _secondVisualMarker.Normal;                 // target normal

            // Pick a robust reference vector for stability
            Vector3 reference = Vector3.up;
            // The reference axis is chosen from n2 alone and also used for n1's frame, so both
            // frames share the same up hint.
            if (Mathf.Abs(Vector3.Dot(n2.normalized, reference)) > 0.99f)
            {
                // If target normal is almost parallel to up, pick a different axis
                reference = Vector3.right;
            }

            // 1. First rotation: align original normal with target normal
            Vector3 t1 = Vector3.Cross(reference, n2).normalized;
            Vector3 b1 = Vector3.Cross(n2, t1).normalized;
            Quaternion primaryAlign = Quaternion.LookRotation(n2, b1);

            // 2. Compute original object's "ideal" frame to use as a second reference
            Vector3 t2 = Vector3.Cross(reference, n1).normalized;
            Vector3 b2 = Vector3.Cross(n1, t2).normalized;
            Quaternion currentOrientation = Quaternion.LookRotation(-n1, b2);

            // 3. Compute correction for the second pass
            // This ensures the object also aligns with the original reference frame
            Quaternion correction = primaryAlign * Quaternion.Inverse(currentOrientation);

            // Apply both the first alignment and the correction
            _originalObject.transform.rotation = correction * _originalObject.transform.rotation;

            // Translate the object so that the marker positions match
            Vector3 innerPos = _firstVisualMarker.MarkerGO.transform.position;
            Vector3 deltaPos = targetPos - innerPos;
            _originalObject.transform.position += deltaPos;

        }


        /// <summary>
        /// Moves by the gap between the two markers without rotating. When IsInnerParent holds for
        /// the original object, the move is applied to the transform of its JigElement; otherwise
        /// it is applied to the original object.
        /// </summary>
        void SnapByVertex()
        {
            Vector3 originalPos = _firstVisualMarker.MarkerGO.transform.position;
            Vector3 targetPos = _secondVisualMarker.MarkerGO.transform.position;
            Vector3 deltaPos;

            if (_originalObject.IsInnerParent())
            {
                originalPos = _firstVisualMarker.MarkerGO.transform.position;
                deltaPos = targetPos - originalPos;
                var innerElement = _originalObject.IsInnerParent() ? _originalObject.JigElement() :
                                    _originalObject.JigElement().InnerParent.JigElement();
                innerElement.transform.position += deltaPos;
                return;
            }

            deltaPos = targetPos - originalPos;
            _originalObject.transform.position += deltaPos;

        }


        /// <summary>
        /// Needed when the meshes go away, because the cache keeps a reference to each Mesh it has
        /// seen.
        /// </summary>
        void ClearAdjacencyCache()
        {
            _adjacencyCache.Clear();
        }
        #region Event Handling
        /// <summary>
        /// Recomputes IsSnappingAllowed and then always calls StopSnapping. Because that runs even
        /// with no active session, every selection change fires OnEndedSnapping and, in Edit view
        /// with something selected, shows the toolbar.
        /// </summary>
        void OnSelectionChanged(object sender, object eventArgs)
        {
            if (JigSingleton<SelectionManager>.Instance == null)
            {
                Debug.Log("Selection manager is missing");
                return;
            }

            IsSnappingAllowed = SetIsSnappingAllowed();
            StopSnapping();
        }
        

        /// <summary>
        /// Ends any active session and empties the adjacency cache, so meshes seen in this
        /// workspace are rebuilt on next use.
        /// </summary>
        void OnExitJig(object arg0, object arg1)
        {
            if (IsSnapping)
            {
                StopSnapping();
            }

            ClearAdjacencyCache();
        }
        #endregion
        #region Debug
        /// <summary>
        /// Restores the previous Gizmos color so other gizmo drawing is not affected.
        /// </summary>
        void OnDrawGizmos()
        {
            var col = Gizmos.color;

            Gizmos.color = Color.red;
            Gizmos.DrawWireCube(_debugBounds.center, _debugBounds.size);

            Gizmos.color = col;
        }
        #endregion

        /// <summary>
        /// Subscriptions are paired with OnDisable, so a disabled controller neither reacts to
        /// selection changes nor clears its cache on exit.
        /// </summary>
        public void OnEnable()
        {
            EventManager.StartListening(Events.SelectionChanged, OnSelectionChanged);
            EventManager.StartListening(Events.ExitingWorkSpace, OnExitJig);
        }

        public void OnDisable()
        {
            EventManager.StopListening(Events.SelectionChanged, OnSelectionChanged);
            EventManager.StopListening(Events.ExitingWorkSpace, OnExitJig);
        }
    }
}
