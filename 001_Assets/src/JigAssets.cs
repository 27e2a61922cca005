using System;
using System.Collections.Generic;
using QuanoRen.Core.Data;

// The videos and sounds of a jig.
[Serializable]
public partial class JigAssets
{
    public List<JigAsset> Videos = new List<JigAsset>();
    public List<JigAsset> Sounds = new List<JigAsset>();
}
