/*
 * An HSV color picker panel whose hue slider, saturation/value joystick and hex field all feed
 * into the four-float SetColor. That method rebuilds the color, updates the controls the caller
 * did not drive, redraws the gradient texture and notifies the value callback. The hue comes from
 * the slider; _h, _s and _v cache the last conversion. Init must run before Show or SetColor,
 * because it creates the textures that UpdateGradient writes into. Show places the panel and
 * tweens it in, and Hide fires the close callback and fades it out.
 */
using DG.Tweening;
using SVGImporter;
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QuanoRen.UI
{
	public class GenericColorPicker : MonoBehaviour
	{
		[Header("Components")]
		[SerializeField] private RectTransform _rectTransform;
		[SerializeField] private Button _backgroundButton;
		[SerializeField] private RectTransform _arrowRectTransform;
		[SerializeField] private CanvasGroup _globalCanvasGroup;
		[SerializeField] private Graphic _previewGraphic;
		[SerializeField] private Image _gradient;
		[SerializeField] private ColorJoystick _colorJoystick;
		[SerializeField] private Slider _colorSlider;
		[SerializeField] private Image _colorSliderBackground;
		[SerializeField] private SVGImage _colorSliderImage;
		[SerializeField] private TMP_InputField _hexInputField;

		[Header("Settings")]
		[SerializeField] private bool _setAlphaAllowed;

		public RectTransform RectTransform { get { return _rectTransform; } }
		public Color Color { get { return _color; } }

		private float _h;
		private float _s;
		private float _v;

		private Color _color;
		private Action<Color> _onColorValueChangedAction;
		private Action<Color> _onColorPanelClosedAction;

		private object _owner;

		private Texture2D _texture;
		private Texture2D _rainbowTexture;

		private bool _hideOnExternClick;

		/// <summary>
		/// Closes the panel when a single touch starts outside its rect, but only once CRShow has
		/// armed _hideOnExternClick.
		/// </summary>
		private void Update()
		{
			if (_hideOnExternClick && JigSingleton<InputManager>.Instance.SingleTouchStarted())
			{
				if (JigSingleton<InputManager>.Instance.TryGetTouchPosition(out Vector3 touchPosition))
				{
					Vector2 touchPositionLocal = _rectTransform.InverseTransformPoint(touchPosition);
					if (!_rectTransform.rect.Contains(touchPositionLocal))
					{
						Hide();
					}
				}
			}
		}

		public void Init()
		{
			_texture = new Texture2D(128, 128);
			_texture.filterMode = FilterMode.Point;
			_gradient.sprite = Sprite.Create(_texture, new Rect(0, 0, _texture.width, _texture.height), new Vector2(0.5f, 0.5f), 100);

			_rainbowTexture = new Texture2D(1, 128);
			GenerateRainbow(_colorSliderBackground, false);

			// At this point _color still holds its default of transparent black, so the hue starts
			// at 0.
			Color.RGBToHSV(_color, out _h, out _s, out _v);
			_colorSlider.value = _h;
			UpdateGradient();
		}

		public void Show(Vector3 position, bool hideOnExternClick, Action<Color> onColorValueChanged, Color? initialColor = null, bool useBackgroundButton = false, Action<Color> onColorPanelClosed = null, object owner = null)
		{
			if (initialColor != null)
			{
				SetColor(initialColor.Value, true, true, true);
			}
			_onColorValueChangedAction = onColorValueChanged;
			_onColorPanelClosedAction = onColorPanelClosed;
			_owner = owner;

			_globalCanvasGroup.DOKill();
			_rectTransform.localScale = Vector3.zero;
			gameObject.SetActive(true);

			_backgroundButton.gameObject.SetActive(useBackgroundButton);
			_arrowRectTransform.gameObject.SetActive(!useBackgroundButton);
			// With a background button, that button closes the panel, so the arrow and
			// outside-touch closing are turned off.
			hideOnExternClick = hideOnExternClick && !useBackgroundButton;

			StartCoroutine(CRShow(position, hideOnExternClick));
		}

		private IEnumerator CRShow(Vector3 position, bool hideOnExternClick)
		{
			yield return new WaitForEndOfFrame();

			_rectTransform.position = position;

			// offsetY measures how far the clamp below moves the panel. For example, a 400-high
			// panel on a 1000-high canvas is limited to y between 240 and 760, so a requested y of
			// 100 gives offsetY of -140. The arrow shifts by that amount so it still points at the
			// requested spot, within ±maxArrowShift.
			var offsetY = _rectTransform.anchoredPosition.y;

			_rectTransform.anchoredPosition = new Vector2(
				_rectTransform.anchoredPosition.x,
				Mathf.Clamp(
					_rectTransform.anchoredPosition.y,
					_rectTransform.sizeDelta.y * 0.5f + 40,
					JigSingleton<UIController>.Instance.MainCanvasController.Rect.rect.height - _rectTransform.sizeDelta.y * 0.5f - 40));

			offsetY -= _rectTransform.anchoredPosition.y;

			var maxArrowShift = _rectTransform.sizeDelta.y * 0.5f - _arrowRectTransform.sizeDelta.y * 0.5f - 30;

			_arrowRectTransform.anchoredPosition = new Vector2(
				_arrowRectTransform.anchoredPosition.x,
				Mathf.Clamp(
					offsetY,
					-maxArrowShift,
					maxArrowShift));

			_hideOnExternClick = hideOnExternClick;

			_rectTransform.DOScale(1, 0.3f);
			_globalCanvasGroup.DOFade(1, 0.3f);
		}

		public bool IsOwnedBy(object owner)
		{
			// A null owner never matches, even when no owner was set.
			return owner != null && _owner == owner;
		}

		public void Hide()
		{
			// Callbacks are cleared first so nothing is notified during the fade. The close
			// callback runs once with the final color.
			_onColorValueChangedAction = null;
			_owner = null;
			_onColorPanelClosedAction?.Invoke(_color);
			_onColorPanelClosedAction = null;

			_rectTransform.DOKill();
			_globalCanvasGroup.DOKill();

			// Show kills this tween without completing it, so reopening during the fade cancels
			// the deactivation.
			_globalCanvasGroup.DOFade(0, 0.3f).
				OnComplete(() => gameObject.SetActive(false));
		}

		/// <summary>
		/// Each flag says whether to update that control; the control that caused the change passes
		/// false so its own value is left as the user set it.
		/// </summary>
		public void SetColor(Color color, bool joystick = true, bool colorSlider = true, bool hex = true)
		{
			Color.RGBToHSV(color, out _h, out _s, out _v);
			SetColor(_h, _s, _v, color.a, joystick, colorSlider, hex);
		}

		public void SetColor(float h, float s, float v, float a, bool joystick = true, bool colorSlider = true, bool hex = true)
		{
			// When the slider is not updated, its current value supplies the hue. HSVToRGB returns
			// alpha 1, so the color stays opaque unless alpha is allowed.
			var color = Color.HSVToRGB(
				colorSlider ? h : _colorSlider.value,
				s, v);

			_colorSliderImage.color = Color.HSVToRGB(h, 1, 1);

			color.a = _setAlphaAllowed ? a : color.a;
			_color = color;
			_previewGraphic.color = _color;
			_colorJoystick.SetColor(color);

			if (colorSlider)
			{
				_colorSlider.SetValueWithoutNotify(h);
			}
			if (hex)
			{
				_hexInputField.SetTextWithoutNotify($"#{ColorUtility.ToHtmlStringRGB(_color)}");
			}
			if (joystick)
			{
				// s and v in 0..1 map linearly across the gradient rect's width and height.
				_colorJoystick.transform.localPosition = new Vector2(
					s * _gradient.rectTransform.rect.width,
					v * _gradient.rectTransform.rect.height);
			}

			UpdateGradient();

			_onColorValueChangedAction?.Invoke(_color);
		}

		/// <summary>
		/// SetPixels fills rows bottom to top, so column j is saturation j/128 and row i is value
		/// i/128, reaching 127/128 at most.
		/// </summary>
		private void UpdateGradient()
		{
			var pixels = new List<Color>();
			for (var i = 0; i < _texture.height; i++)
			{
				for (var j = 0; j < _texture.width; j++)
				{
					pixels.Add(Color.HSVToRGB(_colorSlider.value, (float)j / _texture.width, (float)i / _texture.height));
				}
			}
			_texture.SetPixels(pixels.ToArray());
			_texture.Apply();
		}

		public void GenerateRainbow(Image image, bool horizontal)
		{
			if (horizontal)
			{
				for (var i = 0; i < _rainbowTexture.width; i++)
				{
					// Dividing by size minus 1 makes the last pixel hue 1, so the strip spans the
					// full hue range.
					_rainbowTexture.SetPixel(i, 0, Color.HSVToRGB((float)i / (_rainbowTexture.width - 1), 1, 1));
				}
			}
			else
			{
				for (var i = 0; i < _rainbowTexture.height; i++)
				{
					_rainbowTexture.SetPixel(0, i, Color.HSVToRGB((float)i / (_rainbowTexture.height - 1), 1, 1));
				}
			}
			_rainbowTexture.Apply();

			image.sprite = Sprite.Create(_rainbowTexture, new Rect(0, 0, _rainbowTexture.width, _rainbowTexture.height), new Vector2(0.5f, 0.5f), 100);
		}

		public void OnColorSliderValueChanged(float value)
		{
			Color.RGBToHSV(Color, out _h, out _s, out _v);
			SetColor(value, _s, _v, _color.a, true, false);
		}

		public void OnColorJoystickDragged(Vector2 position)
		{
			// The hue comes from _h. Because the slider flag is false, SetColor takes the hue from
			// the slider, which keeps it even for grays, where RGBToHSV gives hue 0.
			var color = Color.HSVToRGB(_h, position.x, position.y);
			SetColor(color, false, false);
		}

		public void OnHexInputFieldValueChanged(string value)
		{
			// Any '#' is stripped and one is re-added, so "FF0000" and "#FF0000" both parse. Text
			// that does not parse leaves the color unchanged.
			value = value.Replace("#", string.Empty);
			if (ColorUtility.TryParseHtmlString($"#{value}", out var color))
			{
				SetColor(color, true, true, false);
			}
		}

		public void OnHexInputFieldEndEdit(string value)
		{
			// Once editing ends, the field is rewritten in its canonical form, adding alpha only
			// when alpha is allowed.
			_hexInputField.SetTextWithoutNotify($"#{(_setAlphaAllowed ? ColorUtility.ToHtmlStringRGBA(_color) : ColorUtility.ToHtmlStringRGB(_color))}");
		}

		public void OnBackgroundButtonClicked()
		{
			Hide();
		}
	}
}
