/*
 * Renders this object's camera into a small texture and sets it as the thumbnail sprite of a step
 * tile. ApplyScreenshot starts a coroutine that waits for the end of the frame and then calls
 * TakeScreenshotForStepThumbail. That method moves the camera to the main camera's pose, renders
 * into a temporary render texture and copies the pixels out. Unless this component was destroyed,
 * the callback runs and the camera object is deactivated.
 */
using QuanoRen.UI;
using System;
using System.Collections;
using UnityEngine;

public class ScreenshotCameraController : JigBase
{
    public void ApplyScreenshot(GameObject target, Action callback = null)
    {
        StartCoroutine(SetSpriteFromScreenshot(target, callback));
    }

    private IEnumerator SetSpriteFromScreenshot(GameObject target, Action callback)
    {
        yield return new WaitForEndOfFrame();

        // Unity's overloaded equality makes a destroyed component equal null, so gameObject must
        // not be touched here and only the callback runs.
        if (this == null)
        {
            callback?.Invoke();
            yield break;
        }

        if (target == null)
        {
            Debug.LogError("[ScreenshotCameraController] Step tile target was destroyed before the screenshot could be taken. Thumbnail will remain stale.");
            callback?.Invoke();
            gameObject.SetActive(false);
            yield break;
        }

        var newScreenShot = TakeScreenshotForStepThumbail(GetComponent<Camera>(), 179, 155);
        var rect = new Rect(0.0f, 0.0f, newScreenShot.width, newScreenShot.height);

        if (target.TryGetComponent<StepTileController>(out var stc))
        {
            // The rect covers the whole texture, and pivot (0,0) puts the sprite's origin at its
            // bottom-left corner.
            stc.StepThumbnail.sprite =
                Sprite.Create(
                    newScreenShot,
                    rect,
                    new Vector2(0f, 0f),
                    1f);
        }
        else
        {
            Debug.LogError($"[ScreenshotCameraController] {target.name} has no StepTileController. Screenshot was taken but not applied.");
        }

        callback?.Invoke();
        gameObject.SetActive(false);
    }

    public Texture2D TakeScreenshotForStepThumbail(Camera source, int width, int height)
    {
        source.transform.SetPositionAndRotation(Camera.main.transform.position, Camera.main.transform.rotation);

        source.clearFlags = CameraClearFlags.SolidColor;
        RenderTexture rt = new RenderTexture(width, height, 24);
        rt.antiAliasing = 4;
        Texture2D screenShot = new Texture2D(width, height, TextureFormat.RGB24, false);

        source.targetTexture = rt;
        source.Render();
        source.targetTexture = null;
        // ReadPixels copies from the active render texture, so rt must be made active before the
        // copy.
        RenderTexture.active = rt;

        screenShot.ReadPixels(new Rect(0, 0, width, height), 0, 0);

        // Without Apply, the CPU-side pixel changes are not uploaded and the sprite would not show
        // them.
        screenShot.Apply();
        Camera.main.targetTexture = null;
        RenderTexture.active = null; // added to avoid errors
        // Only the Texture2D copy outlives this call, and each call allocates a new one.
        Destroy(rt);

        return screenShot;
    }
}
