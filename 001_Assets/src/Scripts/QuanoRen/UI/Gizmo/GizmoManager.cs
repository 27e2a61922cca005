/*
 * Places the translate, rotate and scale gizmos on a followed target, sizes them for the camera,
 * and switches which one is shown and how it looks. Init sets the followed Target and the
 * ActionTargets that translate arrows move. Once the jig has loaded, Update copies the target's
 * pose and rescales the gizmo each frame. TurnOnGizmo shows exactly one of the three gizmos and
 * remembers its type, and SetMode animates between the object and pivot looks with coroutines.
 * Start picks the size settings for the device, and unloading a jig hides every gizmo and returns
 * to object mode.
 */
using System.Collections;
using UnityEngine;

namespace QuanoRen
{
    public class GizmoManager : JigSingleton<GizmoManager>
    {
        #region Properties

        [Header("Gizmo Mode")]
        [SerializeField]
        private float _transitionDuration = 0.2f;

        [SerializeField]
        private TranslateGizmoController _translateGizmo;

        [SerializeField]
        private RotationGizmoController _rotateGizmo;

        [SerializeField]
        private ScaleGizmoController _scaleGizmo;

        /// <summary>
        /// Toggled by SetMode so that it is active only in pivot mode.
        /// </summary>
        [SerializeField]
        public GameObject _pivotGuide;

        private Vector3 _objectModeScale = Vector3.one;
        /// <summary>
        /// In pivot mode the rotate arrows shrink to 0.7 on z, and in object mode they go back to
        /// unit scale.
        /// </summary>
        private Vector3 _pivotModeScale = new Vector3(1f, 1f, 0.7f);
        
        public bool ArrowSelected;

        [Header("iPad Settings")]
        [SerializeField]
        private float _relativeSize;

        /// <summary>
        /// Gizmo scale per unit of orthographicSize for orthographic cameras.
        /// </summary>
        [SerializeField]
        private float _relativeOrthographicSize;

        /// <summary>
        /// On iPhones, Start overwrites this field and _thickness with the phone values before
        /// passing them to the translate and scale gizmos.
        /// </summary>
        [SerializeField]
        private float _length;

        [SerializeField]
        private float _thickness;

        [Header("iPhone Settings")]
        [SerializeField]
        private float _relativeSizePhones;

        [SerializeField]
        private float _relativeOrthographicSizePhones;

        [SerializeField]
        private float _lengthPhones;

        [SerializeField]
        private float _thicknessPhones;

        /// <summary>
        /// Chosen from the iPad or iPhone settings in Start and OnValidate, and read by
        /// SetSizeForObject.
        /// </summary>
        private float _activeGizmoScale;
        private float _activeOrthoGizmoScale;
        private Camera _mainCamera;
        private GizmoMode _currentMode;
        private GizmoType _currentType;

        /// <summary>
        /// Weight 0 on this blend shape of each translate arrow is the object-mode look, and
        /// PIVOT_MODE_WEIGHT is the pivot-mode look.
        /// </summary>
        private readonly int _blendShapeIndex = 0;

        private const float PIVOT_MODE_WEIGHT = 100;

        /// <summary>
        /// The gizmo copies this transform's position and rotation, and its rotation orients
        /// translation drags.
        /// </summary>
        public Transform Target { get; private set; }
        /// <summary>
        /// The objects that translation drags move; they can differ from Target.
        /// </summary>
        public Transform[] ActionTargets { get; private set; }
        public GizmoMode CurrentMode => _currentMode;
        public GizmoType CurrentType => _currentType;

        #endregion

        #region Mono methods

        private void Start()
        {
            _mainCamera = Camera.main;

            // Only iPhones replace _length and _thickness; other devices keep the serialized
            // values. The rotate gizmo receives no size here.
            if (GameManager.Instance.AnyIPhone())
            {
                _activeGizmoScale = _relativeSizePhones;
                _activeOrthoGizmoScale = _relativeOrthographicSizePhones;
                _length = _lengthPhones;
                _thickness = _thicknessPhones;
            }
            else
            {
                _activeGizmoScale = _relativeSize;
                _activeOrthoGizmoScale = _relativeOrthographicSize;
            }

            _translateGizmo.SetSize(_thickness, _length);
            _scaleGizmo.SetSize(_thickness, _length);
        }

