/*
 * Forwards jig lifecycle events to a single child behaviour chosen by tag. When a jig loads or is
 * placed, the first child BehaviourBase whose tag is in the current jig's metadata tags becomes
 * current and receives OnJigLoaded. Later events reach it only while its tag still matches the
 * loaded jig. Unloading clears the selection so the next jig picks again, and a reposition request
 * makes the next placement count as a reposition.
 */
using System.Linq;
using UnityEngine;

namespace QuanoRen.Core.Behaviours
{
    public class BehaviourManager : JigSingleton<BehaviourManager>
    {
        private BehaviourBase _currentBehaviour;

        /// <summary>
        /// Set by a reposition request and cleared after the next placement, so that placement
        /// calls OnJigRepositioned once instead of OnJigPlaced.
        /// </summary>
        private bool _isRepositioning;

        private bool CurrentJigMatchesBehaviourTag(string behaviourTag)
        {
            return DataManager.Instance.JigData.JigMetaData.Tags.Contains(behaviourTag);
        }
        
        /// <summary>
        /// Guards every forwarded event: a behaviour must be selected and its tag must still be
        /// among the current jig's tags, otherwise the event is dropped.
        /// </summary>
        private bool IsCurrentBehaviour()
        {
            return _currentBehaviour != null && CurrentJigMatchesBehaviourTag(_currentBehaviour.BehaviourTag);
        }

        /// <summary>
        /// Keeps an existing selection; otherwise takes the first matching child in
        /// GetComponentsInChildren order and calls its OnJigLoaded once. If nothing matches, the
        /// selection stays null and later events are ignored.
        /// </summary>
        private void GetCurrentBehavior()
        {
            if (_currentBehaviour != null)
                return;
            
            var behaviors = GetComponentsInChildren<BehaviourBase>();

            foreach (var b in behaviors)
            {
                if (!b.BehaviourTag.IsNullOrEmpty() && CurrentJigMatchesBehaviourTag(b.BehaviourTag))
                {
                    _currentBehaviour = b;
                    b.OnJigLoaded();
                    break;
                }
            }
        }

        private void OnJigLoaded(object sender, object data)
        {
            GetCurrentBehavior();
        }

        private void OnUnloadingJig(object sender, object data)
        {
            if (!IsCurrentBehaviour())
                return;
            
            _currentBehaviour.OnUnloadingJig();

            // Clearing here lets the next JigLoaded or JigPlaced select afresh for the new jig.
            _currentBehaviour = null;
        }
        
        private void OnEnteredAR(object sender, object data)
        {
            if (!IsCurrentBehaviour())
                return;
            
            _currentBehaviour.OnEnteredAR();
        }

        private void OnLeftAR(object sender, object data)
        {
            if (!IsCurrentBehaviour())
                return;
            
            _currentBehaviour.OnLeftAR();
        }

        private void OnRequestedReposition(object sender, object data)
        {
            if (!IsCurrentBehaviour())
                return;
            
            _isRepositioning = true;
            
            _currentBehaviour.OnRequestedReposition();
        }
        
        private void OnJigPlaced(object sender, object data)
        {
            // Selection is attempted here too, in case none was made when the jig loaded.
            GetCurrentBehavior();
            
            if (!IsCurrentBehaviour())
                return;

            if (!_isRepositioning)
            {
                _currentBehaviour.OnJigPlaced();
                return;
            }
            
            _currentBehaviour.OnJigRepositioned();

            _isRepositioning = false;
        }

        public void OnElementTapped(string elementTargetName)
        {
            if (!IsCurrentBehaviour())
                return;
            
            _currentBehaviour.OnElementTapped(elementTargetName);
        }

        private void OnStageChanged(object sender, object data)
        {
            if (!IsCurrentBehaviour() || data == null)
                return;
            
            // The payload is unboxed as an int, so it must be a boxed int; a null payload is
            // skipped above.
            _currentBehaviour.OnStageChanged((int)data);
        }

        private void OnEnable()
        {
            // Each subscription is undone in OnDisable, so a disabled manager receives no events;
            // OnElementTapped is public and called directly rather than through this event list.
            EventManager.StartListening(Events.JigLoaded, OnJigLoaded);
            EventManager.StartListening(Events.UnloadingJig, OnUnloadingJig);
            EventManager.StartListening(Events.EnteredAR, OnEnteredAR);
            EventManager.StartListening(Events.LeftAR, OnLeftAR);
            EventManager.StartListening(Events.RequestedReposition, OnRequestedReposition);
            EventManager.StartListening(Events.JigPlaced, OnJigPlaced);
            EventManager.StartListening(Events.StageChanged, OnStageChanged);
        }
        
        private void OnDisable()
        {
            EventManager.StopListening(Events.JigLoaded, OnJigLoaded);
            EventManager.StopListening(Events.UnloadingJig, OnUnloadingJig);
            EventManager.StopListening(Events.EnteredAR, OnEnteredAR);
            EventManager.StopListening(Events.LeftAR, OnLeftAR);
            EventManager.StopListening(Events.RequestedReposition, OnRequestedReposition);
            EventManager.StopListening(Events.JigPlaced, OnJigPlaced);
            EventManager.StopListening(Events.StageChanged, OnStageChanged);
        }
    }
}
