using System;
using System.Collections.Generic;
using System.IO;
using QuanoRen;
using QuanoRen.Core;
using QuanoRen.Core.FileImport;
using QuanoRen.Core.ServerResponse.MemeMetaResponse;
using QuanoRen.JigElements;
using UnityEngine;
// The manager of the jig's textures; its work on elements is in TextureManagerWorkshop.Cluster.cs.
public class TextureManagerWorkshop : JigSingleton<TextureManagerWorkshop>
{

    // Makes a jig texture of the image (its bytes as given, else read from the file) and puts it on the element.
    public void ImportTextureForElement(GameObject element, string textureType, string path, byte[] bytes, Action<TextureImportResult> callback)
    {
        var result = MakeJigTexture(path, textureType, bytes ?? (File.Exists(path) ? File.ReadAllBytes(path) : null));
        if (result.Error == null && element != null && element.GetComponent<JigElement>() is RenderedElement renderedElement)
        {
            renderedElement.ApplyTexture(result.Texture, true);
        }

        callback?.Invoke(result);
    }

    // Makes a jig texture of the first image (its bytes as given, else read from the file) and puts it on the selected elements.
    public void ImportLocalTexture(List<string> paths, string textureType, byte[] bytes, Action<TextureImportResult> callback)
    {
        var result = paths == null || paths.Count == 0
            ? new TextureImportResult { Error = "No file picked" }
            : MakeJigTexture(paths[0], textureType, bytes ?? (File.Exists(paths[0]) ? File.ReadAllBytes(paths[0]) : null));
        if (result.Error == null)
        {
            foreach (var element in SelectionManager.Instance.SelectedJigElements)
            {
                if (element is RenderedElement renderedElement)
                {
                    renderedElement.ApplyTexture(result.Texture, true);
                }
            }
        }

        callback?.Invoke(result);
    }

    // Asks for an image file and imports it onto the selected elements.
    public void PickTextureFile(string textureType, Action<TextureImportResult> callback)
    {
        FileImporter.PickSingleFile(picked =>
        {
            if (!picked.IsSuccess || string.IsNullOrEmpty(picked.FilePath))
            {
                callback?.Invoke(new TextureImportResult { Error = picked.Error?.Message ?? "No file picked" });
                return;
            }

            ImportLocalTexture(new List<string> { picked.FilePath }, textureType, picked.RawData ?? File.ReadAllBytes(picked.FilePath), callback);
        }, new FileImportOptions { FileTypes = new[] { FileType.IMAGE } });
    }

    public void RemoveTextureForSelectedElements(string shaderPropertyName)
    {
        foreach (var element in SelectionManager.Instance.SelectedJigElements)
        {
            if (element is RenderedElement renderedElement)
            {
                renderedElement.RemoveTexture(shaderPropertyName);
            }
        }
    }

    // The jig texture of a texture a .mememeta file names, kept in the jig's textures.
    public JigTexture BuildMemeMetaTexture(Asset3DData.TextureResourceData textureResourceData, string textureType)
    {
        var jigTexture = new JigTexture
        {
            UID = Guid.NewGuid().ToString(),
            md5 = textureResourceData.Md5,
            FileName = textureResourceData.FileName,
            Uri = textureResourceData.Url,
            TextureType = textureType,
            ShaderPropertyName = JigTextureType.JigToShader(textureType)
        };
        DataManager.JigModelData.Textures.Add(jigTexture);
        return jigTexture;
    }

    private static TextureImportResult MakeJigTexture(string path, string textureType, byte[] bytes)
    {
        if (bytes == null || bytes.Length == 0)
        {
            return new TextureImportResult { Error = "The image is empty" };
        }

        var fileName = Path.GetFileName(path);
        var jigTexture = new JigTexture
        {
            UID = Guid.NewGuid().ToString(),
            FileName = fileName,
            Uri = path,
            TextureType = textureType,
            ShaderPropertyName = JigTextureType.JigToShader(textureType)
        };
        jigTexture.UnityTexture = TextureLoader.MakeTexture2D(bytes, Path.GetExtension(path).TrimStart('.'), textureType, jigTexture);
        DataManager.JigModelData.Textures.Add(jigTexture);
        return new TextureImportResult { Texture = jigTexture };
    }
}
