using System.Collections.Generic;
using System.Linq;
using QuanoRen.Core.Data;
using QuanoRen.Extensions;
using UnityEngine;
using UnityEngine.Video;

namespace QuanoRen {
  public class VideoManager : JigSingleton<VideoManager> {
    [SerializeField] private Texture2D _videoPlaceholderTexture;
    [SerializeField] private VideoClip _videoPlaceholderClip;
    [SerializeField] private TextureWrapMode _videoTextureWrapMode;

    public Texture2D VideoPlaceholderTexture => _videoPlaceholderTexture;
    public VideoClip VideoPlaceholderClip => _videoPlaceholderClip;
    public TextureWrapMode VideoTextureWrapMode => _videoTextureWrapMode;

    private readonly Dictionary<JigVideoAsset, VideoPlayer> _videoPlayerDictionary =
        new Dictionary<JigVideoAsset, VideoPlayer>();

    /// <summary>
    ///   Returns the video player with the same video asset (UID, Loop, Start and End times) as the one provided as
    ///   parameter. If none is found, then a new video player is created.
    /// </summary>
    public VideoPlayer GetOrCreateVideoPlayer(JigVideoAsset videoAsset) {
      // Check if video asset is valid
      if (JigVideoAsset.Exists(videoAsset) == false) {
        return null;
      }

      // Check if a video player for that video asset already exists
      var matchingVideoAsset = _videoPlayerDictionary.Keys.FirstOrDefault(vidAsset =>
          vidAsset.VideoUID == videoAsset.VideoUID && vidAsset.StartSecs == videoAsset.StartSecs &&
          vidAsset.EndSecs == videoAsset.EndSecs && vidAsset.Loop == videoAsset.Loop);

      VideoPlayer result;
      if (matchingVideoAsset == null) {
        // If not, create a new video player
        _videoPlayerDictionary.Add(videoAsset, result = gameObject.AddComponent<VideoPlayer>());
        result.playOnAwake = false;
        result.renderMode = VideoRenderMode.APIOnly;
        result.isLooping = videoAsset.Loop;

        // Query url from video asset
        if (ServerManager.Instance.IsOfflineDemo || GameManager.Instance.IsViewingExampleJig) {
          result.clip = FileIOCore.LoadVideoFromResource(videoAsset);
        } else {
          result.url = videoAsset.GetUrl();
        }

        // Get first frame
        result.sendFrameReadyEvents = true;
        result.frameReady += OnVideoFrameReady;
        result.prepareCompleted += OnVideoPrepareCompleted;
        result.Prepare();
      } else {
        // If the video player already exists
        result = _videoPlayerDictionary[matchingVideoAsset];
      }

      return result;
    }

    private void OnVideoPrepareCompleted(VideoPlayer videoPlayer) {
      videoPlayer.sendFrameReadyEvents = true;
      videoPlayer.frame = 0;
      SetCaptureMute(videoPlayer, true);
      videoPlayer.Pause();
    }

    private void OnVideoFrameReady(VideoPlayer videoPlayer, long frameIndex) {
      videoPlayer.frameReady -= OnVideoFrameReady;
      videoPlayer.sendFrameReadyEvents = false;
      SetCaptureMute(videoPlayer, false);

      if (videoPlayer.texture != null) {
        videoPlayer.texture.wrapMode = _videoTextureWrapMode;
      }

      var thumbnailCopy = videoPlayer.texture.GetCopy();

      _videoPlayerDictionary
          .FirstOrDefault(x => x.Value == videoPlayer)
          .Key.GetJigAsset()
          .Thumbnail = thumbnailCopy;
    }

    /// <summary>
    ///   Sets mute audio flags for the given video player. All audio has to be muted for pre-rendering.
    /// </summary>
    private static void SetCaptureMute(VideoPlayer videoPlayer, bool mute) {
      for (ushort i = 0; i < videoPlayer.controlledAudioTrackCount; i++) {
        videoPlayer.SetDirectAudioMute(i, mute);
      }
    }

    private void OnEnable() {
      EventManager.StartListening(Events.UnloadingJig, OnUnloadingJig);
      EventManager.StartListening(Events.LeftAR, OnLeftAR);
    }

    private void OnDisable() {
      EventManager.StopListening(Events.UnloadingJig, OnUnloadingJig);
      EventManager.StopListening(Events.LeftAR, OnLeftAR);
    }

    private void OnUnloadingJig(object arg0, object arg1) {
      foreach (var videoPlayer in _videoPlayerDictionary.Values) {
        Destroy(videoPlayer);
      }

      _videoPlayerDictionary.Clear();
    }

    private void OnLeftAR(object arg0, object arg1) {
      foreach (var videoPlayer in _videoPlayerDictionary.Values) {
        videoPlayer.frame = 0;
        videoPlayer.Pause();
      }
    }
  }
}
