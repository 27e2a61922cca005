/*
 * Drives one project tile in a grid. `Init` fills the name, id, thumbnail, offline icon and guest
 * icon from a `JigMetaData`, and builds the click action that opens the hero panel with this tile.
 * Press and hover events scale the tile with DOTween. A long press toggles the create panel's
 * delete mode when the metadata allows deletion. While the remove button is active, a normal click
 * toggles that mode instead of opening the project. `SetRemoveButtonVisible` animates the remove
 * button in or out, and `Start` sizes it by device category.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace QuanoRen.UI
{
    public class ProjectButton : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public JigMetaData TargetJigMetaData;
        public Button button;
        public TMP_Text projectName;
        public RawImage Icon;
        public Texture2D PlaceHolder;
        public TMP_Text Description;
        public string jigId;
        public List<string> Tags;
        public List<string> Categories;
        public Button LikeButton;
        public Button ShareButton;
        [SerializeField] private GameObject _availableOfflineIcon;
        [SerializeField] private GameObject _guestIcon;
        public GameObject GuestIcon => _guestIcon;

        public GameObject SharePanel;

        private RectTransform _rect;

        [Header("Device settings")]
        [SerializeField] private float _removeButtonSize_IPAD = 60f;
        [SerializeField] private float _removeButtonSize_IPHONE = 80f;
        
        [SerializeField] private Button _removeButton;
        [SerializeField] private RectTransform _removeButtonRect;
        [SerializeField] private AnimationCurve _removeButtonAnimCurve;
        /// <summary>
        /// Holds the most recently requested state. During the hide animation this is false while
        /// the button object is still active.
        /// </summary>
        private bool _isRemoveButtonVisible;
        /// <summary>
        /// Kept so that a new show or hide request can cancel a tween that is still running.
        /// </summary>
        private Tweener _removeButtonTweener;

        public Action OnClickAction;
        [SerializeField] private GameObject _sharedIconBackground;

        private void Awake()
        {
            _rect = GetComponent<RectTransform>();
            // The tile shows the placeholder until `Init` supplies a thumbnail.
            Icon.texture = PlaceHolder;
        }

        private void Start()
        {
            SetForDevice(JigSingleton<GameManager>.Instance.CurrentDevice);
        }

        private void SetForDevice(DeviceCategory deviceCategory)
        {
            // Tablet and desktop use the `_IPAD` size (60 by default); every other category uses
            // the `_IPHONE` size (80 by default).
            if (deviceCategory == DeviceCategory.Tablet || deviceCategory == DeviceCategory.Desktop)
            {
                _removeButtonRect.sizeDelta = new Vector2(_removeButtonSize_IPAD, _removeButtonSize_IPAD);
            }
            else
            {
                _removeButtonRect.sizeDelta = new Vector2(_removeButtonSize_IPHONE, _removeButtonSize_IPHONE);
            }
        }

        public void Init(JigMetaData jigMetaData, Texture thumbnail = null)
        {
            TargetJigMetaData = jigMetaData;
            projectName.text = jigMetaData.ProjectName;
            jigId = jigMetaData.Id;
            // A null thumbnail falls back to the placeholder, and `OnDestroy` relies on this to
            // tell owned textures from the shared one.
            Icon.texture = thumbnail != null ? thumbnail : PlaceHolder;

            // The lambda reads `Icon.texture` at click time, so any texture assigned after `Init`
            // is the one passed on.
            OnClickAction = () =>
            {
                JigSingleton<UIController>.Instance.MainCanvasController.HeroPanelController.Init(Icon.texture, this);
                JigSingleton<UIController>.Instance.MainCanvasController.HeroPanelController.Show(transform.position);
            };

            // When offline mode is not allowed, the offline icon keeps whatever state it already
            // had.
            if (JigSingleton<AccountManager>.Instance.OfflineModeAllowed)
            {
                SetAvailableOfflineIconActive(FileIOCore.JigFileExists(jigMetaData.Id));
            }

            GuestIcon.SetActive(jigMetaData.IsGuestJig());
        }

        public void SetAvailableOfflineIconActive(bool active)
        {
            _availableOfflineIcon.SetActive(active);
        }

        public void SetSharedIconVisible(bool isVisible)
        {
            _sharedIconBackground.SetActive(isVisible);
        }

        public void OnPressDown()
        {
            _rect.DOScale(0.95f, 0.2f);
        }

        public void OnPressUp()
        {
            // The shrink to 0.95 from `OnPressDown` is undone over 0.2 seconds, using the home
            // panel's tile curve.
            _rect.DOScale(1f, 0.2f).SetEase(JigSingleton<UIController>.Instance.MainCanvasController.HomePanelController.PressTileAnimCurve);
        }

        public void OnButtonClicked()
        {
            // This stays true during the hide tween, because the object is only deactivated in its
            // `OnComplete` callback.
            if (_removeButton.isActiveAndEnabled)
            {
                JigSingleton<UIController>.Instance.MainCanvasController.HomePanelController.CreatePanelController.ToggleDeleteJigMode();
                return;
            }

            OnClickAction?.Invoke();
        }

        public void OnLongPressed()
        {
            if (TargetJigMetaData == null)
            {
                return;
            }

            if (TargetJigMetaData.DeleteJigAllowed())
            {
                // Restores the scale first so the tile is not left shrunk from the press.
                OnPressUp();
                JigSingleton<UIController>.Instance.MainCanvasController.HomePanelController.CreatePanelController.ToggleDeleteJigMode();
            }
        }

        public void OnDeleteButtonClicked()
        {
            JigSingleton<UIController>.Instance.MainCanvasController.HomePanelController.ShowDeleteJigPopup(jigId);
        }

        public void SetRemoveButtonVisible(bool isVisible)
        {
            // Repeated calls with the same state return here, so the animation is not restarted.
            if (_isRemoveButtonVisible == isVisible)
            {
                return;
            }

            _isRemoveButtonVisible = isVisible;
            _removeButtonTweener?.Kill();

            if (isVisible)
            {
                // The object is activated before scaling up from its current scale, which is zero
                // after a completed hide.
                _removeButton.gameObject.SetActive(true);
                _removeButtonTweener = _removeButton.transform.DOScale(1f, 0.3f).SetEase(_removeButtonAnimCurve);
            }
            else
            {
                // Deactivation waits for the 0.15 second shrink to finish. If a show request kills
                // this tween first, the callback does not run and the button stays active.
                _removeButtonTweener = _removeButton.transform.DOScale(Vector2.zero, 0.15f).OnComplete(
                    () =>
                    {
                        _removeButton.gameObject.SetActive(false);
                    });
            }
        }

        private void OnDestroy()
        {
            // Textures supplied through `Init` are destroyed here, but the shared placeholder is
            // not, and nothing is destroyed in offline demo mode.
            if (Icon.texture != PlaceHolder && !JigSingleton<ServerManager>.Instance.IsOfflineDemo)
            {
                Destroy(Icon.texture);
            }

            Destroy(gameObject);
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            _rect.DOScale(1.05f, 0.1f);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            _rect.DOScale(1f, 0.1f);
        }
    }
}
