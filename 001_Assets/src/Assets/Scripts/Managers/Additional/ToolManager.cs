/*
 * Copies an element's current transform or appearance property into the saved data of several
 * stages, so one edited value is replicated across them. SpreadProperty expands the element list,
 * defaulting to the current selection, and calls UpdateProperty for every element and stage pair.
 * For color it then rebuilds model texture lists, and it always logs an analytics event.
 * UpdateProperty writes either to the stage's own transform, when the element is the scene root,
 * or to that stage's entry for the element.
 */
using System.Collections.Generic;
using QuanoRen.Analytics;
using QuanoRen.JigElements;
using QuanoRen.Patterns;
using UnityEngine;
using UnityEngine.Rendering;

namespace QuanoRen {
  public class ToolManager : JigSingleton<ToolManager> {
    public void SpreadProperty(ElementProperty property, List<StageData> targetStages, List<GameObject> elements = null) {
      // If elements is null, then use the selected elements
      if (elements == null) {
        elements = SelectionManager.Instance.SelectedElements;
      }

      var getFinalList = new List<GameObject>();
      for (int i = 0; i < elements.Count; i++) {
        // For inner parents and any property other than transform or Hidden, all descendant
        // JigElements are added. Index 0 is skipped because it is the parent's own component when
        // it has one.
        if (elements[i].IsInnerParent() && property != ElementProperty.Position
            && property != ElementProperty.Rotation && property != ElementProperty.Scale
            && property != ElementProperty.Hidden) {
          var subElements = elements[i].GetComponentsInChildren<JigElement>();
          for (int j = 1; j < subElements.Length; j++) {
            getFinalList.Add(subElements[j].gameObject);
          }

          // Color, Spin and TextBox also keep the parent itself, while Label keeps only the
          // descendants. For example, a parent with two child elements yields two entries for
          // Label and three for Color.
          if (property != ElementProperty.Color && property != ElementProperty.Spin
              && property != ElementProperty.TextBox) {
            continue;
          }
        }

        getFinalList.Add(elements[i]);
      }

      // Every element is written to every target stage. An empty stage list changes nothing but
      // still logs analytics.
      foreach (var item in getFinalList) {
        foreach (var stage in targetStages) {
          UpdateProperty(stage, item, property);
        }
      }

      // Update Color in JigModelData to make sure new Model will be rendered with the replicated color values
      if (property == ElementProperty.Color) {
        // This loops over the original list, not the expanded one, so only top-level elements with
        // a RenderedElement are rebuilt.
        foreach (var element in elements) {
          if (!element.TryGetComponent<RenderedElement>(out var renderedElement)) continue;
          DataManager.JigModelData.RebuildModelsTextureLists(renderedElement.JigModel);
        }
      }

      JigAnalytics.LogPropertyReplicated(property.ToString());
    }

    /// <summary>
    /// A null stage or element is ignored without error.
    /// </summary>
    private void UpdateProperty(StageData stageData, GameObject element, ElementProperty property) {
      if (stageData == null) {
        return;
      }

      if (element == null) {
        return;
      }

      // Is the element the stage?
      if (element.TryGetComponent<SceneRootElement>(out _)) {
        switch (property) {
          case ElementProperty.Position:
            stageData.StagePosition = element.transform.localPosition;
            break;
          case ElementProperty.Rotation:
            stageData.StageRotation = element.transform.localRotation;
            break;
          case ElementProperty.Scale:
            stageData.StageScale = element.transform.localScale;
            break;
        }

        return;
      }

      // Is the element already included in the stage?
      if (!stageData.Elements.TryGetValue(element, out var stageElement) || stageElement == null) {
        return;
      }
      
      switch (property) {
        case ElementProperty.Position:
          stageElement.Position = element.transform.localPosition;
          break;
        case ElementProperty.Rotation:
          stageElement.Rotation = element.transform.localRotation;
          break;
        case ElementProperty.Scale:
          stageElement.Scale = element.transform.localScale;
          break;
        case ElementProperty.Color:
          // Color is skipped for inner parents, whose descendants were added to the list
          // separately.
          if (element.IsInnerParent()) break;
          if (element.TryGetComponent<RenderedElement>(out var renderedElement)) {
            stageElement.UpdateMaterialData(renderedElement);
          }

          break;
        case ElementProperty.Label:
          if (element.TryGetComponent<JigElement>(out var jigElement)) {
            stageElement.Label = jigElement.CurrentStageDescription;
            stageElement.LabelOnForThisStage = jigElement.IsDescriptionAlwaysOn;
          }

          break;
        case ElementProperty.Spin:
          if (element.TryGetComponent<JigElement>(out var jigElementSpin)) {
            stageElement.AutoSpinOnThisStage = jigElementSpin.IsSpinning;
            stageElement.AutoSpinAxis = jigElementSpin.SpinAxis;
            stageElement.AutoSpinSpeed = jigElementSpin.SpinSpeed;
          }

          break;
        case ElementProperty.TextBox:
          // The text component may sit on the element or a descendant; the first one found is
          // used.
          var textElement = element.GetComponentInChildren<TextElement>();
          if (textElement != null) {
            stageElement.TextBoxData = textElement.GetSavedDataForCurrentStage();
          }

          break;
        case ElementProperty.Hidden:
          if (element.TryGetComponent<JigElement>(out var jigElementVisibility)) {
            stageElement.Hidden = jigElementVisibility.IsHiddenSelf;
          }

          break;
      }
    }

    public enum ElementProperty {
      Position,
      Rotation,
      Scale,
      Color,
      Label,
      Spin,
      TextBox,
      Hidden
    }
  }
}
