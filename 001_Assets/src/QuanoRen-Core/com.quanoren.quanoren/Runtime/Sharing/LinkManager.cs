/*
 * Turns incoming deep links into a pending jig load and acts on it, and also creates and decodes
 * share links through the server. The entry points are the Branch session callback, legacy Branch
 * links, App Clip URLs and the legacy custom URL scheme, and each ends in DeepLinkCallback. It
 * gets either a metadata dictionary to parse or null after the handler has written _pendingJigLoad
 * itself. DeepLinkCallback then checks editing state, desktop presentations, server environment
 * and login, and either loads, creates, prompts or leaves the load pending. The shared
 * _pendingJigLoad field carries that state between calls: event handlers clear it when a jig loads
 * or a download fails, and a login event replays it through LoadPendingJig.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using ImaginationOverflow.UniversalDeepLinking;
using UnityEngine;

using QuanoRen.Analytics;
using QuanoRen.UI;
using QuanoRen.UIToolkit;

namespace QuanoRen.Core.Sharing
{
	/// <summary>
	/// Singleton holding at most one pending jig load at a time; each new link overwrites or clears
	/// the previous one before acting on it.
	/// </summary>
	public class LinkManager : JigSingleton<LinkManager>
	{
		public enum FakeDeeplinkType
		{
			BranchMetadata,
			OldAppClipUrl,
			AppleDefaultAppClipUrl
		}

		#region Inspector Fields

		public bool DeeplinkOnStart;

		[Tooltip("Press the '[' left bracket key")]
		public bool TriggerDeeplinkOnKeyPress;

		[Tooltip("Which deeplink flow to simulate in the Unity editor.")]
		public FakeDeeplinkType DeeplinkType;

		[Tooltip("Old App Clip URL format for editor testing.")]
		public string OldAppClipLink = "https://appclip.sharehost.example?p=0001&p1=kOV9bLaK&source=unity-editor";

		[Tooltip("Apple default App Clip URL format for editor testing.")]
		public string NewAppClipLink = "https://appclip.apple.com/id?p=com.quanoren.quanoren.Clip&p1=kOV9bLaK&source=unity-editor";

		public FakeBranchLinkMetadata LinkMetadata;
		#endregion

		#region Branch

		/// <summary>
		/// Per-app Branch settings whose fields are only set in the constructor and exposed through
		/// getters, so the static instances below do not change after type initialisation.
		/// </summary>
		private struct BranchAppSettings
		{
			public string Deepview => _deepview;
			public string Key => _key;
			public string AppName => _appName;
			public TargetApp Target => _target;

			private string _appName;
			private string _deepview;
			private string _key;
			private TargetApp _target;

			public BranchAppSettings(string name, string dv, string key, TargetApp t)
			{
				_appName = name;
				_deepview = dv;
				_key = key;
				_target = t;
			}
		}

		private static readonly BranchAppSettings _quanoRenSettings =
			new BranchAppSettings(
				"quanoren-ios",
				"quanoren_deepview_znod",
				"<BRANCH_LIVE_KEY_APP>",
				TargetApp.QuanoRen);

		private static readonly BranchAppSettings _quanoRenDesktopSettings =
			new BranchAppSettings(
				"quanoren-desktop",
				"quanoren_deepview_znod",
				"<BRANCH_LIVE_KEY_APP>",
				TargetApp.QuanoRen);

		/// <summary>
		/// Used only for its Key, when OnLegacyLinkClicked decodes a legacy link.
		/// </summary>
		private static readonly BranchAppSettings _workshopSettings =
			new BranchAppSettings(
				"workshop-ios",
				"jig_workshop_deepview_0czc",
				"<BRANCH_LIVE_KEY_WORKSHOP>",
				TargetApp.Workshop);

		/// <summary>
		/// Lookup by app name for link creation and decoding. It holds the two QuanoRen entries, so
		/// both map to TargetApp.QuanoRen, and any other name, including the workshop settings'
		/// name, is not found here.
		/// </summary>
		private static readonly Dictionary<string, BranchAppSettings> _branchApps =
			new Dictionary<string, BranchAppSettings>()
			{
				{_quanoRenSettings.AppName, _quanoRenSettings},
				{_quanoRenDesktopSettings.AppName, _quanoRenDesktopSettings}
			};

		#endregion

		/// <summary>
		/// Kept in a field so the asynchronous decode callback can log it; reset to empty when
		/// decoding fails.
		/// </summary>
		private string _legacyLinkUrl = "";
		/// <summary>
		/// Starts with no jig id, visibility "unlisted", origin None and Mode.invalid; entry points
		/// replace or refill it, and DeepLinkCallback acts on whatever it holds after parsing.
		/// </summary>
		private PendingJigLoad _pendingJigLoad = new PendingJigLoad("", "unlisted", "", SharingOrigin.None, Mode.invalid);

		/// <summary>
		/// Uses the same Exists check that LoadPendingJig and the event handlers rely on.
		/// </summary>
		public bool HasPendingJigLoad => CurrentPendingJigLoad.Exists();
		public PendingJigLoad CurrentPendingJigLoad => _pendingJigLoad;

		/// <summary>
		/// Branch session flag; when present and not truthy, BranchCallbackWithParams treats the
		/// open as a resume without a clicked link.
		/// </summary>
		private const string BRANCH_KEY_CLICKED_BRANCH_LINK = "+clicked_branch_link";
		private const string BRANCH_KEY_REFERRING_LINK = "~referring_link";
		private const string BRANCH_KEY_FEATURE = "~feature";
		private const string BRANCH_FEATURE_DOWNLOAD_CTA = "jig_download";
		/// <summary>
		/// Matched as a substring of the referring link, so any referring URL containing this
		/// fragment counts as a marketing page.
		/// </summary>
		private const string MARKETING_WEB_LINK_PATH_FRAGMENT = "link.sharehost.example/e/";
		/// <summary>
		/// With APP_CLIP_APPLE_PATH and APP_CLIP_BUNDLE_ID this identifies the default App Clip URL
		/// form; the two hosts below identify the older form, and the dev host also selects
		/// Environments.Dev.
		/// </summary>
		private const string APP_CLIP_APPLE_HOST = "appclip.apple.com";
		private const string APP_CLIP_APPLE_PATH = "/id";
		private const string APP_CLIP_BUNDLE_ID = "com.quanoren.quanoren.Clip";
		private const string APP_CLIP_PROD_HOST = "appclip.sharehost.example";
		private const string APP_CLIP_DEV_HOST = "appclip.dev.sharehost.example";

		// Called on Awake()
		public override void Awake()
		{
			// Sets the server environment on Awake, before any link callback compares it with a
			// link's desired environment.
			ServerManager.Instance.SetCurrentEnvironmentToDefault();
		}

		public void ClearPendingJig()
		{
			_pendingJigLoad.Clear();
		}

		/**
		 * Handler for when a UDL/BUO link is opened.
		 */
		public void DeepLinkCallback(bool desktopLinkOpening, Dictionary<string, string> customMetadata)
		{
			// Onboarding is hidden and marked seen on every call, including the null-metadata
			// calls from the native link handlers, so a link never lands behind the onboarding
			// panel.
			UIController.Instance.MainCanvasController.OnboardingPanelController.Hide();
			UIController.Instance.MainCanvasController.OnboardingPanelController.SetAsSeen();

			if (customMetadata != null)
			{
				UIController.Instance.MainCanvasController.PasswordPromptPopupController.Hide();

				// Clearing first stops fields from an earlier link leaking into this one, because
				// the steps below only set the fields this metadata contains.
				_pendingJigLoad.Clear();

				// A login link carrying both token and email takes priority over every other key
				// and ends processing here.
				if (customMetadata.ContainsKey("token") && customMetadata.ContainsKey("email"))
				{
					AccountManager.Instance.LoginFromUrl(customMetadata);
					return;
				}

				//check if this is a checkout result deeplink first
				if (customMetadata.TryGetValue("checkoutresult", out string result))
				{
					// Only "success" and "cancel" are handled, and any other value logs an error;
					// in all three cases the method returns, so a checkout link never reaches jig
					// loading.
					if (result == "success")
					{
						JigAnalytics.LogCheckoutSuccess();
						UIController.Instance.MainCanvasController.UpgradeDriverPopupController.Hide();
						AccountManager.Instance.RefreshTenantData();
					}
					else if (result == "cancel")
					{
						JigAnalytics.LogCheckoutCancelled();
					}
					else
					{
						Debug.LogError("Deeplink 'checkoutresult' query param was not a recognised value.");
					}
					return;
				}

				// A missing mode key leaves mode null, which counts as view, and any unrecognised
				// string becomes Mode.invalid. For example, "edit" gives Mode.edit, while "EDIT"
				// gives Mode.invalid because the match is case-sensitive.
				customMetadata.TryGetValue("mode", out string mode);
				switch (mode)
				{
					case "edit":
						_pendingJigLoad.Mode = Mode.edit;
						break;
					case "view":
					case null:
						_pendingJigLoad.Mode = Mode.view;
						break;
					default:
						_pendingJigLoad.Mode = Mode.invalid;
						break;
				}

				// Only view mode requires a jig id here; edit mode without an id carries on and
				// later means "create a new jig", and invalid mode also carries on.
				if (!customMetadata.ContainsKey("jig") || customMetadata["jig"].IsNullOrEmpty())
				{
					if (_pendingJigLoad.Mode == Mode.view)
					{
						//make sure we didn't intentionally hit a browser download page or download cta redirect link.
						bool hasMarketingReferringLink =
							customMetadata.TryGetValue(BRANCH_KEY_REFERRING_LINK, out string referringLink)
							&& !referringLink.IsNullOrEmpty()
							&& referringLink.Contains(MARKETING_WEB_LINK_PATH_FRAGMENT);

						bool isJigDownloadCta = false;
						if (customMetadata.TryGetValue(BRANCH_KEY_FEATURE, out string feature)
							&& feature == BRANCH_FEATURE_DOWNLOAD_CTA)
						{
							isJigDownloadCta = true;
						}

						// Links from the marketing web page or the download call-to-action carry
						// no jig by design, so they end silently instead of logging an error.
						if (hasMarketingReferringLink || isJigDownloadCta)
						{
							return;
						}

						// The whole metadata is flattened into one "key, value" line per entry for
						// the error log.
						var metadata = "";
						foreach (var entry in customMetadata)
						{
							metadata += entry.Key + ", " + entry.Value + "\n";
						}

						Debug.LogError("Invalid Jig link. Link did not contain a Jig ID and the mode was 'view'. Link metadata:\n" + metadata);
						return;
					}
				}

				// When CompareVersion returns a negative value, the update popup is shown and
				// parsing stops, leaving the pending load cleared apart from the mode already set.
				if (customMetadata.ContainsKey("minimumVersion"))
				{
					if (JigUtilities.CompareVersion(Application.version, customMetadata["minimumVersion"]) < 0)
					{
						UIManager.Instance.ShowPopup(
							"Update required",
							"You need the latest version of the app to join this presentation.",
							PopupType.None,
							true,
							PopupButton.Cancel("Later"),
							PopupButton.Primary(
								"Update",
								()=>OpenUrlWrapper.OpenUrl("https://itunes.apple.com/app/jig-workshop/id1225065243")));
						return;
					}
				}

				// Only overwritten when present; later checks lower-case it and compare it with
				// "private".
				if (customMetadata.ContainsKey("visibility"))
				{
					_pendingJigLoad.Visibility = customMetadata["visibility"];
				}

				if (customMetadata.ContainsKey("jig"))
				{
					_pendingJigLoad.JigId = customMetadata["jig"];
					// Analytics is logged at parse time, before the checks below that may still
					// refuse the load.
					JigAnalytics.LogJigLoadedFromLink(_pendingJigLoad.JigId, _pendingJigLoad.Visibility);
				}

				// branch metadata
				if (customMetadata.ContainsKey("origin"))
				{
					// Enum.TryParse without the ignore-case flag is case-sensitive, so only exact
					// member names such as "Link", or numeric strings such as "2", set Origin;
					// anything else leaves Origin as Clear left it.
					if (Enum.TryParse(customMetadata["origin"], out SharingOrigin resolved))
					{
						_pendingJigLoad.Origin = resolved;
					}
				}

				if (customMetadata.ContainsKey("roomName"))
				{
					_pendingJigLoad.RoomName = customMetadata["roomName"];
				}

				// apiEnvOverride wins when both keys are present, and env is read only when it is
				// absent. Both maps send any unlisted value to Production: "eu" gives ProdEU,
				// while "prod" or "xyz" gives Production.
				if (customMetadata.TryGetValue("apiEnvOverride", out string apiHostEnv))
				{
					//Personal environments are only included right now while we migrate away from the "apiEnvOverride" query param.
					//Effectively once all legacy links that use "apiEnvOverride" are gone, we can remove all the personal environments.
					_pendingJigLoad.DesiredEnvironment =
						apiHostEnv switch
						{
							"dev" => Environments.Dev,
							"test" => Environments.Test,
							"staging" => Environments.Staging,
							"feature1" => Environments.Feature1,
							"feature2" => Environments.Feature2,
							"feature3" => Environments.Feature3,
							"fang1" => Environments.Fang1,
							"eu" => Environments.ProdEU,
							_ => Environments.Production
						};
				}
				else if (customMetadata.TryGetValue("env", out string env))
				{
					//Personal environments are only included right now while we migrate away from the "apiEnvOverride" query param.
					//Effectively once all legacy links that use "apiEnvOverride" are gone, we can remove all the personal environments. 
					_pendingJigLoad.DesiredEnvironment =
						env switch
						{
							"dev" => Environments.Dev,
							"test" => Environments.Test,
							"staging" => Environments.Staging,
							"feature1" => Environments.Feature1,
							"feature2" => Environments.Feature2,
							"feature3" => Environments.Feature3,
							"fang1" => Environments.Fang1,
							"eu" => Environments.ProdEU,
							_ => Environments.Production // default to Production environment if not included, for backwards compatability.
						};
				}
			}

			// From here the method acts on _pendingJigLoad, whether it was just parsed or written
			// directly by a native-link handler that passed null metadata.
			if (_pendingJigLoad.Exists())
			{
				Debug.Log("Pending JigID to load: " + _pendingJigLoad.JigId);

				// While a jig is being edited, links are refused and the pending load is dropped,
				// so a later login does not replay it.
				if (GameManager.Instance.IsEditingJig)
				{
					UIManager.Instance.ShowPopup(
						"Oops!",
						"Please go back to the home screen and click your link again.");

					_pendingJigLoad.Clear();
					return;
				}

				// Every call inside this class passes false for desktopLinkOpening, so this branch
				// only applies to callers elsewhere that pass true.
				if (desktopLinkOpening && _pendingJigLoad.Origin == SharingOrigin.Presentation)
				{
					UIManager.Instance.ShowPopup(
						"Oops!",
						"Live Jig Presentations are not currently supported on desktop. Please click the link from an iOS device to join in.");

					_pendingJigLoad.Clear();
					return;
				}

				// Environment mismatch check.
				if (ServerIOCore.CurrentEnvironment != _pendingJigLoad.DesiredEnvironment)
				{
					// The message quotes the enum name, except for ProdEU, which gets a readable
					// label; the load is dropped, so the user must switch servers and open the
					// link again.
					var environmentName = $"'{_pendingJigLoad.DesiredEnvironment}'";

					if (_pendingJigLoad.DesiredEnvironment == Environments.ProdEU) {
						environmentName = "EU data residency";
					}

					UIManager.Instance.ShowPopup(
						"We couldn't open your Jig",
						$"This Jig is located in the {environmentName} server.\n\n Log in to this server to view this Jig.");

					_pendingJigLoad.Clear();
					return;
				}

				bool LoggedIn = Security.IsLoggedIn();
				if (LoggedIn)
				{
					// Link, None and Marketing origins share one flow, Presentation has its own
					// below, and any other origin does nothing in the logged-in path.
					if (_pendingJigLoad.Origin == SharingOrigin.Link
					    || _pendingJigLoad.Origin == SharingOrigin.None
					    || _pendingJigLoad.Origin == SharingOrigin.Marketing)
					{
						// A loaded jig that is not view-only is treated as work a new link could
						// discard.
						if (GameManager.Instance.IsJigLoaded && !GameManager.Instance.ViewOnly)
						{
							if (_pendingJigLoad.Mode == Mode.view)
							{
								// The popup lambdas read the _pendingJigLoad field when tapped,
								// not when shown, so Cancel clears whatever is pending at that
								// moment and Continue loads the jig id current then.
								UIManager.Instance.ShowPopup(
									"Open Jig",
									"You're about to open a different Jig.\nAny unsaved work will be lost.",
									PopupType.None,
									true,
									PopupButton.Cancel(
										"Cancel", () => _pendingJigLoad.Clear()),
									PopupButton.Primary(
										"Continue",
										() => GameManager.Instance.TryLoadJig(
											_pendingJigLoad.JigId, 0, false, true, "LoadedfromURL", "Unknown", null)));
								return;
							}

							if (_pendingJigLoad.Mode == Mode.edit)
							{
								Debug.Log("New link ignored because you are in the AR viewer (in the workshop) while editing a Jig.");
								UIManager.Instance.ShowPopup(
									"Oops!",
									"You must exit this Jig before you can proceed. Please go back to the home screen and click your link again.");
								_pendingJigLoad.Clear();
								return;
							}
						}
						else
						{
							if (_pendingJigLoad.Mode == Mode.view)
							{
								GameManager.Instance.TryLoadJig(
									_pendingJigLoad.JigId, 0, false, true, "LoadedfromURL", "Unknown", null);
								return;
							}

							// Edit without a jig id creates a new jig only when nothing is loaded.
							// In this else branch IsJigLoaded can only be true for a view-only
							// jig, which leads to the refusal popup.
							if (_pendingJigLoad.Mode == Mode.edit && _pendingJigLoad.JigId.IsNullOrEmpty())
							{
								if (!GameManager.Instance.IsJigLoaded)
								{
									GameManager.Instance.CreateJig("CreatedfromURL", "Unknown");
									_pendingJigLoad.Clear();
								}
								else
								{
									UIManager.Instance.ShowPopup(
										"Oops!",
										"You must exit this Jig before you can proceed. Please go back to the home screen and click your link again.");
									_pendingJigLoad.Clear();
									return;
								}
							}
							else if (_pendingJigLoad.Mode == Mode.edit && !_pendingJigLoad.JigId.IsNullOrEmpty())
							{
								if (!GameManager.Instance.IsJigLoaded)
								{
									// Edit with an id goes through the server permission check,
									// which clears the pending load inside its own callback.
									LoadJigWithEditPermissionCheck(_pendingJigLoad.JigId);
								}
								else
								{
									UIManager.Instance.ShowPopup(
										"Oops!",
										"You must exit this Jig before you can proceed. Please go back to the home screen and click your link again.");
									_pendingJigLoad.Clear();
									return;
								}
							}
						}
					}
					else if (_pendingJigLoad.Origin == SharingOrigin.Presentation)
					{
						// Presentation links ignore mode: with editable work open they ask for
						// confirmation first, otherwise they load immediately.
						if (GameManager.Instance.IsJigLoaded && !GameManager.Instance.ViewOnly)
						{
							UIManager.Instance.ShowPopup(
								"Open Jig",
								"You're about to open a different Jig.\nAny unsaved work will be lost.",
								PopupType.None,
								true,
								PopupButton.Cancel("Cancel", () => _pendingJigLoad.Clear()),
								PopupButton.Primary("Continue", () => GameManager.Instance.TryLoadJig(_pendingJigLoad.JigId, 0, false, true, "LoadedfromURL", "Unknown", null)));

							return;
						}

						GameManager.Instance.TryLoadJig(_pendingJigLoad.JigId, 0, false, true, "LoadedfromURL", "Unknown", null);
					}
				}
				else
				{
					// A stored non-empty token while Security reports logged out skips both blocks
					// below, leaving the load pending for the UserLoggedIn event.
					var hasToken = PlayerPrefs.HasKey("token") && !string.IsNullOrEmpty(PlayerPrefs.GetString("token"));
					// Anonymous viewing needs all four conditions: the server allows it, there is
					// no stored token, visibility is not "private" in any letter case, and the
					// mode is view. For example, "Private" lower-cases to "private" and blocks it.
					if (ServerManager.Instance.AllowViewingWithoutAccount && !hasToken && _pendingJigLoad.Visibility.ToLower() != "private" && _pendingJigLoad.Mode == Mode.view)
					{
						LoadPendingJig();
						return;
					}

					if (!PlayerPrefs.HasKey("token") || string.IsNullOrEmpty(PlayerPrefs.GetString("token")))
					{
						// Without a token, only private or edit links get a UI response; a public
						// view link that failed the anonymous check just waits for login.
						if (_pendingJigLoad.Visibility.ToLower() == "private" || _pendingJigLoad.Mode == Mode.edit)
						{
							if (_pendingJigLoad.Mode == Mode.edit && _pendingJigLoad.JigId.IsNullOrEmpty())
							{
								// Just show the create tab
								UIController.HomePanelController.SetCurrentPanel(HomePanelType.Create);
								LoadingIndicatorCanvasController.StopLoadingIndicator("RetrievePublicJigs");
							}
							else if (_pendingJigLoad.Mode == Mode.edit)
							{
								// Show the create tab
								UIController.HomePanelController.SetCurrentPanel(HomePanelType.Create);
							}
							else
							{
								// We have something to load but can't as they aren't logged in and jig is private
								// We should popup a log in prompt

								UIManager.Instance.ShowPopup(
									"Oops!",
									 "This Jig is private, please login to view it.",
									 PopupType.None,
									 true,
									 PopupButton.Cancel("Cancel", () => _pendingJigLoad.Clear()),
									 PopupButton.Primary("Login", () => { 	UIController.HomePanelController.SetCurrentPanel(HomePanelType.Create); }));
							}
						}
					}

					// Paths that reach this log do not clear the pending load, so OnUserLoggedIn
					// can replay it after sign-in unless the login popup's Cancel clears it first.
					Debug.Log("Pending Jig to be loaded after logging in...");
				}
			}
		}

		/// <summary>
		/// Converts Branch's object values with ToString and drops null values; a null dictionary
		/// yields an empty one, which the caller treats as an app open without a link.
		/// </summary>
		private static Dictionary<string, string> BuildMetadataDictionary(Dictionary<string, object> parameters)
		{
			var metadata = new Dictionary<string, string>();
			if (parameters == null)
			{
				return metadata;
			}

			foreach (var keyValue in parameters)
			{
				if (keyValue.Value != null)
				{
					metadata[keyValue.Key] = keyValue.Value.ToString();
				}
			}

			return metadata;
		}

		/// <summary>
		/// Example: "1" and "TRUE" are truthy, while "0", "false" and null are not.
		/// </summary>
		private static bool IsBranchTruthy(string value)
		{
			return value == "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
		}

		/****************************************
		 * Branch IO callback (open/launch link)
		 ****************************************/
		public void BranchCallbackWithParams(Dictionary<string, object> parameters, string error)
		{
			Debug.Log("Branch session initialised");

			// A Branch error is only logged; any parameters that came with it are still processed.
			if (error != null)
			{
				Debug.Log("Branch error : " + error);
			}

			var customMetadata = BuildMetadataDictionary(parameters);
			bool hasMetadata = customMetadata.Count > 0;
			// A missing clicked flag does not count as a resume, so metadata without that key
			// still reaches DeepLinkCallback; only an explicit non-truthy value such as "false"
			// stops it.
			bool resumedWithoutLink =
				customMetadata.TryGetValue(BRANCH_KEY_CLICKED_BRANCH_LINK, out string clickedFlag)
				&& !IsBranchTruthy(clickedFlag);

			if (!hasMetadata || resumedWithoutLink)
			{
				Debug.Log(resumedWithoutLink
					? "Branch session resumed without a clicked link."
					: "App opened without a link.");
				// Onboarding is only offered when no jig is loaded and no other entry point has
				// already queued a load.
				if (!GameManager.Instance.JigLoaded() && !_pendingJigLoad.Exists())
				{
					UIController.Instance.MainCanvasController.ShowOnboardingPanel();
				}

				return;
			}

			DeepLinkCallback(false, customMetadata);
		}

		public void ShareContentOniOS(
			JigMetaData jigMetaData,
			string post,
			Action successCallback = null,
			Action failureCallback = null)
		{
			Debug.LogError("Tried to call ShareContentOniOS but current device is not iOS.");
		}

		/*
		 * Load jig by ID from deeplink. Load is aborted if user not allowed to edit. 
		 */
		private void LoadJigWithEditPermissionCheck(string jigId)
		{
			// The pending load is cleared as soon as the metadata request returns. The jig then
			// loads for editing only if metadata is non-null and UserCanEdit passes; a null result
			// gets the same refusal popup as a denied edit.
			ServerManager.Instance.GetJigMetaData(
				jigId,
				callback: jigMetaData =>
				{
					_pendingJigLoad.Clear();

					if (jigMetaData != null && jigMetaData.UserCanEdit())
					{
						GameManager.Instance.TryLoadJig(jigId, 0, false, false, "LoadedfromURL", "Unknown", null);
					}
					else
					{
						UIManager.Instance.ShowPopup(
							"Cannot edit Jig",
							"You don't have permission to edit this Jig.");
					}
				});
		}

		/// <summary>
		/// Dispatches the stored load by origin without the editing, environment and login checks
		/// DeepLinkCallback applies; it runs from OnUserLoggedIn and from the anonymous-view path.
		/// </summary>
		public void LoadPendingJig()
		{
			if (!_pendingJigLoad.Exists())
			{
				return;
			}

			if (_pendingJigLoad.Origin == SharingOrigin.Link)
			{
				// Any Link load other than edit-with-id goes to TryLoadJig, including edit without
				// an id, so a Link origin never creates a new jig here.
				if (_pendingJigLoad.Mode == Mode.edit && !_pendingJigLoad.JigId.IsNullOrEmpty())
				{
					LoadJigWithEditPermissionCheck(_pendingJigLoad.JigId);
				}
				else
				{
					GameManager.Instance.TryLoadJig(_pendingJigLoad.JigId, 0, false, true, "LoadedfromURL", "Unknown", null);
				}

				//after jig has been loaded successfully, list Created jig on homepanel for logged in users
				if (Security.IsLoggedIn())
				{
					UIController.HomePanelController.CreatePanelController.Refresh(false, true);
				}
			}
			else if (_pendingJigLoad.Origin == SharingOrigin.Marketing)
			{
				// Marketing links only act in edit mode without a jig id; any other combination
				// does nothing and leaves the load pending.
				if (_pendingJigLoad.Mode == Mode.edit && _pendingJigLoad.JigId.IsNullOrEmpty())
				{
					//Tutorial needs to be seen first. Check variable is set in save data.
					if (!GameManager.Instance.TutorialSeen)
					{
						// Without the tutorial seen, the create request is dropped rather than
						// kept for later.
						_pendingJigLoad.Clear();
						return;
					}

					GameManager.Instance.CreateJig("CreatedfromURL", "Unknown");
					_pendingJigLoad.Clear();
				}
			}
			else if (_pendingJigLoad.Origin == SharingOrigin.Presentation)
			{
				GameManager.Instance.TryLoadJig(_pendingJigLoad.JigId, 0, false, true, "LoadedfromURL", "Unknown", null);
			}
			else if (_pendingJigLoad.Origin == SharingOrigin.None)
			{
				// For None, edit with an id checks permissions, edit without an id creates a jig,
				// and anything else, including Mode.invalid, goes to TryLoadJig like a view load.
				if (_pendingJigLoad.Mode == Mode.edit && !_pendingJigLoad.JigId.IsNullOrEmpty())
				{
					LoadJigWithEditPermissionCheck(_pendingJigLoad.JigId);
				}
				else if (_pendingJigLoad.Mode == Mode.edit && _pendingJigLoad.JigId.IsNullOrEmpty())
				{
					GameManager.Instance.CreateJig("CreatedfromURL", "Unknown");
					_pendingJigLoad.Clear();
				}
				else
				{
					GameManager.Instance.TryLoadJig(_pendingJigLoad.JigId, 0, false, true, "LoadedfromURL", "Unknown", null);
				}
			}
			else
			{
				// Format "G" prints the member name, or the number for a value outside the enum.
				Debug.LogError("Loading of pending Jig aborted because the link metadata 'origin' value wasn't supported. Origin: " + _pendingJigLoad.Origin.ToString("G"));
			}
		}

		/**
		 * Branch IO callback (link create)
		 */
		public static void CreateBranchLinkForJigViaHttpApi(
			JigMetaData jigMetaData,
			Dictionary<string, string> parameters,
			string feature,
			string appName,
			Branch.BranchCallbackWithUrl callback)
		{
			// An unknown app name fails at once through the callback with an empty URL and no
			// server request; a known name only selects the target app sent to RequestJigLinkExt.
			TargetApp targetApp;

			if (_branchApps.ContainsKey(appName))
			{
				targetApp = _branchApps[appName].Target;
			}
			else
			{
				callback?.Invoke("", $"unknown app name: {appName}");
				return;
			}

			ServerManager.Instance.RequestJigLinkExt(
				jigMetaData.Id,
				targetApp,
				parameters,
				(branchLinkUrl, branchError) =>
				{
					// On success, a link whose origin parameter equals "Link", the name of
					// SharingOrigin.Link, is stored as DeeplinkURL for CreateShareJigPost, while
					// other origins, including lowercase "link", are not stored; the callback
					// receives URL and error in every case.
					if (string.IsNullOrEmpty(branchError) &&
						parameters.ContainsKey("origin"))
					{
						// Save Deeplink to metaData.
						if (parameters["origin"] == SharingOrigin.Link.ToString())
						{
							jigMetaData.DeeplinkURL = branchLinkUrl;
						}
					}

					callback?.Invoke(branchLinkUrl, branchError);
				});
		}

		/**
		 *Branch IO callback (link data)
		 */
		public static void DecodeBranchLink(string branchLinkUrl, string appName, Action<DecodeBranchLinkResult> callback)
		{
			// Indexing _branchApps throws KeyNotFoundException for an app name outside it; the key
			// found there is what the server receives.
			ServerManager.Instance.DecodeJigLink(
				branchLinkUrl, 
				_branchApps[appName].Key, 
				callback);
		}

		public static async Task<DecodeBranchLinkResult> DecodeBranchLinkAsync(string branchLinkUrl, string appName)
		{
			// Wraps the callback in a task that completes with whatever result the callback
			// delivers, and stays incomplete if the callback never fires.
			var tcs = new TaskCompletionSource<DecodeBranchLinkResult>();
			ServerManager.Instance.DecodeJigLink(
				branchLinkUrl,
				_branchApps[appName].Key,
				(result) => 
				{
					tcs.SetResult(result);
				});

			return await tcs.Task;
		}

		/// <summary>
		/// Without a password the post is just the stored deep link, or empty if there is none.
		/// With a password it becomes a message with project name, link and password on separate
		/// lines, where a null link concatenates as empty text.
		/// </summary>
		public static string CreateShareJigPost(JigMetaData jigMetaData, bool includePassword)
		{
			// link for jig
			var post = jigMetaData.DeeplinkURL ?? "";

			if (includePassword)
			{
				post =
					"You have been shared a private Jig, you'll need the password below:\n\n"
					+ jigMetaData.ProjectName + "\n"
					+ jigMetaData.DeeplinkURL + "\n\n"
					+ "Password: " + jigMetaData.Password;
			}

			return post;
		}

		#region EventListeners

		/// <summary>
		/// Each StartListening here has a matching StopListening in OnDisable, so a disabled
		/// manager stops reacting to these events.
		/// </summary>
		private void OnEnable()
		{
			EventManager.StartListening(Events.DownloadingJigFailed, OnDownloadingJigFailed);
			EventManager.StartListening(Events.JigLoaded, OnJigLoaded);
			EventManager.StartListening(Events.DownloadingJigListFailed, OnDownloadingJigListFailed);
			EventManager.StartListening(Events.UserLoggedIn, OnUserLoggedIn);
		}

		private void OnDisable()
		{
			EventManager.StopListening(Events.DownloadingJigFailed, OnDownloadingJigFailed);
			EventManager.StopListening(Events.JigLoaded, OnJigLoaded);
			EventManager.StopListening(Events.DownloadingJigListFailed, OnDownloadingJigListFailed);
			EventManager.StopListening(Events.UserLoggedIn, OnUserLoggedIn);
		}

		/// <summary>
		/// A failed jig download drops the pending load so a later login cannot replay it.
		/// </summary>
		private void OnDownloadingJigFailed(object arg0, object arg1)
		{
			if (_pendingJigLoad.Exists())
			{
				_pendingJigLoad.Clear();
			}
		}

		/// <summary>
		/// Once any jig loads, the pending request counts as finished and is cleared.
		/// </summary>
		private void OnJigLoaded(object arg0, object arg1)
		{
			if (_pendingJigLoad.Exists())
			{
				_pendingJigLoad.Clear();
			}
		}

		public void OnDownloadingJigListFailed(object target, object data)
		{
			if (_pendingJigLoad.Exists())
			{
				_pendingJigLoad.Clear();
			}
		}

		/// <summary>
		/// Loads left pending by DeepLinkCallback's logged-out path resume here after sign-in.
		/// </summary>
		public void OnUserLoggedIn(object target, object data)
		{
			if (_pendingJigLoad.Exists())
			{
				LoadPendingJig();
			}
		}

		#endregion

		/*	Callbacks from native plugins */

		public void OnLegacyLinkClicked(string url)
		{
			Debug.Log("Legacy link clicked: " + url);
			_legacyLinkUrl = url;

			// Decodes with the workshop app's key. On success the decoded load replaces the
			// pending one and DeepLinkCallback runs with null metadata, skipping parsing; a
			// failure only logs and leaves the previous pending load untouched.
			ServerManager.Instance.DecodePendingJigLink(
				_legacyLinkUrl,
				_workshopSettings.Key,
				(pendingJig,error)=>
				{
					if (string.IsNullOrEmpty(error) && pendingJig.Exists())
					{
						Debug.Log("Legacy Link data fetched. JigID: " + pendingJig.JigId);
						_pendingJigLoad = pendingJig;
						DeepLinkCallback(false, null);
					}
					else
					{
						Debug.Log("Failed to get JigID from legacy link URL: " + _legacyLinkUrl);
						_legacyLinkUrl = "";
					}
				});
		}

		public void OnAppClipUrlLinkClicked(string appClipUrl)
		{
			Debug.Log("AppClip URL link clicked: " + appClipUrl);
			
			// A rejected App Clip URL is logged and leaves the current pending load as it was.
			if (!TryCreatePendingJigLoadFromAppClipUrl(appClipUrl, out var pendingJigLoad, out var error))
			{
				Debug.LogError(error);
				return;
			}

			_pendingJigLoad = pendingJigLoad;
			DeepLinkCallback(false, null);
		}

		/// <summary>
		/// Validates an App Clip URL and builds a view load with origin Link and visibility "link";
		/// each failure returns false with a message and leaves pendingJigLoad at its default.
		/// </summary>
		public static bool TryCreatePendingJigLoadFromAppClipUrl(
			string appClipUrl,
			out PendingJigLoad pendingJigLoad,
			out string error)
		{
			pendingJigLoad = default;
			error = "";

			if (string.IsNullOrEmpty(appClipUrl))
			{
				error = "AppClip URL was empty.";
				return false;
			}

			if (!Uri.TryCreate(appClipUrl, UriKind.Absolute, out var uri))
			{
				error = "AppClip URL was invalid: " + appClipUrl;
				return false;
			}

			var host = uri.Host.ToLowerInvariant();
			// The default form needs APP_CLIP_APPLE_HOST and APP_CLIP_APPLE_PATH exactly; the host
			// is lower-cased first, but the path comparison is case-sensitive.
			var isAppleDefaultAppClipUrl = host == APP_CLIP_APPLE_HOST && uri.AbsolutePath == APP_CLIP_APPLE_PATH;
			var isOldAppClipUrl = host == APP_CLIP_PROD_HOST || host == APP_CLIP_DEV_HOST;
			if (uri.Scheme != Uri.UriSchemeHttps || (!isAppleDefaultAppClipUrl && !isOldAppClipUrl))
			{
				error = "AppClip URL must be https with a recognised host: " + appClipUrl;
				return false;
			}

			var components = JigUtilities.ParseQueryString(uri.Query);
			// Only the default form must carry the bundle id in p; the older hosts skip this
			// check.
			if (isAppleDefaultAppClipUrl && (!TryGetQueryValue(components, "p", out var bundleId) || bundleId != APP_CLIP_BUNDLE_ID))
			{
				error = "Apple App Clip URL did not contain a valid bundle id in query parameter 'p'.";
				return false;
			}

			// p1 is preferred and id is the fallback, with empty values counting as missing. For
			// example, a query with an empty p1 and id=abc gives jig id "abc".
			if (!TryGetQueryValue(components, "p1", out var jigId) && !TryGetQueryValue(components, "id", out jigId))
			{
				error = "AppClip URL did not contain a valid Jig Hash ID value in the query parameter 'p1' or 'id'.";
				return false;
			}

			// The host picks the starting environment, Dev for the dev host and Production
			// otherwise, and a non-empty p2 overrides it; an unrecognised p2 rejects the whole URL
			// instead of falling back.
			var environment = host == APP_CLIP_DEV_HOST ? Environments.Dev : Environments.Production;
			if (TryGetQueryValue(components, "p2", out var environmentOverride)
				&& !TryParseAppClipEnvironment(environmentOverride, out environment))
			{
				error = "Unhandled app clip URL environment override: " + environmentOverride;
				return false;
			}

			pendingJigLoad = new PendingJigLoad(
				jigId,
				"link",
				"",
				SharingOrigin.Link,
				Mode.view)
			{
				DesiredEnvironment = environment
			};
			return true;
		}

		/// <summary>
		/// A present but empty value is treated like a missing key, and on failure value is reset
		/// to empty text rather than left null.
		/// </summary>
		private static bool TryGetQueryValue(Dictionary<string, string> parameters, string key, out string value)
		{
			if (parameters.TryGetValue(key, out value) && !value.IsNullOrEmpty())
			{
				return true;
			}

			value = "";
			return false;
		}

		/// <summary>
		/// "prod" and "eu" are aliases in any letter case; other strings must parse
		/// case-insensitively as an Environments member. Enum.TryParse also accepts numbers, so
		/// IsDefined rejects a number with no matching member.
		/// </summary>
		private static bool TryParseAppClipEnvironment(string environment, out Environments parsedEnvironment)
		{
			switch (environment.ToLowerInvariant())
			{
				case "prod":
					parsedEnvironment = Environments.Production;
					return true;
				case "eu":
					parsedEnvironment = Environments.ProdEU;
					return true;
				default:
					if (Enum.TryParse(environment, true, out parsedEnvironment))
					{
						return Enum.IsDefined(typeof(Environments), parsedEnvironment);
					}
					break;
			}

			return false;
		}

		/// <summary>
		/// Matches the (pendingJig, error) shape of the callback that OnLegacyLinkClicked passes to
		/// DecodePendingJigLink.
		/// </summary>
		public delegate void BranchCallbackWithPendingJig(PendingJigLoad pendingJig, string error);

		/* Here is an example of the legacy custom url scheme that was encoded connecting to the branch SDK (BUO), which sent
			 it to the app.

			"BUO: {"%24identity_id":"598337009304176214","acefBRMerchantCode":"10000","acefBRTerminalID":"11020495",
			"jsonData":"{
			\"jig\":\"zZE4zWHg\",
			\"visibility\":\"public\",
			\"apiEnvOverride\":\"dev\",
			\"source\":\"\",
			\"referrerId\":\"4Q42Q\",
			\"origin\":\"link\",
			\"mode\":\"view\",
			\"utm_source\":\"UnityEditor\",
			\"utm_medium\":\"UnityEditor\",
			\"utm_content\":\"TestReferrer\",
			\"utm_campaign\":\"QuanoRenApp\",
			\"roomName\":\"TestRoomName\",
			\"inviteDetails\":\"\"}",
			"app_instance_id":"598337065072664464",
			"~view_name":"deepview",
			"viewingURL":"jigworkshop://open?link_click_id=590396406430447802"}".
		*/
		public void OnLegacyUrlSchemeLinkClicked(string legacyUrlScheme)
		{
			Debug.Log("Legacy URL scheme link clicked: " + legacyUrlScheme);

			// Strings that do not start with the expected open prefix are ignored without a log.
			if (string.IsNullOrEmpty(legacyUrlScheme) || !legacyUrlScheme.StartsWith("jigworkshop://open"))
			{
				return;
			}

			// extract params from URL
			var uri = new Uri(legacyUrlScheme);
			var keyValuePairs = JigUtilities.ParseQueryString(uri.Query);
			if (!keyValuePairs.ContainsKey("link_click_id"))
			{
				Debug.LogError("Legacy URL scheme doesn't have the query parameter 'link_click_id'");
				return;
			}

			var linkClickId = keyValuePairs["link_click_id"];
			// link_click_id must contain at least two dashes, and the encoded JSON is everything
			// after the second one. For example, "a-b-XYZ" has dashes at 1 and 3, so the payload
			// starts at index 4 and is "XYZ"; "a-b-" has nothing after the second dash and is
			// rejected below.
			List<int> idxList = linkClickId.AllIndexesOf("-", StringComparison.Ordinal);
			if (idxList.Count < 2)
			{
				Debug.LogError("Legacy URL scheme doesn't have correct components in query parameter 'link_click_id'");
				return;
			}

			var firstDash = idxList[1];
			var jsonDataIndex = firstDash + 1;
			if (jsonDataIndex >= linkClickId.Length)
			{
				Debug.LogError("Legacy URL scheme doesn't have correct structure in query parameter 'link_click_id'");
				return;
			}

			var base64part = linkClickId.Substring(jsonDataIndex);
			// The payload is base64url text that decodes to UTF-8 JSON. CreateFromJson parses it
			// straight into _pendingJigLoad, and a non-empty return string is its error message.
			var bytes = Base64Url.Decode(base64part);
			var jsonLaunchStr = System.Text.Encoding.UTF8.GetString(bytes, 0, bytes.Length);

			// parse json string obj
			string result = PendingJigLoad.CreateFromJson(jsonLaunchStr, out _pendingJigLoad);
			if (!string.IsNullOrEmpty(result))
			{
				// error
				Debug.LogError("Failed to parse legacy custom url scheme BUO JSON. Error: " + result);
				return;
			}

			// Like the other native handlers, this passes null so DeepLinkCallback acts on the
			// load already written.
			DeepLinkCallback(false, null);
		}

		/// <summary>
		/// Mode.invalid is assigned for any unrecognised mode string, and it fails both the view
		/// and edit checks in the logged-in Link, None and Marketing flow.
		/// </summary>
		public enum Mode
		{
			view = 0,
			edit = 1,
			invalid = 2,
		}

		/// <summary>
		/// DeepLinkCallback can set these by exact name or by number through Enum.TryParse, and
		/// both DeepLinkCallback and LoadPendingJig branch on them.
		/// </summary>
		public enum SharingOrigin
		{
			None = 0,
			Link = 1,
			Presentation = 2,
			Marketing = 3
		}

		/// <summary>
		/// Chosen from _branchApps by app name and sent with link-creation requests to
		/// RequestJigLinkExt.
		/// </summary>
		public enum TargetApp
		{
			Viewer,
			Workshop,
			QuanoRen
		}
	}
}
