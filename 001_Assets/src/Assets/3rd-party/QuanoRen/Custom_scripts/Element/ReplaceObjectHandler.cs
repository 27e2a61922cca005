using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

namespace QuanoRen
{
    public class ReplaceObjectHandler
    {
        public async Task Replace(JigElement originalObject, JigElement newObject, List<StageData> stages)
        {
            if (originalObject == null || newObject == null || stages.IsNullOrEmpty())
            {
                Debug.LogError($"[{nameof(ReplaceObjectHandler)}] Param was null. Cannot perform replace.");
                return;
            }

            if (!originalObject.IsInnerParent() || !newObject.IsInnerParent())
            {
                Debug.LogWarning($"[{nameof(ReplaceObjectHandler)}] Original or new element is not an inner parent. Cannot perform replace.");
                return;
            }

            var originalElements = originalObject.GetComponentsInChildren<JigElement>(true).ToList();
            var newElements = newObject.GetComponentsInChildren<JigElement>(true).ToList();

            if (originalElements.IsNullOrEmpty() || newElements.IsNullOrEmpty())
            {
                Debug.LogError($"[{nameof(ReplaceObjectHandler)}] Could not find any elements to replace. Cannot perform replace.");
                return;
            }

            var hasErrors = false;
            foreach (var newElement in newElements)
            {
                if (newElement == null)
                {
                    Debug.LogError($"[{nameof(ReplaceObjectHandler)}] Found null element in newElements list. Cannot perform replace.");
                    continue;
                }

                var candidateMatches = originalElements.FirstOrDefault(e => e.SimpleName == newElement.SimpleName);
                if (candidateMatches == null)
                {
                    // Most likely just a missing component for a new mesh
                    continue;
                }

                if (candidateMatches != null)
                {
                    if (candidateMatches.JigMesh?.Pivot != null && newElement != null && newElement.JigMesh != null)
                    {
                        if (newElement.JigMesh != null && newElement.JigMesh.Pivot != null)
                        {
                            // Reset the pivot of the new object to avoid double-adjusting
                            if (newElement.JigMesh.Pivot.Position != Vector3.zero || !QuaternionExtensions.IsNoneOrIdentity(newElement.JigMesh.Pivot.Rotation))
                            {
                                newElement.ModifyPivot(-newElement.JigMesh.Pivot.Position, TransformExtensions.Inverse(newElement.JigMesh.Pivot.Rotation));
                            }
                        }

                        // Adjust new model pivot to match the original model pivot to reduce jumpiness between swaps.
                        // Store whether the original and new models are standard or Threed
                        var originalObjectIsTrueScale = true;
                        var newObjectIsTrueScale = true;

                        // Legacy models don't have a JigModel, so we assume they are Threed
                        if (originalObject != null)
                        {
                            originalObjectIsTrueScale = originalObject.GetJigModel()?.IsTrueScale ?? true;
                        }

                        if (newObject != null)
                        {
                            newObjectIsTrueScale = newObject.GetJigModel()?.IsTrueScale ?? true;
                        }

                        // Calculate the new pivot position based on the model types
                        var newPivotPosition = candidateMatches.JigMesh.Pivot.Position;
                        if (originalObjectIsTrueScale && !newObjectIsTrueScale)
                        {
                            // Scale down the pivot position by the legacy global scale to adjust for the difference in object size
                            newPivotPosition /= GlobalSettings.LegacyGlobalScale;
                        }
                        else if (!originalObjectIsTrueScale && newObjectIsTrueScale)
                        {
                            // Scale up the pivot position to match the original model's scale
                            newPivotPosition *= GlobalSettings.LegacyGlobalScale;
                        }

                        newElement.ModifyPivot(newPivotPosition, candidateMatches.JigMesh.Pivot.Rotation);
                    }

                    foreach (var stage in stages)
                    {
                        if (!stage.Elements.TryGetValue(newElement.gameObject, out var newElementData))
                        {
                            hasErrors = true;
                        }
                        else if (stage.Elements.TryGetValue(candidateMatches.gameObject, out var originalElementData))
                        {
                            ReplaceElementStageData(newElements, newElementData, newElement, originalElementData, candidateMatches, stage);
                        }
                        else
                        {
                            newElementData.Hidden = true;
                        }
                    }
                }
            }

            if (hasErrors)
            {
                Debug.LogError("An element wasn't present on a stage when it should have been. Some data might not have been copied over.");
            }

            foreach (var originalElement in originalElements)
            {
                // Any data critical to ElementManager has been copied over, so we just need to clean up what's left
                ElementManager.Instance.RemoveElements(originalElement.gameObject, false);
            }

            // Some parenting data relies on the replacing element's state rather than StageData so we send a signal here to update it
            DataManager.Instance.ResolveParentObjects();

            // Refresh the stage to show the new elements
            StageManager.Instance.LoadStage(StageManager.Instance.CurrentStage);

            GameManager.Instance.StopReplacing();

            // Wait at least one frame so everything has settled
            await Awaitable.NextFrameAsync();
        }

