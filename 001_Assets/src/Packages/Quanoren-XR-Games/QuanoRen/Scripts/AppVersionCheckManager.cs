using System;
using JetBrains.Annotations;
using QuanoRen.Core.Helpers;
using Version = System.Version;
using UnityEngine;
using UnityEngine.Events;
using QuanoRen.Core.UI;

namespace QuanoRen
{
	#region JSON
	[Serializable]
	public class AppVersion
	{
		public int ID;
		public string Application;
		public string Platform; // 'win' | 'ios' | 'osx' | 'android' | 'visionos'
		public string Name;
		public bool Archived;
		public string CreatedAt;
		public string UpdatedAt;
		public string SupportStart;
		DateTime? _supportStart;
		public string SupportEnd;
		DateTime? _supportEnd;
		public int ExpiryReminderStartOffsetHRS;
		public int UpgradeCheckFrequencyHRS;
		public string UpgradeReminderMessage;
		
		public DateTime? GetSupportStart()
		{
			if (!_supportStart.HasValue)
				_supportStart = Convert.ToDateTime(SupportStart);
			return _supportStart;
		}

		public DateTime? GetSupportEnd()
		{
			if (!_supportEnd.HasValue)
				_supportEnd = Convert.ToDateTime(SupportEnd);
			return _supportEnd;
		}

		public bool Equal(AppVersion rhs)
		{
			if (ID != rhs.ID)
				return false;

			// setting the date should be foolproof, but i wanted to be extra safe.
			return UpdatedAt == rhs.UpdatedAt;
		}

		public bool IsValid()
		{
			return ID != 0;
		}
	}

	[Serializable]
	public class IsAppVersionSupportedResponse
	{
		public bool UpdateRequired = false;
		[CanBeNull] public AppVersion Version = null;
		public bool UpdateAvailable = false;

		public bool ExipryingSoon()
		{
			if (!UpdateRequired && Version != null && Version.GetSupportEnd() > DateTime.Now)
			{
				return Version.GetSupportEnd().Value.AddHours(-Version.ExpiryReminderStartOffsetHRS) < DateTime.Now;
			}
			return false;
		}

		public bool Equal(IsAppVersionSupportedResponse rhs)
		{
			// differences in the timestamps of following things shouldn't matter:
			// #1 response -> version: ExpiryReminderStartOffsetHRS, UpgradeCheckFrequencyHRS, UpgradeReminderMessage :
			//    because they are handled internally always them at the version it uses.
			//    If a stale version is temporarily present it's cached until the app restarts.

			var temp = rhs != null && UpdateRequired == rhs.UpdateRequired && UpdateAvailable == rhs.UpdateAvailable;
			if (temp)
			{
				if (Version != null && rhs.Version != null)
				{
					temp &= Version.Equal(rhs.Version);
				}
				else
				{
					temp &= Version == null && rhs.Version == null;
				}
			}

			return temp;
		}
	}
	#endregion // JSON

	/// Responsibilities:
	/// 1) Try and check with the server for app version validation, if possible:
	///      a) Invoke check on app focus, and when exiting a workspace.
	///      b) Respect the check cooldown, and the UpgradeCheckFrequencyHRS posted by the server.
	/// 2) If server not available, assume supported this time.  
	/// 3) Handle three potential states:
	///      a) Version is well supported. Carry out with no issues.
	///      b) Version is going to be deprecated soon. Display warning and allow to continue.
	///      c) Version is no longer supported. Disable use of the app with a notification.  
	/// 
	public class AppVersionCheckManager : JigSingleton<AppVersionCheckManager>
	{
		public Sparkle Sparkle;
		public Msix Msix;
		
		[SerializeField, ReadOnly] EAppVersionState AppVersionState = EAppVersionState.Unknown;
		
		IsAppVersionSupportedResponse _checkResponse;
		IsAppVersionSupportedResponse CheckResponse
		{
			get
			{
				return _checkResponse;
			}
			set
			{
				if (_checkResponse != null && _checkResponse.Equal(value))
				{
					return;
				}

				_checkResponse = value;

				if (_checkResponse == null)
				{
					AppVersionState = EAppVersionState.Supported; // If there is no response due to server issues, let the user have free reign.
					EventManager.TriggerEvent(Events.AppVersionUnknown, this, null);
				}
				else
				{
					if (_checkResponse.ExipryingSoon())
					{
						AppVersionState = EAppVersionState.ExpiringSoon;
						EventManager.TriggerEvent(Events.AppVersionExpiringSoon, this, _checkResponse);
					}
					else if (_checkResponse.UpdateRequired)
					{
						AppVersionState = EAppVersionState.Expired;
						EventManager.TriggerEvent(Events.AppVersionExpired, this, _checkResponse);
					}
					else
					{
						AppVersionState = EAppVersionState.Supported;
						EventManager.TriggerEvent(Events.AppVersionSupported, this, _checkResponse);

						// If we are supported, let the user know if they should update anyway:
						if (_checkResponse.UpdateAvailable)
						{
							EventManager.TriggerEvent(Events.AppVersionGetLatest, this, _checkResponse);
						}
					}
				}
			}
		}

