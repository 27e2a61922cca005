/*
 * Extends the standard button so that extra graphics follow the same state colours as its main
 * target graphic. On each state change, the base button tints its own target first. This override
 * then looks up the matching colour from the button's colour block and cross-fades every non-null
 * additional graphic to it.
 */
using UnityEngine;
using UnityEngine.UI;

public class MultipleTargetButton : Button
{
   [SerializeField] Graphic[] _additionalTargetGraphics = null;

   protected override void DoStateTransition(SelectionState state, bool instant)
   {
      base.DoStateTransition(state, instant);

      // With nothing assigned or an empty array, only the base button's own tint happens.
      if (_additionalTargetGraphics == null || _additionalTargetGraphics.Length == 0)
         return;

      Color color;
      
      switch (state)
      {
         case SelectionState.Normal:
            color = colors.normalColor;
            break;

         case SelectionState.Highlighted:
            color = colors.highlightedColor;
            break;

         case SelectionState.Pressed:
            color = colors.pressedColor;
            break;

         case SelectionState.Selected:
            color = colors.selectedColor;
            break;

         case SelectionState.Disabled:
            color = colors.disabledColor;
            break;

         // Any state outside the five listed falls back to white.
         default:
            color = Color.white;
            break;
      }

      for (int i = 0, count = _additionalTargetGraphics.Length; i < count; i++)
      {
         var _graphic = _additionalTargetGraphics[i];
         if(_graphic == null)
            continue;
         // An instant transition uses a duration of zero, so the colour snaps. Both trailing flags
         // are true, so the fade ignores time scale and also changes alpha.
         _graphic.CrossFadeColor(color, (instant ? 0f : colors.fadeDuration), true, true);
      }
   }
}
