// Stand-in for Unity's VideoPlayer: no video is decoded here. Prepare with a clip or url raises prepareCompleted on
// the next frame (errorReceived without either); playing advances a frame each frame, raising frameReady when asked
// to and loopPointReached at the clip's end; setting frame on a prepared, paused player decodes that frame, raising
// frameReady (when asked to) on the next frame.
using System.Collections.Generic;

namespace UnityEngine.Video
{
    public enum VideoRenderMode { CameraFarPlane, CameraNearPlane, RenderTexture, MaterialOverride, APIOnly }
    public enum VideoSource { VideoClip, Url }

    public sealed class VideoClip : Object
    {
        public ulong frameCount { get; set; }
        public double frameRate { get; set; } = 30;
        public uint width { get; set; }
        public uint height { get; set; }
        public double length => frameRate > 0 ? frameCount / frameRate : 0;
    }

    public sealed class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);
        public delegate void ErrorEventHandler(VideoPlayer source, string message);
        public delegate void FrameReadyEventHandler(VideoPlayer source, long frameIdx);

        static readonly List<VideoPlayer> s_Running = new List<VideoPlayer>();
        static bool s_Hooked;

        [SerializeField] VideoClip m_Clip;
        [SerializeField] string m_Url = "";
        [SerializeField] bool m_PlayOnAwake = true;
        [SerializeField] bool m_IsLooping;

        bool m_Preparing;
        bool m_Seeking;
        long m_Frame = -1;
        readonly HashSet<ushort> m_MutedTracks = new HashSet<ushort>();

        public event EventHandler prepareCompleted;
        public event EventHandler loopPointReached;
        public event EventHandler started;
        public event ErrorEventHandler errorReceived;
        public event FrameReadyEventHandler frameReady;

        public VideoClip clip { get => m_Clip; set { m_Clip = value; source = VideoSource.VideoClip; Reset(); } }
        public string url { get => m_Url; set { m_Url = value ?? ""; source = VideoSource.Url; Reset(); } }
        public VideoSource source { get; set; }
        public bool playOnAwake { get => m_PlayOnAwake; set => m_PlayOnAwake = value; }
        public bool isLooping { get => m_IsLooping; set => m_IsLooping = value; }
        public VideoRenderMode renderMode { get; set; } = VideoRenderMode.RenderTexture;
        public bool sendFrameReadyEvents { get; set; }
        public bool isPrepared { get; private set; }
        public bool isPlaying { get; private set; }
        public bool isPaused => isPrepared && !isPlaying;
        public long frame { get => m_Frame; set { m_Frame = value; if (isPrepared && value >= 0) { m_Seeking = true; Run(); } } }
        public ulong frameCount => m_Clip != null ? m_Clip.frameCount : 0;
        public uint width => m_Clip != null ? m_Clip.width : 0;
        public uint height => m_Clip != null ? m_Clip.height : 0;
        public Texture texture { get; private set; }
        public RenderTexture targetTexture { get; set; }
        public ushort controlledAudioTrackCount { get; set; } = 1;

        bool HasSource => source == VideoSource.Url ? m_Url.Length > 0 : m_Clip != null;

        void Reset()
        {
            isPrepared = false;
            isPlaying = false;
            frame = -1;
        }

        public void Prepare()
        {
            if (isPrepared || m_Preparing) return;
            m_Preparing = true;
            Run();
        }

        public void Play()
        {
            isPlaying = true;
            if (!isPrepared) Prepare();
            else started?.Invoke(this);
            Run();
        }

        public void Pause() => isPlaying = false;

        public void Stop()
        {
            isPlaying = false;
            isPrepared = false;
            m_Preparing = false;
            m_Seeking = false;
            frame = -1;
            texture = null;
        }

        public void SetDirectAudioMute(ushort trackIndex, bool mute)
        {
            if (mute) m_MutedTracks.Add(trackIndex);
            else m_MutedTracks.Remove(trackIndex);
        }

        public bool GetDirectAudioMute(ushort trackIndex) => m_MutedTracks.Contains(trackIndex);

        void Run()
        {
            if (!s_Running.Contains(this)) s_Running.Add(this);
            if (s_Hooked) return;
            s_Hooked = true;
            PlayerLoop.AfterUpdate += Step;
        }

        static void Step()
        {
            foreach (VideoPlayer player in s_Running.ToArray())
            {
                if (player == null || (!player.m_Preparing && !player.isPlaying && !player.m_Seeking))
                {
                    s_Running.Remove(player);
                    continue;
                }
                player.StepFrame();
            }
        }

        void StepFrame()
        {
            if (m_Preparing)
            {
                m_Preparing = false;
                if (!HasSource)
                {
                    isPlaying = false;
                    errorReceived?.Invoke(this, "VideoPlayer has no clip or url to play.");
                    return;
                }
                isPrepared = true;
                texture ??= renderMode == VideoRenderMode.RenderTexture && targetTexture != null
                    ? targetTexture
                    : new Texture2D((int)Mathf.Max(1, width), (int)Mathf.Max(1, height));
                prepareCompleted?.Invoke(this);
                if (isPlaying) started?.Invoke(this);
                return;
            }
            bool seeked = m_Seeking;
            m_Seeking = false;
            if (!isPlaying)
            {
                if (seeked && sendFrameReadyEvents) frameReady?.Invoke(this, frame);
                return;
            }
            m_Frame++;
            if (sendFrameReadyEvents) frameReady?.Invoke(this, frame);
            if (frameCount > 0 && frame >= (long)frameCount - 1)
            {
                loopPointReached?.Invoke(this);
                if (m_IsLooping) m_Frame = -1;
                else isPlaying = false;
            }
        }
    }
}
