/*
 * Adds, removes and queries jig actions held per element per stage, using the action lists inside
 * StageManager's element stage data as the only storage. Public entry points fan out to one stage,
 * all stages or a range of stages, and each funnels into a private per-stage AddAction or
 * RemoveAction. That method edits the list and then, when the stage is the current one, refreshes
 * the element's action shader through RefreshActionEffects. Bulk removals route each action back
 * through RemoveAction, so the effect refresh runs after every single removal.
 */
using System.Collections.Generic;
using System.Linq;
using QuanoRen.Actions;
using QuanoRen.Analytics;
using QuanoRen.JigElements;
using QuanoRen.UI;
using UnityEngine;

namespace QuanoRen
{
	public class ActionManagerCore : MonoBehaviour
	{
		/// <summary>
		/// With allStages the same action object is added to every stage's list, not a separate
		/// copy per stage.
		/// </summary>
		public void AddAction(JigActionBase action, GameObject element, bool allStages = false)
		{
			// A null action is logged and ignored before any stage is touched.
			if (action == null)
			{
				Debug.Log("Action is null.");
				return;
			}

			if (allStages)
			{
				// This is done instead of assigning back to StagesActions so the unsaved notice triggers
				foreach (var stage in StageManager.Instance.Stages)
				{
					AddAction(action, element, stage);
				}
			}
			else
			{
				AddAction(action, element, StageManager.Instance.CurrentStage);
			}
		}

		public void AddActionToNext(JigActionBase action, GameObject element, bool allStages = false)
		{
			// The range includes the current stage and runs to the last one: with current index 2
			// of 5 stages it adds to stages 2, 3 and 4.
			for (int i = StageManager.Instance.CurrentStageIndex; i < StageManager.Instance.StageCount; i++)
			{
				AddAction(action, element, StageManager.Instance.Stages[i]);
			}
		}

		public void AddActionToPrevious(JigActionBase action, GameObject element, bool allStages = false)
		{
			// The range runs from the current stage down to the first, inclusive: with current
			// index 2 it adds to stages 2, 1 and 0.
			for (int i = StageManager.Instance.CurrentStageIndex; i >= 0; i--)
			{
				AddAction(action, element, StageManager.Instance.Stages[i]);
			}
		}

		/// <summary>
		/// Does nothing when the element has no data for the stage. A unique action replaces the
		/// first existing action of the same Type at its list position. A non-unique action is
		/// always appended, so duplicates can pile up.
		/// </summary>
		void AddAction(JigActionBase action, GameObject element, StageData stage)
		{
			var elementStageData = StageManager.Instance.GetElementDataForStage(element, stage);
			if (elementStageData != null)
			{
				if (action.IsUnique)
				{
					var existingAction = elementStageData.Actions.FirstOrDefault(a => a.Type == action.Type);
					if (existingAction != null)
					{
						var existingIndex = elementStageData.Actions.IndexOf(existingAction);
						if (existingIndex != -1)
							elementStageData.Actions[existingIndex] = action;
					}
					else
					{
						elementStageData.Actions.Add(action);
					}
				}
				else
				{
					elementStageData.Actions.Add(action);
				}

				// Only edits to the current stage refresh the shader; edits to other stages leave
				// the element's visuals as they are.
				if (stage == StageManager.Instance.CurrentStage && element.TryGetComponent(out JigElement jigElement))
				{
					RefreshActionEffects(jigElement, stage);
				}

				JigAnalytics.LogActionAddedSuccessful(
					action.GetShortType(),
					"OnClick",
					StageManager.Instance.GetStageIndexFromUID(stage.UID) + 1, // for analytics purposes, users still prefer 1 based
					element.JigElement().SimpleName);
			}
		}

		public void RemoveAction(JigActionBase action, GameObject element, bool allStages = false)
		{
			if (allStages)
			{
				foreach (var stage in StageManager.Instance.Stages)
				{
					RemoveAction(action, element, stage);
				}
			}
			else
			{
				RemoveAction(action, element, StageManager.Instance.CurrentStage);
			}
		}

		/// <summary>
		/// List.Remove drops only the first matching entry. An action that is not in the list
		/// leaves it unchanged, but the effect is still refreshed.
		/// </summary>
		void RemoveAction(JigActionBase action, GameObject element, StageData stage)
		{
			var elementStageData = StageManager.Instance.GetElementDataForStage(element, stage);
			if (elementStageData != null)
			{
				elementStageData.Actions.Remove(action);

				if (stage == StageManager.Instance.CurrentStage && element.TryGetComponent(out JigElement jigElement))
				{
					RefreshActionEffects(jigElement, stage);
				}
			}
		}
		
		/// <summary>
		/// Returns false if UI settings turn the effect off, if the element has no actions for the
		/// stage, or if its only action is a GoToJigAction while not editing. Missing settings
		/// count as enabled.
		/// </summary>
		bool ShouldShowActionEffect(JigElement element, StageData stage)
		{
			var jigData = DataManager.Instance;
			var uiSettings = jigData != null ? jigData.JigData?.JigSceneData?.UISettings : null;
			if (uiSettings != null && !uiSettings.ActionEffectEnabled)
			{
				return false;
			}

			var actions = element.GetActionsForStage(stage, true, true).Item1;
			if (actions.IsNullOrEmpty())
			{
				return false;
			}

			if (actions.Count == 1 && actions[0] is GoToJigAction && !GameManager.Instance.IsEditingJig)
			{
				return false;
			}

			return true;
		}
		
