using UnityEngine;

namespace QuanoRen.Core.Behaviours
{
    // A jig's special behaviour, picked by BehaviourManager when the jig carries its tag.
    public abstract class BehaviourBase : MonoBehaviour
    {
        [SerializeField] private string _behaviourTag;

        public string BehaviourTag => _behaviourTag;

        public virtual void OnJigLoaded() { }
        public virtual void OnUnloadingJig() { }
        public virtual void OnEnteredAR() { }
        public virtual void OnLeftAR() { }
        public virtual void OnRequestedReposition() { }
        public virtual void OnJigPlaced() { }
        public virtual void OnJigRepositioned() { }
        public virtual void OnElementTapped(string elementTargetName) { }
        public virtual void OnStageChanged(int targetStageIndex) { }
    }
}
