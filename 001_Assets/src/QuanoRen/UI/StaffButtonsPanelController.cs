/*
 * Gathers the click handlers of a staff-only tool panel. Most handlers forward to singletons for
 * panels, element visibility, camera orbit and parenting. Two do more work themselves. The label
 * button rewrites every submesh description of the selected model from its mesh name after a
 * confirmation popup. The MOVO button warns when the jig metadata says MOVO is unsupported, then
 * sets the MOVO flags, turns off explode and saves the jig. The remaining handlers import a
 * Blender JSON text file and copy the selected element's data into stages that lack it.
 */
using System;
using System.IO;
using System.Linq;
using QuanoRen.UIToolkit;
using QuanoRen.Core;
using UnityEngine;
using UnityEngine.UI;
using QuanoRen.Core.FileImport;
using QuanoRen.Core.Helpers;
using ProceduralToolkit;
using TMPro;
using QuanoRen.Extensions;

namespace QuanoRen.UI
{
    public class StaffButtonsPanelController : MonoBehaviour
    {
        [SerializeField] private GameObject _explodePanel;
        [SerializeField] private GameObject _accountManagerSettingsPanel;

        public void OnActionsButtonClicked() {
            JigSingleton<UIController>.Instance.MainCanvasController.ActionsPanelController.Show();
        }

        public void OnExplodeHackButtonClicked() {
            _explodePanel.SetActive(!_explodePanel.activeSelf);
        }

        public void OnHideSelectionButtonClicked() {
            JigSingleton<ElementManager>.Instance.HideElements(JigSingleton<SelectionManager>.Instance.SelectedJigElements);
        }

        public void OnShowAllHiddenObjectsButtonClicked() {
            JigSingleton<ElementManager>.Instance.ShowHiddenElements();
        }

        /// <summary>
        /// Acts as a toggle: if the camera is orbiting it is switched off, otherwise GameManager
        /// starts orbiting the jig.
        /// </summary>
        public void OnOrbitButtonClicked() {
            var cameraOrbit = JigSingleton<GameManager>.Instance.MainCamera.GetComponent<bl_CameraOrbit>();
            if (cameraOrbit.Orbit) {
                cameraOrbit.SetOrbitOn(false, 0);
            } else {
                JigSingleton<GameManager>.Instance.OrbitAroundJig();
            }
        }

        public void OnDeviceInspectorButtonClicked() {
            JigSingleton<UIController>.Instance.MainCanvasController.DeviceInspectorPanelController.Toggle();
        }

        public void OnLabelsButtonClicked() {
            // Does nothing without a selection, because the popup's action starts from the
            // selected element.
            if (!JigSingleton<SelectionManager>.Instance.IsSomethingSelected) return;

            JigSingleton<UIManager>.Instance.ShowPopup
            (
                title: "Blender label tricks!",
                description:
                "This will use our label conventions to replace all labels on this MODEL based on Blender mesh names. Are you sure?",
                type: PopupType.None,
                dismissable: true,
                PopupButton.Cancel("Cancel", null, true),
                PopupButton.Primary("Update labels", () => {
                    // Get JigModel
                    var rootParent = JigSingleton<SelectionManager>.Instance.SelectedElement.JigElement();
                    // Works from the model that owns the selected element. If there is none, the
                    // action ends before any labels change.
                    var jigModel = rootParent?.GetJigModel();

                    if (jigModel == null) return;


                    // Get all children
                    var childrenUIDs = jigModel.SubMeshes.Select(s => s.UID);

                    foreach (var childUID in childrenUIDs) {
                        var child = JigSingleton<ElementManager>.Instance.GetElementForUID(childUID)
                            .JigElement();

                        var meshName = child.SimpleName;

                        // An empty model name is replaced with "untitled", and this replacement is
                        // kept on the model itself.
                        if (jigModel.ModelName.IsNullOrEmpty()) {
                            jigModel.ModelName = "untitled";
                        }

                        // Underscores become spaces before sanitizing, so "Gear_Box" is passed to
                        // SanitizeLabelName as "Gear Box".
                        var modelName = jigModel.ModelName.Replace('_', ' ');

                        meshName = JigLabelUtils.SanitizeLabelName(meshName, modelName);
                        // Each submesh's description is overwritten with the sanitized mesh name.
                        // No history entry or save happens in this loop.
                        child.SetDescription(meshName);
                    }

                    // Notify user
                    JigSingleton<UIManager>.Instance.ShowPopup(title: "Done!",
                                                               description:
                                                               "All labels have been replaced. You should probably make sure it worked.",
                                                               type: PopupType.None,
                                                               dismissable: true);
                })
            );
        }

