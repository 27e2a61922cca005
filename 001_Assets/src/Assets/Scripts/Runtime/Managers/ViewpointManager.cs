/*
 * Stores per-stage camera viewpoints for an orbiting camera, applies them, and keeps a cache of
 * per-stage screenshots keyed by stage UID. Viewpoints are saved from the live camera into the
 * current stage, copied from the current stage to other stages, and replayed by asking
 * bl_CameraOrbit to tween there. MoveToViewpointAndCapture chains that tween with an off-screen
 * render that fills the cache on the first visit to a stage while it is current. The orbit
 * component is looked up in Start and again lazily in IsCurrentCameraSameAsViewpoint, while
 * CreateViewpoint uses it without a null check.
 */
using System;
using System.Collections.Generic;
using QuanoRen.UI;
using UnityEngine;

/// <summary>
///   Handles the logic for setting/restoring the camera's viewpoint.
/// </summary>
public class ViewpointManager : JigSingleton<ViewpointManager>
{
  /// <summary>
  /// Used by MoveToViewpoint when no speed is given, and as the default duration of both tween
  /// methods.
  /// </summary>
  private const float DEFAULT_DURATION = 2.0f;

  /// <summary>
  /// Entries stay until DeleteViewpoint removes the current stage's entry or ClearCache empties the
  /// cache; CreateViewpointTexture overwrites an existing entry.
  /// </summary>
  private Dictionary<string, Texture2D> _viewpointTextureCache = new();
  private bl_CameraOrbit _cameraOrbit;

  public void Start()
  {
    _cameraOrbit = GameManager.Instance.MainCamera.GetComponent<bl_CameraOrbit>();
  }

  /// <summary>
  /// Compares only the stage's first viewpoint. Position and target use Unity's Vector3 ==, which
  /// tolerates tiny differences, and distance uses Mathf.Approximately.
  /// </summary>
  public bool IsCurrentCameraSameAsViewpoint(StageData stageData)
  {
    if (_cameraOrbit == null)
    {
      _cameraOrbit = GameManager.Instance.MainCamera.GetComponent<bl_CameraOrbit>();
    }

    if (_cameraOrbit == null)
    {
      return false;
    }

    var viewpoint = stageData.GetFirstViewpoint();
    if (viewpoint == null)
    {
      return false;
    }

    // Quaternion.Angle returns degrees, so the rotations must agree to within a thousandth of a
    // degree.
    bool isRotationEqual = Quaternion.Angle(_cameraOrbit.transform.rotation, viewpoint.Rotation) < 0.001f;

    return _cameraOrbit.transform.position == viewpoint.Position &&
           Mathf.Approximately(_cameraOrbit.Distance, viewpoint.Distance) &&
           isRotationEqual &&
           _cameraOrbit.Target.position == viewpoint.TargetPosition;
  }

  /// <summary>
  ///   Set the current viewpoint to all stages.
  /// </summary>
  public void SetViewpointForAll()
  {
    SetViewpointForStages(StageManager.Instance.Stages);
  }

  /// <summary>
  ///   Set the current viewpoint to all following stages.
  /// </summary>
  public void SetViewpointForAllFollowing()
  {
    SetViewpointForStages(StageManager.Instance.FollowingStages);
  }

  /// <summary>
  ///   Set the current viewpoint to all previous stages.
  /// </summary>
  public void SetViewpointForAllPrevious()
  {
    SetViewpointForStages(StageManager.Instance.PreviousStages);
  }

  /// <summary>
  ///   Set the current viewpoint to the active stage only.
  /// </summary>
  public void SetViewpointForCurrent()
  {
    SetViewpointForStages(new List<StageData> { StageManager.Instance.CurrentStage });
  }

  /// <summary>
  ///   Set the current viewpoint to the next stage only.
  /// </summary>
  public void SetViewpointForNextOnly()
  {
    SetViewpointForStages(new List<StageData> { StageManager.Instance.FollowingStage });
  }

  /// <summary>
  ///   Set the current viewpoint to the previous stage only.
  /// </summary>
  public void SetViewpointForPreviousOnly()
  {
    SetViewpointForStages(new List<StageData> { StageManager.Instance.PreviousStage });
  }

  /// <summary>
  /// Null entries are skipped, so the single-stage wrappers do nothing when there is no following
  /// or previous stage. Every stage copies from CurrentStage, so SetViewpointForCurrent copies the
  /// current stage onto itself.
  /// </summary>
  public void SetViewpointForStages(List<StageData> stages)
  {
    foreach (var stage in stages)
    {
      if (stage == null)
      {
        continue;
      }

      stage.CopyViewpoint(StageManager.Instance.CurrentStage);
    }
  }

  public bool HasTextureCached(StageData stageData)
  {
    return _viewpointTextureCache.ContainsKey(stageData.UID);
  }

  /// <summary>
  /// Always captures a new image, even when one is cached. If there is no main camera, null is
  /// stored under the UID, and HasTextureCached then reports true.
  /// </summary>
  public Texture2D CreateViewpointTexture(StageData stageData, int textureWidth, int textureHeight)
  {
    var texture = CaptureViewpointScreenshot(textureWidth, textureHeight);
    _viewpointTextureCache[stageData.UID] = texture;
    return texture;
  }

  /// <summary>
  /// Returns null when the stage has no active viewpoint, even if a texture is cached, and when
  /// nothing has been captured yet.
  /// </summary>
  public Texture2D GetViewpointTexture(StageData stageData)
  {
    if (!stageData.IsViewpointActive())
    {
      return null;
    }

    Texture2D viewpointTexture = null;

    if (_viewpointTextureCache.TryGetValue(stageData.UID, out var texture))
    {
      viewpointTexture = texture;
    }

    return viewpointTexture;
  }

