/*
 * Sends analytics to Segment's HTTP API. Identify posts the account's traits and Track posts a
 * named event with properties, each as a UTF-8 JSON body under Basic authentication built from the
 * write key for the current server environment. SegmentIdentity and SegmentEvent build the
 * payloads; Unity's JsonUtility cannot serialise their dictionary and list parts, so those are
 * added by hand. Track also re-sends listed events through Identify as user traits. Credentials
 * are created in Awake, cleared when the environment changes, and rebuilt on the next Identify or
 * Track.
 */
using Best.HTTP;
using Best.HTTP.Request.Authenticators;
using Boomlagoon.JSON;
using ImaginationOverflow.UniversalDeepLinking.Utilities;
using QuanoRen.Core;
using QuanoRen.Core.Auth;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.Events;

namespace QuanoRen.Analytics
{
    public class SegmentManager : JigSingleton<SegmentManager>
    {
        /// <summary>
        /// Production write key; Identify and Track both send nothing while this is null or empty.
        /// </summary>
        public string WriteKey;
        /// <summary>
        /// Write key used for every environment other than Production.
        /// </summary>
        public string WriteKeyDev;
        /// <summary>
        /// Built by CreateCredentials and set to null on an environment change, so the next
        /// Identify or Track rebuilds it with the matching key.
        /// </summary>
        public Best.HTTP.Request.Authentication.Credentials Credentials;

        /// <summary>
        /// Contains the list of events we pass forward to Hubspot contact properties. Send over all events that contain
        /// unique aspects such as jig URL, search term, or any other meaningful qualifiers that can be used to see user behavior
        /// without the actual measurement they send, since this would extremely inflate the amount of properties.
        /// </summary>
        public readonly List<string> EVENTS_TO_SEND_AS_HUBSPOT_CUSTOMER_PROPS = new List<string>()
        {
            "OwnModelLoaded",
            "UserLoggedIn",
            "JigSaved",
            "TutorialSeen",
            "JigShared",
            "UserLoggedOut",
            "TenantUserInviteSent",
            "EditingJig",
            "ViewingJig"
        };

        // Segment's addresses; QUANOREN_SEGMENT_URL, where set, points them at another host (this machine's server stand-in), as QUANOREN_API_URL does for the API.
        public static string IdentifyUrl => (System.Environment.GetEnvironmentVariable("QUANOREN_SEGMENT_URL") ?? "https://api.segment.io") + "/v1/identify";
        /// <summary>
        /// Both URLs are read on every access, so a changed QUANOREN_SEGMENT_URL applies to the
        /// next request; when it is unset, /v1/track is appended to the public Segment host.
        /// </summary>
        public static string TrackUrl => (System.Environment.GetEnvironmentVariable("QUANOREN_SEGMENT_URL") ?? "https://api.segment.io") + "/v1/track";

        #region trait keys

        /// <summary>
        /// Trait names used in identify payloads; of these, SegmentIdentity itself writes the two
        /// used-app keys and the tenant key.
        /// </summary>
        public const string TRAIT_AUTH0ID = "auth0Id";
        public const string TRAIT_AUTH_PROVIDER = "authProvider";
        public const string TRAIT_JIGUSERID = "jigUserId";
        public const string TRAIT_EMAIL = "email";
        public const string TRAIT_AGE = "age";
        public const string TRAIT_USED_MOBILE_APP = "usedMobileApp";
        public const string TRAIT_USED_DESKTOP_APP = "usedDesktopApp";
        public const string TRAIT_TENANT_NAME = "tenantName";
        public const string TRAIT_USERTYPE = "userType";
        public const string TRAIT_USERROLE = "userRole";
        public const string TRAIT_USECASE = "usecase";
        public const string TRAIT_COMPANY = "company";
        public const string TRAIT_SCHOOL = "school";
        public const string TRAIT_FAVORITE_SOFTWARE = "favoriteSoftware";
        public const string TRAIT_FIRST_NAME = "firstName";
        public const string TRAIT_LAST_NAME = "lastName";

        #endregion trait keys

        public override void Awake()
        {
            base.Awake();
            // Credentials are built here for the environment current at startup.
            CreateCredentials();
        }

