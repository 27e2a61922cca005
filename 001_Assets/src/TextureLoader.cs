using System;
using QuanoRen.Core;
using UnityEngine;

// Makes Unity textures from image bytes and loads a jig's textures.
public static class TextureLoader
{
    public static Texture2D MakeTexture2D(byte[] bytes, string extension, string textureType = null, JigTexture jigTexture = null)
    {
        var linear = textureType == "normal" || textureType == "rma";
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear);
        if (bytes == null || !texture.LoadImage(bytes))
        {
            Debug.LogWarning($"Couldn't read the {extension} image {jigTexture?.FileName}");
        }

        texture.name = jigTexture?.FileName ?? "";
        return texture;
    }

    // Loads the jig texture's image from the device, or the server when it is not there yet, then calls back.
    public static void LoadJigTexture(JigTexture jigTexture, Action<JigTexture> onLoaded = null)
    {
        var jigId = DataManager.JigMetaData.Id;
        if (FileIOCore.TextureExists(jigId, jigTexture.FileName, out var extension))
        {
            jigTexture.UnityTexture = MakeTexture2D(FileIOCore.LoadTextureFromFile(jigId, jigTexture.FileName), extension, jigTexture.TextureType, jigTexture);
            onLoaded?.Invoke(jigTexture);
            return;
        }

        ServerManager.Instance.DownloadTexture(jigTexture, () => onLoaded?.Invoke(jigTexture));
    }
}
