// Replacement for Sentry.Unity's throttling hook (the Unity SDK is not served as a package): the SDK asks it
// before it captures an event, an exception, a breadcrumb or a structured log.
using System;
using UnityEngine;

namespace Sentry.Unity
{
    public interface IThrottler
    {
        bool ShouldCaptureEvent(string message, string stackTrace, LogType logType);
        bool ShouldCaptureException(Exception exception);
        bool ShouldCaptureBreadcrumb(string message, LogType logType);
        bool ShouldCaptureStructuredLog(string message, LogType logType);
    }
}