        /// <summary>
        /// Uses Basic authentication with the write key as user name and an empty password, picking
        /// the key from ServerIOCore.CurrentEnvironment at the moment of the call.
        /// </summary>
        private void CreateCredentials()
        {
            if (ServerIOCore.CurrentEnvironment == ServerEnvironment.Production)
            {
                Credentials = new Best.HTTP.Request.Authentication.Credentials(Best.HTTP.Request.Authentication.AuthenticationTypes.Basic, WriteKey, "");
            }
            else
            {
                Credentials = new Best.HTTP.Request.Authentication.Credentials(Best.HTTP.Request.Authentication.AuthenticationTypes.Basic, WriteKeyDev, "");
            }
        }

        /// <summary>
        /// Identify Message: Identify calls let you tie a user to their actions and record traits about them.
        /// It includes a unique User ID and any optional traits you know about them.
        /// This is the sent traits from UserProfileAttributes as custom user properties.
        /// </summary>
        /// <see>https://segment.com/docs/connections/spec/identify/</see>
        public void Identify(Action onSuccess, Dictionary<string, string> customTraits = null)
        {
            // Returns without sending and without calling onSuccess, so callbacks chained on
            // identify never run in that case.
            if (WriteKey.IsNullOrEmpty()) return;

            //create identify json
            SegmentIdentity segmentIdentity = new SegmentIdentity();

            if (customTraits != null && customTraits.Count > 0)
            {
                foreach (KeyValuePair<string, string> customTrait in customTraits)
                {
                    // Entries are added with Dictionary.Add, so a key the constructor already set,
                    // such as a used-app or tenant trait, throws ArgumentException; callers must
                    // pass keys that are not already present.
                    segmentIdentity.traits.Add(customTrait.Key, customTrait.Value);
                }
            }

            // Rebuilds the credentials after OnEnvironmentChanged cleared them.
            if (Credentials == null) CreateCredentials();

            // onSuccess travels in the callback closure and runs only if the response passes
            // ServerManager's validity check.
            var request = new HTTPRequest(new Uri(IdentifyUrl), Best.HTTP.HTTPMethods.Post, (req, resp) => OnIdentifyFinished(req, resp, onSuccess))
            {
                Authenticator = new CredentialAuthenticator(Credentials)
            };

            // ToJson is needed because JsonUtility alone would drop the traits dictionary.
            var stringbody = segmentIdentity.ToJson();
            var postData = Encoding.UTF8.GetBytes(stringbody);
            request.AddRawData(postData);

            request.SendWithLog();
        }

        void OnIdentifyFinished(HTTPRequest request, HTTPResponse response, Action onSucces)
        {
            // On a failed check the method only logs, so the chained work in LogUserLoggedIn and
            // LogUserSignedUp is skipped.
            if (ServerManager.Instance.CheckRequestValidity(request, response, true))
            {
                if (onSucces != null)
                {
                    onSucces();
                }
            }
            else
            {
                Debug.Log("Couldn't identify");
            }
        }