        private void OnValidate()
        {
            // Unity calls this in the editor when values change, possibly before GameManager
            // exists, hence the null check; it refreshes the scale factors but not the length or
            // thickness.
            if (GameManager.Instance != null && GameManager.Instance.AnyIPhone())
            {
                _activeGizmoScale = _relativeSizePhones;
                _activeOrthoGizmoScale = _relativeOrthographicSizePhones;
            }
            else
            {
                _activeGizmoScale = _relativeSize;
                _activeOrthoGizmoScale = _relativeOrthographicSize;
            }
        }

        private void Update()
        {
            // Nothing is placed or sized until a jig has loaded. Centering runs before resizing so
            // that the camera distance is measured at the target's current position.
            if (!GameManager.Instance.JigLoaded())
            {
                return;
            }

            CenterGizmo();
            Resize();
        }
        #endregion

        #region Public methods

        /// <summary>
        /// Until this is called Target is null, so CenterGizmo does nothing and the gizmo stays
        /// where it is.
        /// </summary>
        public void Init(Transform followTarget, params Transform[] actionTargets)
        {
            Target = followTarget;
            ActionTargets = actionTargets;
        }

        public void SetMode(GizmoMode gizmoMode)
        {
            _currentMode = gizmoMode;
            // Rotate arrows start from the fixed scale of the other mode, while blend shapes start
            // from their current weights.
            _pivotGuide.SetActive(gizmoMode == GizmoMode.Pivot);

            switch (gizmoMode)
            {
                case GizmoMode.Object:
                    {
                        StartCoroutine(LerpScale(_rotateGizmo.XArrow, _pivotModeScale, _objectModeScale));
                        StartCoroutine(LerpScale(_rotateGizmo.YArrow, _pivotModeScale, _objectModeScale));
                        StartCoroutine(LerpScale(_rotateGizmo.ZArrow, _pivotModeScale, _objectModeScale));

                        StartCoroutine(LerpBlendShapes(_translateGizmo.XArrow, _translateGizmo.YArrow, _translateGizmo.ZArrow, 0));
                        break;
                    }

                case GizmoMode.Pivot:
                    {
                        StartCoroutine(LerpScale(_rotateGizmo.XArrow, _objectModeScale, _pivotModeScale));
                        StartCoroutine(LerpScale(_rotateGizmo.YArrow, _objectModeScale, _pivotModeScale));
                        StartCoroutine(LerpScale(_rotateGizmo.ZArrow, _objectModeScale, _pivotModeScale));

                        StartCoroutine(LerpBlendShapes(_translateGizmo.XArrow, _translateGizmo.YArrow, _translateGizmo.ZArrow, PIVOT_MODE_WEIGHT));
                        break;
                    }
            }
        }

        public void TurnOnGizmo()
        {
            TurnOnGizmo(_currentType);
        }

        /// <summary>
        /// Centering before showing puts the gizmo on the target in the frame it appears. The type
        /// is stored so that the parameterless overload can show it again; HideAllGizmos leaves it
        /// unchanged.
        /// </summary>
        public void TurnOnGizmo(GizmoType type)
        {
            GameManager.ShowEffects = false;
            CenterGizmo();
            _translateGizmo.SetIsOn(type == GizmoType.Position);
            _rotateGizmo.SetIsOn(type == GizmoType.Rotation);
            _scaleGizmo.SetIsOn(type == GizmoType.Scale);
            _currentType = type;
        }

        public void HideAllGizmos()
        {
            _translateGizmo.SetIsOn(false);
            _rotateGizmo.SetIsOn(false);
            _scaleGizmo.SetIsOn(false);
        }

        /// <summary>
        /// True when any of the three gizmo objects is active in the hierarchy, which also requires
        /// their parents to be active.
        /// </summary>
        public bool IsUsingGizmo()
        {
            return _translateGizmo.gameObject.activeInHierarchy
                   || _rotateGizmo.gameObject.activeInHierarchy
                   || _scaleGizmo.gameObject.activeInHierarchy;
        }
        #endregion

        #region Private methods

        private void CenterGizmo()
        {
            if (Target == null)
            {
                return;
            }

            // Copying the rotation as well lines the arrows up with the target's local axes.
            transform.SetPositionAndRotation(Target.position, Target.rotation);
        }

