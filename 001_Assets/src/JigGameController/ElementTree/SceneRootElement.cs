/*
 * Defines the root element of a scene tree, which turns off duplication, deletion, snapping, pivot
 * and visibility editing and multiselect, but keeps transform copy-paste. Its outline call leaves
 * the root itself unoutlined and passes the colour to each active descendant element instead.
 */
using UnityEngine;

namespace QuanoRen.JigElements
{
    public class SceneRootElement : JigElement
    {
        public override bool SupportsDuplication => false;
        public override bool SupportsDeleting => false;
        public override bool SupportsSnapping => false;
        public override bool SupportsPivotEditing => false;
        public override bool SupportsVisibilityEditing => false;
        public override bool SupportsMultiselect => false;
        public override bool SupportsTransformCopyPaste => true;

        public override JigElementType ElementType { get { return JigElementType.SceneRoot; } }

        public override GameObject Duplicate()
        {
            // The root cannot be duplicated, so callers get null here rather than a new object.
            return null;
        }

        public override void SetForStage(ElementStageData data)
        {
        }

        public override void SetOutline(OutlineColor color, bool setChildren = true)
        {
            // Each element below the root gets the colour itself, without passing it on to its own children.
            foreach (var oa in GetComponentsInChildren<JigElement>())
            {
                // GetComponentsInChildren also returns this object's own component, so skipping it
                // stops this method from calling itself without end.
                if (oa != null && oa != this)
                {
                    oa.SetOutline(color, false);
                }
            }
        }
    }
}