        /// <summary>
        /// Track Message: Track calls record the actions a user performs, along with properties that describe them.
        /// The application name, version and a timestamp are added to the event properties.
        /// </summary>
        /// <see>https://segment.com/docs/connections/spec/track/</see>
        public void Track(string eventName, Dictionary<string, object> paramDictionary = null)
        {
            if (WriteKey.IsNullOrEmpty()) return;
            if (Credentials == null) CreateCredentials();

            //create track json
            SegmentEvent segmentTrack = new SegmentEvent();
            if (string.IsNullOrEmpty(segmentTrack.userId))
            {
                // userId is taken from the account email, as SegmentIdentity does.
                segmentTrack.userId = JigSingleton<AccountManager>.Instance.Email;
            }

            // JsonUtility writes only userId because properties is NonSerialized; event and
            // properties are then added by hand. If parsing fails, nothing is sent.
            JSONObject trackEventJSON = JSONObject.Parse(JsonUtility.ToJson(segmentTrack));
            if (trackEventJSON == null) { return; }
            trackEventJSON.Add("event", eventName);

            // Add custom properties
            if (paramDictionary == null) paramDictionary = new Dictionary<string, object>();
            // A caller-supplied dictionary must not already hold Application, Version or
            // timestamp, because Add throws on duplicate keys; the caller's dictionary is also
            // changed in place.
            paramDictionary.Add("Application", JigSingleton<GameManager>.Instance.AppName);
            paramDictionary.Add("Version", Application.version);
            paramDictionary.Add("timestamp", DateTime.UtcNow.ToString());

            // Null values are dropped and the rest are turned into strings, so every property is
            // sent as a JSON string; for example, an int 3 becomes "3".
            segmentTrack.SetParamsFromDictionary(paramDictionary);
            var paramsJson = new JSONObject();
            if (!segmentTrack.properties.IsNullOrEmpty())
            {
                foreach (EventParameter p in segmentTrack.properties)
                {
                    if (p.parameterValue != null)
                    {
                        paramsJson.Add(p.parameterName, p.parameterValue.ToString());
                    }
                }
                trackEventJSON.Add("properties", paramsJson);
            }

            // The request is sent without a completion callback, so its result is not checked.
            var request = new HTTPRequest(new Uri(TrackUrl), Best.HTTP.HTTPMethods.Post)
            {
                Authenticator = new CredentialAuthenticator(Credentials),
                            };
            var postData = Encoding.UTF8.GetBytes(trackEventJSON.ToString());
            request.AddRawData(postData);
            request.SendWithLog();

            // Send Tracks to Hubspot by changing custom user properties trough Segment Identify
            if (EVENTS_TO_SEND_AS_HUBSPOT_CUSTOMER_PROPS.Contains(eventName))
            {
                // Listed events are mirrored as two user traits; for example, JigSaved and
                // JigSavedAtDate, where the second holds Unix milliseconds.
                var customProperty = new Dictionary<string, string>();
                var eventAndParams = paramDictionary == null
                    ? "Updated at " + $"{DateTime.UtcNow:u}" + ". No parameters in event."
                    : paramsJson.ToString();

                // The trait value is the serialised properties object, so one trait holds all of
                // the event's parameters.
                customProperty.Add(eventName, eventAndParams);
                customProperty.Add($"{eventName}AtDate", DateTimeToUnixTimestamp());
                // Because this goes through Identify, it also carries the full trait set from
                // SegmentIdentity and is skipped when WriteKey is empty.
                Identify(() => { }, customProperty);
            }
        }

        public static void LogUserLoggedIn()
        {
            // The provider type is read before the asynchronous identify; a null provider gives a
            // null value.
            var userIdentifyProviderType = AccountManager.Instance.IdentityProvider?.Type.ToString();
            JigSingleton<SegmentManager>.Instance.Identify(() =>
            {
                // The tenant user list is fetched only after identify succeeds, and the login
                // event is logged last.
                ServerManager.Instance.GetTenantUserList(userList =>
                {
                    // Counts users whose roles include either role string; a user with both counts
                    // once, and a null list gives 0.
                    var creatorCount = 0;
                    if (userList != null)
                        creatorCount = userList
                            .Where(u => u.roles.Contains("role_creator1") ||
                                                                   u.roles.Contains("role_presenter1"))
                            .Count();

                    JigAnalytics.LogUserLoggedIn(AccountManager.Instance.UserProfileAttributes, userIdentifyProviderType, creatorCount);
                }, true);

            });
        }

        public static void LogUserSignedUp(UserProfileAttributes userProfileAttributes = null)
        {
            // The sign-up event is logged only after a successful identify; userProfileAttributes
            // may be null and is passed through as given.
            JigSingleton<SegmentManager>.Instance.Identify(() =>
            {
                JigAnalytics.LogUserSignedUp(Game.GetInstance.AccountManager.Email, Game.GetInstance.AccountManager.IdentityProvider?.Type.ToString(), userProfileAttributes);
            });
        }

        private static string DateTimeToUnixTimestamp()
        {
            // Returns milliseconds since the Unix epoch in UTC, formatted F0 in invariant culture
            // so the result is a whole number with no separators; for example, 90 seconds after
            // the epoch yields "90000".
            DateTime unixStart = new DateTime(1970, 01, 01, 0, 0, 0, 0, DateTimeKind.Utc);
            var timestamp = (DateTime.UtcNow - unixStart).TotalMilliseconds.ToString("F0", System.Globalization.CultureInfo.InvariantCulture);
            return timestamp;
        }

