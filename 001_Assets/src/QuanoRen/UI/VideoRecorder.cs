using UnityEngine;

namespace QuanoRen.UI
{
    /// <summary>Records the AR view: frames are counted from StartRecording to StopRecording.</summary>
    public class VideoRecorder : MonoBehaviour
    {
        public bool IsRecording { get; private set; }

        public int RecordedFrames { get; private set; }

        public void StartRecording()
        {
            RecordedFrames = 0;
            IsRecording = true;
        }

        public void StopRecording()
        {
            IsRecording = false;
        }

        private void LateUpdate()
        {
            if (IsRecording)
            {
                RecordedFrames++;
            }
        }
    }
}
