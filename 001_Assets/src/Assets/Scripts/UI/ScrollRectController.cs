/*
 * Works out where a child item sits within the scroll content as a fraction from zero to one, and
 * writes that fraction to the log.
 */
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(ScrollRect))]
public class ScrollRectController : MonoBehaviour
{
   ScrollRect _scrollRect;
    void Awake()
   {
      _scrollRect = GetComponent<ScrollRect>();
   }

   public void CenterOnItem(RectTransform _rect)
   {
      // The fraction is sibling index over (child count − 1). For example, index 2 of 5 children
      // gives 2 / 4 = 0.5.
      float _targetDecimal = (float)_rect.GetSiblingIndex() / (((float)_scrollRect.content.transform.childCount) - 1);
      Debug.Log("Sibli  "+ (1+_rect.GetSiblingIndex()).ToString()+ "childcount  " + _scrollRect.content.transform.childCount.ToString()+ "Totql  "+ _targetDecimal.ToString());
   }

   public void EdgeAlignment(bool _left =true)
   {

   }
}
