/*
 * Holds editor utilities for jig scenes, acting on the selection and stage data reached through
 * the JigSingleton managers. Skeleton parenting looks elements up by a fixed table of name
 * prefixes and links each child to its parent element. Spin settings are written into the current
 * stage's per-element data. Other helpers move, lower, fade or clear elements and record the
 * camera viewpoint with a marker object. Families and _importedElements are created in Start, so
 * they are null until Start has run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DG.Tweening;
using QuanoRen.UI;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Pairs a parent object with the elements under it.
/// </summary>
public class Family
{
    public List<JigElement> Kids;
    public GameObject Dad;

    public Family(GameObject dad, List<JigElement> kids)
    {
        Dad = dad;
        // Copies the list, so later changes to the caller's list do not change Kids.
        Kids = new List<JigElement>(kids);

    }
}

/// <summary>
/// Public fields hold inspector-set values and UI state read or toggled by the methods below.
/// </summary>
public class JigHacks : JigBase
{
    public static string UploadLogPath;
    public List<Family> Families;
    public Vector3 RotationAmount;
    public float SpinSpeedX;
    public float SpinSpeedY;
    public float SpinSpeedZ;
    public Text DebugMemes;

    public bool isFaceSelecting = false;
    public bool isFaceRotating = false;
    public Vector3 rotAxis;
    public Vector3 ViewpointPosition;
    public Vector3 ViewpointRotation;
    public float ViewpointDistance;
    public Vector3 ViewpointTargetPosition;
    public GameObject ViewpointPrefab;
    public GameObject ViewpointMarker;
    public bool ClickDragEnabled;
    bool _isFocused;
    [SerializeField] private InputField rotInput;

    private GameObject _dummyLock;
    private GameObject _cameraLock;
    public List<GameObject> _importedElements;

    /// <summary>
    /// One parent link, written as element name prefixes rather than object references.
    /// </summary>
    private struct Couple
    {
        public string kid;
        public string dad;
    }

    private void Start()
    {
        Families = new List<Family>();
        _importedElements = new List<GameObject>();
    }


    /// <summary>
    /// Parents the elements of one model into a humanoid skeleton, applying the links in table
    /// order.
    /// </summary>
    public void ReadParentingHierarchy(JigModel model)
    {
        List<Couple> relations = new List<Couple>
        {

            //   child      dad
            //Torso
            new Couple {kid = "Head", dad = "Neck"},

            new Couple {kid = "Neck", dad = "Chest"},

            new Couple {kid = "Chest", dad = "ChestBall"},

            new Couple {kid = "ChestBall", dad = "Abs"},

            new Couple {kid = "Abs", dad = "AbBall"},

            new Couple {kid = "AbBall", dad = "Pelvis"},

            new Couple {kid = "Pelvis", dad = ""},


            //Legs
            //Left
            new Couple {kid = "LeftHip", dad = "Pelvis"},

            new Couple {kid = "LeftThigh", dad = "LeftHip"},

            new Couple {kid = "LeftKnee", dad = "LeftThigh"},

            new Couple {kid = "LeftShin", dad = "LeftKnee"},

            new Couple {kid = "LeftAnkle", dad = "LeftShin"},

            new Couple {kid = "LeftFoot", dad = "LeftAnkle"},

            new Couple {kid = "LeftPad", dad = "LeftFoot"},

            //Toes
            new Couple {kid = "LeftToes", dad = "LeftPad"},



            //Arms
            //Left
            //Shoulder
            new Couple {kid = "LeftShoulder", dad = "Chest"},
            new Couple {kid = "LeftArm", dad = "LeftShoulder"},

            new Couple {kid = "LeftElbow", dad = "LeftArm"},

            new Couple {kid = "LeftForearm", dad = "LeftElbow"},

            new Couple {kid = "LeftWrist", dad = "LeftForearm"},

            new Couple {kid = "LeftHand", dad = "LeftWrist"},



            //Legs
            //Right
            new Couple {kid = "RightHip", dad = "Pelvis"},

            new Couple {kid = "RightThigh", dad = "RightHip"},

            new Couple {kid = "RightKnee", dad = "RightThigh"},

            new Couple {kid = "RightShin", dad = "RightKnee"},

            new Couple {kid = "RightAnkle", dad = "RightShin"},

            new Couple {kid = "RightFoot", dad = "RightAnkle"},

            new Couple {kid = "RightPad", dad = "RightFoot"},

            //Toes
            new Couple {kid = "RightToes", dad = "RightPad"},



            //Arms
            //Right
            //Shoulder
            new Couple {kid = "RightShoulder", dad = "Chest"},
            new Couple {kid = "RightArm", dad = "RightShoulder"},

            new Couple {kid = "RightElbow", dad = "RightArm"},

            new Couple {kid = "RightForearm", dad = "RightElbow"},

            new Couple {kid = "RightWrist", dad = "RightForearm"},

            new Couple {kid = "RightHand", dad = "RightWrist"}

        };
        // Names match on the text before the first underscore, so "LeftHip_2" counts as "LeftHip".
        // Only elements whose ModelUID equals model.UID are searched, and FirstOrDefault takes the
        // first match, so any later element with the same prefix is ignored.
        foreach (var couple in relations)
        {
            var kid = JigSingleton<ElementManager>.Instance.JigElements.FirstOrDefault(e => e.ModelUID == model.UID && e.SimpleName.Split('_')[0] == couple.kid);
            var dad = JigSingleton<ElementManager>.Instance.JigElements.FirstOrDefault(e => e.ModelUID == model.UID && e.SimpleName.Split('_')[0] == couple.dad);
            // If either end of a link is absent from this model, that link is skipped and the rest
            // still apply.
            if (kid == null || dad == null) continue;
            kid.SetParentElement(dad.gameObject);
        }
    }


    /// <summary>
    /// Records spin settings on the current stage for every selected element, then starts the
    /// element spinning.
    /// </summary>
    public void AutoSpin(Vector3 axis, float speed)
    {
        foreach (var gameObject in JigSingleton<SelectionManager>.Instance.SelectedElements)
        {
            var data = JigSingleton<StageManager>.Instance.CurrentStage.Elements[gameObject];
            data.AutoSpinAxis = axis;
            data.AutoSpinSpeed = speed;

            // Speeds within 0.0001 of zero mark the stage as not spinning, e.g. 0.00005 gives
            // false and 80 gives true. StartSpinning is still called with the given speed either
            // way.
            if (Math.Abs(speed) < 0.0001)
            {
                data.AutoSpinOnThisStage = false;
            }
            else
            {
                data.AutoSpinOnThisStage = true;
            }
            gameObject.GetComponent<JigElement>().StartSpinning(axis, speed);
        }
    }

    /// <summary>
    /// Only the current stage's data for each selected element is changed; StartSpinning is not
    /// called here.
    /// </summary>
    public void CancelSpin()
    {
        foreach (var gameObject in JigSingleton<SelectionManager>.Instance.SelectedElements)
        {
            var data = JigSingleton<StageManager>.Instance.CurrentStage.Elements[gameObject];
            data.AutoSpinOnThisStage = false;
            data.AutoSpinSpeed = 0f;
        }
    }

    public float LiftAmount = 1.2f;

    /// <summary>
    /// Finds the first object tagged "ObjectDIY"; passing true makes its renderer visible.
    /// </summary>
    public void HideCentreLock(bool show)
    {
        GameObject.FindGameObjectWithTag("ObjectDIY").GetComponent<Renderer>().enabled = show;
    }

   

    /// <summary>
    /// Stores the main camera's position, rotation, orbit distance and orbit target, then shows a
    /// marker at that position.
    /// </summary>
    public void SaveCurrentViewpointForStage()
    {
        Debug.Log("Saving Viewpoint");
        ViewpointPosition = Camera.main.transform.position;
        ViewpointDistance = Camera.main.GetComponent<bl_CameraOrbit>().Distance;
        ViewpointRotation = Camera.main.transform.rotation.eulerAngles;
        ViewpointTargetPosition= Camera.main.GetComponent<bl_CameraOrbit>().Target.position;



        // The marker is created once and reused on later saves.
        if (!ViewpointMarker)
        {
            ViewpointMarker = Instantiate(ViewpointPrefab, ViewpointPosition, Quaternion.identity);
        }
        else
        {
            ViewpointMarker.transform.position = ViewpointPosition;
            ViewpointMarker.transform.eulerAngles = ViewpointRotation;
        }

        // This rotation replaces the one set in the else branch. A camera at Euler (20, 45, 0)
        // gives a marker at (110, 45, 0).
        ViewpointMarker.transform.eulerAngles = ViewpointRotation + Vector3.right * 90;
    }

    /// <summary>
    /// Flips isFaceSelecting on each call.
    /// </summary>
    public void StartRotSelecting()
    {
        if (isFaceSelecting)
        {
            isFaceSelecting = false;
            Debug.Log("FACE SELECTING STARTED");
        }
        else
        {
            isFaceSelecting = true;
            Debug.Log("FACE SELECTING STOPPED");
        }



    }
    /// <summary>
    /// Rotates only the first selected element, around rotAxis in its local space. The input is
    /// parsed with the invariant culture, so a dot is the decimal mark in every locale, and text
    /// that is not a number throws.
    /// </summary>
    public void RotateByAmount()
    {
        if (JigSingleton<SelectionManager>.Instance.SelectedElements.Count > 0)
        {


            JigSingleton<SelectionManager>.Instance.SelectedElements.First().transform.Rotate(rotAxis, float.Parse(rotInput.text, CultureInfo.InvariantCulture));
        }

    }
    /// <summary>
    /// Turns the first selected element by -89.95 degrees around rotAxis.
    /// </summary>
    public void RotMinus90()
    {
        if (JigSingleton<SelectionManager>.Instance.SelectedElements.Count > 0)
        {


            JigSingleton<SelectionManager>.Instance.SelectedElements.First().transform.Rotate(rotAxis, -89.95f);
        }
    }
    /// <summary>
    /// Flips isFaceRotating on each call.
    /// </summary>
    public void OnFaceRotClicked()
    {
        if (isFaceRotating)
        {
            isFaceRotating = false;
            Debug.Log("FACE ROTATING STARTED");
        }
        else
        {
            isFaceRotating = true;
            Debug.Log("FACE ROTATING STOPPED");
        }
    }


    public DG.Tweening.Tweener tween;

    float _holdTimer;

    public float HoldTimeLimit;
    GameObject _selectedMeme;

    Vector3 _screenPoint;
    Vector3 _offset;



    public AnimationCurve CameraTweenCurve;

    /// <summary>
    /// Fades every unselected element to 0.4 alpha over the GameManager's TweenSpeed and keeps its
    /// RGB. It does nothing when nothing is selected.
    /// </summary>
    private void MakeEverythingTransparent()
    {
        if (!JigSingleton<SelectionManager>.Instance.IsSomethingSelected) return;

        var trans = JigSingleton<ElementManager>.Instance.JigElements.Where(e => !JigSingleton<SelectionManager>.Instance.SelectedElements.Contains(e.gameObject));

        foreach (var element in trans)
        {
            var ii = element.GetComponent<Renderer>().material.color;

            element.GetComponent<Renderer>().material.DOColor(new Color(ii.r, ii.g, ii.b, .4f), JigSingleton<GameManager>.Instance.TweenSpeed);
        }
    }


    /// <summary>
    /// Gives the same result as MakeEverythingTransparent, but skips selected elements inside the
    /// loop rather than filtering first.
    /// </summary>
    private void MakeHierarchyTransparent()
    {
        if (!JigSingleton<SelectionManager>.Instance.IsSomethingSelected) return;

        var trans = JigSingleton<ElementManager>.Instance.JigElements;

        foreach (var element in trans)
        {
            if (JigSingleton<SelectionManager>.Instance.SelectedElements.Contains(element.gameObject)) continue;
            var hi = element.GetComponent<Renderer>().material.color;

            element.GetComponent<Renderer>().material.DOColor(new Color(hi.r, hi.g, hi.b, .4f), JigSingleton<GameManager>.Instance.TweenSpeed);
        }
    }
    private void MakeHierarchyDisappear()
    {


    }

    /// <summary>
    /// Raises each selected element by LiftAmount world units on Y, 1.2 by default.
    /// </summary>
    void Lift()
    {
        foreach (var selectedElement in JigSingleton<SelectionManager>.Instance.SelectedElements)
        {
            selectedElement.transform.position += new Vector3(0,LiftAmount,0);
        }
    }
    /// <summary>
    /// Ranks elements by the top of their mesh bounds and drops the highest one. Element A at y 2
    /// with extent 0.5 scores 2.5, and B at y 3 with extent 0.2 scores 3.2, so B is dropped.
    /// </summary>
    private void UnBuild()
    {
        var sorted = JigSingleton<ElementManager>.Instance.JigElements.OrderByDescending(e => e.transform.position.y+e.GetComponent<MeshFilter>().mesh.bounds.extents.y);
        var top = sorted.FirstOrDefault();
        // An empty element list leaves nothing to drop.
        if (top == null) return;
        Drop(top.gameObject);
    }

    /// <summary>
    /// Finds the object named "RibbonPanel" and asks its stage controller to add a stage.
    /// </summary>
    void AddStage()
    {
        var stageMenu = GameObject.Find("RibbonPanel").GetComponent<StageRibbonPanelController>();

        stageMenu.OnClickAddStageButton(true);
    }

    void DropElement()
    {
        foreach (var element in JigSingleton<SelectionManager>.Instance.SelectedElements)
        {
            Drop(element);
        }
    }

    /// <summary>
    /// Moves the element so its Y equals its mesh's half-height and leaves X and Z unchanged. At y
    /// 5 with extent 1, groundedPos is (0, 4, 0) and the element ends at y 1.
    /// </summary>
    void Drop(GameObject element)
    {
        if (element == null) return;

       
        var groundedPos = new Vector3(0, element.transform.position.y - element.GetComponent<MeshFilter>().sharedMesh.bounds.extents.y, 0);
        element.transform.position -= groundedPos;
    }

    /// <summary>
    /// Removes every element, clears stages, resets the ribbon and destroys the root, in that
    /// order.
    /// </summary>
    void ClearJig()
    {
        foreach (var element in JigSingleton<ElementManager>.Instance.JigElements)
        {
            JigSingleton<ElementManager>.Instance.RemoveElements(element.gameObject, true);
        }

        JigSingleton<ElementManager>.Instance.JigElements.Clear();

        var stageMenu = GameObject.Find("RibbonPanel").GetComponent<StageRibbonPanelController>();

        JigSingleton<StageManager>.Instance.Stages.Clear();

        stageMenu.ResetRibbon(true);

        Destroy(JigSingleton<GameManager>.Instance.RootParent);
        // Nulling the reference lets later code see that no root exists.
        JigSingleton<GameManager>.Instance.RootParent = null;
    }

    /// <summary>
    /// Hands off to the model data store, which decides what counts as unused.
    /// </summary>
    public void CleanUpUnusedModels()
    {
        JigSingleton<DataManager>.Instance.JigData.JigModelData.CleanUpUnusedModels();
    }

    public string FileName = "savedJig";



    public float SpinSpeed = 80;

    /// <summary>
    /// For each selected element and each stage after the current one, makes that stage's record
    /// for every direct child point to the selected element as its parent. Earlier stages and the
    /// current stage are left as they are.
    /// </summary>
    void SpreadHierarchy()
    {
        Debug.Log("THIS ISN'T SAFE!! global transform will be changed relative to new parent!  Replicating Parent...");
        
        foreach (var gameObject in JigSingleton<SelectionManager>.Instance.SelectedElements)
        {
            // Stages are kept by list position, so "later" means a higher index than
            // CurrentStageIndex.
            var worldTransformableElements = JigSingleton<StageManager>.Instance.Stages.Where(s => JigSingleton<StageManager>.Instance.Stages.IndexOf(s) > JigSingleton<StageManager>.Instance.CurrentStageIndex);
            foreach (var otherStage in worldTransformableElements)
            {
                foreach (Transform child in gameObject.transform)
                {
                    // Children named "gizmoEmpty" are not given a parent here.
                    if (child.gameObject.name == "gizmoEmpty") continue;

                    otherStage.Elements[child.gameObject].ParentObject = gameObject;
                }
            }
        }
    }



    private void OnEnable()
    {



    }

    private void OnDisable()
    {


    }



}
