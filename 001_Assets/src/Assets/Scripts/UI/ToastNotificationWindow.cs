/*
 * A popup toast that announces an app update. Show fills in the texts and measures the window
 * after forcing a layout pass. It then places the window just above its resting spot and slides it
 * down with a bounce while fading it in. Pointer enter and exit swap the cursor. Hide resets the
 * cursor, so the pointer cursor does not outlive the toast.
 */
using DG.Tweening;
using QuanoRen.Core.UI;
using QuanoRen.UI;
using QuanoRen.UI.Utils;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class ToastNotificationController : PopupBase
{
   [SerializeField] protected string _windowsTitle = "New version available!";
   [SerializeField] protected string _macTitle = "Your app has been updated!";
   [SerializeField] protected string _windowsCTA = "Click to restart and update";
   [SerializeField] protected string _macCTA = "Click to restart";
   
   [SerializeField] protected TextMeshProUGUI _titleLabel;
   [SerializeField] protected SelectableTextStateTransition _CTALabel;
   [SerializeField] protected GameObject _helpLinkLabel;
   [SerializeField] protected Button _closeButton;
   [SerializeField] protected QuanoRen.UI.SimpleButton _mainButton;
   [SerializeField] protected ContentSizeFitter _contentSizeFitter;
   [SerializeField] private VerticalLayoutGroup _topLayoutGroup;
   
   float _topPadding = -1;

   public override void Show()
   {
      SetContent();
                        
      // The top padding is read on every Show, so the start position follows the current layout.
      _topPadding = _topLayoutGroup.padding.top;

      // Forces a layout pass so that the rect height used below reflects the new text.
      Canvas.ForceUpdateCanvases();
      DOTween.Kill(_rect);
      DOTween.Kill(_canvasGroup);

      // The window starts above its resting spot by the top padding plus its own height. For
      // example, padding 20 and height 80 start it at y = 100.
      _rect.anchoredPosition = new Vector2(0f, _topPadding + _rect.rect.height);
      _canvasGroup.alpha = 0;
      
      gameObject.SetActive(true);
      // The slide takes the first half of the show duration and the punch bounce takes the second
      // half. The fade-in runs across the whole duration.
      _rect.DOAnchorPosY(0f, _showDuration * 0.5f).OnComplete(() =>
      {
         _rect.DOPunchAnchorPos(new Vector2(0f, _bounceStrenght), _showDuration * 0.5f).SetEase(Ease.InOutBack);
      });
      _canvasGroup.DOFade(1, _showDuration);
   }

    public override void Hide()
    {
        base.Hide();
        
        // Only the pointer cursor is reset, so any other cursor type set elsewhere is left alone.
        if (CursorUtils.CurrentType == CursorType.Pointer)
            CursorUtils.SetCursor(CursorType.Default);
    }
    
   void SetContent()
   {
      _titleLabel.text = _windowsTitle;
      // The call-to-action text is set for every state except Loading.
      _CTALabel.SetStringExcept(_windowsCTA, SelectableTextStateTransition.TextStateFlags.Loading);
      _helpLinkLabel.SetActive(true);
   }

   /// <summary>
   /// Opens the install help page in the system browser.
   /// </summary>
   public void OnHelpLinkClicked()
   {
      Application.OpenURL("http://www.help-portal.example/help-center/how-to-install-the-desktop-app");
   }

   public override void OnPointerEnter(PointerEventData eventData)
   {
      base.OnPointerEnter(eventData);
      CursorUtils.SetCursor(CursorType.Pointer);
   }

   public override void OnPointerExit(PointerEventData eventData)
   {
      base.OnPointerExit(eventData);
      CursorUtils.SetCursor(CursorType.Default);
   }
}