		public void RefreshActionEffects(JigElement element, StageData stage)
		{
			if (element == null)
			{
				return;
			}

			// An inner parent gets no shader itself; every nested RenderedElement that is not an
			// inner parent is refreshed instead, including inactive ones.
			if (element.IsInnerParent())
			{
				var childRenderers = element.GetComponentsInChildren<RenderedElement>(true);
				foreach (var childRenderer in childRenderers)
				{
					if (!childRenderer.IsInnerParent())
						RefreshActionEffects(childRenderer, stage);
				}
			}
			else if (element is RenderedElement renderer)
			{
				bool shouldRemoveActionShader = !ShouldShowActionEffect(element, stage);
				renderer.ToggleActionShader(!shouldRemoveActionShader);
			}
		}

		public void RefreshActionEffects()
		{
			var stage = StageManager.Instance.CurrentStage;
			// Top-level inner parents are skipped here, so their children are refreshed only if
			// they appear in this list themselves.
			foreach (JigElement e in ElementManager.Instance.JigElements)
			{
				if (e != null && !e.IsInnerParent())
					RefreshActionEffects(e, stage);
			}
		}
		
		public void RemoveActions<T>(GameObject element, bool allStages = false) where T : JigActionBase
		{
			if (allStages)
			{
				foreach (var stage in StageManager.Instance.Stages)
				{
					RemoveActions<T>(element, stage);
				}
			}
			else
			{
				RemoveActions<T>(element, StageManager.Instance.CurrentStage);
			}
		}

		void RemoveActions<T>(GameObject element, StageData stage) where T : JigActionBase
		{
			var elementStageData = StageManager.Instance.GetElementDataForStage(element, stage);
			if (elementStageData != null)
			{
				// ToList takes a snapshot because RemoveAction changes the stored list during the
				// loop; enumerating OfType lazily would fail on that modification.
				var actionsOfType = elementStageData.Actions.OfType<T>().ToList();
				for (int i = actionsOfType.Count - 1; i >= 0; i--)
				{
					RemoveAction(actionsOfType[i], element, stage);
				}
			}
		}

		public void RemoveAllActions(GameObject element, bool allStages = false)
		{
			// Children of an inner parent are cleared first, recursively, with the same allStages
			// choice.
			if (element.IsInnerParent())
			{
				var children = element.GetComponentsInChildrenOnly<JigElement>(false, true);
				foreach (var child in children)
				{
					RemoveAllActions(child.gameObject, allStages);
				}
			}

			if (allStages)
			{
				// This is done instead of assigning back to StagesActions so the unsaved notice triggers
				foreach (var stage in StageManager.Instance.Stages)
				{
					RemoveActions(element, stage);
				}
			}
			else
			{
				RemoveActions(element, StageManager.Instance.CurrentStage);
			}
		}

		void RemoveActions(GameObject element, StageData stage)
		{
			var elementStageData = StageManager.Instance.GetElementDataForStage(element, stage);
			if (elementStageData != null)
			{
				// GetActions returns the stored list itself, so the loop runs backward to keep
				// removals from shifting entries not yet visited. Clear then empties anything left
				// over.
				var actions = GetActions(element, stage);
				for (int i = actions.Count - 1; i >= 0; i--)
				{
					RemoveAction(actions[i], element, stage);
				}

				elementStageData.Actions.Clear();
			}
		}

		/// <summary>
		/// Removes every GoToStageAction whose value parses to the given stage: with stageIndex 3 a
		/// Value of "4" matches. Values that do not parse are kept. The properties panel is reset
		/// only if something was removed.
		/// </summary>
		public void RemovedUnusedActions(int stageIndex)
		{
			var removedActions = false;
			foreach (var stage in StageManager.Instance.Stages)
			{
				if (stage.Elements == null)
					continue;

				foreach (var elementActions in stage.Elements)
				{
					if (elementActions.Value.Actions == null)
						continue;

					// Backward iteration keeps a removal at i from shifting entries that are still
					// unchecked.
					for (int i = elementActions.Value.Actions.Count - 1; i >= 0; i--)
					{
						if (elementActions.Value.Actions[i] is GoToStageAction stageAction &&
						    int.TryParse(stageAction.Value, out var value) &&
						    value - 1 == stageIndex) // Our internal actions values are 0 based, but displayed values are 1 based.
						{
							AppActionManager.Instance.RemoveAction(stageAction, elementActions.Key, true);
							removedActions = true;
						}
					}
				}
			}

			if (removedActions)
			{
				UIController.Instance.MainCanvasController.WorkspaceController.PropertiesPanel.ResetActionSection();
			}
		}

		/// <summary>
		/// Returns the stored list, so a caller's edits change stage data. When no data exists it
		/// returns a fresh empty list that is not stored anywhere.
		/// </summary>
		public List<JigActionBase> GetActions(GameObject element, StageData stage)
		{
			var elementStageData = StageManager.Instance.GetElementDataForStage(element, stage);
			if (elementStageData != null)
				return elementStageData.Actions;
			return new List<JigActionBase>();
		}

		/// <summary>
		/// Returns a new filtered list, so edits to it do not reach the stored actions.
		/// </summary>
		public List<T> GetActions<T>(GameObject element, StageData stage) where T : JigActionBase
		{
			var elementStageData = StageManager.Instance.GetElementDataForStage(element, stage);
			if (elementStageData != null)
				return elementStageData.Actions.OfType<T>().ToList();
			return new List<T>();
		}
	}
}
