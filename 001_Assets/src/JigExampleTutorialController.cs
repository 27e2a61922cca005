using DG.Tweening;
using QuanoRen;
using QuanoRen.UIToolkit;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;

public class JigExampleTutorialController : MonoBehaviour
{
    [SerializeField]
    private RectTransform _rightArrow;
    [SerializeField]
    private RectTransform _backButtonArrow;
    [SerializeField]
    private Graphic _circleFeedbackGraphic;
    private HintPanel _presentHint;
    private Sequence _arrowSequence;
    private Sequence _circleSequence;
    private int _stepCount;
    private void OnEnable()
    {
        _presentHint = JigSingleton<HintManager>.Instance.GetHintController("present");
        if (_presentHint != null)
            _presentHint.Disable();
        if (JigSingleton<GameManager>.Instance.IsJigLoaded)
        {
            _stepCount = JigSingleton<StageManager>.Instance.StageCount;
            OnStageChanged(null, JigSingleton<StageManager>.Instance.CurrentStageIndex);
        }

        EventManager.StartListening(Events.StageChanged, OnStageChanged);
    }

    private void OnDisable()
    {
        if (_presentHint != null)
            _presentHint.Enable();

        EventManager.StopListening(Events.StageChanged, OnStageChanged);

        _arrowSequence.Kill();
        _circleSequence.Kill();
    }

    private void OnStageChanged(object arg0, object arg1)
    {
        _arrowSequence.Kill();
        _circleSequence.Kill();

        _stepCount = JigSingleton<StageManager>.Instance.StageCount;
        RectTransform circleTarget = null;
        if ((int)arg1 == 0)
        {
            circleTarget = _rightArrow;
            var rightArrowPosX = _rightArrow.anchoredPosition.x;
            _arrowSequence = DOTween.Sequence()
                .Append(_rightArrow.DOAnchorPosX(rightArrowPosX + 25, 0.6f).SetEase(Ease.InOutCubic))
                .Append(_rightArrow.DOAnchorPosX(rightArrowPosX, 1).SetEase(Ease.InOutCubic))
                .PrependInterval(1)
                .SetLoops(-1)
                .OnKill(() =>
                {
                    _rightArrow.DOKill();
                    _rightArrow.anchoredPosition = new Vector2(rightArrowPosX, _rightArrow.anchoredPosition.y);
                });
        }
        else if((int)arg1 == _stepCount - 1)
        {
            circleTarget = _backButtonArrow;
            var backButtonArrowPosX = _backButtonArrow.anchoredPosition.x;
            _arrowSequence = DOTween.Sequence()
                .Append(_backButtonArrow.DOAnchorPosX(backButtonArrowPosX - 25, 0.6f).SetEase(Ease.InOutCubic))
                .Append(_backButtonArrow.DOAnchorPosX(backButtonArrowPosX, 1).SetEase(Ease.InOutCubic))
                .PrependInterval(1)
                .SetLoops(-1)
                .OnKill(() =>
                {
                    _backButtonArrow.DOKill();
                    _backButtonArrow.anchoredPosition = new Vector2(backButtonArrowPosX, _backButtonArrow.anchoredPosition.y);
                });
        }

        if (circleTarget != null)
        {
            var targetSize = circleTarget.transform.parent.GetComponent<RectTransform>().rect.height;
            _circleSequence = DOTween.Sequence()
                .Append(_circleFeedbackGraphic.DOFade(0.9f, 0.6f).SetEase(Ease.InCubic))
                .Append(_circleFeedbackGraphic.transform.DOScale(1.5f, 0.6f).SetEase(Ease.OutCubic))
                .OnComplete(() =>
                {
                    _circleFeedbackGraphic.transform.localScale = Vector3.one;
                })
                .Join(_circleFeedbackGraphic.DOFade(0, 0.6f).SetEase(Ease.OutCubic))
                .AppendInterval(0.4f)
                .PrependInterval(1)
                .SetLoops(-1)
                .OnStart(() =>
                {
                    _circleFeedbackGraphic.rectTransform.sizeDelta = new Vector2(targetSize, targetSize);
                    _circleFeedbackGraphic.color = _circleFeedbackGraphic.color.DuplicateWithAlpha(0f);
                    _circleFeedbackGraphic.transform.localScale = Vector3.one;
                    _circleFeedbackGraphic.transform.SetParent(circleTarget.transform.parent);
                    _circleFeedbackGraphic.rectTransform.anchoredPosition = Vector2.zero;
                    _circleFeedbackGraphic.transform.SetAsFirstSibling();
                    _circleFeedbackGraphic.gameObject.SetActive(true);
                })
                .OnKill(() =>
                {
                    _circleFeedbackGraphic.DOKill();
                    _circleFeedbackGraphic.transform.DOKill();
                    _circleFeedbackGraphic.gameObject.SetActive(false);
                });
        }
    }
}
