/*
 * Turns a jig's model and stage data into a BlenderInputData report that says, for each sub-object
 * of each model, whether it is kept as it is, merged with look-alikes or dropped.
 * GenerateBlenderInputFilesReport resets the static tables. FilterData then fills them by reading
 * stage 0 and comparing each later stage with the values first recorded, and BuildInputData groups
 * models by URI and turns statuses into counts. ChangeStatusDuplicatedSubObjects reconciles models
 * that load the same file. Short "c", "p", "d" and "g" ids from shared tables make equal
 * materials, offsets, visibility histories and material chains compare as equal strings, and
 * because all of this state is static one report must finish before the next starts.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace QuanoRen.Movo
{
    /// <summary>
    /// Removes unnecessary sub-objects, modifies the status of sub-objects, and generates a JSON Blender input file with all of this information.
    /// </summary>
    public static class MovoFilter
    {
        /// <summary>
        /// Running totals for the whole jig: sub-objects listed by all models, those merged into
        /// another and those dropped. The final count is all minus merged minus dropped.
        /// </summary>
        private static int _numberAllSubObjects;
        private static int _numberSubObjectsToDelete;
        private static int _numberMergedSubObjects;

        //Key - modelUID, Value - List of sub-objects names with the format "uniqueName_name"
        private static readonly IDictionary<string, List<string>> _modelUIDSubObjects = new Dictionary<string, List<string>>();
        /// <summary>
        /// Key is the mesh name, which BuildInputData looks up with a sub-object's unique name, so
        /// both must use the same "UID_name" form; the value is the mesh origin copied into the
        /// output.
        /// </summary>
        private static readonly IDictionary<string, Origin> ModelOriginData = new Dictionary<string, Origin>();
        //Key - modelURI, Value - List of modelUIDs
        private static readonly IDictionary<string, List<string>> _modelURIModelUID = new Dictionary<string, List<string>>();

        /// <summary>
        /// Key is the element unique name; the value holds the transform, parent and flags from the
        /// first stage the element appears on. Later stages only append to its key strings and
        /// overwrite StatusExplanation; Position, Rotation, Scale and ParentName stay as first
        /// recorded, so every later comparison is against that first appearance.
        /// </summary>
        private static readonly IDictionary<string, ObjectStageParameters> _subObjectParameters = new Dictionary<string, ObjectStageParameters>();
        //Key - materialKey, Value - material params
        private static readonly IDictionary<string, MaterialKey> _subObjectMaterialKey = new Dictionary<string, MaterialKey>();
        /// <summary>
        /// Current status per element unique name. Once an element is Active the stage pass no
        /// longer compares it, so Active is never lowered there.
        /// </summary>
        private static readonly IDictionary<string, Status> _subObjectStatus = new Dictionary<string, Status>();
        /// <summary>
        /// Every parent name met on any stage, without repeats; BuildInputData forces each
        /// sub-object whose name is in this list to Active.
        /// </summary>
        private static readonly List<string> _parentNames = new List<string>();
        /// <summary>
        /// Maps ids "p1", "p2", ... to an offset between two positions; a zero offset is always
        /// "p0" and is not stored.
        /// </summary>
        private static readonly IDictionary<string, PositionKey> _subObjectPositionKeys = new Dictionary<string, PositionKey>();
        //Key - subObjName, Value - position 
        private static readonly IDictionary<string, Vector3> _unusedSubObjectPreviousPosition = new Dictionary<string, Vector3>();
        //Key - duplKey, Value - duplParams
        private static readonly IDictionary<string, DuplicationKey> _subObjectDuplicationKey = new Dictionary<string, DuplicationKey>();

        /// <summary>
        /// Maps ids "d1", "d2", ... to a full per-stage visibility string, so Passive sub-objects
        /// with the same history get the same short suffix.
        /// </summary>
        private static readonly IDictionary<string, string> _subObjectDeleteKey = new Dictionary<string, string>();
        /// <summary>
        /// Names of meshes whose pivot is moved or rotated; read by the ObjectStageParameters
        /// constructor, so FilterData fills it before any stage is read.
        /// </summary>
        private static readonly List<string> _subObjecWithCustomPivot = new List<string>();

        /// <summary>
        /// Snapshot of one element on one stage plus the keys that build up as later stages are
        /// compared. The Has* flags feed CheckSubObjBoolParametersGetSuffix, where any one of them
        /// makes the sub-object Active.
        /// </summary>
        public class ObjectStageParameters
        {
            public string ParentName;
            public bool hasExternalParent;
            public Vector3 Position;
            public Quaternion Rotation;
            public Vector3 Scale;
            public string MaterialAndParentKey;
            public string StatusExplanation;
            public bool IsLabelVisible;
            public bool HasCustomPivot;
            public bool HasLabel;
            public bool HasSpin;
            public bool HasAction;
            public bool HasVideo;
            public bool HasSound;
            public bool HasText;
            public bool Hidden;
            /// <summary>
            ///  Is a code with the length of stage indeces + 1 for sub-objects that are not on the first stage
            /// First character is 1 if sub-object exists on first stage, 0 otherwise.
            /// Characters in the middle represent if an object is shown (0), hidden (1) or semi-transparent (2) on the stage with the
            /// corresponding position in the string
            /// e.g. 10109 for an object that starts hidden, is semi-transparent on the 2nd stage, and reappears on the 4th.
            /// This sub-object will be deleted because it doesn't appear until the end.
            /// </summary>
            public string DeleteKey;
            /// <summary>
            /// Chain of position ids that starts at "p0" and grows by "s{stage}{id}" each time the
            /// offset from the first recorded position changes, e.g. "p0s2p1s4p3".
            /// </summary>
            public string PositionKey;
            public bool CanBeDeleted;

            /// <summary>
            /// Copies the element's transform and parent and derives the feature flags. The keys
            /// default to "p0" (no movement) and "d0"; later stages pass their own.
            /// hasExternalParent is set when the element's ParentModelUID differs from its
            /// ModelUID.
            /// </summary>
            public ObjectStageParameters(ElementToDataMap elementStageData, string _MaterialKey, string _StatusExplanation = "", string _PositionKey = "p0", string _DeleteKey = "d0", bool _CanBeRemoved = true)
            {
                ParentName = elementStageData.ElementData.ParentName;
                Position = elementStageData.ElementData.Position;
                Rotation = elementStageData.ElementData.Rotation;
                Scale = elementStageData.ElementData.Scale;
                MaterialAndParentKey = _MaterialKey;
                StatusExplanation = _StatusExplanation;

                HasCustomPivot = _subObjecWithCustomPivot.Contains(elementStageData.ElementUniqueName);
                IsLabelVisible = elementStageData.ElementData.LabelOnForThisStage;
                // Only an empty string counts as no label, and HasLabel still needs IsLabelVisible
                // to make the sub-object Active.
                HasLabel = elementStageData.ElementData.Label != "";
                HasSpin = elementStageData.ElementData.AutoSpinOnThisStage;
                HasAction = elementStageData.ElementData?.Actions != null && elementStageData.ElementData.Actions.Count != 0;
                // Video and sound count only when their id is neither null nor empty; a null Video
                // or Sound object counts as absent through the null-conditional access.
                HasVideo = elementStageData.ElementData.Video?.VideoUID != null && elementStageData.ElementData.Video?.VideoUID != "";
                HasSound = elementStageData.ElementData.Sound?.SoundUUID != null && elementStageData.ElementData.Sound?.SoundUUID != "";
                HasText = !string.IsNullOrEmpty(elementStageData.ElementData.TextBoxData.Text);
                Hidden = elementStageData.ElementData.Hidden;
                DeleteKey = _DeleteKey;
                PositionKey = _PositionKey;
                CanBeDeleted = _CanBeRemoved;
                hasExternalParent = false;
                if (elementStageData.ElementData.ParentModelUID != elementStageData.ModelUID)
                {
                    hasExternalParent = true;
                }
            }
        }

        /// <summary>
        /// Identity behind the "c" ids: two elements share an id only when both material data and
        /// parent name match, so one material under two parents gets two ids.
        /// </summary>
        public class MaterialKey
        {
            public StageMaterialData MaterialData;
            public string ParentName;

            /// <summary>
            /// A null Material leaves MaterialData null; two such elements with the same parent
            /// share one id, and the alpha-zero checks treat them as not transparent because the
            /// null-conditional comparison is false.
            /// </summary>
            public MaterialKey(ElementToDataMap elementStageData)
            {
                if(elementStageData.ElementData.Material != null)
                {
                    MaterialData = elementStageData.ElementData.Material;
                }

                ParentName = elementStageData.ElementData.ParentName;
            }
        }

        /// <summary>
        /// Offset of an element's position from a reference position; GetPositionKey turns equal
        /// offsets into one id.
        /// </summary>
        public class PositionKey
        {
            public Vector3 DifferenceBetweenPositions;

            /// <summary>
            /// The default FirstPosition is the zero vector, so with one argument the offset is the
            /// position itself.
            /// </summary>
            public PositionKey(Vector3 SecondPosition, Vector3 FirstPosition = new Vector3())
            {
                DifferenceBetweenPositions = SecondPosition - FirstPosition;
            }
        }

        /// <summary>
        /// Outcome per sub-object: Active is neither merged nor deleted, Passive can merge with
        /// others that share its material and visibility ids, PassiveActive moves between stages
        /// and is grouped by position chain, and Unused is counted as deleted.
        /// </summary>
        public enum Status
        {
            Active,
            Passive,
            PassiveActive,
            Unused
        }

        /// <summary>
        /// Merged record for one sub-object name across all models that share a URI; DuplicationKey
        /// grows into a chain of "g" ids as later models are merged in.
        /// </summary>
        private class DuplicatedModelParameters
        {
            public Status Status;
            public string DuplicationKey;
            public Vector3 Position;
            public Quaternion Rotation;
            public Vector3 Scale;
            public string StatusExplanation;

            /// <summary>
            /// Status is parsed back from the string stored on SubObject, and StatusExplanation
            /// copies the sub-object's StatusKey.
            /// </summary>
            public DuplicatedModelParameters(SubObject subObj, string duplKey)
            {
                Status = ConvertStringToStatus(subObj.Status);
                Position = subObj.Position;
                Rotation = subObj.Rotation;
                Scale = subObj.Scale;
                StatusExplanation = subObj.StatusKey;
                DuplicationKey = duplKey;
            }
        }

        /// <summary>
        /// Entry of the "g" id table; GetDuplicationKey matches entries on MaterialAndParentKey
        /// alone.
        /// </summary>
        private class DuplicationKey
        {
            public string MaterialAndParentKey;
            public Quaternion Rotation;
            public Vector3 Scale;

            public DuplicationKey(SubObject subOb)
            {
                MaterialAndParentKey = subOb.MaterialKey;
                Rotation = subOb.Rotation;
                Scale = subOb.Scale;
            }
        }

        /// <summary>
        /// Reasons written into the explanation strings; the enum name itself becomes the text, and
        /// Empty produces no text.
        /// </summary>
        private enum StatusExplanation
        {
            Empty = 0,
            AlphaZero = 1,
            AlphaNotZero = 2,
            InnerParent = 3,
            Action = 4,
            Sound = 5,
            Video = 6,
            Spin = 7,
            Text = 8,
            VisibleLabel = 9,
            Enabled = 10,
            NotOnSteps = 11,
            InsideParentList = 12,
            ShouldStayActiveIP = 13,
            UniquePositionKey = 14,
            OtherDuplicatesStatus = 15,
            OtherDuplicatesPosition = 16,
            UniqueDuplicationKey = 17,
            Scale = 18,
            Position = 19,
            Rotation = 20,
            Parent = 21,
            MaterialKey = 22,
            ExternalParent = 23,
            Pivot = 24,
            Hidden = 25
        }

        /// <summary>
        /// Contains the logic for determining and updating whether the sub-objects should be kept, deleted
        /// or if they are repeated and should be merged together. 
        /// </summary>
        /// <param name="currentJigData"></param>
        public static BlenderInputData GenerateBlenderInputFilesReport(JigData currentJigData)
        {
            // A null jig yields null and leaves the static state untouched.
            if (currentJigData == null)
            {
                return null;
            }

            // Reset before filling, because the tables are static and would otherwise carry ids
            // and statuses from an earlier jig.
            ClearDictionariesAndValues();
            FilterData(currentJigData);
            BlenderInputData inputData = BuildInputData(currentJigData);
            // Same figure as inputData.NumberSubObjectsAfter, recomputed for logging: 120
            // sub-objects with 30 merged and 20 deleted gives 70.
            int numberSubObAfter = _numberAllSubObjects - _numberMergedSubObjects - _numberSubObjectsToDelete;

            if (MovoLogSettings.Enabled)
            {
                Debug.Log("Jig ID: " + currentJigData.JigMetaData.Id);
                Debug.Log("Number of Sub Objects Before: " + _numberAllSubObjects.ToString());
                Debug.Log("Number of Sub Objects After: " + numberSubObAfter.ToString());
            }

            // Cleared again after building, so statuses and counters from this jig do not outlive
            // the call; the returned object carries the result.
            ClearDictionariesAndValues();

            return inputData;
        }

        private static void ClearDictionariesAndValues()
        {
            // Resets the three counters and the listed collections;
            // GenerateBlenderInputFilesReport calls it on both sides of a report.
            _numberAllSubObjects = 0;
            _numberMergedSubObjects = 0;
            _numberSubObjectsToDelete = 0;

            _modelUIDSubObjects.Clear();
            ModelOriginData.Clear();
            _subObjectParameters.Clear();
            _subObjectMaterialKey.Clear();
            _subObjectStatus.Clear();
            _parentNames.Clear();
            _subObjectDuplicationKey.Clear();
            _modelURIModelUID.Clear();
            _unusedSubObjectPreviousPosition.Clear();
            _subObjecWithCustomPivot.Clear();
        }

        /// <summary>
        /// Search losing and duplicated sub-objects and update their parameters
        /// </summary>
        private static void FilterData(JigData jigData)
        {
            // Order matters: the pivot set must exist before stage 0 builds ObjectStageParameters,
            // and stage 0 must seed _subObjectParameters and _subObjectStatus before later stages
            // compare against them.
            InitialiseModelSubObjectsDictionary(jigData);
            InitialiseMeshesWithCustomPivot(jigData);
            InitializeMeshOriginData(jigData);
            InitialiseFirstStageSubObjects(jigData);
            CompareFirstAndOtherStagesAndSetSubObjectStatus(jigData);
        }

        private static void InitialiseMeshesWithCustomPivot(JigData jigData)
        {
            foreach (var mesh in jigData.JigModelData.Meshes)
            {
                // A pivot counts as custom when it is moved from the origin or rotated; a null
                // pivot is ignored. Such sub-objects become Active through HasCustomPivot.
                if (mesh.Pivot != null && (mesh.Pivot.Position != Vector3.zero || !mesh.Pivot.Rotation.IsNoneOrIdentity()))
                {
                    _subObjecWithCustomPivot.Add(mesh.Name);
                }
            }
        }

        private static void InitializeMeshOriginData(JigData jigData)
        {
            foreach (var mesh in jigData.JigModelData.Meshes)
            {
                // Dictionary.Add throws on a repeated mesh name, so mesh names must be unique
                // within the jig.
                ModelOriginData.Add(mesh.Name, mesh.Origin);
            }
        }

        private static void InitialiseModelSubObjectsDictionary(JigData jigData)
        {
            foreach (var model in jigData.JigModelData.Models)
            {
                // Text-box models and models without a URI are skipped, so their sub-objects never
                // reach the report.
                if ((!model.IsTextBox()) && (!string.IsNullOrEmpty(model.Uri)))
                {
                    var subObjects = new List<string>();
                    foreach (var subMeshName in model.SubMeshes)
                    {
                        // The name must equal the stage element's ElementUniqueName for the
                        // lookups in BuildInputData to succeed; without a match the sub-object is
                        // reported Unused with NotOnSteps.
                        string guidSubObjName = subMeshName.UID + "_" + subMeshName.Name;
                        subObjects.Add(guidSubObjName);
                    }

                    _modelUIDSubObjects[model.UID] = subObjects;

                    // Models that share a URI are grouped; two or more UIDs under one URI make
                    // BuildInputData treat them as duplicates of one file.
                    if (!_modelURIModelUID.ContainsKey(model.Uri))
                    {
                        _modelURIModelUID.Add(model.Uri, new List<string> { model.UID });
                    }
                    else
                    {
                        _modelURIModelUID[model.Uri].Add(model.UID);
                    }
                }
            }

        }

        private static void InitialiseFirstStageSubObjects(JigData jigData)
        {
            _unusedSubObjectPreviousPosition.Clear();
            // Parents that belong to another model are collected during the loop and made Active
            // only after it, because the parent's own parameters exist only once its element has
            // been read.
            List<string> externalParentNames = new List<string>();

            // Stage 0 is indexed directly, so the jig needs at least one stage.
            foreach (ElementToDataMap serializedModel in jigData.JigStageData.Stages[0].SerializedElements)
            {
                int stageIndex = 0;
                string subObName = serializedModel.ElementUniqueName;
                // Registers the material under a new "c" id when no earlier element has the same
                // material and parent.
                MaterialKey subObjectMaterialKeyParams = new MaterialKey(serializedModel);
                string materialKey = GetMaterialKey(subObjectMaterialKeyParams);
                ObjectStageParameters subObjectParams = new ObjectStageParameters(serializedModel, materialKey, "");

                // Recording the parent here is what later forces the parent sub-object to Active
                // in BuildInputData.
                AddParentNameToList(serializedModel.ElementData.ParentName);

                // An external parent is kept once and only when it is a real, non-root parent:
                // empty, null and the GameManager root name are excluded.
                if ((CheckIfExternalParent(serializedModel)) && !externalParentNames.Contains(serializedModel.ElementData.ParentName) &&
                    (serializedModel.ElementData.ParentName != "") && (serializedModel.ElementData.ParentName != JigSingleton<GameManager>.Instance.RootParent.name) &&
                    (serializedModel.ElementData.ParentName != null))
                {
                    externalParentNames.Add(serializedModel.ElementData.ParentName);
                }

                // Add throws if two stage-0 elements share a unique name.
                _subObjectParameters.Add(subObName, subObjectParams);

                Status objectStatus;
                string statusSuffix;
                // A null material makes the comparison false, so such elements fall through to the
                // next checks instead of counting as transparent. A fully transparent element also
                // has its position stored for the reappearance check in
                // CheckSubObjectStageParametersAndUpdateStatus.
                if (subObjectMaterialKeyParams.MaterialData?.GetColor().a == 0)
                {
                    objectStatus = Status.Unused;
                    statusSuffix = GetSuffixForStatusExplanation(stageIndex, StatusExplanation.AlphaZero);
                    _unusedSubObjectPreviousPosition.Add(subObName, subObjectParams.Position);
                }
                else if (subObName.Contains("InnerParent"))
                {
                    // Elements whose name contains "InnerParent" start Unused; a feature or a
                    // child can still keep them.
                    objectStatus = Status.Unused;
                    statusSuffix = GetSuffixForStatusExplanation(stageIndex, StatusExplanation.InnerParent);
                }
                else
                {
                    objectStatus = Status.Passive;
                    statusSuffix = GetSuffixForStatusExplanation(stageIndex, StatusExplanation.AlphaNotZero);
                }

                List<StatusExplanation> statusExplanationsSuffix;
                // Any visible label, action, media, spin, text or custom pivot makes the element
                // Active and replaces the earlier reason; an element with an action and a sound
                // gets "step0Actionstep0Sound".
                if (CheckSubObjBoolParametersGetSuffix(subObjectParams, out statusExplanationsSuffix))
                {
                    objectStatus = Status.Active;
                    statusSuffix = GetSuffixForStatusExplanation(stageIndex, statusExplanationsSuffix);
                    // An InnerParent that is Active for its own features is marked not deletable,
                    // which BuildInputData uses to keep the whole model.
                    if (subObName.Contains("InnerParent"))
                    {
                        _subObjectParameters[subObName].CanBeDeleted = false;
                    }
                }

                _subObjectStatus[subObName] = objectStatus;
                if (_subObjectStatus.ContainsKey(subObName))
                {
                    // Appended to the empty explanation given to the constructor, so after stage 0
                    // it holds one reason or the list of feature reasons.
                    _subObjectParameters[subObName].StatusExplanation += statusSuffix;
                }
            }

            foreach (var externalParentName in externalParentNames)
            {
                // The parent must be a stage-0 element, because its parameters are indexed
                // directly; it becomes Active and non-deletable and gets the ExternalParent
                // reason.
                UpdateSubObjectParametersAndStatus(externalParentName, 0);
            }

        }

        private static void CompareFirstAndOtherStagesAndSetSubObjectStatus(JigData jigData)
        {
            var currentSubObjectNames = new List<string>();
            // A single-stage jig skips this pass, so only the stage-0 statuses apply.
            if (jigData.JigStageData.Stages.Count > 1)
            {
                for (int stageIndex = 1; stageIndex < jigData.JigStageData.Stages.Count; stageIndex++)
                {
                    // Names present on this stage; after the stage they decide which recorded
                    // elements get "1" (absent) appended to their delete key.
                    currentSubObjectNames.Clear();
                    foreach (ElementToDataMap serializedModel in jigData.JigStageData.Stages[stageIndex].SerializedElements)
                    {
                        string subObName = serializedModel.ElementUniqueName;
                        currentSubObjectNames.Add(subObName);

                        AddParentNameToList(serializedModel.ElementData.ParentName);

                        //In case a sub-object appeared for the first time on this stage
                        if (!_subObjectStatus.ContainsKey(subObName))
                        {
                            // An element first seen on this stage starts Passive, or Unused for
                            // InnerParent names; CheckSubObjectStageParametersAndUpdateStatus then
                            // records its parameters and may raise it.
                            Status objectStatus = Status.Passive;
                            if (subObName.Contains("InnerParent"))
                            {
                                objectStatus = Status.Unused;
                                GetSuffixForStatusExplanation(stageIndex, StatusExplanation.InnerParent);
                            }
                            else
                            {
                                GetSuffixForStatusExplanation(stageIndex, StatusExplanation.Enabled);
                            }

                            _subObjectStatus.Add(subObName, objectStatus);
                        }

                        // Active elements are not compared again, so their status cannot change
                        // during this pass.
                        if (_subObjectStatus[subObName] != Status.Active)
                        {
                            string deleteKey;
                            Vector3 position = serializedModel.ElementData.Position;
                            bool hidden = serializedModel.ElementData.Hidden;

                            // For a known element the reference position is its first recorded
                            // one, and one visibility digit is appended, 1 if hidden and 0 if
                            // shown: "d0" after a shown stage 1 becomes "d00".
                            if (_subObjectParameters.ContainsKey(subObName))
                            {
                                position = _subObjectParameters[subObName].Position;
                                _subObjectParameters[subObName].DeleteKey += hidden ? "1" : "0";
                                deleteKey = _subObjectParameters[subObName].DeleteKey;
                            }
                            else
                            {
                                // For a new element the key is built as if it had been absent on
                                // every earlier stage: first seen and shown on stage 3 gives "d1"
                                // + "11" + "0" = "d1110".
                                deleteKey = "d1" + new string('1', stageIndex - 1) + (hidden ? "1" : "0");
                            }

                            // Offset from the first recorded position, so a new element gets "p0";
                            // the id is shared with any other element that moved by the same
                            // vector.
                            string positionKey = GetPositionKey(new PositionKey(serializedModel.ElementData.Position, position));
                            string materialKey = GetMaterialKey(new MaterialKey(serializedModel));
                            ObjectStageParameters subOb_stageParams = new ObjectStageParameters(serializedModel, materialKey, "", positionKey, deleteKey);
                            CheckSubObjectStageParametersAndUpdateStatus(subObName, subOb_stageParams, stageIndex);
                        }
                    }
                    // Runs after the stage's elements are handled, so elements first added on this
                    // stage are in the list and get no "1".
                    UpdateSubObjParamAbsentOnCurrentStage(currentSubObjectNames);
                }
            }
        }

        private static void UpdateSubObjParamAbsentOnCurrentStage(List<string> subObjectNamesOnStage)
        {
            // Appends "1" for every recorded element missing from this stage, Active ones
            // included, so delete keys also record absence.
            foreach (var subObjectParam in _subObjectParameters.Keys)
            {
                if (!subObjectNamesOnStage.Contains(subObjectParam))
                {
                    _subObjectParameters[subObjectParam].DeleteKey += "1";
                }
            }
        }

        private static void AddParentNameToList(string parentName)
        {
            // The Contains check keeps the list free of repeats; null and empty parent names are
            // stored as well.
            if (!_parentNames.Contains(parentName))
            {
                _parentNames.Add(parentName);
            }
        }

        /// <summary>
        /// Build the data to be serialised to the JSON blender input file.
        /// </summary>
        /// <param name="jigData"></param>
        /// <returns></returns>
        private static BlenderInputData BuildInputData(JigData jigData)
        {
            BlenderInputData inputData = new BlenderInputData();
            inputData.JigId = jigData.JigMetaData.Id;
            List<JigModelURI> memeFiles = new List<JigModelURI>();

            // One JigModelURI per distinct model URI, each holding a JigMovoObject for every model
            // UID that loads it.
            foreach (var modelURIModelUIDsPair in _modelURIModelUID)
            {
                JigModelURI modelURI = new JigModelURI();
                modelURI.ModelURI = modelURIModelUIDsPair.Key;

                List<JigMovoObject> jigObjects = new List<JigMovoObject>();

                bool isDuplicated = false;
                // Two or more models that load the same file are duplicates: their counts go
                // through ChangeStatusDuplicatedSubObjects instead of being added here.
                if (_modelURIModelUID[modelURIModelUIDsPair.Key].Count >= 2)
                {
                    isDuplicated = true;
                }

                foreach (var modelUID in _modelURIModelUID[modelURIModelUIDsPair.Key])
                {
                    JigMovoObject jigMovoObject = new JigMovoObject();
                    jigMovoObject.ModelUID = modelUID;

                    if (_modelUIDSubObjects.ContainsKey(modelUID))
                    {
                        List<SubObject> subObjects = new List<SubObject>();
                        // Counts Passive sub-objects per final material key, which is the material
                        // id plus the delete id.
                        IDictionary<string, int> materialKeyOccurrence = new Dictionary<string, int>();
                        // Maps a PassiveActive position chain to the indices in subObjects of the
                        // sub-objects that share it; counter is that index.
                        IDictionary<string, List<int>> positionKeyOccurrence = new Dictionary<string, List<int>>();
                        int counter = 0;
                        int totalSubObjectsInModel = 0;
                        int countMergedSubObjects = 0;
                        int countDeletedSubObjects = 0;
                        // Both start true and are cleared by the first counter-example: any
                        // non-InnerParent sub-object that is not Unused, or any Active InnerParent
                        // marked not deletable.
                        bool allSubObjectMarkedAsUnused = true;
                        bool allIPCanBeDeleted = true;

                        foreach (var subObName in _modelUIDSubObjects[modelUID])
                        {
                            totalSubObjectsInModel++;
                            SubObject subObject = new SubObject();
                            subObject.Name = GetNameOfSubObject(subObName);
                            subObject.UniqueName = subObName;

                            Status status;
                            ObjectStageParameters subObParam;
                            // Only sub-objects that appeared on some stage have parameters; the
                            // rest are reported Unused with NotOnSteps.
                            if (_subObjectParameters.TryGetValue(subObName, out subObParam))
                            {
                                // Indexed directly, so each sub-object that appeared on a stage
                                // needs a mesh entry with the same name.
                                subObject.OriginPosition = ModelOriginData[subObName].Position;
                                subObject.OriginRotation = ModelOriginData[subObName].Rotation;
                                subObject.Position = subObParam.Position;
                                subObject.Rotation = subObParam.Rotation;
                                subObject.Scale = subObParam.Scale;
                                subObject.Parent = GetNameOfSubObject(subObParam.ParentName);
                                subObject.ParentUniqueName = subObParam.ParentName;

                                subObject.MaterialKey = _subObjectParameters[subObName].MaterialAndParentKey;
                                subObject.StatusKey = _subObjectParameters[subObName].StatusExplanation;
                                subObject.HasExternalParent = subObParam.hasExternalParent;

                                if (_subObjectStatus.TryGetValue(subObName, out status))
                                {
                                    // These flags use the status from the stage pass, before the
                                    // parent rule below raises it.
                                    if (status != Status.Unused)
                                    {
                                        if (subObject.Name == "InnerParent")
                                        {
                                            if ((status == Status.Active) && (!_subObjectParameters[subObName].CanBeDeleted))
                                            {
                                                allIPCanBeDeleted = false;
                                            }
                                        }
                                        else
                                        {
                                            allSubObjectMarkedAsUnused = false;
                                        }
                                    }

                                    //Parent of all sub-objects, should always stay active for scripts to work in-app
                                    if (_parentNames.Contains(subObName))
                                    {
                                        // The parent rule overrides any stage-pass status, and the
                                        // explanation records InsideParentList.
                                        status = Status.Active;
                                        subObject.StatusKey += GetSuffixForStatusExplanation(StatusExplanation.InsideParentList);
                                    }

                                    if (status == Status.Passive)
                                    {
                                        // Appending the visibility id keeps Passive sub-objects
                                        // that share a material but show or hide on different
                                        // stages from merging: "c2" with delete id "d1" becomes
                                        // "c2d1".
                                        subObject.MaterialKey += GetDeleteKey(_subObjectParameters[subObName].DeleteKey);
                                    }

                                    //If a sub-object moves throughout these stages, its value of material key needs to be an auto-generated unique integer which corresponds to the same value as the key in the _subObjectMaterialKey dictionary.
                                    //Then, if there's another sub-object which has the same unique key on another stage, then we save this unique key on the dictionary _keyOccurrence and set the new sub-object to "Unused"
                                    //AND mark with this key the first sub-object which also has it too.
                                    if (status == Status.PassiveActive)
                                    {
                                        subObject.MaterialKey += GetDeleteKey(_subObjectParameters[subObName].DeleteKey);

                                        // Grouped by the full position chain, so only sub-objects
                                        // that move the same way on the same stages share a group.
                                        if (positionKeyOccurrence.ContainsKey(subObParam.PositionKey))
                                        {
                                            positionKeyOccurrence[subObParam.PositionKey].Add(counter);
                                        }
                                        else
                                        {
                                            positionKeyOccurrence.Add(subObParam.PositionKey, new List<int> { counter });
                                        }
                                    }
                                }
                            }
                            else
                            {
                                status = Status.Unused;
                                subObject.StatusKey += GetSuffixForStatusExplanation(StatusExplanation.NotOnSteps);
                            }
                            // From here on the status is compared as the string stored on
                            // SubObject.
                            subObject.Status = status.ToString();

                            // Each material key held by k Passive sub-objects later counts k-1
                            // merges.
                            if (subObject.Status == Status.Passive.ToString())
                            {
                                if (materialKeyOccurrence.ContainsKey(subObject.MaterialKey))
                                {
                                    materialKeyOccurrence[subObject.MaterialKey]++;
                                }
                                else
                                {
                                    materialKeyOccurrence.Add(subObject.MaterialKey, 1);
                                }
                            }

                            // Unused here includes sub-objects marked NotOnSteps.
                            if (subObject.Status == Status.Unused.ToString())
                            {
                                countDeletedSubObjects++;
                            }

                            subObjects.Add(subObject);
                            counter++;
                        }

                        // No non-InnerParent sub-object is used and every InnerParent may go, so
                        // the whole model is marked for deletion and all its sub-objects count as
                        // deleted.
                        if ((allSubObjectMarkedAsUnused) && (allIPCanBeDeleted))
                        {
                            jigMovoObject.ToDelete = true;
                            jigMovoObject.ToOptimize = true;
                            countDeletedSubObjects = totalSubObjectsInModel;
                            jigMovoObject.NumberSubObjectsBefore = totalSubObjectsInModel;
                            jigMovoObject.NumberSubObjectsAfter = 0;
                        }
                        else if (allSubObjectMarkedAsUnused)
                        {
                            // Some InnerParent must stay, so the model is kept with one sub-object
                            // made Passive: index 0, or index 1 when index 0 is named InnerParent,
                            // and one fewer deletion is counted.
                            jigMovoObject.ToDelete = false;

                            if (subObjects.Count > 1)
                            {
                                if (subObjects[0].Name != "InnerParent")
                                {
                                    subObjects[0].Status = Status.Passive.ToString();
                                    subObjects[0].StatusKey += GetSuffixForStatusExplanation(StatusExplanation.ShouldStayActiveIP);
                                    countDeletedSubObjects--;
                                }
                                else
                                {
                                    subObjects[1].Status = Status.Passive.ToString();
                                    subObjects[1].StatusKey += GetSuffixForStatusExplanation(StatusExplanation.ShouldStayActiveIP);
                                    countDeletedSubObjects--;
                                }
                            }
                            else
                            {
                                // With a single sub-object there is no other to make Passive, so
                                // the model is marked for deletion and optimisation.
                                jigMovoObject.ToDelete = true;
                                jigMovoObject.ToOptimize = true;
                            }

                        }

                        //Modifying material keys of subObjects which appear on different positions at some point in the stages sequence. 
                        //Each one of these will need a unique material so that arrows can be created on movo.
                        int materialKeyCounter = 1;
                        foreach (var positionKeyPair in positionKeyOccurrence)
                        {
                            // A position chain used by one sub-object has nothing to merge with,
                            // so that sub-object becomes Active unless it is named InnerParent.
                            if (positionKeyPair.Value.Count == 1)
                            {
                                if (subObjects[positionKeyPair.Value[0]].Name != "InnerParent")
                                {
                                    subObjects[positionKeyPair.Value[0]].Status = Status.Active.ToString();
                                    subObjects[positionKeyPair.Value[0]].StatusKey += GetSuffixForStatusExplanation(StatusExplanation.UniquePositionKey);
                                }
                            }
                            else
                            {
                                foreach (var result in positionKeyPair.Value)
                                {
                                    SubObject subObj = subObjects[result];
                                    // Every member of a shared chain gets the same "p{n}" suffix,
                                    // n counting shared groups from 1, and each group counts its
                                    // size minus one as merges: three sub-objects on one chain get
                                    // "p1" and count 2.
                                    subObj.MaterialKey += 'p' + materialKeyCounter.ToString();
                                }
                                countMergedSubObjects += positionKeyPair.Value.Count - 1;
                                materialKeyCounter++;
                            }
                        }

                        /*
                         * Update the number of merged subObjects by counting duplicates in the materialKeyOccurrence dictionary.
                         * Outer objects are not taken into account. OuterObjects are sub-objects that don't move from stage to stage but do have their material modified or are deleted.
                         * For example, a text is usually an external model object, where all submeshes (letters) are considered sub-objects. These sub-objects stay on the same place, but each one of their materials changes.
                         */
                        foreach (var materialOcurrence in materialKeyOccurrence)
                        {
                            // Four Passive sub-objects with material key "c2d1" count three
                            // merges.
                            if (materialOcurrence.Value >= 2)
                            {
                                countMergedSubObjects += materialOcurrence.Value - 1;
                            }
                        }

                        // Every listed sub-object counts towards the jig total, including those of
                        // duplicated models whose merges are counted elsewhere.
                        _numberAllSubObjects += totalSubObjectsInModel;

                        if ((countMergedSubObjects >= 1) || (countDeletedSubObjects >= 1))
                        {
                            // One merge or one deletion is enough to mark the model for
                            // optimisation.
                            jigMovoObject.ToOptimize = true;
                        }

                        if (!isDuplicated)
                        {
                            // For duplicates these per-model counts are dropped;
                            // ChangeStatusDuplicatedSubObjects adds its own totals to the static
                            // counters.
                            _numberMergedSubObjects += countMergedSubObjects;
                            _numberSubObjectsToDelete += countDeletedSubObjects;
                            jigMovoObject.NumberSubObjectsBefore = totalSubObjectsInModel;
                            jigMovoObject.NumberSubObjectsAfter = totalSubObjectsInModel - countMergedSubObjects - countDeletedSubObjects;
                        }

                        jigMovoObject.SubObjects = subObjects;
                        materialKeyOccurrence.Clear();
                    }

                    jigObjects.Add(jigMovoObject);
                    modelURI.JigObjects = jigObjects;
                }

                if (isDuplicated)
                {
                    int numbersubObjectsMarkAsTotalUnused = 0;
                    // Reconciles statuses across the duplicates and returns how many sub-objects
                    // each kept model loses; every kept model reports that same reduction.
                    numbersubObjectsMarkAsTotalUnused = ChangeStatusDuplicatedSubObjects(modelURI);
                    foreach (var jigObject in modelURI.JigObjects)
                    {
                        if (!(jigObject.ToDelete))
                        {
                            jigObject.NumberSubObjectsBefore = jigObject.SubObjects.Count;
                            jigObject.NumberSubObjectsAfter = jigObject.SubObjects.Count - numbersubObjectsMarkAsTotalUnused;
                        }
                    }
                }
                
                memeFiles.Add(modelURI);

            }

            inputData.MemeFiles = memeFiles;
            // Read only after all URIs are processed, because the static counters grow inside the
            // loop and inside ChangeStatusDuplicatedSubObjects.
            inputData.NumberSubObjectsBefore = _numberAllSubObjects;
            inputData.NumberSubObjectsAfter = _numberAllSubObjects - _numberMergedSubObjects - _numberSubObjectsToDelete;

            return inputData;
        }

        private static int ChangeStatusDuplicatedSubObjects(JigModelURI modURI)
        {
            // Stays 0 on every early return, so the caller subtracts nothing and the static
            // counters get nothing for this URI.
            int numbersubObjectsUnusedAfterOptimizations = 0;

            /*
             * subObjectKey is the subObject name
             * DuplicatedModelParameters has the Status, Position, Rotation, Scale and StatusExplanation of the corresponding subObject
             * The parameters are stored in the modelURIDictionary, and it is fully updated once all duplicated jigObjects
             * within the same model URI have been merged together
             */
            IDictionary<string, DuplicatedModelParameters> modelURIDictionary = new Dictionary<string, DuplicatedModelParameters>();

            // If the first model has nothing to optimise, no duplicate is optimised either; only
            // models already marked for deletion keep their flags.
            if (!modURI.JigObjects[0].ToOptimize)
            {
                for (int modelIndex = 1; modelIndex < modURI.JigObjects.Count; modelIndex++)
                {
                    if (!modURI.JigObjects[modelIndex].ToDelete)
                    {
                        modURI.JigObjects[modelIndex].ToOptimize = false;
                    }
                }

                return numbersubObjectsUnusedAfterOptimizations;
            }

            //Initialise the modelURIDictionary with the data of the first jigObject within the modelURI
            foreach (var subObject in modURI.JigObjects[0].SubObjects)
            {
                // The first model's sub-objects seed the record, each with a "g" id for its
                // material key; Add throws if two sub-objects of the first model share a name.
                string durationKey = GetDuplicationKey(subObject);
                DuplicatedModelParameters duplicatedModParams = new DuplicatedModelParameters(subObject, durationKey);
                modelURIDictionary.Add(subObject.Name, duplicatedModParams);
            }

            //Merging all other jigObjects within the modelURI to the one that won't be deleted, and updating their parameters into the modelURIDictionary
            for (int modelIndex = 1; modelIndex < modURI.JigObjects.Count; modelIndex++)
            {
                // One duplicate that is not optimised cancels optimisation for every non-deleted
                // duplicate and drops the record.
                if (!modURI.JigObjects[modelIndex].ToOptimize)
                {
                    modelURIDictionary.Clear();
                    for (int modelIndex2 = 0; modelIndex2 < modURI.JigObjects.Count; modelIndex2++)
                    {
                        if (!modURI.JigObjects[modelIndex2].ToDelete)
                        {
                            modURI.JigObjects[modelIndex2].ToOptimize = false;
                        }
                    }

                    return numbersubObjectsUnusedAfterOptimizations;
                }

                foreach (var subObject in modURI.JigObjects[modelIndex].SubObjects)
                {
                    string subObjectKey = subObject.Name;

                    // Duplicates are matched by plain sub-object name; a name missing from the
                    // first model logs an error and cancels optimisation the same way.
                    if (!modelURIDictionary.ContainsKey(subObjectKey))
                    {
                        Debug.LogError("Name of subObject " + subObjectKey + " in model " + modURI.JigObjects[modelIndex].ModelUID + " doesn't match with sub-object's name in duplicated model " + modURI.JigObjects[0].ModelUID);
                        modURI.JigObjects[modelIndex].ToOptimize = false;
                        modelURIDictionary.Clear();

                        for (int modelIndex2 = 0; modelIndex2 < modURI.JigObjects.Count; modelIndex2++)
                        {
                            if (!modURI.JigObjects[modelIndex2].ToDelete)
                            {
                                modURI.JigObjects[modelIndex2].ToOptimize = false;
                            }
                        }

                        return numbersubObjectsUnusedAfterOptimizations;
                    }
                    else
                    {
                        // Unity's Vector3 and Quaternion equality tolerate tiny float differences.
                        // A sub-object placed differently from the record makes both sides Active
                        // below, unless this one is Unused while the record is not, in which case
                        // it copies the recorded status.
                        if ((subObject.Position != modelURIDictionary[subObjectKey].Position) || (subObject.Scale != modelURIDictionary[subObjectKey].Scale) || (subObject.Rotation != modelURIDictionary[subObjectKey].Rotation))
                        {
                            if ((subObject.Status == Status.Unused.ToString()) && (modelURIDictionary[subObjectKey].Status != Status.Unused))
                            {
                                subObject.Status = modelURIDictionary[subObjectKey].Status.ToString();
                                subObject.StatusKey += GetSuffixForStatusExplanation(StatusExplanation.OtherDuplicatesStatus);
                                continue;
                            }
                            else
                            {
                                // Covers a record that is Unused while this sub-object is Unused
                                // or used: the record adopts this sub-object's transform and both
                                // become Active.
                                if (modelURIDictionary[subObjectKey].Status == Status.Unused)
                                {
                                    subObject.Status = Status.Active.ToString();
                                    modelURIDictionary[subObjectKey].Status = ConvertStringToStatus(subObject.Status);
                                    modelURIDictionary[subObjectKey].Position = subObject.Position;
                                    modelURIDictionary[subObjectKey].Rotation = subObject.Rotation;
                                    modelURIDictionary[subObjectKey].Scale = subObject.Scale;
                                }
                                else
                                {
                                    subObject.Status = Status.Active.ToString();
                                    subObject.StatusKey += GetSuffixForStatusExplanation(StatusExplanation.OtherDuplicatesPosition);
                                    modelURIDictionary[subObjectKey].Status = Status.Active;
                                    modelURIDictionary[subObjectKey].StatusExplanation += GetSuffixForStatusExplanation(StatusExplanation.OtherDuplicatesPosition);
                                }
                            }
                        }
                        // The statuses still differ: Active on either side makes both Active;
                        // otherwise an Unused side adopts the other's status, and Passive against
                        // PassiveActive is left as it is.
                        if (subObject.Status != modelURIDictionary[subObjectKey].Status.ToString())
                        {
                            if ((subObject.Status == Status.Active.ToString()) || (modelURIDictionary[subObjectKey].Status == Status.Active))
                            {
                                subObject.Status = Status.Active.ToString();
                                subObject.StatusKey += GetSuffixForStatusExplanation(StatusExplanation.OtherDuplicatesStatus);
                                modelURIDictionary[subObjectKey].Status = Status.Active;
                                modelURIDictionary[subObjectKey].StatusExplanation += GetSuffixForStatusExplanation(StatusExplanation.OtherDuplicatesStatus);
                            }
                            if (subObject.Status == Status.Unused.ToString())
                            {
                                subObject.Status = modelURIDictionary[subObjectKey].Status.ToString();
                                subObject.StatusKey += GetSuffixForStatusExplanation(StatusExplanation.OtherDuplicatesStatus);
                                continue;
                            }
                            else
                            {
                                if (modelURIDictionary[subObjectKey].Status == Status.Unused)
                                {
                                    modelURIDictionary[subObjectKey].Status = ConvertStringToStatus(subObject.Status);
                                    modelURIDictionary[subObjectKey].StatusExplanation += GetSuffixForStatusExplanation(StatusExplanation.OtherDuplicatesStatus);
                                }
                            }
                        }
                        // Each merged duplicate appends its own "g" id, so the record ends as a
                        // chain such as "g1_g3_g1"; sub-objects that copied the recorded status
                        // skip this step through continue.
                        if (subObject.MaterialKey != "")
                        {
                            modelURIDictionary[subObjectKey].DuplicationKey += '_' + GetDuplicationKey(subObject);
                        }
                    }
                }
            }

            int numbersubObjectsMarkedAsDuplicatedEliminated = 0;
            int numbersubObjectsMarkedAsTotalUnused = 0;
            // Counts, per finished chain, how many Passive or PassiveActive names share it; names
            // that share a chain can be merged in every duplicate at once.
            IDictionary<string, int> durationKeyOccurrence = new Dictionary<string, int>();

            foreach (var subOb in modelURIDictionary)
            {
                if (subOb.Value.Status == Status.Passive || subOb.Value.Status == Status.PassiveActive)
                {
                    if (durationKeyOccurrence.ContainsKey(subOb.Value.DuplicationKey))
                    {
                        durationKeyOccurrence[subOb.Value.DuplicationKey]++;
                    }
                    else
                    {
                        durationKeyOccurrence.Add(subOb.Value.DuplicationKey, 1);
                    }
                }
            }

            //Update all subObjects in the rest of the jigObjects
            int numberOfDuplicatedModels = modURI.JigObjects.Count;
            // Deleted duplicates count all their sub-objects as deleted and are left out of the
            // multipliers below.
            int numberOfTotalUnusedDeleteChildSubObjects = 0;
            int numberOfTotalUnusedJigObjects = 0;

            for (int modelIndex = 0; modelIndex < modURI.JigObjects.Count; modelIndex++)
            {
                if (modURI.JigObjects[modelIndex].ToDelete)
                {
                    numberOfTotalUnusedDeleteChildSubObjects += modURI.JigObjects[modelIndex].SubObjects.Count;
                    numberOfTotalUnusedJigObjects++;
                }
                else
                {
                    foreach (var subObject in modURI.JigObjects[modelIndex].SubObjects)
                    {
                        // A kept duplicate takes the record's status when the record is Active or
                        // the sub-object is Unused, so in those cases every copy of a name ends
                        // with the same status.
                        if ((modelURIDictionary[subObject.Name].Status == Status.Active) || (subObject.Status == Status.Unused.ToString()))
                        {
                            if (subObject.Status != modelURIDictionary[subObject.Name].Status.ToString())
                            {
                                subObject.Status = modelURIDictionary[subObject.Name].Status.ToString();
                                subObject.StatusKey += GetSuffixForStatusExplanation(StatusExplanation.OtherDuplicatesStatus);
                            }
                        }
                        string key = modelURIDictionary[subObject.Name].DuplicationKey;
                        // The material key is replaced by the chain, so merging in the output
                        // follows the combined material history of all duplicates.
                        subObject.MaterialKey = modelURIDictionary[subObject.Name].DuplicationKey;
                        if ((subObject.Status == Status.Passive.ToString()) || (subObject.Status == Status.PassiveActive.ToString()))
                        {
                            // Only the first model is counted, because every kept duplicate has
                            // the same names and the count is later multiplied by the number of
                            // kept duplicates.
                            if (durationKeyOccurrence[key] >= 2)
                            {
                                if (modelIndex == 0)
                                {
                                    numbersubObjectsMarkedAsDuplicatedEliminated++;
                                }
                            }
                            else
                            {
                                // A chain held by one name has nothing to merge with, so the
                                // sub-object becomes Active.
                                subObject.Status = Status.Active.ToString();
                                subObject.StatusKey += GetSuffixForStatusExplanation(StatusExplanation.UniqueDuplicationKey);
                            }
                        }

                        if (subObject.Status == Status.Unused.ToString())
                        {
                            if (modelIndex == 0)
                            {
                                numbersubObjectsMarkedAsTotalUnused++;
                            }
                        }
                    }
                }
            }

            foreach (var durationKeyPair in durationKeyOccurrence)
            {
                // Each shared chain keeps one sub-object, so one is taken back per chain: three
                // names on one chain count 3 above and 2 after this.
                if (durationKeyPair.Value >= 2)
                {
                    numbersubObjectsMarkedAsDuplicatedEliminated--;
                }
            }

            // With three duplicates, one of them deleted with 10 sub-objects, and a first model
            // with 2 merged and 1 unused, merged grows by 2×2 = 4 and deleted by 1×2 + 10 = 12.
            _numberMergedSubObjects += numbersubObjectsMarkedAsDuplicatedEliminated * (numberOfDuplicatedModels - numberOfTotalUnusedJigObjects);
            _numberSubObjectsToDelete += numbersubObjectsMarkedAsTotalUnused * (numberOfDuplicatedModels - numberOfTotalUnusedJigObjects) + numberOfTotalUnusedDeleteChildSubObjects;

            // Reduction per kept duplicate, 3 in the example above; BuildInputData subtracts it
            // from each kept model's sub-object count.
            numbersubObjectsUnusedAfterOptimizations = numbersubObjectsMarkedAsDuplicatedEliminated + numbersubObjectsMarkedAsTotalUnused;

            return numbersubObjectsUnusedAfterOptimizations;
        }

        /// <summary>
        /// Compare current sub-objects with the same sub-objects on the effective stage before the current one and update their parameters and status
        /// </summary>
        /// <param name="subObName"></param>
        /// <param name="subObjectParam"></param>
        /// <param name="stageIndex"></param>
        private static void CheckSubObjectStageParametersAndUpdateStatus(string subObName, ObjectStageParameters subObjectParam, int stageIndex)
        {
            List<StatusExplanation> statusSuffixExpl;
            // Features are read from this stage's snapshot, so a feature switched on at any later
            // stage can make the element Active.
            bool activeSubOb = CheckSubObjBoolParametersGetSuffix(subObjectParam, out statusSuffixExpl);

            //In case a sub-object is on the stage, but not on the previous stage of the index, mark it as Active.
            if (!_subObjectParameters.ContainsKey(subObName))
            {
                // First appearance after stage 0: this snapshot becomes the reference for later
                // stages, and its reason starts as Enabled in place of the empty explanation.
                _subObjectParameters.Add(subObName, subObjectParam);
                _subObjectParameters[subObName].StatusExplanation = GetSuffixForStatusExplanation(stageIndex, StatusExplanation.Enabled);
                MaterialKey matKeyParam;

                // The caller has just registered this id through GetMaterialKey, so the lookup
                // finds it.
                if (_subObjectMaterialKey.TryGetValue(subObjectParam.MaterialAndParentKey, out matKeyParam))
                {
                    // A transparent element is Unused, and its position is kept so that a later
                    // material change at a different position can mark it PassiveActive.
                    if (matKeyParam.MaterialData?.GetColor().a == 0)
                    {
                        _subObjectStatus[subObName] = Status.Unused;
                        _subObjectParameters[subObName].StatusExplanation = GetSuffixForStatusExplanation(stageIndex, new List<StatusExplanation>() { StatusExplanation.Enabled, StatusExplanation.AlphaZero });
                        _unusedSubObjectPreviousPosition[subObName] = subObjectParam.Position;
                    }
                    // The feature check comes after the transparency check, so features override
                    // Unused.
                    if (activeSubOb)
                    {
                        _subObjectStatus[subObName] = Status.Active;
                        _subObjectParameters[subObName].StatusExplanation += GetSuffixForStatusExplanation(stageIndex, statusSuffixExpl);

                        if (subObName.Contains("InnerParent"))
                        {
                            _subObjectParameters[subObName].CanBeDeleted = false;
                        }
                    }
                }

            }
            //If not, compare both stages and update material/position key
            else
            {
                var fullMaterialKey = _subObjectParameters[subObName].MaterialAndParentKey;
                // The material chain looks like "c1s3c4"; the text from the last 'c' is the latest
                // id, here "c4", so a change is detected against the most recent material, not the
                // first.
                var originalMaterialKey = fullMaterialKey.Substring(fullMaterialKey.LastIndexOf('c'));
                bool diffMaterialKey = subObjectParam.MaterialAndParentKey != originalMaterialKey;
                var fullPositionKey = _subObjectParameters[subObName].PositionKey;
                // Likewise the last 'p' segment of "p0s2p1" is "p1", the latest offset from the
                // first recorded position.
                var originalPositionKey = fullPositionKey.Substring(fullPositionKey.LastIndexOf('p'));
                bool diffPositionKey = subObjectParam.PositionKey != originalPositionKey;

                bool diffRotation = subObjectParam.Rotation != _subObjectParameters[subObName].Rotation;
                bool diffScale = subObjectParam.Scale != _subObjectParameters[subObName].Scale;
                bool diffParent = subObjectParam.ParentName != _subObjectParameters[subObName].ParentName;
                bool diffHidden = subObjectParam.Hidden != _subObjectParameters[subObName].Hidden;

                // The reason is rebuilt from this stage's features and differences, e.g.
                // "step2Spinstep2Rotation", and then replaces the stored explanation, so only the
                // latest compared stage is described and an unchanged stage leaves it empty.
                string suffix = GetSuffixForStatusExplanation(stageIndex, statusSuffixExpl);
                if (diffRotation)
                {
                    suffix += GetSuffixForStatusExplanation(stageIndex, StatusExplanation.Rotation);
                }
                if (diffScale)
                {
                    suffix += GetSuffixForStatusExplanation(stageIndex, StatusExplanation.Scale);
                }
                if (diffParent)
                {
                    suffix += GetSuffixForStatusExplanation(stageIndex, StatusExplanation.Parent);
                }
                if (diffPositionKey)
                {
                    suffix += GetSuffixForStatusExplanation(stageIndex, StatusExplanation.Position);
                }
                if (diffMaterialKey)
                {
                    suffix += GetSuffixForStatusExplanation(stageIndex, StatusExplanation.MaterialKey);
                }
                if (diffHidden)
                {
                    suffix += GetSuffixForStatusExplanation(stageIndex, StatusExplanation.Hidden);
                }

                _subObjectParameters[subObName].StatusExplanation = suffix;

                Status status;
                // An Unused element whose current material is transparent is raised to Active only
                // by a feature; its position is recorded whenever its material id is found, for
                // the reappearance check further down.
                if (_subObjectStatus.TryGetValue(subObName, out status) && status == Status.Unused)
                {
                    MaterialKey matKeyParam;
                    if (subObjectParam.MaterialAndParentKey != null && _subObjectMaterialKey.TryGetValue(subObjectParam.MaterialAndParentKey, out matKeyParam))
                    {
                        if (matKeyParam.MaterialData?.GetColor().a == 0)
                        {
                            if (activeSubOb)
                            {
                                _subObjectStatus[subObName] = Status.Active;
                                if (subObName.Contains("InnerParent"))
                                {
                                    _subObjectParameters[subObName].CanBeDeleted = false;
                                }
                            }
                        }

                        _unusedSubObjectPreviousPosition[subObName] = subObjectParam.Position;
                    }
                }

                // Rotation, scale, parent or visibility changes, a feature or a custom pivot
                // cannot be expressed by merging, so the element becomes Active.
                if (diffRotation || diffScale || diffParent || diffHidden || activeSubOb || subObjectParam.HasCustomPivot)
                {
                    _subObjectStatus[subObName] = Status.Active;
                    if (activeSubOb && subObName.Contains("InnerParent"))
                    {
                        _subObjectParameters[subObName].CanBeDeleted = false;
                    }
                }
                else
                {
                    // Only position and material changes remain, recorded as "s{stage}{id}"
                    // segments: a move on stage 2 by an offset with id p3 turns "p0" into "p0s2p3"
                    // and the status into PassiveActive.
                    if (diffPositionKey && diffMaterialKey)
                    {
                        _subObjectParameters[subObName].PositionKey += 's' + stageIndex.ToString() + subObjectParam.PositionKey;
                        _subObjectParameters[subObName].MaterialAndParentKey += 's' + stageIndex.ToString() + subObjectParam.MaterialAndParentKey;
                        _subObjectStatus[subObName] = Status.PassiveActive;
                    }
                    else if (diffPositionKey)
                    {
                        _subObjectParameters[subObName].PositionKey += 's' + stageIndex.ToString() + subObjectParam.PositionKey;
                        _subObjectStatus[subObName] = Status.PassiveActive;
                    }
                    else if (diffMaterialKey)
                    {
                        // A material change alone leaves PassiveActive and Passive as they are;
                        // only an Unused element changes, to Passive.
                        _subObjectParameters[subObName].MaterialAndParentKey += 's' + stageIndex.ToString() + subObjectParam.MaterialAndParentKey;
                        if (_subObjectStatus[subObName] == Status.Unused)
                        {
                            _subObjectStatus[subObName] = Status.Passive;
                            if (_unusedSubObjectPreviousPosition.ContainsKey(subObName))
                            {
                                //If a subObject was unused on this stage, but on another stage this param has the same material key AND a different position key it's marked as PassiveActive
                                if (_unusedSubObjectPreviousPosition[subObName] != subObjectParam.Position)
                                {
                                    // The id is for the vector from the current position to the
                                    // earlier unused position, appended as "s{stage}{id}".
                                    string changedPositionKey = GetPositionKey(new PositionKey(_unusedSubObjectPreviousPosition[subObName], subObjectParam.Position));
                                    _subObjectStatus[subObName] = Status.PassiveActive;
                                    _subObjectParameters[subObName].PositionKey += 's' + stageIndex.ToString() + changedPositionKey;
                                }
                            }
                        }
                    }
                }
            }
        }

        private static string GetMaterialKey(MaterialKey materialKeyParam)
        {
            // Linear search for an entry with equal material, tested with object.Equals so the
            // result depends on how StageMaterialData defines equality, and equal parent name. The
            // counter ends at the entry count plus one, so with c1 and c2 stored and no match the
            // new id is "c3".
            int materialKeyCounter = 1;
            foreach (var matKeyDict in _subObjectMaterialKey)
            {
                var dictionaryParamComparer = matKeyDict.Value;

                bool equelMaterials = Equals(dictionaryParamComparer.MaterialData, materialKeyParam.MaterialData);
                bool equelParent = dictionaryParamComparer.ParentName == materialKeyParam.ParentName;
                if (equelMaterials && equelParent)
                {
                    return matKeyDict.Key;
                }

                materialKeyCounter++;
            }

            string newMaterialKey = "c" + materialKeyCounter.ToString();
            _subObjectMaterialKey.Add(newMaterialKey, materialKeyParam);
            return newMaterialKey;
        }

        private static string GetPositionKey(PositionKey PositionGap)
        {
            // A zero offset, tested component by component, is "p0" and is not stored, so unmoved
            // elements share it.
            if ((PositionGap.DifferenceBetweenPositions[0] == 0) && (PositionGap.DifferenceBetweenPositions[1] == 0) && (PositionGap.DifferenceBetweenPositions[2] == 0))
            {
                return "p0";
            }

            int positionKeyCounter = 1;
            foreach (var positionKey in _subObjectPositionKeys)
            {
                // Other offsets match through Unity's approximate Vector3 equality; an unmatched
                // offset gets "p" plus the entry count plus one.
                if (positionKey.Value.DifferenceBetweenPositions == PositionGap.DifferenceBetweenPositions)
                {
                    return positionKey.Key;
                }

                positionKeyCounter++;
            }

            string newPositionKey = "p" + positionKeyCounter.ToString();
            _subObjectPositionKeys.Add(newPositionKey, PositionGap);
            return newPositionKey;
        }

        private static string GetDeleteKey(string deleteKey)
        {
            // Same scheme for visibility strings: equal strings share an id, and an unmatched one
            // gets "d" plus the entry count plus one.
            int deleteKeyCounter = 1;
            foreach (var delKey in _subObjectDeleteKey)
            {
                if (delKey.Value == deleteKey)
                {
                    return delKey.Key;
                }

                deleteKeyCounter++;
            }

            string newPositionKey = "d" + deleteKeyCounter.ToString();
            _subObjectDeleteKey.Add(newPositionKey, deleteKey);
            return newPositionKey;
        }

        private static bool CheckSubObjBoolParametersGetSuffix(ObjectStageParameters subObjParams, out List<StatusExplanation> suffixStatusExplanation)
        {
            // Returns true when any feature is present and lists a reason for each in fixed order:
            // VisibleLabel, Action, Video, Sound, Spin, Text, Pivot. A label counts only when it
            // is both set and visible on this stage.
            suffixStatusExplanation = new List<StatusExplanation>();
            if ((subObjParams.IsLabelVisible && subObjParams.HasLabel) || subObjParams.HasAction ||
                subObjParams.HasSound || subObjParams.HasVideo || subObjParams.HasSpin || subObjParams.HasText || subObjParams.HasCustomPivot)
            {
                if (subObjParams.IsLabelVisible && subObjParams.HasLabel)
                {
                    suffixStatusExplanation.Add(StatusExplanation.VisibleLabel);
                }
                if (subObjParams.HasAction)
                {
                    suffixStatusExplanation.Add(StatusExplanation.Action);
                }
                if (subObjParams.HasVideo)
                {
                    suffixStatusExplanation.Add(StatusExplanation.Video);
                }
                if (subObjParams.HasSound)
                {
                    suffixStatusExplanation.Add(StatusExplanation.Sound);
                }
                if (subObjParams.HasSpin)
                {
                    suffixStatusExplanation.Add(StatusExplanation.Spin);
                }
                if (subObjParams.HasText)
                {
                    suffixStatusExplanation.Add(StatusExplanation.Text);
                }
                if (subObjParams.HasCustomPivot)
                {
                    suffixStatusExplanation.Add(StatusExplanation.Pivot);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Convert the string of "Active", "Passive", "PassiveActive" or "Unused" into the corresponding Enumeration value
        /// </summary>
        public static Status ConvertStringToStatus(this string statusString)
        {
            // Any other text, null included, maps to Unused.
            switch (statusString)
            {
                case "Active":
                    return Status.Active;
                case "Passive":
                    return Status.Passive;
                case "PassiveActive":
                    return Status.PassiveActive;
                default:
                    return Status.Unused;
            }
        }

        /// <summary>
        /// Discard the unityUID and return only the original name of the sub-object
        /// </summary>
        /// <param name="subObName">uniqueName_name</param>
        /// <returns>name</returns> 
        private static string GetNameOfSubObject(string subObName)
        {
            // Splits at the first underscore only, so "ID_Left_Arm" gives "Left_Arm"; a name
            // without an underscore is returned as it is.
            if (subObName.Contains("_"))
            {
                string[] _nameSplitted = subObName.Split(new[] { '_' }, 2);
                return _nameSplitted[1];
            }
            return subObName;
        }

        /// <summary>
        /// Convert a StatusExplanation enum value into its string format with underscore character and CamelCaps extracted from the enum type
        /// </summary>
        /// <param name="statusExplanation"></param>
        /// <returns></returns>
        private static string GetSuffixForStatusExplanation(StatusExplanation statusExplanation)
        {
            if (statusExplanation == StatusExplanation.Empty)
            {
                return "";
            }

            // Rotation gives "_Rotation"; this form is used on SubObject.StatusKey while the
            // output is built, where no stage applies.
            return string.Format("_{0}", statusExplanation);
        }

        /// <summary>
        /// Convert a StatusExplanation enum value into its string format with underscore character and CamelCaps extracted from the enum type
        /// plus "step" and the current stage index
        /// </summary>
        private static string GetSuffixForStatusExplanation(int stageIndex, StatusExplanation statusExplanation)
        {
            if (statusExplanation == StatusExplanation.Empty)
            {
                return "";
            }

            // No separator is added: stage 2 with Rotation gives "step2Rotation".
            return string.Format("step{0}{1}", stageIndex, statusExplanation);
        }

        /// <summary>
        /// Convert a list of StatusExplanation enums into a list of its string format with underscore character and CamelCaps extracted from the enum type
        /// plus "step" and the current stage index
        /// </summary>
        private static string GetSuffixForStatusExplanation(int stageIndex, List<StatusExplanation> listStatusExplanation)
        {
            // Empty entries are skipped and an empty list yields ""; stage 1 with Action and Text
            // gives "step1Actionstep1Text".
            string suffixString = "";

            foreach (StatusExplanation statusExpl in listStatusExplanation)
            {
                if (statusExpl != StatusExplanation.Empty)
                {
                    suffixString += string.Format("step{0}{1}", stageIndex, statusExpl);
                }
            }

            return suffixString;
        }

        private static void UpdateSubObjectParametersAndStatus(string parentName, int stageIndex)
        {
            // The parameters are indexed directly, so the parent must already be recorded.
            _subObjectParameters[parentName].CanBeDeleted = false;
            _subObjectParameters[parentName].StatusExplanation += GetSuffixForStatusExplanation(stageIndex, StatusExplanation.ExternalParent);
            _subObjectStatus[parentName] = Status.Active;
        }

        /// <summary>
        /// Check if a subObject has a different parent from the base model
        /// </summary>
        /// <param name="elementStageData"></param>
        /// <returns></returns>
        private static bool CheckIfExternalParent(ElementToDataMap elementStageData)
        {

            // A missing ModelUID or ParentModelUID counts as external, as does a parent from
            // another model.
            if ((elementStageData.ModelUID == null) || (elementStageData.ElementData.ParentModelUID == null) || (elementStageData.ModelUID != elementStageData.ElementData.ParentModelUID))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Check if a subObject has a duplicated in another jig model, name file (inside model URI), and return the corresponding unique key to this duration that is later added to the material key.
        /// </summary>
        /// <param name="subOb"></param>
        /// <returns>Unique positional key</returns>
        private static string GetDuplicationKey(SubObject subOb)
        {
            // Finds the "g" id by material key alone, and a new one is "g" plus the entry count
            // plus one. The table is shared by every URI in one report, so equal material keys get
            // the same id across different files.
            int duplicationKeyCounter = 1;
            foreach (var _subObDurationKey in _subObjectDuplicationKey)
            {
                if (_subObDurationKey.Value.MaterialAndParentKey == subOb.MaterialKey)
                {
                    return _subObDurationKey.Key;
                }

                duplicationKeyCounter++;
            }

            string newDuplicationKey = "g" + duplicationKeyCounter.ToString();

            DuplicationKey newDuplKeyParams = new DuplicationKey(subOb);

            _subObjectDuplicationKey.Add(newDuplicationKey, newDuplKeyParams);
            return newDuplicationKey;
        }

        public static void SaveReport(BlenderInputData inputData)
        {
            var instance = JigSingleton<ServerManager>.Instance;
            // Uploads the report's JSON with its before and after counts; the callback shows a
            // native alert on failure and a popup on success.
            instance.UploadMovoJig(inputData.JigId, JsonUtility.ToJson(inputData).ToBytes(), inputData.NumberSubObjectsBefore, inputData.NumberSubObjectsAfter, true, (success) =>
            {
                if (!success)
                {
                    AlertManager.ShowNativeAlert("Oops...", "Something went wrong while uploading your file. Please check your internet connection and try again.");
                }
                else
                {
                    JigSingleton<UIToolkit.UIManager>.Instance.ShowPopup("Uploaded Movo", "SUCCESS", UIToolkit.PopupType.None, true);
                }
            });
            
        }
    }
}
