/*
 * Base panel that shows and hides its game object, fades in an optional background button, and
 * broadcasts WasShown and WasHidden through EventManager with itself as sender. While enabled it
 * listens for DeviceOrientationChanged and forwards the flag to a virtual hook, and on Start it
 * passes the current device category to another hook for subclasses to adapt their layout.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

namespace QuanoRen.UI
{
    public class UIPanel : InterfaceElement
    {
        [SerializeField] private string _label = string.Empty;

        protected RectTransform _rect;
        protected bool _isVisible;
        /// <summary>
        /// Alpha the background button fades to in Show, over 0.3 seconds, starting from a
        /// zero-alpha copy of its colour.
        /// </summary>
        protected float _backgroundTargetAlpha = 0.2f;

        [SerializeField] protected bool _stayActiveWhenHidden;
        [SerializeField] protected Button _backgroundButton;
        [SerializeField] protected bool _respondToOrientation;

        public RectTransform Rect
        {
            get
            {
                if (_rect == null)
                {
                    _rect = GetComponent<RectTransform>();
                }
                return _rect;
            }
        }

        /// <summary>
        /// Wenn das Panel angezeigt wird.
        /// </summary>
        public bool IsVisible => _isVisible;
                
        public string Label
        {
            // Lower-cased on every read, so an inspector value of "Settings" is returned as
            // "settings".
            get { return _label.ToLower(); }
        }

        public override void Awake()
        {
            base.Awake();

            _rect = GetComponent<RectTransform>();

            if (_backgroundButton != null)
            {
                _backgroundButton.onClick.AddListener(() => Hide());
            }
        }

        protected virtual void Start()
        {
            SetForDevice(GameManager.Instance.CurrentDevice);
        }

        protected virtual void OnDeviceOrientationChanged(bool isLandScapeLeft)
        {
            
        }

        protected virtual void SetForDevice(DeviceCategory deviceCategory)
        {
        
        }
        

        public virtual void Show()
        {
            _isVisible = true;
            gameObject.SetActive(true);

            if (_backgroundButton != null)
            {
                // Stops any fade still running on the image, so the new fade starts from zero
                // alpha instead of competing with an earlier Show.
                DOTween.Kill(_backgroundButton.image);
                _backgroundButton.image.color = _backgroundButton.image.color.DuplicateWithAlpha(0);
                _backgroundButton.gameObject.SetActive(true);
                _backgroundButton.image.DOFade(_backgroundTargetAlpha, 0.3f);
            }

            EventManager.TriggerEvent(Events.WasShown, this, null);
        }
        
        public virtual void Hide()
        {
            _isVisible = false;

            // Inside this branch the flag is false, so the object is deactivated; with the flag
            // set the object stays active and only _isVisible changes.
            if (_stayActiveWhenHidden == false)
            { 
                gameObject.SetActive(_stayActiveWhenHidden); 
            }

            EventManager.TriggerEvent(Events.WasHidden, this, null);
        }

        public virtual void SetBackgroundButtonActive(bool isActive)
        {
            if (_backgroundButton != null)
            {
                _backgroundButton.gameObject.SetActive(isActive);
            }
        }

        public virtual void Toggle()
        {
            // Decides by _isVisible, not by whether the object is active, since a panel that stays
            // active when hidden still counts as hidden.
            if (_isVisible)
            {
                Hide();
            }
            else
            {
                Show();
            }
        }

        protected virtual void OnEnable()
        {
            // The initial call below goes straight to the virtual overload, so it runs whether or
            // not _respondToOrientation is set; later events pass through the filtering handler.
            EventManager.StartListening(Events.DeviceOrientationChanged, OnDeviceOrientationChanged);
            //call it the first time the panel is getting enabled
            OnDeviceOrientationChanged(UIController.ShouldBeLandscapeLeft());
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            EventManager.StopListening(Events.DeviceOrientationChanged, OnDeviceOrientationChanged);
        }

        private void OnDeviceOrientationChanged(object isLandscapeLeft, object arg1)
        {
            if (_respondToOrientation == false)
            {
                return;
            }

            // The event carries the flag boxed as object; anything other than a bool makes this
            // cast throw.
            OnDeviceOrientationChanged((bool)isLandscapeLeft);
        }
    }
}
