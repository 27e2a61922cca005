using UnityEngine;

namespace QuanoRen.Extensions
{
    // What a material lets the user do with it.
    public static class MaterialExtensions
    {
        // Whether the user may put an image of their own on the material: its shader has a main texture.
        public static bool AllowsCustomTextures(this Material material)
        {
            return material != null && material.HasProperty("_MainTex");
        }
    }
}
