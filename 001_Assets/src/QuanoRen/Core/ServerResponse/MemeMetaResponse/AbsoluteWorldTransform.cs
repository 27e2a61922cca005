using System;
using UnityEngine;

namespace QuanoRen.Core.ServerResponse.MemeMetaResponse
{
    [Serializable]
    public class AbsoluteWorldTransform
    {
        public Vector3 Position;
        public Quaternion RotationQuat;
    }
}
