using System;
using UnityEngine;

namespace QuanoRen.Library
{
    // Where a sub-object of a library model sits in its parent.
    [Serializable]
    public class SubObjectTransformData
    {
        public Vector3 Position;
        public Quaternion Rotation = Quaternion.identity;
        public Vector3 Scale = Vector3.one;
    }
}