        public void OnToggleAccountSettingsPanel(bool value) {
            _accountManagerSettingsPanel.SetActive(value);
        }

        public void OnParentingButtonClicked() {
            JigSingleton<UIController>.Instance.MainCanvasController.ToolBarController.OnClickParentingButton();
        }

        public void OnUnparentButtonClicked() {
            JigSingleton<UIController>.Instance.MainCanvasController.ToolBarController
                .OnClickBreakParentButton();
        }

        public void OnUploadMovoButtonClicked()
        {
            // The confirmation popup appears only when MovoSupported is false. "Yes" and the
            // supported case both end in EnableMovo.
            if (!JigSingleton<DataManager>.Instance.JigData.JigMetaData.MovoSupported)
            {
                PopupMediaPanel panelController =  JigSingleton<UIManager>.Instance.PopupMedia;
                panelController.Configure(
                    "WARNING",
                    "This Jig was created with an app version <9.2\nand MOVO could break it, are you sure? [STAFF]", 
                    PopupType.None, 
                    false, 
                    "Don't show this again");
                panelController.Show( new []{
                        PopupButton.Secondary("No", null),
                        PopupButton.Primary("Yes", () =>
                        {
                            EnableMovo();
                        })
                    }
                );
            }
            else
            {
                EnableMovo();
            }
        }

        /// <summary>
        /// Sets MovoEnabled, disables explode in playback, saves the jig, then calls the
        /// performance panel's Show with false. It is internal static so it can be called without
        /// this panel.
        /// </summary>
        internal static void EnableMovo()
        {
            JigSingleton<DataManager>.Instance.JigData.JigMetaData.MovoEnabled = true;
            JigSingleton<DataManager>.Instance.JigData.JigSceneData.PlaybackData.AllowJigViewExplode = false;
            JigSingleton<GameManager>.Instance.SaveJig();

            JigSingleton<UIController>.Instance.MainCanvasController.PerformancePanelController.Show(false);
        }

        public void OnUploadBlenderJsonButtonClicked() {
            System.Action<FileImportResult> onResult = result =>
            {
                // Only a successful import with a non-empty path is converted. Other results are
                // ignored without any message.
                if (result.IsSuccess) {
                    if (string.IsNullOrEmpty(result.FilePath)) {
                        return;
                    }

                    var filePath = result.FilePath;
                    var extension = Path.GetExtension(filePath)?.ToLower();

                    BlenderToJig.BlenderFileConversionToJigData(filePath);
                }
                
            };
            var options = new FileImportOptions
            {
                FileTypes = new[] { FileType.TEXT, }
            };
            FileImporter.PickSingleFile(onResult, options);
        }

        public void OnUnDeleteSelectedElementButtonClicked() {
            // Copies the current stage's data for the selected element into every stage that lacks
            // it. Stages that already contain the element keep their own data.
            var selectedElement = JigSingleton<SelectionManager>.Instance.SelectedElement;
            if (selectedElement != null) {
                var stageElementData =
                    JigSingleton<StageManager>.Instance.CurrentStage.Elements[selectedElement];
                foreach (var stage in JigSingleton<StageManager>.Instance.Stages) {
                    if (!stage.Elements.ContainsKey(selectedElement)) {
                        stage.Elements.Add(selectedElement, stageElementData);
                    }
                }
            }
        }
    }
}
