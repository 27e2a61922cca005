using UnityEngine;
using UnityEngine.EventSystems;

// A piece of the app's uGUI interface; UIController looks for one above what the pointer is over.
// Its pieces override the hooks they need; PopupBase takes its pointer events through these.
public class InterfaceElement : MonoBehaviour
{
    public virtual void Awake()
    {
    }

    protected virtual void OnDisable()
    {
    }

    public virtual void OnPointerEnter(PointerEventData eventData)
    {
    }

    public virtual void OnPointerExit(PointerEventData eventData)
    {
    }
}
