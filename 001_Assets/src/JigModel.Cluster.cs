using System.Collections.Generic;
using System.Threading.Tasks;
using QuanoRen.Core;
using UnityEngine;

public partial class JigModel
{
    public ModelFileFormat Format;

    // Applies the pipeline's description (materials, textures, parenting) to the imported children.
    public async Task LoadMemeMetaData(List<Transform> children, bool skipParenting)
    {
        if (MemeMetaToApplyOnImport == null) return;
        await MemeMetaUtility.LoadMemeMetaData(MemeMetaToApplyOnImport, children, skipParenting);
    }
}
