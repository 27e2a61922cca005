using System;
using System.Collections.Generic;
using System.Linq;
using QuanoRen.Core;

// The models, materials and textures of a jig.
[Serializable]
public class JigModelData
{
    public List<JigModel> Models = new List<JigModel>();
    public List<JigMaterial> Materials = new List<JigMaterial>();
    public List<JigTexture> Textures = new List<JigTexture>();

    public JigMaterial Material(int id)
    {
        return Materials.FirstOrDefault(m => m.Id == id);
    }

    public JigTexture Texture(string uid)
    {
        return Textures.FirstOrDefault(t => t.UID == uid);
    }
}
