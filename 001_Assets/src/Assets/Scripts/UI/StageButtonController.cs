using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class StageButtonController : MonoBehaviour
{
   public static GameObject ItemBeingDragged;
   public Image StepThumbnail;
   // Start is called before the first frame update
   void Start()
   {
        
   }

   // Update is called once per frame
   void Update()
   {
      
   }

   public void OnClick()
   {
   }

   public void OnDeselect(BaseEventData eventData)
   {
   }
}
