/*
 * Property control for texture shader properties. It binds to a texture cell and treats two
 * controls as equal when they read the same texture.
 */
using QuanoRen;
using QuanoRen.Core;
using QuanoRen.JigElements;
using QuanoRen.UI;
using UnityEngine;

public class MaterialPropertyControlTexture : MaterialPropertyControl
{
    private TexturePropertyCellController _textureCellController;
    private string _textureType;

    public string CurrentTextureType => _textureType;

    public MaterialPropertyControlTexture(MaterialProperty property, RenderedElement jigElement) : base(property, jigElement)
    {
        MaterialProperty = property;
        // The Jig texture type is derived from the shader property name once and exposed through
        // CurrentTextureType.
        _textureType = JigTextureType.ShaderToJig(property.Name);

        InitialiseUI();
    }

    public override void SetSpawnedUI(GameObject spawnedUI)
    {
        if(!spawnedUI.TryGetComponent(out _textureCellController))
        {
            Debug.LogError("Spawned UI didn't not have a TextureController component.");
            return;
        }

        _textureCellController.Init(this);
    }

    public override bool Equals(MaterialPropertyControl otherControl)
    {
        if (otherControl is MaterialPropertyControlTexture)
        {
            // The success flags of both reads are ignored, and only the two fetched textures are
            // compared, using ==.
            TryGetTexture(out var texture, out _);
            otherControl.TryGetTexture(out var otherTexture, out _);

            return texture == otherTexture;
        }

        return false;
    }
}
