using System;
using System.Collections.Generic;

namespace QuanoRen.Movo
{
    // The Movo report sent to the Blender pipeline: the jig, its models' files with the objects to merge or delete,
    // and the sub-object counts before and after.
    [Serializable]
    public class BlenderInputData
    {
        public string JigId;
        public List<JigModelURI> MemeFiles = new List<JigModelURI>();
        public int NumberSubObjectsBefore;
        public int NumberSubObjectsAfter;
    }
}
