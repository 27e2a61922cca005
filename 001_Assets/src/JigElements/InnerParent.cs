/*
 * Generic element that reports the InnerParent type and permits duplication, adding no other
 * behaviour.
 */
using UnityEngine;


namespace QuanoRen.JigElements
{
    public class InnerParent<T> : JigElement
    {
        public override bool SupportsDuplication => true;
        public override JigElementType ElementType => JigElementType.InnerParent;
    }
}
