/*
 * Mirrors a TextMeshPro input field's text into a separate label, and shows the placeholder object
 * only while that text is empty. Pointer callbacks track dragging and hovering, so the field is
 * selected only by a clean click that is released over this object.
 */
using UnityEngine.EventSystems;
using TMPro;
using UnityEngine;

public class ScalableInputField : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IBeginDragHandler, IPointerEnterHandler, IPointerExitHandler
{
   public TextMeshProUGUI Text;
   public TMP_InputField InputField;
   public GameObject Placeholder;

   private bool _dragged;
   private bool _mouseIn;

   public void OnBeginDrag(PointerEventData eventData) { _dragged = true; }

   /// <summary>
   /// Each new press clears the drag flag, so only a drag within the current press blocks
   /// selection.
   /// </summary>
   public void OnPointerDown(PointerEventData eventData) { _dragged = false; }

   public void OnPointerEnter(PointerEventData eventData) { _mouseIn = true; }

   public void OnPointerExit(PointerEventData eventData) { _mouseIn = false; }

   public void OnPointerUp(PointerEventData eventData)
   {
      // Releasing after a drag, or after moving the pointer off the object, does not select the
      // field.
      if (!_dragged && _mouseIn)
         InputField.Select();
   }

   void Awake ()
   {
      // Every edit is copied into the label through this listener, which is registered once when
      // the component wakes.
      InputField.onValueChanged.AddListener(SetText);
   }

   void Update()
   {
        
   }

   void SetText (string text)
   {
      Text.text = text;
      // The placeholder is active only for an exactly empty string. A single space hides it.
      Placeholder?.SetActive(text == string.Empty);
   }
}
