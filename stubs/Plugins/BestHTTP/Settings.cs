// Replacement for Best.HTTP's per-request settings: timeouts, download and upload options and their progress
// callbacks (called on the frame loop). There is no local HTTP cache here, so DisableCache changes nothing.
using System;
using System.IO;

namespace Best.HTTP.Request.Settings
{
    public class TimeoutSettings
    {
        // How long opening the connection may take (HTTPRequestStates.ConnectionTimedOut).
        public TimeSpan ConnectTimeout { get; set; } = TimeSpan.FromSeconds(20);

        // How long the whole request may take (HTTPRequestStates.TimedOut).
        public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(60);
    }

    public class DownloadSettings
    {
        public bool DisableCache { get; set; }
        public OnProgressDelegate OnDownloadProgress;
    }

    public class UploadSettings
    {
        // Sent as the request's body from its current position.
        public Stream UploadStream { get; set; }
        public OnProgressDelegate OnUploadProgress;
    }

    // Requests go out directly; the settings are kept so that a clone carries them.
    public class ProxySettings
    {
    }
}
