/*
 * Plays sounds fetched by URL on per-object AudioSources with fade-in and fade-out tweens, caches
 * downloaded clips by URL, and records and trims microphone audio. PlaySound registers the
 * element's AudioSource, then LoadAudioClip and FetchAudioClip get the clip from the cache or a
 * server download before PlayWithFade starts it. Each playback start pairs the source with a
 * coroutine in _endOfSoundCoroutines that waits the clip length and then fires an end callback,
 * and every stop path removes that entry first. The tracked source list is cleared when a jig
 * unloads.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using QuanoRen.Core.Helpers;
using QuanoRen.Patterns;
using QuanoRen.Plugins;
using UnityEngine;
using Networking = UnityEngine.Networking;

namespace QuanoRen {
  public class SoundManager : JigSingleton<SoundManager> {
    /// <summary>
    /// TryAdd keeps the first clip when two downloads of the same URL finish, since both can start
    /// before either is cached.
    /// </summary>
    private readonly Dictionary<string, AudioClip> _audioClips = new Dictionary<string, AudioClip>();
    /// <summary>
    /// Holds every source PlaySound has used, so stop-others, mute, unmute and StopAll can reach
    /// them.
    /// </summary>
    private readonly List<AudioSource> _audioSources = new List<AudioSource>();

    // Keeps track of all coroutines that are checking for end-of-sound
    private readonly Dictionary<AudioSource, Coroutine> _endOfSoundCoroutines = new Dictionary<AudioSource, Coroutine>();

    [SerializeField] private AudioSource _stageAudioSource;
    public AudioSource StageAudioSource => _stageAudioSource;
    
    public bool IsMuted { get; private set; }

    public override void Awake() {
      base.Awake();
      AudioSessionSetter.SetAudioSession(AudioSessionCategory.Playback);
    }

    //It is intended to only play one sound at a time for the Stage.
    public void PlayStageSound(string url, 
        System.Action<PlaySoundResult> callback, 
        System.Action endSoundReachedCallback = null) {
      // Aborts the previous request and drops its waiter before the new request replaces
      // _stageSoundWebRequest.
      StopStageSound();
      _stageSoundWebRequest = PlaySound(gameObject, url, true, callback, endSoundReachedCallback);
    }

    private void StartEndOfSoundCoroutine(AudioSource source, System.Action action) {
      // Dictionary.Add throws on a source that already has a waiter, so callers such as
      // PlayWithFade stop the existing one first.
      _endOfSoundCoroutines.Add(source, StartCoroutine(CRWaitEndOfSoundAndInvoke(source, action)));
    }

    private void StopEndOfSoundCoroutine(AudioSource source) {
      // Sources without a waiter are ignored, so this can be called before every start or stop.
      if (!_endOfSoundCoroutines.Keys.Contains(source)) return;
      
      StopCoroutine(_endOfSoundCoroutines[source]);
      _endOfSoundCoroutines.Remove(source);
    }

    private IEnumerator CRWaitEndOfSoundAndInvoke(AudioSource source, System.Action action) {
      // Wait for the duration of the sound
      if (source == null || source.clip == null) yield break;
      // Waits the clip length from the start of playback, e.g. a 4.5 s clip fires its callback 4.5
      // s later; pauses are not tracked, which is why stopping removes the waiter.
      yield return new WaitForSeconds(source.clip.length);

      // Remove this coroutine from record
      if (_endOfSoundCoroutines.Keys.Contains(source)) {
        StopCoroutine(_endOfSoundCoroutines[source]);
        _endOfSoundCoroutines.Remove(source);
      }

      // Invoke callback (voice over sounds should invoke CheckForStageChanges)
      action?.Invoke();
    }

    public void StopStageSound() {
      // Null when PlaySound returned without starting a download, for an empty URL or a cached
      // clip.
      _stageSoundWebRequest?.Abort();
      StopEndOfSoundCoroutine(_stageAudioSource);
      _stageAudioSource.Stop();
    }

    private Networking.UnityWebRequest _stageSoundWebRequest;

    #region Recording

    public const int MAX_STAGE_SOUND_DURATION = 30;

    private AudioClip _recording = null;
    private Coroutine _recordCoroutine = null;

    public void StartRecording(System.Action<bool> OnRecordingStarted, System.Action<AudioClip> OnRecordingEnded) {
      StartCoroutine(CRStartRecording(OnRecordingStarted, OnRecordingEnded));
    }

    private IEnumerator CRStartRecording(System.Action<bool> OnRecordingStarted, System.Action<AudioClip> OnRecordingEnded) {
      yield return Application.RequestUserAuthorization(UserAuthorization.Microphone);
      if (Application.HasUserAuthorization(UserAuthorization.Microphone)) {
        // With looping off and a 30 second limit at 44100 Hz, the clip holds at most 1,323,000
        // samples per channel and recording stops by itself at the limit.
        _recording = Microphone.Start("", false, MAX_STAGE_SOUND_DURATION, 44100);
        if (_recording != null) {
          _recordCoroutine = StartCoroutine(CRWaitForEndOfRecording(OnRecordingEnded));
        }
      }

      // Reports false when permission was refused or Microphone.Start returned no clip.
      OnRecordingStarted?.Invoke(_recording != null);
    }

    private IEnumerator  CRWaitForEndOfRecording(System.Action<AudioClip> OnRecordingEnded) {
      // Polls every 10 ms. CancelRecording and EndRecording stop this coroutine before ending the
      // device, so the callback fires only when the time limit ends the recording.
      while (Microphone.IsRecording(""))
        yield return new WaitForSeconds(0.01f);
      OnRecordingEnded?.Invoke(_recording);
    }

    public void CancelRecording() {
      if (_recordCoroutine != null) {
        StopCoroutine(_recordCoroutine);
        _recordCoroutine = null;
      }
      Microphone.End("");
      Destroy(_recording);
    }

    public AudioClip EndRecording() {
      if (_recordCoroutine != null) {
        StopCoroutine(_recordCoroutine);
        _recordCoroutine = null;
      }

      // Read while the device is still recording; it gives the number of frames written so far.
      var position = Microphone.GetPosition("");
      Microphone.End("");

      if (_recording == null) return null;

      var data = new float[_recording.samples * _recording.channels];
      _recording.GetData(data, 0);

      // Copies only the recorded prefix of the full-length buffer, e.g. 2 s of mono at 44100 Hz
      // gives position 88200 and 88200 floats, or 176400 with 2 channels.
      var newData = new float[position * _recording.channels];
      for (int i = 0;i < newData.Length;i++) {
        newData[i] = data[i];
      }

      var clip = AudioClip.Create(_recording.name, position, _recording.channels, _recording.frequency, false);
      clip.SetData(newData, 0);
      Destroy(_recording);

      return clip;
    }

    #endregion

    /// <summary>
    /// Error is empty on success and holds a message on failure.
    /// </summary>
    public struct PlaySoundResult {
      public readonly string Error;
      public readonly AudioClip Clip;

      public PlaySoundResult(string

          error, AudioClip clip) {
            Error = error;
            Clip = clip;
          }
    }

    // We pass back an error instead of a boolean because it might be null,
    // we don’t really know if it succeeds.
    public Networking.UnityWebRequest PlaySound(GameObject element, string url, bool stopOthers, System.Action<PlaySoundResult> callback,
        System.Action onEndOfSoundReached = null) {
      if (stopOthers)
        foreach (var a in _audioSources.Where(a => a.isPlaying))
          StopWithFade(a);

      if (string.IsNullOrEmpty(url)) {
        callback?.Invoke(new PlaySoundResult("Couldn’t find sound.", null));
        return null;
      }

      // Adds an AudioSource on first use, so each element keeps one source that is reused across
      // calls.
      if (!element.TryGetComponent<AudioSource>(out var source)) source = element.AddComponent<AudioSource>();
      if (!_audioSources.Contains(source)) _audioSources.Add(source);

      return LoadAudioClip(source, url, error => {
        // The source may be destroyed while the download runs, and Unity's overloaded null check
        // catches that.
        if (source == null) return;

        //Check whether the requested sound is the same as the one already playing.
        var currentStageData = DataManager.Instance.JigData.JigStageData.Stages[StageManager.Instance.CurrentStageIndex];
        // When the current stage's Elements map holds this manager's gameObject with the same
        // sound URL, the callback gets an empty error and no clip, and playback is skipped.
        if (currentStageData != null && currentStageData.Elements != null && currentStageData.Elements.ContainsKey(gameObject)) {
          if (currentStageData.Elements[gameObject].Sound?.GetUrl() == url){
            callback?.Invoke(new PlaySoundResult(string.Empty, null));
            return;
          }
        }

        // Only a successful load starts playback; on failure the error is passed on with whatever
        // clip the source already held.
        if (string.IsNullOrEmpty(error)) {
          PlayWithFade(source, onEndOfSoundReached);
        }
        
        callback?.Invoke(new PlaySoundResult(error, source.clip));
      });
    }

    private Networking.UnityWebRequest LoadAudioClip(AudioSource source, string url, System.Action<string> callback) {
      return FetchAudioClip(url, audioClip => {
        if (audioClip != null) {
          source.clip = audioClip;
          callback?.Invoke(string.Empty);
        }
        else {
          callback?.Invoke("Couldn't load sound.");
        }
      });
    }

    public Networking.UnityWebRequest FetchAudioClip(string url, System.Action<AudioClip> callback) {
      if (string.IsNullOrEmpty(url)) {
        callback?.Invoke(null);
        return null;
      }
    
      // On a miss the download request is returned and the callback runs later; on a hit the
      // callback runs right away and null is returned.
      if (!_audioClips.TryGetValue(url, out AudioClip clip)) {
        return ServerManager.Instance.DownloadSound(url, audioClip => {
          if (audioClip == null) {
            Debug.LogError("Error loading sound. Clip is null. Probably bad download: " + url);
            callback?.Invoke(null);
            return;
          }
          _audioClips.TryAdd(url, audioClip);
          callback?.Invoke(audioClip);
        });
      }

      callback?.Invoke(clip);
      return null;
    }

    public void StopWithFade(GameObject element, bool smoothTransition = false) {
      if (element == null)
        return;

      if (element.TryGetComponent<AudioSource>(out var source)) StopWithFade(source, smoothTransition);
    }

    private Tweener StopWithFade(AudioSource source, bool smoothTransition = false) {
      StopEndOfSoundCoroutine(source);

      // Only ignore ongoing tween if we do not require a smooth transition
      if (!smoothTransition && DOTween.IsTweening(source)) {
        source.DOComplete();
      }

      // Leaves the volume at 0 after stopping; PlayWithFade resets it on the next play.
      return source.DOFade(0, JigSingleton<GameManager>.Instance.TweenSpeed).OnComplete(source.Stop);
    }

    private Tweener PlayWithFade(AudioSource source, System.Action endOfSoundReached = null) {
      if (source.isPlaying) {
        // A source still playing or fading out is faded down first. This OnComplete replaces the
        // source.Stop callback from StopWithFade, which is why the lambda stops the source itself
        // before replaying.
        return StopWithFade(source, true).OnComplete(() => {
          source.Stop();
          PlayWithFade(source, endOfSoundReached);
        });
      }

      // Starts silent so the tween below fades in from 0.
      source.volume = 0;

      source.Play();

      StopEndOfSoundCoroutine(source);
      StartEndOfSoundCoroutine(source, endOfSoundReached);

      // When muted, a zero-length fade to 0 keeps the source silent while it plays, so the
      // end-of-sound callback still fires.
      return IsMuted ? source.DOFade(0f, 0) : source.DOFade(1f, JigSingleton<GameManager>.Instance.TweenSpeed);
    }

    private void MuteAll() {
      foreach (var audioSource in _audioSources)
        audioSource.volume = 0;

      // PlayWithFade reads this flag, so sources started later stay silent too.
      IsMuted = true;
    }

    private void UnMuteAll() {
      foreach (var audioSource in _audioSources)
        audioSource.volume = 1;

      IsMuted = false;
    }

    public void ToggleSound(bool on) {
      if (on) UnMuteAll();
      else MuteAll();
    }

    public void StopAll() {
      if (_audioSources == null || _audioSources.Count <= 0)
        return;

      foreach (var item in _audioSources) {
        item.Stop();
        // Stops at once without fading and drops each waiter, so no end callback fires for a
        // stopped sound.
        StopEndOfSoundCoroutine(item);
      }
    }

    private void OnEnable() {
      EventManager.StartListening(Events.UnloadingJig, OnUnloadingJig);
    }

    private void OnDisable() {
      EventManager.StopListening(Events.UnloadingJig, OnUnloadingJig);
    }

    private void OnUnloadingJig(object sender, object data) {
      StopAll();
      // Sources are registered again the next time PlaySound uses them.
      _audioSources.Clear();
    }

    /// <summary>
    ///   min specifies the minimum treshold attack
    /// </summary>
    public static AudioClip TrimSilence(AudioClip clip, float min) {
      // GetData fills interleaved samples for all channels, so the buffer is samples × channels
      // long.
      var samples = new float[clip.samples * clip.channels];

      clip.GetData(samples, 0);

      return TrimSilence(new List<float>(samples), min, clip.channels, clip.frequency);
    }

    private static AudioClip TrimSilence(List<float> samples, float min, int channels, int hz, bool _3D = false,
        bool stream = false) {
      var i = 0;

      // Finds the first sample whose magnitude exceeds min, e.g. with min 0.01 and samples 0,
      // 0.005, 0.2, 0.1, 0 the first two are removed.
      for (; i < samples.Count; i++)
        if (Mathf.Abs(samples[i]) > min)
          break;

      samples.RemoveRange(0, i);

      i = samples.Count - 1;

      // Scans back for the last sample above min and removes everything after it; in the example
      // the trailing 0 is dropped, leaving 0.2, 0.1.
      for (; i > 0; i--)
        if (Mathf.Abs(samples[i]) > min)
          break;

      samples.RemoveRange(i + 1, samples.Count - i - 1);

      // The frame count is the remaining sample count divided by channels using integer division,
      // e.g. 2 mono samples give a 2-frame clip.
      var clip = AudioClip.Create("TempClip", samples.Count / channels, channels, hz, _3D, stream);

      clip.SetData(samples.ToArray(), 0);

      return clip;
    }
  }
}
