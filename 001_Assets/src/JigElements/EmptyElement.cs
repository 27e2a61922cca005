/*
 * Element with no stage behaviour: SetForStage does nothing and duplication is refused.
 */
using UnityEngine;


namespace QuanoRen.JigElements
{   
    public class EmptyElement : JigElement
    {
        public override bool SupportsDuplication => false; 
        public override JigElementType ElementType => JigElementType.Empty;

        public override void SetForStage(ElementStageData data)
        {
        }
    }
}
