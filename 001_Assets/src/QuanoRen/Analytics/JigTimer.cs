using System;
using UnityEngine;

namespace QuanoRen.Analytics
{
    // A stopwatch on the app's clock: the time it has run, over all its starts and stops.
    public class JigTimer
    {
        private float _elapsed;
        private float _startedAt = -1f;

        public bool IsRunning => _startedAt >= 0f;

        public TimeSpan TotalEllapsedTime => TimeSpan.FromSeconds(_elapsed + (IsRunning ? Time.realtimeSinceStartup - _startedAt : 0f));

        public void Start()
        {
            if (!IsRunning)
                _startedAt = Time.realtimeSinceStartup;
        }

        public void Stop()
        {
            if (!IsRunning)
                return;
            _elapsed += Time.realtimeSinceStartup - _startedAt;
            _startedAt = -1f;
        }

        public void Reset()
        {
            _elapsed = 0f;
            _startedAt = IsRunning ? Time.realtimeSinceStartup : -1f;
        }
    }
}