        private void OnEnvironmentChanged(object sender, object data)
        {
            // Clearing the credentials makes the next Identify or Track rebuild them with the key
            // for the new environment.
            Credentials = null;
        }

        #region Monobehaviour's
        void OnEnable()
        {
            // The manager listens only while enabled; OnDisable removes the same handler, so
            // environment changes made while it is disabled do not clear the credentials.
            EventManager.StartListening(Events.EnvironmentChanged, OnEnvironmentChanged);
        }

        void OnDisable()
        {
            EventManager.StopListening(Events.EnvironmentChanged, OnEnvironmentChanged);
        }
        #endregion Monobehaviour's
    }

    /// <summary>
    /// JsonUtility serialises userId, email and timestamp; traits is a dictionary that JsonUtility
    /// ignores, so ToJson writes it.
    /// </summary>
    [Serializable]
    public class SegmentIdentity
    {
        public string userId;
        public string email;
        public string timestamp;
        public Dictionary<string, string> traits;

        public SegmentIdentity()
        {
            // userId and email both take the account email.
            this.userId = JigSingleton<AccountManager>.Instance.Email;
            this.email = JigSingleton<AccountManager>.Instance.Email;
            timestamp = System.DateTime.UtcNow.ToString();

            traits = UserTraitsBuilder.GetAllTraitsForPlatform(AnalyticsPlatform.Segment);
            // A null result from the builder falls back to an empty dictionary, so the platform
            // and tenant traits can still be set.
            if (traits == null) traits = new Dictionary<string, string>();

            // Indexer assignment overwrites any value from the builder; exactly one of the two
            // used-app traits is set.
            if (GameManager.Instance.IsDesktop)
                traits[SegmentManager.TRAIT_USED_DESKTOP_APP] = "true";
            else
                traits[SegmentManager.TRAIT_USED_MOBILE_APP] = "true";

            if (JigSingleton<AccountManager>.Instance.CurrentTenant != null)
            {
                var tenantId = JigSingleton<AccountManager>.Instance.CurrentTenantId;
                var tenantName = JigSingleton<AccountManager>.Instance.CurrentTenant?.Name;
                // For example, tenant name Lab with id 7 gives "Lab (id: 7)"; a null name leaves "
                // (id: 7)".
                var traitVal = $"{tenantName} (id: {tenantId})";

                // Add throws if the builder already supplied tenantName.
                traits.Add(SegmentManager.TRAIT_TENANT_NAME, traitVal);
            }
        }

        public string ToJson()
        {
            var jsonObj = JSONObject.Parse(JsonUtility.ToJson(this));
            var traitsObj = new JSONObject();

            foreach (var trait in traits)
            {
                // Pairs with an empty key or value are left out, and the traits member is omitted
                // entirely when none remain.
                if (!trait.Key.IsNullOrEmpty() && !trait.Value.IsNullOrEmpty())
                {
                    traitsObj.Add(trait.Key, trait.Value);
                }
            }

            if (traitsObj.GetValues().Count > 0) jsonObj.Add("traits", traitsObj);
            return jsonObj.ToString();
        }
    }

    /// <summary>
    /// properties is NonSerialized, so JsonUtility output holds only userId; Track copies the
    /// properties into the JSON itself.
    /// </summary>
    [Serializable]
    public class SegmentEvent
    {
        public string userId;
        [NonSerialized]
        public List<EventParameter> properties;

        public void SetParamsFromDictionary(Dictionary<string, object> dictionary)
        {
            // A null dictionary leaves properties as it was; any other dictionary replaces the
            // list.
            if (dictionary == null) return;

            properties = new List<EventParameter>();
            foreach (string parameterName in dictionary.Keys)
            {
                // Null values are skipped rather than sent.
                if (dictionary[parameterName] == null) continue;

                var param = new EventParameter();
                param.parameterName = parameterName;
                param.parameterValue = dictionary[parameterName].ToString();
                properties.Add(param);
            }
        }
    }

    /// <summary>
    /// parameterValue is declared as object, but SetParamsFromDictionary always stores a string.
    /// </summary>
    [Serializable]
    public class EventParameter
    {
        public string parameterName;
        public object parameterValue;
    }
}
