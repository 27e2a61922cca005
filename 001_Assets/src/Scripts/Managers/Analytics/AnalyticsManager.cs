/*
 * Sends activity statistics to a backend as POST requests whose whole payload is encoded in the
 * URL. As a singleton component it starts a "Session" timer on Start; on pause it logs all timed
 * activities, and on resume it resets and restarts every timer, skipping both in offline demo
 * mode. LogActivity builds the URL with MakeJigStatQuery and sends it, and the response is passed
 * to the server manager for a validity check.
 */
using System.Collections.Generic;
using Best.HTTP;
using UnityEngine;

namespace QuanoRen.Analytics
{
    public class AnalyticsManager : JigSingleton<AnalyticsManager>
    {
        public override void Awake() {
            base.Awake();
            var server = JigSingleton<ServerManager>.Instance;
            if (server.IsOfflineDemo) return;
        }

        void Start() {
            ActivityTimerManager.StartTimer("Session");
        }

        void OnApplicationPause(bool isPaused) { 
            if (JigSingleton<ServerManager>.Instance.IsOfflineDemo)
                return;
            
            if (isPaused) {
                JigAnalytics.LogAllTimedActivities();
            }
            else {
                ActivityTimerManager.ResetAllTimers();
                ActivityTimerManager.StartAllTimers();
            }
        }

        /// <summary>
        /// Returns an empty string when there is no GameManager instance, which makes LogActivity
        /// send nothing.
        /// </summary>
        static string MakeJigStatQuery(string activityName, Dictionary<string, object> parameters = null) {
            if (GameManager.Instance == null) return string.Empty;

//          produces an URL in the following format:
//          {JigAPIUrl}/statistics/{jigId}/{AppName}/{ActivityName}?ver={appVersion}&dt={activityStartDate}&duration={activityDuration}&meta={meta1},{meta2}
                    
            string jigIdParam = string.Empty;
            string durationParams = string.Empty;
            string metaParams = string.Empty;

            if (parameters != null && parameters.Count > 0) {
                foreach (var pair in parameters) {
                    string value = string.Empty;
                    if (pair.Value != null)
                        value = pair.Value.ToString()?.Replace(',', ';'); //We don't want to accidentally mess the query

                    // An entry with an empty key, or a null value or one that converts to an empty
                    // string, is dropped from the query.
                    if (string.IsNullOrEmpty(pair.Key) || string.IsNullOrEmpty(value))
                        continue;

                    // A JigId becomes a path segment, a start date goes into dt, a duration gets
                    // an "s" suffix (5 becomes &duration=5s), and any other key becomes
                    // meta=key,value. Commas were already turned into semicolons, so the comma
                    // between key and value stays unambiguous.
                    switch (pair.Key) {
                        case nameof(JigParam.JigId):
                            jigIdParam = $"{value}/";
                            break;
                        case nameof(JigParam.StartOfActivity):
                            var startDate = System.Uri.EscapeDataString(value);
                            durationParams = $"{durationParams}&dt={startDate}";
                            break;
                        case nameof(JigParam.ActivityDuration):
                            durationParams = $"{durationParams}&duration={value}s";
                            break;
						default:
							metaParams = $"{metaParams}&meta={System.Uri.EscapeDataString(pair.Key)},{System.Uri.EscapeDataString(value)}";
							break;
                        }
                }
            }

            // Falls back to the jig id from the metadata only when no JigId parameter was given.
            if (jigIdParam.IsNullOrEmpty() && DataManager.Instance && !DataManager.JigMetaData.Id.IsNullOrEmpty()) {
                jigIdParam = DataManager.JigMetaData.Id + "/";
            }

            // Both parameter strings start with '&', so they follow ver directly. For example,
            // activity "View" with only a duration of 5 gives
            // .../statistics/{id}/{AppName}/View?ver={version}&duration=5s.
            var query = $"{ServerIOCore.JigAPIUrl}/statistics/{jigIdParam}{JigSingleton<GameManager>.Instance.AppName}/{activityName}?ver={Application.version}{durationParams}{metaParams}";

            return query;
        }
        
        /// <summary>
        /// This is to make a call to backend service.
        /// </summary>
        /// <param name="activityName">Define the activity name e.g. ViewProductLaunched</param>
        /// <param name="parameters">The parameters for query string e.g. duration of viewing</param>
        public static void LogActivity(string activityName, Dictionary<string, object> parameters = null) {
            var query = MakeJigStatQuery(activityName, parameters);
            if (string.IsNullOrEmpty(query)) return;

            HTTPRequest request = new HTTPRequest(new System.Uri(query), OnLogActivityFinished) {
                MethodType = HTTPMethods.Post // set the HTTP method type to POST
            };

            request.AddDefaultHeaders(false);
            // With caching disabled, each log reaches the server instead of being answered from a
            // cached response.
            request.DownloadSettings.DisableCache = true;
            request.SendWithLog();
        }

        /// <summary>
        /// Callback function for LogActivity
        /// </summary>
        /// <param name="request"></param>
        /// <param name="response"></param>
        private static void OnLogActivityFinished(HTTPRequest request, HTTPResponse response) {
            // The null check keeps a late callback from throwing once the server manager no longer
            // exists.
            if (JigSingleton<ServerManager>.Instance != null) {
                JigSingleton<ServerManager>.Instance.CheckRequestValidity(request, response, false);
            }
        }
    }
}