		[SerializeField, ReadOnly] string _application;
		[SerializeField, ReadOnly] string _platform;
		[SerializeField, ReadOnly] string _appVersion;

		[SerializeField, ReadOnly] DateTime _lastCheckTime;
		[SerializeField, ReadOnly] bool _checkInFlight;

		[SerializeField] int _checkCooldownMins = 5;
		[SerializeField] int _defaultUpgradeCheckFrequencyHrs = 12;

		public void Init(string app, string platform, string appVersion)
		{
			_application = app;
			_platform = platform;
			_appVersion = appVersion;
			AppVersionState = EAppVersionState.Unknown;
			
			AttemptVersionCheck();
		}

		#region Unity Events
		void OnEnable()
		{
			EventManager.StartListening(Events.AppVersionCheckFinished, OnAppVersionCheckFinished);
			EventManager.StartListening(Events.ExitingWorkSpace, OnExitingWorkSpace);
		}

		void OnDisable()
		{
			EventManager.StopListening(Events.AppVersionCheckFinished, OnAppVersionCheckFinished);
			EventManager.StopListening(Events.ExitingWorkSpace, OnExitingWorkSpace);

			_checkInFlight = false;
		}
		#endregion // Unity Events

		#region Events Listeners
		void OnAppVersionCheckFinished(object sender, object data)
		{
			_checkInFlight = false;
			_lastCheckTime = DateTime.Now;

			if (data == null)
			{
				CheckResponse = null;
				return;
			}

			if (data is IsAppVersionSupportedResponse variable)
			{
				CheckResponse = variable;
				return;
			}

			Debug.LogError("Invalid object data sent to OnAppVersionCheckFinished()");
		}

		void OnExitingWorkSpace(object sender, object data)
		{
			// Retrigger a version check on leaving a scene.
			AttemptVersionCheck();
		}
		#endregion // Event Listeners

		public static IsAppVersionSupportedResponse MakeAppVersionSupportedResponseFromJson(string response)
		{
			return JsonUtility.FromJson<IsAppVersionSupportedResponse>(response);
		}

		void OnApplicationFocus(bool hasFocus)
		{
			if (hasFocus)
			{
				AttemptVersionCheck();
			}
		}

		// After updating and restarting, the JiX app will pick up the changes on first startup here:
		public bool AttemptVersionCheck()
		{
			if (ServerManager.Instance.IsOfflineDemo)
			{
				return false;
			}
			
			if (_application.IsNullOrEmpty() || _platform.IsNullOrEmpty() || _appVersion.IsNullOrEmpty())
			{
				Debug.LogError("AppVersionCheckService aborting version check, missing input(s).");
				return false;
			}

			if (_checkInFlight)
			{
				return true;
			}

			// Last check determines if we need to do anything or not:
			if (GetState() == EAppVersionState.Supported || GetState() == EAppVersionState.ExpiringSoon)
			{
				int delay = _defaultUpgradeCheckFrequencyHrs;
				if (CheckResponse?.Version != null && CheckResponse.Version.IsValid())
				{
					delay = CheckResponse.Version.UpgradeCheckFrequencyHRS;
				}

				if (_lastCheckTime.AddHours(delay) > DateTime.Now)
					return false;
			}
			else if (GetState() == EAppVersionState.Expired)
			{
				// Under normal service usage, if we are expired, api response would reply expired, do not check for this state automatically.
				EventManager.TriggerEvent(Events.AppVersionExpired, this, _checkResponse);
				return false;
			}

			// Do not engage if the last check was too recent
			if (_lastCheckTime.AddMinutes(_checkCooldownMins) > DateTime.Now)
				return false;

			_checkInFlight = true;
			ServerManager.Instance.RequestIsAppVersionSupported(_application, _platform, _appVersion);
			return true;
		}

		public void RestartApp()
		{
			Application.Quit();
		}

		public AppVersionCheckManager()
		{
			AppVersionState = EAppVersionState.Unknown;
		}

		public EAppVersionState GetState()
		{
			return AppVersionState;
		}
	}
}