        /// <summary>
        /// Replaces element stage data related to a JigObject and its children.
        /// </summary>
        /// <param name="allNewElements">Used for children to sync parent ids</param>
        private void ReplaceElementStageData(List<JigElement> allNewElements, ElementStageData targetData, JigElement targetElement, ElementStageData sourceData, JigElement sourceElement, StageData stage)
        {
            if (sourceData == null)
            {
                Debug.LogError("Old element data was null. Cannot copy data.");
                return;
            }

            CopyStageDataFromSourceToTarget(sourceData, targetData, sourceElement, targetElement, allNewElements, stage);
        }

        /// <summary>
        /// Replaces target stage data with source stage data by reference. Some data is preserved in the target so the element blends into the
        /// scene nicely (prevents popping in and out).
        /// </summary>
        /// <param name="allNewElements">Used for sync'ing parent stage data</param>
        /// <param name="sourceData">StageData containing data to copy</param>
        /// <param name="targetData">StageData containing data to overwrite data copied from <paramref name="sourceData"/></param>
        /// <param name="sourceElement">Element in the old hierarchy</param>
        /// <param name="targetElement">Element in the new hierarchy</param>
        private void CopyStageDataFromSourceToTarget(ElementStageData sourceData, ElementStageData targetData, JigElement sourceElement, JigElement targetElement, List<JigElement> allNewElements, StageData stage)
        {
            if (targetData == null)
            {
                Debug.LogError("Cannot copy to null element");
                return;
            }

            if (sourceData == null)
            {
                Debug.LogError("Cannot copy from null source element data");
                return;
            }

            var data = sourceData.Clone();

            // Store whether the original and new models are standard or Threed
            var originalObjectIsTrueScale = true;
            var newObjectIsTrueScale = true;

            // Legacy models don't have a JigModel, so we assume they are Threed
            if (sourceElement != null)
            {
                originalObjectIsTrueScale = sourceElement.GetJigModel()?.IsTrueScale ?? true;
            }

            if (targetElement != null)
            {
                newObjectIsTrueScale = targetElement.GetJigModel()?.IsTrueScale ?? true;
            }

            // Scale handling
            if (originalObjectIsTrueScale && !newObjectIsTrueScale)
            {
                data.Scale *= GlobalSettings.LegacyGlobalScale;
            }
            else if (!originalObjectIsTrueScale && newObjectIsTrueScale)
            {
                data.Scale /= GlobalSettings.LegacyGlobalScale;
            }
        
            data.ParentModelUID = targetData.ParentModelUID;
            data.ParentName = targetData.ParentName;
            data.ObjectName = targetData.ObjectName;
            data.ParentObject = targetData.ParentObject;
            data.Position = targetData.Position;
            data.Rotation = targetData.Rotation;

            var stageIndex = StageManager.Instance.GetStageIndexFromUID(stage.UID);

            if (stage.Elements.ContainsKey(targetElement.gameObject))
            {
                StageManager.Instance.Stages[stageIndex].Elements[targetElement.gameObject] = data;
            }
            else
            {
                Debug.LogError($"Could not find matching stage data for {targetElement.name} in stage {stageIndex}");
            }

            if (allNewElements != null)
            {
                ReplaceParentingData(sourceData, StageManager.Instance.Stages[stageIndex].Elements[targetElement.gameObject], allNewElements);
            }
            else
            {
                Debug.LogError("Cannot replace parenting data without allNewElements");
            }

            if (targetElement != null && stage.Elements.TryGetValue(targetElement.gameObject, out var newElementData))
            {
                // Replace world position and rotation with that of the previous element so they blend seamlessly.
                newElementData.Position = sourceData.Position;
                newElementData.Rotation = sourceData.Rotation;
            }
            else
            {
                Debug.LogError("Tried to assign Position and Rotation of the element " + targetElement.name + ", but not present on stage " + stage.UID);
            }
        }

        /// <summary>
        /// If the parent is "ObjectParent", the new element keeps it as its parent name.
        /// For a regular element, find the parent from the old element and make the new element have its counterpart as a parent.
        /// </summary>
        /// <param name="allNewElements">List of the new elements from the new model. Used to find parent from old element</param>
        private void ReplaceParentingData(ElementStageData sourceData, ElementStageData targetData, List<JigElement> allNewElements)
        {
            if (sourceData.ParentObject == null)
            {
                // Do nothing if the parent object was null, this indicates the original object was a top-level (meaningless) element.
                return;
            }

            if (sourceData.ParentObject.name == "ObjectParent")
            {
                targetData.ParentName = sourceData.ParentObject.name;
                return;
            }

            var jigElement = sourceData.ParentObject.JigElement();
            if (jigElement == null)
            {
                Debug.LogError("Parent object was found " + sourceData.ParentObject.name + " in " + sourceData.ObjectName + ", but it did not have a JigElement component.");
                return;
            }

            var parentSimpleName = jigElement.SimpleName;
            var newParentElement = allNewElements.FirstOrDefault(e => e.SimpleName == parentSimpleName);

            if (newParentElement != null)
            {
                targetData.ParentName = newParentElement.name;
                targetData.ParentModelUID = newParentElement.ModelUID;
                return;
            }
        }
    }
}