  private Texture2D CaptureViewpointScreenshot(int textureWidth, int textureHeight)
  {
    var mainCamera = Camera.main;
    if (mainCamera == null)
    {
      Debug.LogError("[ViewpointHandler] Main camera not found");
      return null;
    }

    // Hide the platform while we're taking a screenshot
    GameManager.Instance.GroundPlatform.SetVisibility(false);

    // The camera's aspect is set to the texture's, for example 320x180 gives 1.777…, so the render
    // is not stretched. ResetAspect in the finally block hands the aspect back to the screen.
    var aspectRatio = (float)textureWidth / textureHeight;
    var renderTexture = new RenderTexture(textureWidth, textureHeight, 24)
    {
      antiAliasing = 8,
      mipMapBias = -0.5f,
      anisoLevel = 9,
      filterMode = FilterMode.Trilinear
    };

    var originalRenderTexture = mainCamera.targetTexture;
    var originalRenderTextureActive = RenderTexture.active;

    // The finally block restores the camera, the active render texture and the platform even if
    // rendering or reading throws.
    try
    {
      mainCamera.aspect = aspectRatio;
      mainCamera.targetTexture = renderTexture;
      mainCamera.Render();

      // ReadPixels reads from RenderTexture.active, so this assignment must come before it.
      RenderTexture.active = renderTexture;

      var texture = new Texture2D(textureWidth, textureHeight, TextureFormat.RGB24, false);
      texture.ReadPixels(new Rect(0, 0, textureWidth, textureHeight), 0, 0);
      texture.Apply();

      return texture;
    }
    finally
    {
      // Restore original camera state
      mainCamera.targetTexture = originalRenderTexture;
      mainCamera.ResetAspect();
      RenderTexture.active = originalRenderTextureActive;
      UnityEngine.Object.Destroy(renderTexture);

      // Re-enable the platform now that we're done taking the screenshot
      GameManager.Instance.GroundPlatform.SetVisibility(true);
    }
  }

  public void ClearCache()
  {
    _viewpointTextureCache.Clear();
  }

  /// <summary>
  /// Does nothing without a main camera. It saves the main camera's transform together with the
  /// orbit's distance and target.
  /// </summary>
  public void CreateViewpoint()
  {
    if (Camera.main != null)
    {
      StageManager.Instance.CurrentStage.SaveViewpoint(Camera.main.transform, _cameraOrbit.Distance, _cameraOrbit.Target.position);
      EventManager.TriggerEvent(Events.ViewpointCreated);
    }
  }

  public void DeleteViewpoint()
  {
    StageManager.Instance.CurrentStage.RemoveViewpoint();
    _viewpointTextureCache.Remove(StageManager.Instance.CurrentStage.UID);
    EventManager.TriggerEvent(Events.ViewpointDeleted);
  }

  /// <summary>
  /// A null tweenSpeed falls back to DEFAULT_DURATION. Unlike MoveCameraToViewpoint, a stage
  /// without a viewpoint returns here without a warning.
  /// </summary>
  public void MoveToViewpoint(StageData stageData, float? tweenSpeed = null)
  {
    if (!stageData.IsViewpointActive())
    {
      return;
    }

    var speed = tweenSpeed ?? DEFAULT_DURATION;

    MoveCameraToViewpoint(stageData, speed);
  }

  public void MoveCameraToViewpoint(StageData stageData, float duration = DEFAULT_DURATION, bool snapToExactValues = false, Action onComplete = null)
  {
    if (!stageData.IsViewpointActive())
    {
      Debug.LogWarning("[ViewpointHandler] Stage has no viewpoint to move to");
      return;
    }

    if (_cameraOrbit == null)
    {
      Debug.LogError("[ViewpointHandler] bl_CameraOrbit component not found on main camera");
      return;
    }

    var viewpoint = stageData.GetFirstViewpoint();
    _cameraOrbit.MoveCameraToViewpoint(viewpoint.TargetPosition, viewpoint.Rotation, viewpoint.Distance, duration, snapToExactValues, onComplete);
  }

  /// <summary>
  /// Snapping defaults to true here, so the capture is taken at the exact saved values. The
  /// callback runs after the tween.
  /// </summary>
  public void MoveToViewpointAndCapture(StageData stageData, float duration = DEFAULT_DURATION, bool snapToExactValues = true, Action<Texture2D> onTextureCaptured = null)
  {
    if (!stageData.IsViewpointActive())
    {
      Debug.LogWarning("[ViewpointHandler] Stage has no viewpoint to move to");
      return;
    }

    MoveCameraToViewpoint(stageData, duration, snapToExactValues, () =>
    {
      // Captures only when the stage is still current after the tween and has no cached texture.
      // Otherwise onTextureCaptured is never invoked.
      if (StageManager.Instance.CurrentStage == stageData && !HasTextureCached(stageData))
      {
        // We cache the texture after the first time we visit a stage.
        if (!UIController.Instance.MainCanvasController.WorkspaceController.PropertiesPanel.TryGetViewpointPreviewSize(out var textureWidth, out var textureHeight))
        {
          Debug.LogError("The preview or preview rect was null when trying to capture a screenshot.");
          onTextureCaptured?.Invoke(null);
          return;
        }

        var texture = CreateViewpointTexture(stageData, textureWidth, textureHeight);
        onTextureCaptured?.Invoke(texture);
      }
    });
  }
}