        public void SetSizeForObject(GameObject gameobject)
        {
            if (gameobject == null || _mainCamera == null)
            {
                Debug.LogError("Tried to set the size of the gizmo using a null target, or _mainCamera is null");
                return;
            }

            float size;

            // Size follows how large things look on screen: orthographic cameras use
            // orthographicSize, perspective cameras the distance, so 10 units with
            // _activeGizmoScale 0.15 gives 1.5 and the gizmo keeps about the same on-screen size
            // as the camera zooms.
            if (_mainCamera.orthographic)
            {
                size = _mainCamera.orthographicSize * _activeOrthoGizmoScale;
            }
            else
            {
                size = Vector3.Distance(_mainCamera.transform.position, gameobject.transform.position) * _activeGizmoScale;
            }

            transform.localScale = new Vector3(size, size, size);
        }

        private void Resize()
        {
            // The gizmo measures from its own position, which after CenterGizmo is the target's
            // position.
            SetSizeForObject(gameObject);
        }

        IEnumerator LerpScale(GameObject obj, Vector3 fromScale, Vector3 toScale)
        {
            float elapsedTime = 0f;

            // t runs from 0 toward 1 with frame time, and the final assignment lands exactly on
            // toScale; a duration of zero or less skips the loop and sets the scale at once.
            while (elapsedTime < _transitionDuration)
            {
                float t = elapsedTime / _transitionDuration;
                obj.transform.localScale = Vector3.Lerp(fromScale, toScale, t);

                elapsedTime += Time.deltaTime;
                yield return null;
            }

            obj.transform.localScale = toScale;
        }

        IEnumerator LerpBlendShapes(GameObject objX, GameObject objY, GameObject objZ, float targetWeight)
        {
            // All three arrows need a SkinnedMeshRenderer; if any of them lacks one, no weight
            // changes.
            if (!objX.TryGetComponent<SkinnedMeshRenderer>(out var meshX)
                || !objY.TryGetComponent<SkinnedMeshRenderer>(out var meshY)
                || !objZ.TryGetComponent<SkinnedMeshRenderer>(out var meshZ))
            {
                yield break;
            }

            // Starting from the current weights lets a mode change interrupt an unfinished
            // transition without a jump.
            float initialWeightX = meshX.GetBlendShapeWeight(_blendShapeIndex);
            float initialWeightY = meshY.GetBlendShapeWeight(_blendShapeIndex);
            float initialWeightZ = meshZ.GetBlendShapeWeight(_blendShapeIndex);

            float elapsedTime = 0f;

            while (elapsedTime < _transitionDuration)
            {
                float t = elapsedTime / _transitionDuration;

                // lerp blend shapes
                float weightX = Mathf.Lerp(initialWeightX, targetWeight, t);
                float weightY = Mathf.Lerp(initialWeightY, targetWeight, t);
                float weightZ = Mathf.Lerp(initialWeightZ, targetWeight, t);

                meshX.SetBlendShapeWeight(_blendShapeIndex, weightX);
                meshY.SetBlendShapeWeight(_blendShapeIndex, weightY);
                meshZ.SetBlendShapeWeight(_blendShapeIndex, weightZ);

                elapsedTime += Time.deltaTime;
                yield return null;
            }

            meshX.SetBlendShapeWeight(_blendShapeIndex, targetWeight);
            meshY.SetBlendShapeWeight(_blendShapeIndex, targetWeight);
            meshZ.SetBlendShapeWeight(_blendShapeIndex, targetWeight);
        }
        #endregion

        /// <summary>
        /// Subscribing in OnEnable and unsubscribing in OnDisable pairs each StartListening with a
        /// StopListening.
        /// </summary>
        private void OnEnable()
        {
            EventManager.StartListening(Events.UnloadingJig, OnUnloadingJig);
        }

        private void OnDisable()
        {
            EventManager.StopListening(Events.UnloadingJig, OnUnloadingJig);
        }

        private void OnUnloadingJig(object arg0, object arg1)
        {
            // Leaves the gizmo hidden in object mode with the pivot guide off; SetMode still
            // animates the rotate arrows up from pivot scale even if object mode was already set.
            HideAllGizmos();
            SetMode(GizmoMode.Object);
        }
    }
}
