/*
 * Turns model data from local files, library entries and saved jigs into scene element
 * hierarchies, and also builds text box elements. MakeNewJigModel creates a JigModel and maps its
 * bare file name to its UID. The ImportModel coroutines pick an importer by format (Draco, GLB or
 * OBJ text), place the result under a hidden InnerParent cube below the shared scene root, and
 * turn each node into a JigElement with a registered JigMesh. A local async function then sets the
 * pivot, adds the elements to stages, and handles the multi-step popup, replacing, selection, the
 * camera and history. All of this works on the GameManager, DataManager, StageManager and
 * ElementManager singletons, so each import changes global scene state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using cakeslice;
using QuanoRen;
using QuanoRen.Analytics;
using QuanoRen.Core.ServerResponse.MemeMetaResponse;
using QuanoRen.Draco;
using QuanoRen.JigElements;
using QuanoRen.JigWorkshop;
using QuanoRen.JigWorkshop.GLB;
using QuanoRen.Library;
using QuanoRen.UI;
using QuanoRen.UIToolkit;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Loads models and text boxes into the scene; it keeps a file-name-to-UID lookup and the last
/// multi-step import choice across calls.
/// </summary>
public class ModelLoader : JigBase
{
    /// <summary>
    /// Resources path of the canvas prefab placed under each text box panel; CreateTextBox and
    /// ImportTextBox stop early when it fails to load.
    /// </summary>
    private const string CANVAS_PREFAB_PATH = "TextBoxes/TextBoxCanvas";
    /// <summary>
    /// Scale given to the instantiated canvas so its UI units shrink into the panel's space: at
    /// 0.01, 100 canvas units span one local unit of the panel.
    /// </summary>
    private static readonly Vector3 CANVAS_LOCAL_SCALE = new Vector3(0.01f, 0.01f, 1f);
    /// <summary>
    /// Material ID given to each TextElement that SetupChildElement adds for a text box panel.
    /// </summary>
    private const int DEFAULT_TEXTBOX_MATERIAL_ID = 20;

    private const float V1_CANVAS_LOCAL_Z = -0.501f;

    [SerializeField]
    private bool _allowModelUpload;

    [Header("Materials")]
    public Material elementMaterial;
    public Material CentrelockObjectMaterial;
    public Material ParentingLineMaterial;

    /// <summary>
    /// Maps a file name without its directory to the UID of the latest JigModel made for it; a
    /// later MakeNewJigModel call with the same name replaces the entry.
    /// </summary>
    private Dictionary<string, string> _loadedModels = new Dictionary<string, string>();

    /// <summary>
    /// Index of the option last picked in the multi-step import dropdown; -1 means nothing has been
    /// picked yet, so the popup keeps its own default selection.
    /// </summary>
    private int _selectedImportOption = -1;
    public int SelectedImportOption
    {
        get => _selectedImportOption;
        set => _selectedImportOption = value;
    }

    /// <summary>
    /// Turns on depth writes through the _ZWrite shader property; the change is made on the shared
    /// material asset, so every renderer using elementMaterial is affected.
    /// </summary>
    private void Start()
    {
        // Set the Z-Write var to 1 (ON)
        elementMaterial.SetInt("_ZWrite", 1);
    }

    /// <summary>
    /// Gets the JIG internal model UID from a model file name (if that file has been loaded)
    /// </summary>
    public string GetModelUIDFromFileName(string fileName)
    {
        // Null or empty input returns null before Path.GetFileName runs.
        if (fileName.IsNullOrEmpty())
            return null;

        // Drops the directory so the lookup matches keys stored by MakeNewJigModel:
        // "models/chair.obj" and "chair.obj" both look up "chair.obj".
        fileName = Path.GetFileName(fileName);

        return _loadedModels.ContainsKey(fileName) ? _loadedModels[fileName] : null;
    }

    /// <summary>
    /// Unlike MakeNewJigModel, this also copies the entry's texture UIDs and adds the model to the
    /// DataManager model list, so the caller does not add it again.
    /// </summary>
    public JigModel MakeNewJigModelFromLibraryEntry(LibraryEntry<LibraryModel> entry, params string[] internalTags)
    {
        var jigModel = GameManager.ModelLoader.MakeNewJigModel(entry.Item.FileName, entry.Item.ItemUrl, entry.DisplayName, entry, internalTags);

        // Texture UIDs are appended in entry order without checking for duplicates.
        foreach (var texture in entry.Item.Textures)
            jigModel.Textures.Add(texture.UID);

        JigSingleton<DataManager>.Instance.JigData.JigModelData.Models.Add(jigModel);

        return jigModel;
    }

    /// <summary>
    /// Creates a JigModel object with a specified name to be loaded. Optionally, it can also take a url to load the model from.
    /// </summary>
    /// <param name="fullFileName">The name with which to register this model.</param>
    /// <param name="modelUrl">The Url location of the model to be loaded. If null it will load a local file.</param>
    /// <param name="modelName">The optional parameter for model name that will be used to display in UI.</param>
    /// <param name="libraryEntry">The library entry the model comes from.</param>
    /// <param name="internalTags">Things you can ask about the model but don't show to user.</param>
    public JigModel MakeNewJigModel(string fullFileName, string modelUrl = null, string modelName = null, LibraryEntry<LibraryModel> libraryEntry = null, params string[] internalTags)
    {
        // Only the file name part is registered and stored on the model; a directory in
        // fullFileName is dropped.
        var modelFileName = Path.GetFileName(fullFileName);
        var jigModel = new JigModel(modelFileName, modelUrl, modelName);
        // Library metadata (hash, size, true-scale flag and both IDs) is copied only when an entry
        // is given; local models keep the defaults set by JigModel.
        if (libraryEntry != null)
        {
            jigModel.Md5 = libraryEntry.Item.md5;
            jigModel.OriginalFileSizeInBytes = libraryEntry.Item.OriginalFileSizeInBytes;
            jigModel.IsTrueScale = libraryEntry.Item.IsTrueScale;
            jigModel.LibraryEntryId = libraryEntry.Id;
            jigModel.LibraryItemId = libraryEntry.Item.Id;
        }

        // Tags are added at most once each: passing "a", "a" adds one tag, and a tag the model
        // already has is skipped.
        if (internalTags != null && internalTags.Length > 0)
        {
            foreach (var internalTag in internalTags)
            {
                if (!jigModel.InternalTags.Contains(internalTag))
                    jigModel.InternalTags.Add(internalTag);
            }
        }

        // Update the loaded models reference
        if (!_loadedModels.ContainsKey(modelFileName))
        {
            _loadedModels.Add(modelFileName, jigModel.UID);
        }
        else
        {
            // Making a second model for the same file name replaces the mapping, so
            // GetModelUIDFromFileName returns the newest model's UID.
            _loadedModels[modelFileName] = jigModel.UID;
        }

        return jigModel;
    }

    /// <summary>
    /// Each path is imported on its own, with no callback; a missing file shows an alert for that
    /// file and the loop goes on to the next path.
    /// </summary>
    public void ImportLocalModels(List<string> paths, ModelUploadOptimizationOptions optimizationOptions = null)
    {
        if (paths.IsNullOrEmpty())
            return;

        foreach (var path in paths)
        {
            ImportLocalModel(filePath: path, optimizationOptions: optimizationOptions);
        }
    }

    public void ImportLocalModel(string filePath, byte[] modelData = null, Action<bool> callback = null, ModelUploadOptimizationOptions optimizationOptions = null, params string[] internalTags)
    {
        if (filePath.IsNullOrEmpty())
            return;

        // The converted name is the one registered and sent to the server, while the unchanged
        // filePath is still used for the disk check and read.
        var fileName = filePath.ToLowerCaseExtension();

        // The model store is hidden before any data is read, on every path past the empty-path
        // check.
        JigSingleton<UIController>.Instance.SetModelStoreVisible(false);

        // The model is created, flagged as local and added to the DataManager list before the data
        // source is checked.
        JigModel model = MakeNewJigModel(fileName, internalTags: internalTags);

        model.IsLocalFile = true;

        // Add it to the meta data
        JigSingleton<DataManager>.Instance.JigData.JigModelData.Models.Add(model);

        // Bytes passed by the caller win; the file is read from disk only when modelData is null
        // and the file exists; with neither, the user sees an alert and the callback gets false.
        if (modelData == null && File.Exists(filePath))
        {
            JigSingleton<ServerManager>.Instance.ProcessLocalModelForJig(File.ReadAllBytes(filePath), fileName, callback, optimizationOptions);
        }
        else if (modelData != null)
        {
            JigSingleton<ServerManager>.Instance.ProcessLocalModelForJig(modelData, fileName, callback, optimizationOptions);
        }
        else
        {
            AlertManager.ShowNativeAlert("Oops...", $"Your file could not be found: {Path.GetFileName(filePath)}\n");
            callback?.Invoke(false);
        }
    }

    /// <summary>
    /// When the server is in DownloadOnly mode, the model is marked done and success is reported
    /// without building anything in the scene. A text box with no bytes is rebuilt from the prefab.
    /// Otherwise the bytes, if any, go through the format import. On every path the callback gets
    /// true, including when Bytes is null and nothing is built.
    /// </summary>
    public IEnumerator ImportModel(JigModel model, bool clear = false, bool importForAllStages = false, LibraryModel libraryModel = null, Action<bool> callback = null)
    {
        if (JigSingleton<ServerManager>.Instance.DownloadOnly)
        {
            model.DoneImporting = true;
            callback?.Invoke(true);
            yield break;
        }

        // DoneImporting stays false while this coroutine runs, so code polling the flag waits for
        // the scene objects to exist.
        model.DoneImporting = false;

        // Handle the TextBox model type separately -- no GLB needed
        if (model.IsTextBox() && model.Bytes == null)
        {
            yield return StartCoroutine(ImportTextBox(model));
            // The Contains check stops a second entry when the model was already added to the
            // list, for example by ImportLocalModel or MakeNewJigModelFromLibraryEntry.
            if (!JigSingleton<DataManager>.Instance.JigData.JigModelData.Models.Contains(model))
                JigSingleton<DataManager>.Instance.JigData.JigModelData.Models.Add(model);
            model.DoneImporting = true;
            callback?.Invoke(true);
            yield break;
        }

        // The flip setting comes from the model itself, not from the caller.
        if (model.Bytes != null)
            yield return StartCoroutine(ImportModel(clear, model.IsFlipped, model, libraryModel));

        if (!JigSingleton<DataManager>.Instance.JigData.JigModelData.Models.Contains(model))
            JigSingleton<DataManager>.Instance.JigData.JigModelData.Models.Add(model);

        model.DoneImporting = true;
        // The raw bytes are released after import, so running this again with the same model skips
        // the geometry step.
        model.Bytes = null;
        callback?.Invoke(true);
        yield return null;
    }

    /// <summary>
    /// Decodes Draco data into one inactive root with a child per mesh. When no faces are decoded,
    /// the root is destroyed and onComplete is never called, so the caller's importedObject stays
    /// null and it shows its own alert.
    /// </summary>
    private IEnumerator ImportDracoModel(JigModel jigModel, Action<GameObject> onComplete)
    {
        // Setup import object
        var importedObject = new GameObject();
        // Kept inactive so nothing renders until ImportModel activates it after a successful
        // decode.
        importedObject.SetActive(false);

        // Decode draco meshes
        List<Mesh> meshes = new List<Mesh>();
        List<string> materials = new List<string>();
        var numFaces = 0;

        // Decode the draco mesh coroutine to geometry and materials
        var dracoMeshLoader = new DracoMeshLoader();
        // If the decode callback never fires, numFaces stays 0 and the error branch below runs.
        yield return dracoMeshLoader.DecodeMeshCoroutine(jigModel, (m, mats, faces) =>
        {
            meshes = m;
            materials = mats;
            numFaces = faces;
        });

        if (numFaces <= 0)
        {
            JLogger.LogError(JigErrorType.JigLoading, "Error reading .meme file");
            Destroy(importedObject);
            yield break;
        }

        // Reverse so that the group is drawn in the right order
        if (meshes.Any(m => m.name.Contains("__untitled__jig__meme")))
            meshes.Reverse();

        // Add a GameObject for each imported group
        for (var i = 0; i < meshes.Count; ++i)
        {
            var child = new GameObject();
            child.transform.SetParent(importedObject.transform);

            // Add mesh renderer and clone material as to not edit the actual imported mat
            child.AddComponent<MeshRenderer>().material.color = JigSingleton<MaterialManager>.Instance.DefaultImportMaterial.color;
            child.AddComponent<MeshFilter>().sharedMesh = meshes[i];
            // Children named "__untitled__jig__meme" get their saved sub-mesh name in
            // SetupChildElement, by index.
            child.name = meshes[i].name;
        }

        // Pass back to outer caller
        onComplete?.Invoke(importedObject);
    }

    /// <summary>
    /// Loads GLB bytes through GLBModelLoaderUtils. On failure it logs the error and still passes
    /// the result on, which may be null, so the caller can show its UserFacingError. On success it
    /// stores the triangle count on the model.
    /// </summary>
    private IEnumerator ImportGLBModel(JigModel jigModel, Action<GLBImportResult> onComplete)
    {
        GLBImportResult result = null;

        yield return GLBModelLoaderUtils.LoadGLB(jigModel.Bytes, r => result = r);

        // A null result and a result with Success false are handled the same way.
        if (result == null || !result.Success)
        {
            Debug.LogError($"[GLB Import] Failed to load GLB: {result?.Error ?? "Unknown error"}");
            onComplete?.Invoke(result);
            yield break;
        }

        jigModel.TriangleCount = result.TriangleCount;

        onComplete?.Invoke(result);
    }

    /// <summary>
    /// Applies GLB nesting to stage data: each element whose parent is another element, not the
    /// inner parent, gets that parent recorded on every stage and is registered as its child.
    /// Elements sitting directly under the inner parent, the inner parent itself and elements
    /// without a parent are filtered out.
    /// </summary>
    private void UpdateStageParenting(List<JigElement> elements, GameObject innerParent)
    {
        if (elements.IsNullOrEmpty() || innerParent == null)
            return;

        var validElements = elements.Where(e =>
            e != null &&
            e.gameObject != innerParent &&
            e.transform.parent != null &&
            e.transform.parent.gameObject != innerParent
        ).ToList();

        foreach (var element in validElements)
        {
            // A parent without a JigElement, such as a plain transform node, leaves the child's
            // stage data unchanged.
            var parentElement = element.transform.parent.gameObject.GetComponent<JigElement>();

            if (parentElement == null)
                continue;

            // Update stage data for this element and its parent across all stages
            foreach (var stage in JigSingleton<StageManager>.Instance.Stages)
            {
                // Stages that hold no data for this element are skipped.
                if (stage.Elements.TryGetValue(element.gameObject, out var elementStageData))
                {
                    // Just modifying the parent name here is a bit jank. Should probably be handled by the StageManager.
                    elementStageData.ParentObject = parentElement.gameObject;
                    elementStageData.ParentName = parentElement.name;
                }
            }

            // Add child to its parent element
            parentElement.AddChild(element.gameObject);
        }
    }

    /// <summary>
    /// Moves the inner parent to the barycentre of its children and moves the children back by the
    /// same offset so they keep their place. For example, with an unrotated inner parent at the
    /// origin and one child at (2,0,0), the barycentre is (2,0,0): the child is first moved to
    /// (0,0,0), then carried back to (2,0,0) when the parent moves. The parent's rotation comes
    /// from the averaged child rotations when there is exactly one child, and is identity
    /// otherwise.
    /// </summary>
    private void MoveInnerParentToObjectOrigin(JigElement innerParent)
    {
        List<JigElement> innerParentChildren = innerParent.gameObject.GetComponentsInChildrenOnly<JigElement>(false, true);
        // A null list is only logged; execution continues.
        if (innerParentChildren is null)
        {
            Debug.LogError("Tried to position single object model but no child element was found.");
        }
        Vector3 childrenBaryCenter = JigSingleton<ElementManager>.Instance.GetChildrenBaryCenter(innerParent.gameObject, false);
        Quaternion innerParentRotation =  innerParentChildren.Count == 1
            ? Utility.GetAverageRotation(innerParentChildren.Select(e => e.transform.rotation).ToArray())
            : Quaternion.identity;

        Quaternion inverseInnerParentRotation = innerParentRotation.Inverse();

        foreach (var child in innerParentChildren)
        {
            var localChild = (Component)child;
            // Children are moved before the parent, because the parent's move then carries them by
            // the same offset.
            localChild.transform.position -= childrenBaryCenter;
            localChild.transform.rotation *= inverseInnerParentRotation;
        }

        innerParent.transform.position += childrenBaryCenter;
        innerParent.transform.rotation = innerParentRotation;

        // Creates a default Pivot when none exists, so later pivot reads find one.
        if (innerParent.JigMesh?.Pivot == null)
            innerParent.JigMesh.Pivot = new Pivot();
    }

    /// <summary>
    /// Runs only for jigs that use inner parents. A single-object model moves its inner parent to
    /// the object's own origin. Otherwise the pivot is set to the children's barycentre on first
    /// initialisation and to the saved pivot position in all other cases. Both are applied only
    /// when the inner parent is a RenderedElement.
    /// </summary>
    private void SetInnerParentPivot(GameObject innerParent)
    {
        // Moving on from the old jig format where there were no inner parents, set the pivot
        // of the inner parent based on the childrens position options.
        if (DataManager.JigMetaData.IsOldJigNoInnerParents == false)
        {
            var innerParentElement = innerParent.JigElement();
            if (innerParentElement == null) return;

            // If there is only one child, move the inner parent to the position and rotation of the child.
            if (innerParentElement.IsSingleObjectModel())
            {
                MoveInnerParentToObjectOrigin(innerParentElement);
                return;
            }

            // First initialisation means the jig format is below 9.5 or no pivot is saved: a 9.4
            // jig always recomputes the barycentre, even when a pivot is stored.
            var isFirstInit = JigSingleton<DataManager>.Instance.JigData.FormatVersion < 9.5 || innerParentElement.JigMesh?.Pivot == null;
            var pivotPosition = JigSingleton<ElementManager>.Instance.GetChildrenBaryCenter(innerParent, false);
            var baryCenter = isFirstInit ? pivotPosition : innerParentElement.JigMesh.Pivot.Position;
            // The saved pivot rotation is used when there is one, including on first
            // initialisation; otherwise the rotation is identity.
            var pivotRot = innerParentElement.JigMesh?.Pivot?.Rotation ?? Quaternion.identity;
            if (innerParentElement is RenderedElement renderedElement)
            {
                var root = renderedElement;
                root.ModifyPivot(baryCenter, pivotRot, isFirstInit);
            }
        }
    }

    /// <summary>
    /// This loads an imported obj and converts it into a compatible game mesh.
    /// </summary>
    /// <param name="clear">If true, it will clear the elements currently in the scene</param>
    public IEnumerator ImportModel(bool clear = false, bool flip = false, JigModel jigModel = null, LibraryModel libraryModel = null)
    {
        // Only the element list is emptied; no GameObjects are destroyed in this method.
        if (clear)
            JigSingleton<ElementManager>.Instance.JigElements.Clear();

        GameObject importedObject = null;
        // This is the default alert text; the GLB branch replaces it with the importer's
        // UserFacingError, which may be null.
        var importError = "This 3D model was invalid\n";

        // Create a jigElement from a draco file
        if (jigModel.Format == ModelFileFormat.Draco)
        {
            yield return StartCoroutine(ImportDracoModel(jigModel, result => importedObject = result));
        }

        else if (jigModel.Format == ModelFileFormat.GLB)
        {
            yield return StartCoroutine(ImportGLBModel(jigModel, result =>
            {
                importedObject = result?.ImportedObject;
                importError = result?.UserFacingError;
            }));
        }

        else
        {
            Debug.Log("Loading .OBJ: " + jigModel.FullFileName);
            // Pass the bytes to the obj loader as a string of chars
            yield return StartCoroutine(ObjImporter.ImportInBackground(Encoding.UTF8.GetString(jigModel.Bytes), null, null, result => importedObject = result, false, false, flip));
        }

        // A failure in any importer leaves importedObject null; both loading indicators are
        // stopped, the alert is shown, and the scene is left unchanged.
        if (importedObject == null)
        {
            JLogger.LogError(JigErrorType.JigLoading, $"Couldn't load {jigModel.Format} model. ImportedObject is null. Model: {jigModel?.Uri}");
            LoadingIndicatorCanvasController.StopLoadingIndicator("LoadModelIndicator");
            LoadingIndicatorCanvasController.StopLoadingIndicator("LibraryModelDownloadIndicator");
            AlertManager.ShowNativeAlert("Oops...", importError);
            yield break;
        }

        importedObject.SetActive(true);

        // On the first import, the loaded object itself becomes the scene root "ObjectParent"
        // tagged ObjectDIY, which is why it is not destroyed at the end of this method.
        if (JigSingleton<GameManager>.Instance.RootParent == null)
        {
            importedObject.transform.SetParent(transform);
            importedObject.tag = "ObjectDIY";
            importedObject.name = "ObjectParent";
            var jigElement = importedObject.AddComponent<SceneRootElement>();
            jigElement.UID = Guid.NewGuid().ToString();
            jigElement.SimpleName = "Scene Root";
            JigSingleton<GameManager>.Instance.RootParent = importedObject;
        }

        var children = new List<Transform>();
        var newElements = new List<JigElement>();
        GameObject innerParent = null;

        // GLB keeps its node hierarchy: the top-level nodes move under the inner parent, then
        // every transform in that subtree, including the inner parent, is turned into an element
        // in place.
        if (jigModel.Format == ModelFileFormat.GLB)
        {
            // The inner parent is placed under RootParent; when importedObject has just become the
            // root, the inner parent is one of its children, hence the skip below.
            innerParent = CreateInnerParent();

            // GLTF meshes are a series of children with meshfilter and such, so we have to get that into the right format.
            // Reparent so we can operate in the correct heirarchy
            var importedRoot = importedObject.transform;
            // The child list is copied first, because re-parenting during the loop would shift the
            // child indices.
            var rootChildren = new List<Transform>();
            for (int i = 0; i < importedRoot.childCount; ++i)
                rootChildren.Add(importedRoot.GetChild(i));

            foreach (var child in rootChildren)
            {
                if (child == innerParent.transform)
                    continue;

                child.SetParent(innerParent.transform);
            }

            // Do this after initial reparenting
            if (importedObject.TryGetComponent<GltfImportHandle>(out var glbImportHandle))
            {
                // The import handle is moved onto the inner parent, and the old component is
                // removed, so it stays with the model after importedObject is destroyed below.
                innerParent.AddComponent<GltfImportHandle>().SetImport(glbImportHandle.ReleaseImport());
                Destroy(glbImportHandle);
            }

            // GetComponentsInChildren includes the inner parent itself and inactive nodes.
            children.AddRange(innerParent.GetComponentsInChildren<Transform>(true));

            foreach (var child in children)
                SetupChildElementInPlace(innerParent, child, newElements, jigModel);
        }

        else
        {
            // Other formats are flat. The list holds the loaded children, then the inner parent,
            // then the empty objects, and each one's position is its subObjectIndex: with three
            // meshes, indices 0–2 are the meshes, 3 is the inner parent, and 4 onward are the
            // empties.
            for (var i = 0; i < importedObject.transform.childCount; ++i)
                children.Add(importedObject.transform.GetChild(i));

            // Create an inner parent that holds all the models.
            // If it's a single model import (like from draco) then this encompasses everything about the model in one object.
            innerParent = CreateInnerParent();
            children.Add(innerParent.transform);
            children.AddRange(CreateAllEmptyObjects(jigModel, libraryModel));

            var subObjectIndex = 0;
            foreach (var child in children)
            {
                SetupChildElement(innerParent, child, newElements, jigModel, subObjectIndex, libraryModel);
                subObjectIndex++;
            }
        }

        // New elements are added to the scene-wide list before finishing, so GetProposedName and
        // later steps see them.
        JigSingleton<ElementManager>.Instance.JigElements.AddRange(newElements);

        var handlePostModelLoad = jigModel != null;

        if (handlePostModelLoad)
        {
            // Library models and local files go through the async finishing step; any other model
            // only raises ModelLoaded and stops its indicator, with no stage placement here.
            if (libraryModel != null || jigModel.IsLocalFile)
            {
                var shouldFixScale = false;

                if (jigModel.IsLocalFile)
                {
                    // Ask user if they want to fix the obj scaling
                    if (Path.GetExtension(jigModel.FullFileName) == ".obj" && DataManager.JigMetaData.FormatVersionAtCreation < 9.2f)
                    {
                        var popup = JigSingleton<UIManager>.Instance.PopupMedia;
                        popup.Configure(
                            title: "Your object's size",
                            description: "We have changed the way we import files, and this object might not fit\nwell into your Jig.\n\nWould you like us to make the object fit?",
                            type: PopupType.Info,
                            dismissable: false,
                            checkboxLabel: "Don't show this again",
                            showCheckbox: true
                        );
                        // The choice is stored in a captured local; finishing waits until the
                        // popup's OnHide fires.
                        shouldFixScale = false;
                        popup.Show(
                            PopupButton.Secondary("Keep size", () =>
                            {
                                shouldFixScale = false;
                                popup.Hide(false);
                            }),
                            PopupButton.Primary("Make it fit", () =>
                            {
                                shouldFixScale = true;
                                popup.Hide(false);
                            })
                        );
                        // The handler removes itself on its first call and the flag blocks a
                        // second run, so finishing happens once per popup. The coroutine does not
                        // wait here and goes on to the cleanup below while the popup is open.
                        var finished = false;
                        Action onHide = null;
                        onHide = () =>
                        {
                            popup.OnHide -= onHide;
                            if (finished)
                            {
                                return;
                            }
                            finished = true;
                            FinishModelImportWhenIdleAsync(shouldFixScale).Forget();
                        };
                        popup.OnHide += onHide;
                    }
                    else
                    {
                        // All other local files finish here, and the coroutine waits for the task;
                        // an exception from it is logged, not thrown again.
                        var finishTask = FinishModelImportWhenIdleAsync();
                        yield return new WaitUntil(() => finishTask.IsCompleted);
                        if (finishTask.Exception != null)
                        {
                            Debug.LogError(finishTask.Exception);
                        }
                    }
                }
                else
                {
                    // Library models run Apply first; its callback then picks the analytics path
                    // by the open library tab: public library with category data, public library
                    // without it (no analytics), or tenant.
                    libraryModel.Apply(jigModel, () =>
                    {
                        var modelStorePanel = JigSingleton<UIController>.Instance.MainCanvasController.ModelStorePanelController;
                        if (modelStorePanel.CurrentLibrary == ModelStorePanelController.LibraryTypes.PublicLibrary)
                        {
                            if (modelStorePanel.PublicLibraryCategoryList != null && modelStorePanel.PublicLibraryCategoryList.Categories != null)
                            {

                                var categoryId = modelStorePanel.GetCurrentCategoryIndex(ModelStorePanelController.LibraryTypes.PublicLibrary);
                                var categoryName = modelStorePanel.PublicLibraryCategoryList.Categories.FirstOrDefault(c => c.CategoryId == categoryId)?.DisplayName;
                                FinishModelPublicLibraryImportAsync(categoryId, categoryName, triggerAnalyticLog: true).Forget();
                            }
                            else
                            {
                                Debug.LogError("Tried to log store model import options, but the category list or categories are null.");
                                FinishModelPublicLibraryImportAsync(triggerAnalyticLog: false).Forget();
                            }
                        }
                        else
                            FinishModelTenantImportAsync().Forget();
                    });
                }
            }
            else
            {
                EventManager.TriggerEvent(Events.ModelLoaded, jigModel.ModelName);
                LoadingIndicatorCanvasController.StopLoadingIndicator("LoadModelIndicator");
            }
        }

        // Removes the file-name lookup entry once the import is done, when its key equals
        // FullFileName.
        if (jigModel != null && _loadedModels.ContainsKey(jigModel.FullFileName))
            _loadedModels.Remove(jigModel.FullFileName);

        // The temporary loader root is destroyed unless it became the scene root; by now its
        // children have been moved under the inner parent, so they survive.
        if (!importedObject.CompareTag("ObjectDIY"))
            Destroy(importedObject);

        // These local functions capture innerParent, newElements and children, so they still work
        // when called from the popup after the coroutine has ended.
        async Task FinishModelImportWhenIdleAsync(bool fixInnerParentScale = false)
        {
            // This indicator is stopped inside FinishImportingModelAsync once the MemeMeta step is
            // over.
            LoadingIndicatorCanvasController.StartLoadingIndicator("MemeMetaModelLoaderIndicator", "Finalizing object...", 0.35f);
            SetInnerParentPivot(innerParent);

            // The scale fix scales the inner parent around the world origin by its current local
            // scale times LegacyGlobalScale.
            if (fixInnerParentScale)
                innerParent.transform.ScaleAround(Vector3.zero, innerParent.transform.localScale * GlobalSettings.LegacyGlobalScale, false);

            // The analytics callback receives the text of the step option the user chose.
            var importTask = FinishImportingModelAsync(jigModel, newElements, importToWhichSteps =>
            {
                JigAnalytics.LogImportedOwnModelOnSteps(jigModel.FullFileName, Path.GetExtension(jigModel.FullFileName), importToWhichSteps);
            }, children, innerParent);
            await importTask;
        }

        async Task FinishModelPublicLibraryImportAsync(int categoryId = -1, string categoryName = "", bool triggerAnalyticLog = false)
        {
            // The public library path logs the category ID and name only when both were found;
            // otherwise no analytics are logged.
            if (triggerAnalyticLog)
                await FinishImportingModelAsync(jigModel, newElements, importToWhichSteps => JigAnalytics.LogImportedLibraryModelOnSteps(jigModel.LibraryEntryId, jigModel.ModelName, categoryId, categoryName, importToWhichSteps), children, innerParent);
            else
                await FinishImportingModelAsync(jigModel, newElements, null, children, innerParent);
        }

        async Task FinishModelTenantImportAsync()
        {
            var importTask = FinishImportingModelAsync(jigModel, newElements, importToWhichSteps => JigAnalytics.LogImportedTenantModelOnSteps(jigModel.FullFileName, Path.GetExtension(jigModel.FullFileName), importToWhichSteps), children, innerParent);
            await importTask;
        }
    }

    /// <summary>
    /// Creates an EmptyElement for each empty object named in the first source that is present: the
    /// MemeMeta mesh list, then the library SubObjects, then the model's saved sub-meshes looked up
    /// in DataManager. Only one source is ever used. The new objects are not parented here;
    /// SetupChildElement does that.
    /// </summary>
    private List<Transform> CreateAllEmptyObjects(JigModel jigModel, LibraryModel libraryModel)
    {
        List<Transform> newEmptyObjects = new List<Transform>();
        // If it's a meme file with custom panels, wire them up as Empty Objects.
        if (jigModel.MemeMetaToApplyOnImport != null)
        {
            // Any null in this chain yields a null sequence, and AddEmptyObjects then adds
            // nothing.
            var emptyObjectNames = jigModel.MemeMetaToApplyOnImport.Asset3DData?.Meshes?
                .Where(mesh => mesh != null && mesh.Type == MemeMetaResponse.Asset3DData.MeshData.MeshType.EMPTY.ToString())
                .Select(mesh => mesh.GetUnityName());

            AddEmptyObjects(emptyObjectNames);
        }
        // If it's a model library item using the new meshData format instead of .meme files, there's a dictionary of sub models which can include empty objects.
        // These need to be reserialized as jigMeshes and added to the meshes and submeshes lists in the jigModel format. 
        else if (libraryModel != null && libraryModel.SubObjects != null && libraryModel.SubObjects.Count > 0)
        {
            // Get empty Objects
            var emptyObjectNames = libraryModel.SubObjects
                .Where(subObject => subObject.Value != null && subObject.Value.Type == JigElementType.Empty)
                .Select(subObject => subObject.Key.NamePart());

            AddEmptyObjects(emptyObjectNames);
        }
        // If it's an old library model, there might still be empty objects preserved, so we have to search for those too. This is a metadata format.
        // This still pulls the serizlized files from the model library for correct linking when saving, rather than just using the stripped down metadata from the metadata format.
        else
        {
            var emptyObjectNames = jigModel.SubMeshes?
                .Where(subMesh => subMesh != null)
                .Select(subMesh => DataManager.JigModelData.Mesh(subMesh.UID))
                .Where(mesh => mesh != null && mesh.Type == JigElementType.Empty)
                .Select(mesh => mesh.Name.NamePart());

            AddEmptyObjects(emptyObjectNames);
        }

        void AddEmptyObjects(IEnumerable<string> names)
        {
            // Skip if no empty objects and parse data is null
            if (names == null)
                return;

            foreach (var name in names)
            {
                EmptyElement newEmptyElement = CreateEmptyObject(name);
                newEmptyObjects.Add(newEmptyElement.transform);
            }
        }
        return newEmptyObjects;
    }

    /// <summary>
    /// Places the loaded elements into the jig. It handles replace mode, stage registration, GLB
    /// parenting and MemeMeta, then either the multi-step popup or the replace, then selection and
    /// camera fit, then history. When importedElements is empty, the middle part is skipped, but
    /// history is still updated and ModelLoaded is still raised.
    /// </summary>
    private async Task FinishImportingModelAsync(
        JigModel model,
        List<JigElement> importedElements,
        Action<string> callback,
        List<Transform> children,
        GameObject innerParent)
    {
        JigElement originalElementToReplace = null;

        // Get a reference to the element being replaced if in replace mode
        if(JigSingleton<GameManager>.Instance.IsReplacing)
        {
            // Validate that an element is selected before accessing it
            if (JigSingleton<SelectionManager>.Instance.SelectedElement != null)
            {
                originalElementToReplace = JigSingleton<SelectionManager>.Instance.SelectedElement.JigElement();
            }
            else
            {
                // End replace mode to prevent silent failure later
                Debug.LogError("originalElementToReplace is null. This shouldn't happen. Replace will not complete and will instead justimport the model.");
                JigSingleton<GameManager>.Instance.StopReplacing();
            }
        }

        if (importedElements.Count > 0)
        {
            // The Move tool is activated, the selection is cleared and set to model mode, and the
            // elements are added to the current stage before any parenting or MemeMeta work.
            JigSingleton<GameManager>.Instance.CurrentTool = "Move";
            JigSingleton<SelectionManager>.Instance.UnselectAll(true);
            JigSingleton<SelectionManager>.Instance.ChangeSelectionType(SelectionManager.SelectionType.Model, true);
            JigSingleton<StageManager>.Instance.AddModel(importedElements);

            // Short circuit movo. It's a pretty annoying -- it sets the transform to (0,0,0) a couple times and then places the object
            // in the last saved position. This lets all importers use the saved position.
            if (model?.Format == ModelFileFormat.GLB)
            {
                JigSingleton<DataManager>.Instance.JigPerformance.DisableMovo();
            }

            // Failures in GLB parenting or MemeMeta are logged and swallowed, so selection,
            // history and the indicators still run.
            try
            {
                // Setup the model parenting
                if (model?.Format == ModelFileFormat.GLB)
                {
                    UpdateStageParenting(importedElements, innerParent);
                }

                // Setup the MemeMeta asynchronously (for example: custom empty objects)
                if (model?.MemeMetaToApplyOnImport != null)
                {
                    // MemeMeta is applied to the transform list, and the format flag tells it
                    // whether the list is a GLB hierarchy; the current stage is then saved with
                    // the result.
                    await model.LoadMemeMetaData(children, model.Format == ModelFileFormat.GLB);

                    // Save meme meta data to the Jig
                    JigSingleton<StageManager>.Instance.SaveCurrentStage();
                }
            }
            catch (Exception e)
            {
                Debug.LogError($"[ModelLoader] Failed to apply MemeMeta/GLB hierarchy {e}");
            }

            LoadingIndicatorCanvasController.StopLoadingIndicator("MemeMetaModelLoaderIndicator");

            // With more than one stage and no replace in progress, the popup is shown and this
            // method goes on without waiting. Colour and scale are spread across the stages only
            // after the user clicks Import.
            if (JigSingleton<StageManager>.Instance.StageCount > 1 && !JigSingleton<GameManager>.Instance.IsReplacing)
            {
                
                ShowImportOnMultipleStepsPopup(x =>
                {
                    var elementGos = importedElements.Select(b => b.gameObject).ToList();

                    // so that newly imported element match with the selected colors
                    JigSingleton<ToolManager>.Instance.SpreadProperty(ToolManager.ElementProperty.Color, JigSingleton<StageManager>.Instance.Stages, elementGos);

                    JigSingleton<ToolManager>.Instance.SpreadProperty(ToolManager.ElementProperty.Scale, JigSingleton<StageManager>.Instance.Stages, elementGos);
                    callback?.Invoke(x);;
                }, importedElements);
            }
            else
            {
                // Outside of replacing, a single-stage import needs nothing more here.
                if (JigSingleton<GameManager>.Instance.IsReplacing)
                {
                    // If we are in pending replace mode, we need to transition to the replacing state before we call ReplaceObjectHandler.replace
                    // This is the only way to make sure it's setup properly for when the replace method actually sets up the data.
                    if (JigSingleton<GameManager>.Instance.ReplaceMode == GameManager.ReplaceState.Pending)
                        JigSingleton<GameManager>.Instance.ConfirmReplacing();
                    
                    // Choose step options that will trigger replace all
                    ReplaceModelOnAllSteps(callback, importedElements);

                    // Replace model
                    var importedInnerParent = innerParent != null ? innerParent.JigElement() : null;
                    // Replacing needs the JigElement on the inner parent; without it, replace mode
                    // ends and the method returns before selection and history.
                    if (importedInnerParent != null)
                    {
                        await JigSingleton<GameManager>.Instance.ReplaceObjectHandler.Replace(originalElementToReplace, importedInnerParent, JigSingleton<StageManager>.Instance.Stages);
                    }
                    else
                    {
                        // Without an inner parent element the replace can't go on, error and discontinue
                        Debug.LogError("InnerParent is null. This shouldn't happen. Replace will not complete");
                        JigSingleton<GameManager>.Instance.StopReplacing();
                        return;
                    }


                    // To match colors correctly, we need to use the updated ReplacedElement object, because it will
                    // have updated the references to the ElementStageData after replacing and making the new replaced object discrete
                    // and linked to this Jig
                    var elementGos = importedElements.Select(x=> x.gameObject).ToList();
                    // Only colour is spread after a replace; scale is not spread in this path.
                    JigSingleton<ToolManager>.Instance.SpreadProperty(ToolManager.ElementProperty.Color, JigSingleton<StageManager>.Instance.Stages, elementGos);
                }
                // If it's not a multi-step import or a replace, we don't need to show the popup
            }

            // First() is safe here because this block runs only when importedElements is not
            // empty.
            JigSingleton<SelectionManager>.Instance.SelectInnerParentForElement(importedElements.First().gameObject);

            if (!JigSingleton<UIController>.Instance.TutoController.IsTutorial)
            {
                JigSingleton<GameManager>.Instance.FitModelToCamera(
                    JigSingleton<GameManager>.Instance.CameraOrbit,
                    new List<GameObject> { innerParent },
                    false,
                    false);
            }
        }

        // When the scene has more than two elements, history is cleared before a new entry is
        // recorded; with two or fewer, earlier history is kept.
        if (JigSingleton<ElementManager>.Instance.JigElements.Count > 2)
        {
            JigSingleton<HistoryManager>.Instance.ClearHistory();
        }

        JigSingleton<HistoryManager>.Instance.UpdateHistory(true);

        LoadingIndicatorCanvasController.StopLoadingIndicator("LibraryModelDownloadIndicator");
        // model is dereferenced here without a null check, so callers must pass one.
        EventManager.TriggerEvent(Events.ModelLoaded, model.ModelName);
    }

    /// <summary>
    /// Builds the step dropdown: each option maps to a replicate-panel handler, and "Only this
    /// step" has none. The Import button runs the handler for the current option and then passes
    /// the option's text to the callback. Replicate mode is set to Import after the popup is shown.
    /// </summary>
    private void ShowImportOnMultipleStepsPopup(Action<string> callback, List<JigElement> importedElements)
    {

        var popup = JigSingleton<UIManager>.Instance.PopupMedia;
        popup.Configure(
            title: "Import object to selected steps",
            description: "Which steps would you like to import this object to?",
            type: PopupType.Info,
            dismissable: false,
            checkboxLabel: "Don't show this again",
            showCheckbox: true
        );
        var replicatePanelController = JigSingleton<UIController>.Instance.MainCanvasController.ToolBarController.ReplicatePanelController;
        var options = new List<PopupDropdownOption>
        {
            new PopupDropdownOption("All steps", replicatePanelController.OnAllButtonClicked),
            new PopupDropdownOption("All following steps", replicatePanelController.OnAllAfterButtonClicked),
            new PopupDropdownOption("All previous steps", replicatePanelController.OnAllBeforeButtonClicked),
            new PopupDropdownOption("Only this step", null),
            new PopupDropdownOption("The next step", replicatePanelController.OnOneAfterButtonClicked),
            new PopupDropdownOption("The previous step", replicatePanelController.OnOneBeforeButtonClicked),
        };

        popup.CreateDropdown(options, optionIndex =>
        {
            // Every dropdown change is stored, so the choice carries over to later imports for as
            // long as this ModelLoader exists.
            _selectedImportOption = optionIndex;
        });

        popup.Show(
            PopupButton.Primary("Import", () =>
            {
                popup.CurrentDropdownCallback?.Invoke();
                callback?.Invoke(popup.CurrentDropdownOptionText);
            })
        );

        // For example, picking "All following steps" (index 1) once makes it the preselected
        // option the next time.
        if (_selectedImportOption != -1)
            popup.SelectDropdownOption(_selectedImportOption);

        replicatePanelController.SetMode(FlowerMode.Import);
    }

    /// <summary>
    /// Replace always applies to all steps; the callback gets the same "All steps" text the popup
    /// would send, so analytics stay the same.
    /// </summary>
    private void ReplaceModelOnAllSteps(Action<string> callback, List<JigElement> importedElements)
    {
        var replicatePanelController = JigSingleton<UIController>.Instance.MainCanvasController.ToolBarController.ReplicatePanelController;

        // Set up to import model to all steps
        replicatePanelController.SetMode(FlowerMode.Import);
        callback?.Invoke("All steps");
        replicatePanelController.OnAllButtonClicked();
    }

    /// <summary>
    /// The inner parent is a cube primitive, so it has a MeshRenderer and BoxCollider, both turned
    /// off. RootParent must already exist; ImportModel and EnsureRootParent create it.
    /// </summary>
    private GameObject CreateInnerParent()
    {
        var innerParent = GameObject.CreatePrimitive(PrimitiveType.Cube);
        innerParent.name = "InnerParent";
        innerParent.tag = "InnerParent";
        innerParent.transform.SetParent(JigSingleton<GameManager>.Instance.RootParent.transform);

        // Hide it
        innerParent.GetComponent<MeshRenderer>().enabled = false;

        // Remove collider from parent because we don't want to obstruct the real model
        innerParent.GetComponent<BoxCollider>().enabled = false;

        return innerParent;
    }

    /// <summary>
    /// Creates the same root as the first-import branch of ImportModel, but as an empty GameObject,
    /// for paths that load no model file.
    /// </summary>
    private void EnsureRootParent()
    {
        if (JigSingleton<GameManager>.Instance.RootParent != null) return;

        var rootGo = new GameObject("ObjectParent");
        rootGo.transform.SetParent(transform);
        rootGo.tag = "ObjectDIY";
        var rootElement = rootGo.AddComponent<SceneRootElement>();
        rootElement.UID = Guid.NewGuid().ToString();
        rootElement.SimpleName = "Scene Root";
        JigSingleton<GameManager>.Instance.RootParent = rootGo;
    }

    /// <summary>
    /// Builds a panel tagged "element" with a MeshFilter that has no mesh assigned here, and a
    /// renderer with the default import material. The canvas prefab is placed at the panel's local
    /// origin at canvas scale. Callers check that the prefab loads before calling this.
    /// </summary>
    private GameObject CreateTextBoxPanelGO(string name = "Panel")
    {
        var panelPrefab = Resources.Load<GameObject>(CANVAS_PREFAB_PATH);
        var panelGO = new GameObject(name) { tag = "element" };

        panelGO.AddComponent<MeshFilter>();
        panelGO.AddComponent<MeshRenderer>().material = JigSingleton<MaterialManager>.Instance.DefaultImportMaterial;

        var canvasGO = UnityEngine.Object.Instantiate(panelPrefab, panelGO.transform);
        canvasGO.transform.SetLocalPositionAndRotation(Vector3.zero, Quaternion.identity);
        canvasGO.transform.localScale = CANVAS_LOCAL_SCALE;

        return panelGO;
    }

    /// <summary>
    /// Sets the default panel colour on the renderer, writes _Color into each stage's material data
    /// (creating it when missing), and sets default text data on every stage. Stages that have no
    /// entry for the panel are skipped, so this must run after the panel is added to StageManager.
    /// </summary>
    private void ApplyTextBoxCreationDefaults(GameObject panelGO)
    {
        if (panelGO.TryGetComponent<MeshRenderer>(out var panelRenderer))
            panelRenderer.material.color = TextBoxData.DEFAULT_PANEL_COLOR;

        foreach (var stage in JigSingleton<StageManager>.Instance.Stages)
        {
            if (stage != null && stage.Elements.TryGetValue(panelGO, out var elementStageData))
            {
                elementStageData.Material ??= new StageMaterialData();
                elementStageData.Material.SetProperty(
                    "_Color",
                    UnityEngine.Rendering.ShaderPropertyType.Color,
                    TextBoxData.DEFAULT_PANEL_COLOR);
            }
        }

        if (panelGO.TryGetComponent<TextElement>(out var textElement))
            textElement.SetDataOnAllStages(TextBoxData.Default);
    }

    /// <summary>
    /// Shared construction path for a new text box model: creates panel + canvas + inner parent,
    /// registers all child elements with the jigModel, and initialises the TextElement component.
    /// </summary>
    /// <param name="jigModel">The JigModel that owns the new text box elements.</param>
    /// <param name="panelName">Name of the panel GameObject.</param>
    /// <param name="addToStageManager">When true this method calls StageManager.AddModel
    /// for the new elements.</param>
    /// <returns>A tuple of (panelGO, innerParent) so the caller can apply additional setup.</returns>
    private (GameObject panelGO, GameObject innerParent) BuildTextBox(JigModel jigModel, string panelName, bool addToStageManager)
    {
        EnsureRootParent();

        var panelGO = CreateTextBoxPanelGO(panelName);
        var innerParent = CreateInnerParent();

        // Panel first, inner parent second: they become subObjectIndex 0 and 1, and that index
        // sets their order in the model's SubMeshes.
        var textBoxGameObjects = new List<Transform> { panelGO.transform, innerParent.transform };
        var newElements = new List<JigElement>();
        var subObjectIndex = 0;

        foreach (var child in textBoxGameObjects)
        {
            SetupChildElement(innerParent, child, newElements, jigModel, subObjectIndex, null);
            subObjectIndex++;
        }

        // Wire up the TMP input field to the TextElement component on the panel
        var inputField = panelGO.GetComponentInChildren<TMP_InputField>();
        if (panelGO.TryGetComponent<TextElement>(out var textElement))
        {
            textElement.Init(inputField);
        }
        else
        {
            Debug.LogError("BuildTextBox: panel is missing TextElement component");
        }

        JigSingleton<ElementManager>.Instance.JigElements.AddRange(newElements);

        // Saved text boxes that StageManager.LoadStage will place pass false here, so the elements
        // are not added twice.
        if (addToStageManager)
            JigSingleton<StageManager>.Instance.AddModel(newElements);

        EventManager.TriggerEvent(Events.ModelLoaded, jigModel.ModelName);

        return (panelGO, innerParent);
    }

    /// <summary>
    /// Creates a new text box from scratch. It registers a new tagged JigModel with a fresh UID,
    /// builds the box, applies default panel data, and selects and frames it like an import.
    /// History is cleared each time.
    /// </summary>
    public void CreateTextBox(Action<bool> callback = null)
    {
        var panelPrefab = Resources.Load<GameObject>(CANVAS_PREFAB_PATH);
        if (panelPrefab == null)
        {
            Debug.LogError("TextBoxCanvas prefab not found in Resources/TextBoxes/TextBoxCanvas");
            callback?.Invoke(false);
            return;
        }

        var jigModel = new JigModel("TextBox", null, "Text Box") { UID = Guid.NewGuid().ToString() };
        jigModel.InternalTags.Add("modelLibraryTextBox");
        JigSingleton<DataManager>.Instance.JigData.JigModelData.Models.Add(jigModel);

        var (panelGO, innerParent) = BuildTextBox(jigModel, "Panel", addToStageManager: true);

        ApplyTextBoxCreationDefaults(panelGO);

        // Raises the inner parent by half the panel mesh height: with a mesh of height 2,
        // extents.y is 1 and the inner parent sits at y = 1. This is skipped when the panel has no
        // mesh.
        if (panelGO.TryGetComponent<MeshFilter>(out var panelMeshFilter) && panelMeshFilter.sharedMesh != null)
        {
            var panelHalfHeight = panelMeshFilter.sharedMesh.bounds.extents.y;
            innerParent.transform.localPosition = new Vector3(0, panelHalfHeight, 0);
        }

        JigSingleton<GameManager>.Instance.CurrentTool = "Move";
        JigSingleton<SelectionManager>.Instance.UnselectAll(true);
        JigSingleton<SelectionManager>.Instance.ChangeSelectionType(SelectionManager.SelectionType.Model, true);
        JigSingleton<SelectionManager>.Instance.SelectInnerParentForElement(panelGO);

        if (!JigSingleton<UIController>.Instance.TutoController.IsTutorial)
        {
            JigSingleton<GameManager>.Instance.FitModelToCamera(
                JigSingleton<GameManager>.Instance.CameraOrbit,
                new List<GameObject> { innerParent },
                false,
                false);
        }

        // With several stages, the step popup is shown with an empty callback, so no analytics are
        // logged for text boxes.
        if (JigSingleton<StageManager>.Instance.StageCount > 1)
        {
            if (panelGO.TryGetComponent<TextElement>(out var importedTextElement) &&
                innerParent.TryGetComponent<JigElement>(out var importedInnerParent))
            {
                var importedElements = new List<JigElement> { importedTextElement, importedInnerParent };
                ShowImportOnMultipleStepsPopup(_ => { }, importedElements);
            }
        }

        JigSingleton<HistoryManager>.Instance.ClearHistory();
        JigSingleton<HistoryManager>.Instance.UpdateHistory(true);

        callback?.Invoke(true);
    }

    /// <summary>
    /// Rebuilds a saved text box. Its sub-mesh list decides the panel name and whether StageManager
    /// or this method places the elements.
    /// </summary>
    private IEnumerator ImportTextBox(JigModel jigModel)
    {
        var panelPrefab = Resources.Load<GameObject>(CANVAS_PREFAB_PATH);
        if (panelPrefab == null)
        {
            Debug.LogError("TextBoxCanvas prefab not found in Resources/TextBoxes/TextBoxCanvas");
            yield break;
        }

        // Determine panel name from saved meme data
        // If subMeshes exist (the structured format), don't add to StageManager -- StageManager.LoadStage
        // will handle placement. For backward compat (empty subMeshes), add to StageManager immediately.
        GuidToMeshNameMap panelNameMap = null;
        GuidToMeshNameMap innerParentNameMap = null;
        // A sub-mesh whose name contains "InnerParent" is taken as the inner parent (the last
        // match wins); the first other entry names the panel, and later ones are ignored.
        foreach (var subMesh in jigModel.SubMeshes)
        {
            if (subMesh.Name.Contains("InnerParent"))
                innerParentNameMap = subMesh;
            else if (panelNameMap == null)
                panelNameMap = subMesh;
        }
        // Staged loading needs both entries. With an empty list, the panel is named "Panel" and
        // added to StageManager right away; with only a panel entry, it keeps its saved name but
        // is still added right away.
        bool usesStagedLoad = panelNameMap != null && innerParentNameMap != null;
        string panelName = panelNameMap != null ? panelNameMap.Name : "Panel";

        BuildTextBox(jigModel, panelName, addToStageManager: !usesStagedLoad);

        yield return null;
    }

    /// <summary>
    /// The new object is tagged "element" but left unparented; SetupChildElement later moves it
    /// under the inner parent.
    /// </summary>
    private EmptyElement CreateEmptyObject(string meshName)
    {
        EmptyElement emptyElement = new GameObject(meshName).AddComponent<EmptyElement>();

        emptyElement.name = meshName;
        emptyElement.tag = "element";
        return emptyElement;
    }

    /// <summary>
    /// The outline starts disabled and is only added to rendered parts, never to the inner parent
    /// or empty objects.
    /// </summary>
    private void AddOutlineComponent(GameObject go)
    {
        go.AddComponent<Outline>().enabled = false;
    }

    /// <summary>
    /// The inner parent keeps its "InnerParent" tag and gets no collider; empty objects get the tag
    /// but no collider; rendered parts get both. Adding to newElements last lets GetProposedName
    /// see this element's name for the nodes that follow.
    /// </summary>
    private void FinalizeChildElement(JigElement jigElement, GameObject innerParent, bool isEmptyObject, List<JigElement> newElements)
    {
        if (jigElement.gameObject != innerParent)
        {
            jigElement.gameObject.tag = "element";
            if (!isEmptyObject)
                jigElement.gameObject.AddComponent<MeshCollider>();
        }
        newElements.Add(jigElement);
    }

    /// <summary>
    /// With no saved mapping, a new JigMesh is made from the element and added to both the
    /// DataManager mesh list and the model's SubMeshes. With a saved mapping, the mesh is fetched
    /// by uid, an Unknown type is filled in, and the material is applied again. The result is null
    /// when the saved mesh is missing from DataManager.
    /// </summary>
    private JigMesh RegisterOrGetJigMesh(JigElement jigElement, JigModel jigModel, GuidToMeshNameMap existingMeshInModel, string uid, bool isEmptyObject, int defaultMaterialId)
    {
        // The UID and name come from the element's current name, which callers have already
        // prefixed with the uid.
        var guidAndName = jigElement.GetGuidAndName();
        JigMesh mesh;
        if (existingMeshInModel == null)
        {
            mesh = new JigMesh()
            {
                Name = jigElement.gameObject.name,
                DisplayName = "",
                UID = guidAndName.UID,
                Type = jigElement.ElementType,
            };
            // Empty objects get no material ID and no material assignment.
            if (!isEmptyObject)
            {
                mesh.MaterialId = defaultMaterialId;
                AssignMaterial(jigElement.gameObject, mesh);
            }

            JigSingleton<DataManager>.Instance.JigData.JigModelData.Meshes.Add(mesh);
            jigModel.SubMeshes.Add(guidAndName);
        }
        else
        {
            mesh = JigSingleton<DataManager>.Instance.JigData.JigModelData.Mesh(uid);
            if (mesh is { Type: JigElementType.Unknown })
                mesh.Type = jigElement.ElementType;

            if (!isEmptyObject && mesh is not null)
                AssignMaterial(jigElement.gameObject, mesh);
        }

        return mesh;
    }

    /// <summary>
    /// Turns one node of a flat import into an element. The order matters: the node is renamed and
    /// prefixed with the uid before GetGuidAndName reads the name, and the mesh is registered
    /// before the origin and pivot are set from it.
    /// </summary>
    public void SetupChildElement(GameObject innerParent, Transform child, List<JigElement> newElements, JigModel jigModel, int subObjectIndex, LibraryModel libraryModel)
    {
        var isEmptyObject = child.TryGetComponent<EmptyElement>(out var emptyElement);
        JigElement jigElement;
        // Empty objects reuse their EmptyElement, text box panels get a TextElement, and
        // everything else, including the inner parent, gets a RenderedPart.
        if (emptyElement != null)
            jigElement = emptyElement;
        else if (jigModel.IsTextBox() && child.gameObject != innerParent && child.GetComponentInChildren<TMP_InputField>() != null)
        {
            // TextBoxes need a TextElement typed component so that when the save methods
            // check data as textElement via `JigElement` cast, values for TextElement are collected
            var textElement = child.gameObject.AddComponent<TextElement>();
            textElement.CurrentMaterialID = DEFAULT_TEXTBOX_MATERIAL_ID;
            jigElement = textElement;
        }
        else
            jigElement = child.gameObject.AddComponent<RenderedPart>();

        jigElement.ParentingLineMaterial = ParentingLineMaterial;

        // The inner parent is not parented to itself and has no InnerParent reference.
        if (innerParent != child.gameObject)
        {
            jigElement.InnerParent = innerParent;
            jigElement.transform.SetParent(innerParent.transform);
        }

        if (!isEmptyObject)
        {
            if (child.gameObject != innerParent)
            {
                AddOutlineComponent(child.gameObject);

                if (jigModel.Format == ModelFileFormat.Draco)
                {
                    // Draco placeholder names take the saved sub-mesh name at the same index, if
                    // the list is long enough: index 2 needs at least three entries.
                    if (child.gameObject.name.Contains("__untitled__jig__meme") && jigModel.SubMeshes.Count >= subObjectIndex + 1)
                        child.gameObject.name = jigModel.SubMeshes[subObjectIndex].Name;
                }
            }
        }

        var proposedName = GetProposedName(child.gameObject, newElements, jigModel.UID);
        child.gameObject.name = proposedName;
        var uid = "";
        GuidToMeshNameMap existingMeshInModel = null;
        // The saved mapping is found by exact name and moved to subObjectIndex so SubMeshes
        // follows the import order: an entry found at 3 for index 1 is removed and inserted at 1,
        // and the entries at 1–2 shift to 2–3.
        existingMeshInModel = jigModel.SubMeshes.FirstOrDefault(m => m.Name == proposedName);

        if (existingMeshInModel != null)
        {
            if (jigModel.SubMeshes.IndexOf(existingMeshInModel) != subObjectIndex)
            {
                jigModel.SubMeshes.RemoveAt(jigModel.SubMeshes.IndexOf(existingMeshInModel));
                jigModel.SubMeshes.Insert(subObjectIndex, existingMeshInModel);
            }
            uid = existingMeshInModel.UID;
        }
        else
        {
            uid = Guid.NewGuid().ToString();
        }

        // The uid prefix is reused for a known sub-mesh, so a reloaded element keeps its saved
        // UID.
        child.gameObject.name = $"{uid}_{child.gameObject.name}";

        var guidAndName2 = jigElement.GetGuidAndName();
        jigElement.UID = guidAndName2.UID;
        jigElement.SimpleName = guidAndName2.Name;
        jigElement.ModelUID = jigModel.UID;

        int defaultMaterialId = JigSingleton<MaterialManager>.Instance.DefaultImportMaterialId;
        var mesh = RegisterOrGetJigMesh(jigElement, jigModel, existingMeshInModel, uid, isEmptyObject, defaultMaterialId);

        // Non-library parts get their origin from SetElementOrigin, the inner parent gets a zero
        // origin, and library parts are left unchanged here.
        if (libraryModel == null && !jigElement.IsInnerParent())
        {
            SetElementOrigin(jigModel, mesh, jigElement, false);
        }
        else if (jigElement.IsInnerParent())
        {
            jigElement.JigMesh.SetOriginData(Vector3.zero, Quaternion.identity);
        }

        if (child.gameObject != innerParent)
        {
            // A saved pivot is applied to the element without being written back to the mesh data.
            if (mesh?.Pivot != null)
                jigElement.ModifyPivot(mesh.Pivot.Position, mesh.Pivot.Rotation, setData: false);
        }

        FinalizeChildElement(jigElement, innerParent, isEmptyObject, newElements);
    }

    /// <summary>
    /// Turns one GLB node into an element without re-parenting it, so the loaded hierarchy stays as
    /// it is. A node with a mesh becomes a RenderedPart; a node without one becomes an EmptyElement
    /// (reusing an existing one); the inner parent becomes a RenderedPart. Unlike
    /// SetupChildElement, sub-meshes are matched by NamePart of the saved name, never reordered,
    /// and every origin is set to identity.
    /// </summary>
    private void SetupChildElementInPlace(GameObject innerParent, Transform node, List<JigElement> newElements, JigModel jigModel)
    {
        var hasMeshFilter = node.TryGetComponent<MeshFilter>(out var meshFilter) && meshFilter.sharedMesh != null;
        var isInnerParent = node.gameObject == innerParent;
        var isEmptyObject = !hasMeshFilter && !isInnerParent;

        JigElement jigElement = isEmptyObject
            ? (node.TryGetComponent<EmptyElement>(out var emptyElement) ? emptyElement : node.gameObject.AddComponent<EmptyElement>())
            : node.gameObject.AddComponent<RenderedPart>();

        jigElement.ParentingLineMaterial = ParentingLineMaterial;

        if (!isInnerParent)
            jigElement.InnerParent = innerParent;

        if (!isEmptyObject && !isInnerParent)
            AddOutlineComponent(node.gameObject);

        var proposedName = GetProposedName(node.gameObject, newElements, jigModel.UID);
        node.gameObject.name = proposedName;

        var existingMeshInModel = jigModel.SubMeshes.FirstOrDefault(m => StringExtensions.NamePart(m.Name) == proposedName);
        // An unmatched node gets a new GUID, so it is registered as a new mesh below.
        var uid = existingMeshInModel?.UID ?? Guid.NewGuid().ToString();

        node.gameObject.name = $"{uid}_{node.gameObject.name}";

        var guidAndName = jigElement.GetGuidAndName();
        jigElement.UID = guidAndName.UID;
        jigElement.SimpleName = guidAndName.Name;
        jigElement.ModelUID = jigModel.UID;

        var defaultMaterialId = JigSingleton<MaterialManager>.Instance.DefaultImportMaterialId;
        var mesh = RegisterOrGetJigMesh(jigElement, jigModel, existingMeshInModel, uid, isEmptyObject, defaultMaterialId);

        // Identity origin so NormalizeElementToOrigin applies localPosition=0, rotation=identity.
        // NOTE: This only works for one level of nesting. GLB child containers with non-zero local pos/rot
        // would need their transforms baked upward into the parent before this normalization runs.
        if (mesh != null)
            mesh.SetOriginData(Vector3.zero, Quaternion.identity);

        if (node.gameObject != innerParent)
        {
            if (mesh?.Pivot != null)
                jigElement.ModifyPivot(mesh.Pivot.Position, mesh.Pivot.Rotation, setData: false);
        }

        FinalizeChildElement(jigElement, innerParent, isEmptyObject, newElements);
    }

    /// <summary>
    /// Appends "(n)" until the name is unique among this import's new elements and the existing
    /// elements of the same model. If "Wheel" exists, it tries "Wheel(1)", then "Wheel(2)"; the
    /// suffix is always added to the base name, so "Wheel(1)(1)" never appears.
    /// </summary>
    private string GetProposedName(GameObject currentObject, List<JigElement> newElements, string modelUID)
    {
        var proposedName = currentObject.name;
        var i = 1;

        // Must make sure that the name doesn't already exist in our scene, otherwise the logic for hiding/showing objects will have duplicated gameObjects
        while (newElements.Any(e => e.SimpleName == proposedName) || JigSingleton<ElementManager>.Instance.JigElements.Any(e => e.SimpleName == proposedName && e.ModelUID == modelUID))
        {
            proposedName = $"{currentObject.name}({i})";
            i++;
        }

        return proposedName;
    }

    /// <summary>
    /// The origin comes from MemeMeta when present; otherwise the mesh centre is recomputed for
    /// jigs below format 9.7 or meshes with no saved origin; otherwise the saved origin is kept.
    /// The result is then applied to the element.
    /// </summary>
    private void SetElementOrigin(JigModel jigModel, JigMesh jigMesh, JigElement jigElement, bool rebakeCollider)
    {
        if (jigModel.MemeMetaToApplyOnImport != null)
        {
            jigMesh.SetOriginData(jigModel.MemeMetaToApplyOnImport);
        }
        else if (JigSingleton<DataManager>.Instance.JigData.FormatVersion < 9.7f || jigMesh.Origin == null)
        {
            jigMesh.SetOriginData(jigElement.GetMeshCenter(), Quaternion.identity);
        }

        jigElement.SetOrigin(jigMesh.Origin, rebakeCollider);
    }

    /// <summary>
    /// Picks the material by the mesh's MaterialId when it is in range and uses the default import
    /// material otherwise, keeping the element's earlier colour. With 10 materials, ID 12 logs an
    /// error and ID -1 logs a warning; both fall back to the default. Nodes without a
    /// RenderedElement are left unchanged.
    /// </summary>
    private void AssignMaterial(GameObject element, JigMesh jigMesh)
    {
        if (jigMesh == null)
        {
            JLogger.LogError(JigErrorType.JigLoading, "mesh is null");
            return;
        }

        if (!element.TryGetComponent<RenderedElement>(out var renderedElement))
            return;

        // The colour is read before the material is swapped and written back at the end, so the
        // element keeps its visible colour.
        Color colorBeforeImport = renderedElement.Renderer.material.color;

        Material applicableMaterial = JigSingleton<MaterialManager>.Instance.DefaultImportMaterial;
        int materialId = JigSingleton<MaterialManager>.Instance.DefaultImportMaterialId;
        if (jigMesh.MaterialId >= JigSingleton<MaterialManager>.Instance.Materials.Count)
        {
            JLogger.LogError(JigErrorType.JigLoading, "Index out of bounds, material not found in MaterialManager, defaulting to Slim Shady");
        }
        else if (jigMesh.MaterialId >= 0 && jigMesh.MaterialId < JigSingleton<MaterialManager>.Instance.Materials.Count)
        {
            applicableMaterial = JigSingleton<MaterialManager>.Instance.Materials[jigMesh.MaterialId];
            materialId = jigMesh.MaterialId;
        }
        else
        {
            Debug.LogWarning("Material not found");
        }

        // Set material on all sub-materials (important for multi-material meshes / GLB)
        SetRendererMaterial(renderedElement.Renderer, applicableMaterial);

        // The ID actually used, which is the default on a fallback, is written to both the element
        // and the mesh data.
        renderedElement.CurrentMaterialID = materialId;
        jigMesh.SetMaterial(materialId);

        renderedElement.UpdateCurrentMaterialForOldScale();
        renderedElement.Renderer.material.color = colorBeforeImport;
    }

    /// <summary>
    /// A renderer with one slot or none gets the material directly; with several slots, each slot
    /// gets the same material and the slot count is kept, so three slots hold three references to
    /// one material.
    /// </summary>
    private static void SetRendererMaterial(Renderer renderer, Material material)
    {
        var mats = renderer.sharedMaterials;
        if (mats.Length <= 1)
        {
            renderer.sharedMaterial = material;
            return;
        }

        for (var i = 0; i < mats.Length; ++i)
            mats[i] = material;

        renderer.sharedMaterials = mats;
    }

}
