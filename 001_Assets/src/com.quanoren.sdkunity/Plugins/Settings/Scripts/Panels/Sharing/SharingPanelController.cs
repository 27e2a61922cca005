/*
 * Runs the sharing popup for one jig, with share, embed, QR-code, access and error views. Show
 * either shares a plain link straight away (when the user is logged out, or the jig is public and
 * not theirs) or clears the popup and fetches the jig metadata and the user permission lists in
 * parallel, hiding the loading overlay once both callbacks have run. The embed and QR tabs load
 * their server data once per Show, tracked by init flags, and every request is stored by key in
 * _currentServerRequests so OnDisable can abort them. Visibility and team-permission changes first
 * take an MUE lock, then send the update, then release the lock unless the jig is loaded for
 * editing; on failure the controls roll back to cached values.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Best.HTTP;
using QuanoRen.Analytics;
using QuanoRen.Core;
using QuanoRen.Core.UI;
using QuanoRen.Core.Authorization.Permission;
using QuanoRen.Core.Authorization.Token;
using QuanoRen.Core.Sharing;
using QuanoRen.Core.ServerResponse;
using QuanoRen.UIToolkit;
using TMPro;
using Unity.VectorGraphics;
using UnityEngine;
using UnityEngine.UI;

namespace QuanoRen.UI
{
    public class SharingPanelController : PopupBase, IStylableUI
    {
        /// <summary>
        /// Comes from UserCanEdit on the current metadata. It gates the visibility dropdown, the
        /// three team switches, their tooltips and the copy-password button, so it is only
        /// meaningful after Show has set _currentJigMetaData.
        /// </summary>
        public bool CanChangeSharingPermissions => _currentJigMetaData.UserCanEdit();
        /// <summary>
        /// True for the jig's owner, or when the account allows tenant management. A missing
        /// AccountManager instance gives null, and "== true" turns that into false. It picks the
        /// "Manage access" or "See more" label and is passed to every user cell.
        /// </summary>
        public bool HasManageAccessPermissions => _currentJigMetaData.IsOwnedByUser() || JigSingleton<AccountManager>.Instance?.ManageTenantAllowed == true;

        /// <summary>
        /// Holds the user rows built by PopulateUserPermissionsPanel. Both Clear and each
        /// repopulation destroy and empty them, so rows never pile up across refreshes.
        /// </summary>
        private readonly List<SharingPanelUserCell> _currentUserCells = new List<SharingPanelUserCell>();
        /// <summary>
        /// Holds the embed parameter cells, alternated between two columns. Clear destroys them so
        /// a new Show rebuilds from a fresh template.
        /// </summary>
        private readonly List<SharingPanelEmbedCell> _currentEmbedCells = new List<SharingPanelEmbedCell>();
        /// <summary>
        /// Keyed by request name, so a second request under the same key replaces the earlier
        /// handle and only the newer one can be aborted. Each completion callback removes its own
        /// key, and AbortAllRequests empties the rest.
        /// </summary>
        private readonly Dictionary<string, HTTPRequest> _currentServerRequests = new Dictionary<string, HTTPRequest>();

        /// <summary>
        /// Heights applied to the popup rect by SetPanel. The Users (access) view gets 800 and
        /// every other view gets 635, while the width stays the same.
        /// </summary>
        private int _normalPopupHeight = 635;
        private int _accessPanelPopupHeight = 800;

        /// <summary>
        /// These three keys are distinct, so requests from different team switches can be held in
        /// _currentServerRequests at the same time without overwriting each other.
        /// </summary>
        private readonly string teamCanViewServerRequestName = "teamShare";
        private readonly string allowReSharingServerRequestName = "teamReshare";
        private readonly string teamCanEditServerRequestName = "teamEdit";

        /// <summary>
        /// -1 means not loaded yet. PopulateUserPermissionsPanel sets these three counts, and
        /// SetTeamSwitches reuses them to redraw the info label without a new request.
        /// </summary>
        private int _userCount = -1;
        private int _editorCount = -1;
        private int _tenantSeatsUsed = -1;

        #region Inspector

        // -------------------
        // General components
        // -------------------

        [Header("Global :")]
        [Header("Components")]
        [SerializeField] Button _closeButton;
        [SerializeField] Button _backgroundButton;
        [SerializeField] GameObject _mainPanel;
        [SerializeField] GameObject _accessPanel;
        [SerializeField] SwitchButtonController _switchButtonController;
        [SerializeField] SwitchButton _shareButton;
        [SerializeField] SwitchButton _embedButton;
        [SerializeField] SwitchButton _QrCodeButton;
        [SerializeField] GameObject _sharePanel;
        [SerializeField] GameObject _embedPanel;
        [SerializeField] GameObject _QrCodePanel;
        [SerializeField] GameObject _errorPanel;
        [SerializeField] GameObject _loadingOverlay;
        [SerializeField] SimpleButton _copyPasswordButton;
        [SerializeField] GameObject _dropdownLayout;
        [SerializeField] SimpleDropdown _jigVisibilityDropdown;
        [SerializeField] Tooltip _jigVisibilityTooltip;
        [SerializeField] ContentSizeFitter _jigVisibilityDropdownContentSizeFitter;
        [SerializeField] SimpleButton _shareLinkButton;
        [SerializeField] SimpleDropdown _shareLinkDropdown;
        [SerializeField] GameObject _shareLinkDropdownSeparator;
        [SerializeField] Tooltip _copyPasswordTooltip;

        // Project stylable

        [SerializeField] Graphic[] _primaryGraphics;
        [SerializeField] Selectable[] _primarySelectables;

        // --------------------
        // Share Panel Content
        // --------------------

        [Header("SharedPanel :")]
        [Header("Components")]
        [SerializeField] GameObject _labelLayout;
        [SerializeField] GameObject _infoLayout;
        [SerializeField] GameObject _teamSwitchesLayout;
        [SerializeField] Switch _shareWithTeamSwitch;
        [SerializeField] Tooltip _shareWithTeamTooltip;
        [SerializeField] Switch _allowReSharingSwitch;
        [SerializeField] Tooltip _allowReSharingTooltip;
        [SerializeField] Switch _teamCanEditSwitch;
        [SerializeField] Tooltip _teamCanEditTooltip;
        [SerializeField] TextMeshProUGUI _membersInfoLabel;
        [SerializeField] Button _addTeamMembersButton;
        [SerializeField] Button _manageAccessButton;
        [SerializeField] TextMeshProUGUI _manageAccessButtonLabel;
        [SerializeField] Graphic _infoLayoutBackgroundGraphic;

        // --------------------
        // Embed Panel Content
        // --------------------

        [Header("Settings")]
        [Header("EmbedPanel :")]
        [Header("Components")]
        [SerializeField] SharingPanelEmbedCell _embedCell;
        [SerializeField] Transform _embedCellLeftContainer;
        [SerializeField] Transform _embedCellRightContainer;
        [SerializeField] Button _copyEmbedButton;
        [SerializeField] Button _copiedFeedbackButton;

        [Header("Settings")]
        Coroutine _copyEmbedButtonCoroutine;

        // ----------------------
        // QR Code Panel Content
        // ----------------------

        [Header("QrCodePanel :")]
        [Header("Components")]
        [SerializeField] RawImage _qrCodeImage;
        [SerializeField] Button _shareQRCodeButton;
        [SerializeField] Button _downloadQRCodeButton;
        [SerializeField] Button _downloadedQRFeedbackButton;

        [Header("Settings")]
        [SerializeField] Texture _defaultQrCodeTexture;
        /// <summary>
        /// Same role as _copyEmbedButtonCoroutine, for the QR download feedback button.
        /// </summary>
        Coroutine _downloadQRButtonCoroutine;

        // ------------------------
        // Shared With Panel Content
        // ------------------------

        [Header("SharedWithPanel :")]
        [Header("Components")]
        [SerializeField] SharingPanelUserCell _userCell;
        [SerializeField] Transform _userCellsContainer;

        // ------------------------
        // Access Panel Content
        // ------------------------

        [Header("Access Panel Info")]
        [SerializeField] private Button _accessPanelUpgradeButton;
        [SerializeField] private TMP_Text _accessPanelTextLabel;

        [SerializeField] private GameObject _accessPanelInfoLayout;
        [SerializeField] private GameObject _accessPanelWarningLayout;
        [SerializeField] private TextMeshProUGUI _accessPanelWarningLabel;

        // ------------------
        // Error Panel
        // ------------------

        [Header("ErrorPanel")]
        [SerializeField] TMP_Text _errorLabel;

        #endregion // Inspector

        #region Fields

        /// <summary>
        /// The working copy that all handlers read and change. RefreshSharePanel replaces it with
        /// merged server data and pushes the same instance into DataManager.
        /// </summary>
        JigMetaData _currentJigMetaData;
        /// <summary>
        /// Both are handed to EmbedGenerator when the embed code is copied. The array holds the
        /// editable parameter entries, whose values the embed cells set.
        /// </summary>
        EmbedTemplate.Response _defaultEmbedResponse;
        EmbedTemplate.EmbedJigResponse[] _embedJigResponses;

        /// <summary>
        /// Source tag reported by the access panel's analytics calls.
        /// </summary>
        private const string _accessPanelAnalytics = "SharingAccessPanel";

        /// <summary>
        /// Error is shown by SetPanel but never stored as _currentPanel, so Refresh returns to the
        /// last real tab instead of the error view.
        /// </summary>
        public enum PanelType
        {
            Share,
            Embed,
            QRCode,
            Users,
            Error
        }
        PanelType _currentPanel;

        /// <summary>
        /// These flags turn true only after a successful fetch and are cleared by Clear. The
        /// tab-selection handlers fetch again only while their flag is false.
        /// </summary>
        bool _sharePanelInit;
        bool _embedPanelInit;
        bool _qrCodePanelInit;

        /// <summary>
        /// The values are used as option indices of the visibility dropdown, so their order must
        /// match the dropdown's option list. NONE is what ConvertVisibilityType returns for any
        /// unrecognised visibility string.
        /// </summary>
        enum VisibilityDropdownState
        {
            ANYONE_WITH_LINK, PRIVATE, PASSWORD, NONE
        }

        /// <summary>
        /// The last visibility known to be applied. Cancelled popups, plan gates, failed locks and
        /// failed updates all restore the dropdown to this value.
        /// </summary>
        int _cachedDropdownValue;

        /// <summary>
        /// Indices into the share-link dropdown's options. OnShareLinkDropdownValueChanged tests
        /// the raw values 0 and 1, which match LINK_ONLY and LINK_AND_PASSWORD.
        /// </summary>
        enum ShareLinkDropdownState
        {
            LINK_ONLY, LINK_AND_PASSWORD
        }

        #endregion // Fields

        /// <summary>
        /// Normal restores the regular button at once. Feedback shows the confirmation button for
        /// 1.8 s and then restores it.
        /// </summary>
        private enum ButtonState
        {
            Normal,
            Feedback,
        }

        /// <summary>
        /// The QR tab starts with only the download button visible, and no code in this class turns
        /// the share button back on.
        /// </summary>
        private void Awake()
        {
            _shareQRCodeButton.gameObject.SetActive(false);
            _downloadQRCodeButton.gameObject.SetActive(true);
        }

        /// <summary>
        /// Desktop builds copy to the clipboard, while other devices go through a share sheet. So
        /// the share-link menu options and the password tooltip are worded to match.
        /// </summary>
        private void Start()
        {
            if (JigSingleton<GameManager>.Instance.IsDesktop)
            {
                _shareLinkDropdown.JigOptions.Options[(int)ShareLinkDropdownState.LINK_ONLY].Text = "Copy link only";
                _shareLinkDropdown.JigOptions.Options[(int)ShareLinkDropdownState.LINK_AND_PASSWORD].Text = "Copy link and password";
                _copyPasswordTooltip.SetText("Copy password to clipboard");
            }
            else
            {
                _shareLinkDropdown.JigOptions.Options[(int)ShareLinkDropdownState.LINK_ONLY].Text = "Share link only";
                _shareLinkDropdown.JigOptions.Options[(int)ShareLinkDropdownState.LINK_AND_PASSWORD].Text = "Share link and password";
                _copyPasswordTooltip.SetText("Share password only");
            }
        }

        /// <summary>
        /// True when the tenant user list has more than one entry, meaning someone besides the
        /// signed-in user. It picks the team-member branch of SetInfoLayout and shows the Manage
        /// access button.
        /// </summary>
        private bool _hasTeamMembers = false;
        /// <summary>
        /// Opens the popup for one jig on the requested tab. The early branch never opens the popup
        /// and only shares the link.
        /// </summary>
        public void Show(JigMetaData jigMetaData,
            PanelType panelType = PanelType.Share)
        {
            // Logged-out users, and viewers of someone else's public jig, get a direct link share
            // with a toast (showHint: false) instead of the sharing controls.
            if (!Security.IsLoggedIn()
                || (jigMetaData.ProjectVisibility == "public" && !jigMetaData.IsOwnedByUser()))
            {
                JigSingleton<GameManager>.Instance.ShareJig(
                    jigMetaData,
                    "JigSharedViaShareableLink",
                    shareText: "&r=1",
                    onSuccessCallback: () => ShowLinkCopiedFeedback(showHint: false)
                    // Include a `&r=1` URL parameter to trigger the redirect to JigView
                );

                return;
            }

            // Clear must run before SetPanelData. It destroys rows and cells left from the
            // previous jig, resets the init flags, and puts the default QR texture back.
            Clear();
            SetPanelData(jigMetaData, panelType);
            base.Show();
        }

        /// <summary>
        /// Besides closing the popup, dismisses the four hints whose targets are this popup's
        /// buttons, so they don't stay on screen after it closes.
        /// </summary>
        public override void Hide()
        {
            base.Hide();

            JigSingleton<HintManager>.Instance.Hide("linkCopiedToClipboard");
            JigSingleton<HintManager>.Instance.Hide("passwordSet");
            JigSingleton<HintManager>.Instance.Hide("passwordCopiedToClipboard");
            JigSingleton<HintManager>.Instance.Hide("linkAndPasswordCopiedToClipboard");
        }

        /// <summary>
        /// Message priority: team can edit, then team can view, then a count of people, then not
        /// shared. For example editorCount 2 adds " (2 editors)", 1 adds " (1 editor)", and 0 or
        /// below adds nothing. usersWithAccess 1 reads "1 person" and 3 reads "3 people". Without
        /// team members, the invite message is used whatever the counts are.
        /// </summary>
        private void SetInfoLayout(int usersWithAccess, bool hasTeamMembers, int editorCount, int tenantSeatsUsed)
        {
            if (hasTeamMembers)
            {
                var pluralEditorCount = editorCount > 1 ? "s" : "";
                var editorsCount = editorCount > 0 ? $" ({editorCount} editor{pluralEditorCount})" : "";

                if (_teamCanEditSwitch.IsOn)
                {
                    _membersInfoLabel.text = "Your whole team can edit this Jig";
                }
                else if (_shareWithTeamSwitch.IsOn)
                {
                    _membersInfoLabel.text = "Your whole team can view this Jig" + editorsCount;
                }
                else if (usersWithAccess > 0)
                {
                    _membersInfoLabel.text = "This Jig is shared with " + $"{usersWithAccess} {(usersWithAccess > 1 ? "people" : "person")}" + editorsCount;
                }
                else
                {
                    _membersInfoLabel.text = "This Jig isn't currently shared with anyone";
                }
            }
            else
            {
                _membersInfoLabel.text = "Add team members to securely share this Jig with them";
            }

            _accessPanelWarningLayout.SetActive(false);
            _accessPanelInfoLayout.SetActive(false);

            // The seat warning appears once seats used reach the plan total, e.g. 5 used of 5. The
            // -1 passed by Clear keeps it hidden for any positive total.
            var maxSeats = JigSingleton<AccountManager>.Instance.CurrentTenant.Subscription.TotalSeats;
            
            if (tenantSeatsUsed >= maxSeats)
            {
                _accessPanelWarningLayout.SetActive(true);

                var membersPlural = maxSeats > 1 ? "s" : "";
                // The link target in the label names OnUpgradeLinkClicked, and the link wording
                // depends on whether the device is desktop.
                var text = JigSingleton<GameManager>.Instance.CurrentDevice == DeviceCategory.Desktop ? "Upgrade plan" : "Learn more";
                _accessPanelWarningLabel.SetText($"Your current plan is limited to {maxSeats} team member{membersPlural}. " + $"<style=Black Link><link=FUNC:OnUpgradeLinkClicked>{text}</style></link>");
            }

            // The invite button appears only when there are no other team members and no jig is
            // loaded. The Manage access button is its opposite for the team-member condition.
            _addTeamMembersButton.gameObject.SetActive(!hasTeamMembers && !JigSingleton<GameManager>.Instance.IsJigLoaded);
            _manageAccessButton.gameObject.SetActive(hasTeamMembers);
        }

        /// <summary>
        /// Stores the metadata, switches to the requested view and applies the owner and plan rules
        /// before any data arrives. Then it starts the share-data and user-list fetches together.
        /// </summary>
        void SetPanelData(JigMetaData jigMetaData,
            PanelType panelType = PanelType.Share)
        {
            _currentJigMetaData = jigMetaData;
            SetPanel(panelType);
            SetPanelForUser();

            // Shared by both callbacks. Whichever finishes second brings the count to 2 and hides
            // the overlay, whatever the order. Both refreshes get doLoading false so neither
            // touches the overlay on its own.
            var count = 0;
            SetLoadingOverlay(true);

            RefreshSharePanel(doLoading: false, callback: () =>
            {
                if (++count >= 2)
                    SetLoadingOverlay(false);   // wait for both
            });

            RefreshUsersPanel(doLoading: false, callback: () =>
            {
                if (++count >= 2)
                    SetLoadingOverlay(false);   // wait for both
            });

            // The link hints are anchored to the share-link button and the password hint to the
            // copy-password button, so Show calls elsewhere know where to appear.
            JigSingleton<HintManager>.Instance.SetTarget("linkCopiedToClipboard", _shareLinkButton.gameObject);
            JigSingleton<HintManager>.Instance.SetTarget("linkAndPasswordCopiedToClipboard", _shareLinkButton.gameObject);
            JigSingleton<HintManager>.Instance.SetTarget("passwordSet", _copyPasswordButton.gameObject);
        }

        /// <summary>
        /// Recomputes what the current user may see and change from _currentJigMetaData and the
        /// tenant's plan. It is called again after every metadata refresh and around each
        /// visibility update. It returns early, leaving the controls as they were, when the
        /// metadata or a required UI reference is missing.
        /// </summary>
        void SetPanelForUser()
        {
            if(_currentJigMetaData == null)
            {
                JLogger.LogError(JigErrorType.UIError, "[SharingPanelController] Current Meta Data is null", this);
                return;
            }
            
            // Ownership here also counts the current tenant owning the jig, which
            // HasManageAccessPermissions doesn't. Non-owners see neither the label layout nor the
            // info layout.
            bool isOwnedByTenant = _currentJigMetaData.GetTenant(JigSingleton<AccountManager>.Instance.CurrentTenantId, JigMetaData.TenantAssociationTypes.Own) != null;
            bool isOwnedByUser = _currentJigMetaData.IsOwnedByUser();

            bool isOwner = isOwnedByTenant || isOwnedByUser;
            
            if(_jigVisibilityDropdown == null || _teamSwitchesLayout == null || _labelLayout == null || _infoLayout == null || _shareLinkDropdown == null)
            {
                JLogger.LogError(JigErrorType.UIError, $"[SharingPanelController] Missing UI reference", this);
                return;
            }

            _jigVisibilityDropdown.interactable = CanChangeSharingPermissions;
            _labelLayout.SetActive(isOwner);
            _infoLayout.SetActive(isOwner);

            // ---------------
            // Label refresh
            // ---------------

            _manageAccessButtonLabel.text = HasManageAccessPermissions ? "Manage access" : "See more";

            // NOTE SP-4898 - Password layout changes - adding dropdown

            _copyPasswordButton.gameObject.SetActive(
                CanChangeSharingPermissions
                && _currentJigMetaData.ProjectVisibility == "link-password");

            // The share-link menu, its separator and (for editors) the copy-password button exist
            // only for "link-password". For other visibilities a single share button is used.
            _shareLinkDropdown.gameObject.SetActive(_currentJigMetaData.ProjectVisibility == "link-password");

            if (_currentJigMetaData.ProjectVisibility == "link-password")
            {
                // -1 leaves no option selected, so the dropdown works as an action menu.
                // OnShareLinkDropdownValueChanged resets it to -1 in the same way after each
                // choice.
                _shareLinkDropdown.SetValueWithoutNotify(-1);
            }

            _shareLinkDropdownSeparator.gameObject.SetActive(_currentJigMetaData.ProjectVisibility == "link-password");

            // Options the plan doesn't include stay in the list, but they are disabled and flagged
            // ProOnly instead of hidden.
            var allowsPasswordJigs = JigSingleton<AccountManager>.Instance.CurrentTenant.Subscription.AllowPasswordJigs;
            var allowsPrivateJigs = JigSingleton<AccountManager>.Instance.CurrentTenant.Subscription.AllowPrivateJigs;

            _jigVisibilityDropdown.JigOptions.Options[(int)VisibilityDropdownState.PRIVATE].Disabled = !allowsPrivateJigs;
            _jigVisibilityDropdown.JigOptions.Options[(int)VisibilityDropdownState.PRIVATE].ProOnly = !allowsPrivateJigs;

            _jigVisibilityDropdown.JigOptions.Options[(int)VisibilityDropdownState.PASSWORD].Disabled = !allowsPasswordJigs;
            _jigVisibilityDropdown.JigOptions.Options[(int)VisibilityDropdownState.PASSWORD].ProOnly = !allowsPasswordJigs;

            // For password jigs the link hint warns that outsiders need the password. Otherwise it
            // shows the jig name and its deeplink.
            JigSingleton<HintManager>.Instance.GetHint("linkCopiedToClipboard").Text = _currentJigMetaData.ProjectVisibility == "link-password" ?
                "People outside your team need a password to view"
                : $"{_currentJigMetaData.ProjectName} {_currentJigMetaData.DeeplinkURL}";

            if (_jigVisibilityDropdownContentSizeFitter == null)
            {
                JLogger.LogError(JigErrorType.UIError, "[SharingPanelController] Content Size Fitter is null", this);
                return;
            }

            _jigVisibilityDropdownContentSizeFitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
        }

        /// <summary>
        /// The item sent as param is a jig meta data fetched from /jigs/<jigId> route which may not contain some props
        /// which were included in the meta data which was fetched from the /jigs/<jigId>. So merge only the modified props plus
        /// the props which were missing from the initial jig data response.
        /// </summary>
        void MergeModifiedMetadata(JigMetaData receivedMetadata)
        {
            // Only these five fields keep their local values; every other field, including
            // visibility, version and tenant associations, comes from the server copy. Categories
            // and tags are copied into new lists so the kept values don't share list instances
            // with the discarded object.
            var cachedProjectName = _currentJigMetaData.ProjectName;
            var cachedDescription = _currentJigMetaData.ProjectDescription;
            var cachedCategories = new List<string>(_currentJigMetaData.Categories);
            var cachedTags = new List<string>(_currentJigMetaData.Tags);
            var cachedMovoEnabled = _currentJigMetaData.MovoEnabled; 

            _currentJigMetaData = receivedMetadata;
            _currentJigMetaData.ProjectName = cachedProjectName;
            _currentJigMetaData.ProjectDescription = cachedDescription;
            _currentJigMetaData.Categories = cachedCategories;
            _currentJigMetaData.Tags = cachedTags;
            _currentJigMetaData.MovoEnabled = cachedMovoEnabled;
        }

        /// <summary>
        /// Routes a refresh to the loader for the tab. Error (and any other value) does nothing,
        /// and its callback is never invoked.
        /// </summary>
        void RefreshPanel(PanelType panelType, bool doLoading, Action callback = null)
        {
            switch (panelType)
            {
                case PanelType.Share:
                    RefreshSharePanel(doLoading, callback);
                    break;
                case PanelType.Embed:
                    RefreshEmbedPanel(doLoading, callback);
                    break;
                case PanelType.QRCode:
                    RefreshQRCodePanel(doLoading, callback);
                    break;
                case PanelType.Users:
                    RefreshUsersPanel(doLoading, callback);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Fetches fresh metadata for the current jig and applies it to the dropdown, the switches
        /// and the layout. It also stores the merged result wherever DataManager keeps a copy. On
        /// success it marks the share tab as loaded. The callback runs on every path, which
        /// SetPanelData relies on to count completions.
        /// </summary>
        void RefreshSharePanel(bool doLoading, Action callback = null)
        {
            if (doLoading)
                SetLoadingOverlay(true);

            _currentServerRequests["jigData"] = JigSingleton<ServerManager>.Instance.GetJigMetaData(_currentJigMetaData.Id, jigMetaData =>
            {
                _currentServerRequests.Remove("jigData");

                if (doLoading)
                    SetLoadingOverlay(false);
                
                // A version mismatch while the jig is being edited, or while in the View screen,
                // means it changed elsewhere. When the feature config allows SUP, the conflict
                // popup takes over and this popup closes. Otherwise the newer data is simply
                // merged below.
                if (jigMetaData != null && _currentJigMetaData?.Version != jigMetaData.Version && (JigSingleton<GameManager>.Instance.IsEditingJig || JigSingleton<GameManager>.Instance.CurrentView == GameManager.AppView.View))
                {
                    if (JigSingleton<AccountManager>.Instance.FeatureConfig?.IsSUPAllowed() == true)
                    {
                        JigSingleton<UIController>.Instance.ShowConflictPopup(jigMetaData);
                        Hide();
                        callback?.Invoke();
                        return;
                    }
                }

                if (jigMetaData != null)
                {
                    MergeModifiedMetadata(jigMetaData);

                    //update the jig in data manager's list so that when user leaves or goes back the respective UI renders according to latest changes.
                    var cachedJigData = JigSingleton<DataManager>.Instance.AppData.JigList.FirstOrDefault(jig => jig.Id == _currentJigMetaData.Id);

                    if (cachedJigData != null)
                        JigSingleton<DataManager>.Instance.AppData.JigList[JigSingleton<DataManager>.Instance.AppData.JigList.IndexOf(cachedJigData)] = _currentJigMetaData;
                    
                    if (DataManager.JigMetaData != null && DataManager.JigMetaData.Id == _currentJigMetaData.Id)
                        JigSingleton<DataManager>.Instance.JigData.JigMetaData = _currentJigMetaData;

                    JigSingleton<UIController>.Instance.MainCanvasController.HeroPanelController.UpdateJigMetaData(_currentJigMetaData);
                    // The dropdown and switches are set without triggering their change handlers,
                    // so showing server state doesn't send the same change back to the server.
                    SetVisibilityDropdownWithoutNotify(_currentJigMetaData.ProjectVisibility);
                    var sharingAssociation = _currentJigMetaData.GetTenant(JigSingleton<AccountManager>.Instance.CurrentTenantId, JigMetaData.TenantAssociationTypes.Sharing);
                    SetTeamSwitches(sharingAssociation?.Permissions);
                    SetPanelForUser();
                    _sharePanelInit = true;
                }
                else
                {
                    // On failure _sharePanelInit stays false, so selecting the share tab later
                    // fetches again.
                    SetPanel(PanelType.Error, "Oops, something went wrong!");
                }
                callback?.Invoke();
            });
        }

        /// <summary>
        /// Loads the preview QR texture into the QR tab. On failure it shows the error view and
        /// leaves the default texture in place.
        /// </summary>
        void RefreshQRCodePanel(bool doLoading, Action callback = null)
        {
            if (doLoading)
                SetLoadingOverlay(true);

            _currentServerRequests["qrCode"] = JigSingleton<ServerManager>.Instance.GetQRCode(_currentJigMetaData.Id, false, false, (isSuccess, texture) =>
            {
                _currentServerRequests.Remove("qrCode");

                if (doLoading)
                    SetLoadingOverlay(false);

                if (isSuccess)
                {
                    _qrCodeImage.texture = texture;
                    _qrCodePanelInit = true;
                }
                else
                {
                    SetPanel(PanelType.Error, "Oops, something went wrong!");
                }
                callback?.Invoke();
            });
        }

        /// <summary>
        /// Fetches the embed template, sets its "jig" parameter to the current jig's id, and builds
        /// a cell for each other parameter.
        /// </summary>
        void RefreshEmbedPanel(bool doLoading, Action callback = null)
        {
            if (doLoading)
                SetLoadingOverlay(true);

            _currentServerRequests["embed"] = JigSingleton<ServerManager>.Instance.GetJigEmbedTemplate(response =>
            {
                _currentServerRequests.Remove("embed");

                if (doLoading)
                    SetLoadingOverlay(false);

                if (response != null)
                {
                    _defaultEmbedResponse = response;

                    // Array.Clone copies only the array. The element objects, including the "jig"
                    // entry's CurrentValue set below, are still shared with _defaultEmbedResponse.
                    _embedJigResponses = response?.queryParamDocs?.enUS?.Clone() as EmbedTemplate.EmbedJigResponse[];
                    if (_embedJigResponses != null)
                    {
                        foreach (var jigResponse in _embedJigResponses)
                        {
                            if (jigResponse != null && jigResponse.name == "jig")
                            {
                                // The jig parameter is fixed to the current id and gets no cell,
                                // because PopulateEmbedPanel skips entries named "jig".
                                jigResponse.CurrentValue = _currentJigMetaData.Id;
                            }
                        }
                    }

                    PopulateEmbedPanel(_embedJigResponses);
                    _embedPanelInit = true;
                }
                else
                {
                    SetPanel(PanelType.Error, "Oops, something went wrong!");
                }
                callback?.Invoke();
            });
        }

        /// <summary>
        /// Runs the permission-list and tenant-user requests in parallel, with both callbacks
        /// writing to the captured variables. Whichever arrives second (responseCount reaching 2)
        /// builds the rows, so each side must store its result before incrementing. A null result
        /// from either side still counts as a response.
        /// </summary>
        void RefreshUsersPanel(bool doLoading, Action callback = null)
        {
            if (doLoading)
                SetLoadingOverlay(true);

            const int requestCount = 2;
            var responseCount = 0;

            TenantUser[] tenantUsers = null;
            JigPermission[] jigPermissions = null;

            _currentServerRequests["sharePerms"] = JigSingleton<ServerManager>.Instance.GetJigSharingPermissions(_currentJigMetaData.Id, permissions =>
            {
                _currentServerRequests.Remove("sharePerms");
                jigPermissions = permissions;

                if (jigPermissions != null)
                {
                    // Finds the entry matching the permission the metadata already holds for this
                    // user (by AudName) and copies it to the working metadata, the app jig list
                    // and DataManager's current jig, so that user's rights are current everywhere.
                    var requestPermission = jigPermissions.FirstOrDefault(
                        perm => perm.AudName == _currentJigMetaData.RequestUserPermission.AudName);
                    if (requestPermission != null)
                    {
                        _currentJigMetaData.RequestUserPermission = requestPermission;

                        var cachedJigData = JigSingleton<DataManager>.Instance.AppData.JigList.FirstOrDefault(jig => jig.Id == _currentJigMetaData.Id);

                        if (cachedJigData != null)
                            JigSingleton<DataManager>.Instance.AppData.JigList[JigSingleton<DataManager>.Instance.AppData.JigList.IndexOf(cachedJigData)].RequestUserPermission = requestPermission;

                        if (DataManager.JigMetaData != null && DataManager.JigMetaData.Id == _currentJigMetaData.Id)
                            DataManager.JigMetaData.RequestUserPermission = requestPermission;
                        
                        JigSingleton<UIController>.Instance.MainCanvasController.HeroPanelController.UpdateJigMetaData(_currentJigMetaData);
                    }
                }

                if (++responseCount >= requestCount)
                {
                    PopulateUserPermissionsPanel(_currentJigMetaData, tenantUsers, permissions);
                    if (doLoading)
                        SetLoadingOverlay(false);
                    callback?.Invoke();
                }
            });

            _currentServerRequests["tenantUserList"] = JigSingleton<ServerManager>.Instance.GetTenantUserList(users =>
            {
                _currentServerRequests.Remove("tenantUserList");
                tenantUsers = users;

                if (++responseCount >= requestCount)
                {
                    PopulateUserPermissionsPanel(_currentJigMetaData, tenantUsers, jigPermissions);
                    if (doLoading)
                        SetLoadingOverlay(false);
                    callback?.Invoke();
                }
            });
        }

        /// <summary>
        /// Switches views. Users swaps the main panel for the access panel and resizes the rect to
        /// the taller height. The team switches show on both Share and Users. Only the three main
        /// tabs mark their tab button, and Error keeps the previous tab selected and is not stored.
        /// </summary>
        void SetPanel(PanelType panelType, string errorLabel = "Oops, something went wrong!")
        {
            _mainPanel.SetActive(panelType != PanelType.Users);
            _accessPanel.SetActive(panelType == PanelType.Users);
            _sharePanel.SetActive(panelType == PanelType.Share);
            _embedPanel.SetActive(panelType == PanelType.Embed);
            _QrCodePanel.SetActive(panelType == PanelType.QRCode);
            _errorPanel.SetActive(panelType == PanelType.Error);
            _teamSwitchesLayout.SetActive(panelType == PanelType.Share || panelType == PanelType.Users);
            _rect.sizeDelta = new Vector2(_rect.rect.width, panelType == PanelType.Users ? _accessPanelPopupHeight : _normalPopupHeight);

            // Every call overwrites the error text, even when the view isn't Error, so the next
            // error view never shows a stale message.
            _errorLabel.text = errorLabel;

            switch (panelType)
            {
                case PanelType.Share:
                    _shareButton.SelectWithoutNotify(true);
                    break;

                case PanelType.Embed:
                    _embedButton.SelectWithoutNotify(true);
                    break;

                case PanelType.QRCode:
                    _QrCodeButton.SelectWithoutNotify(true);
                    break;
            }

            if (panelType != PanelType.Error)
            {
                _currentPanel = panelType;
            }
        }

        /// <summary>
        /// Puts the copy-embed button back in its normal state with the feedback button hidden.
        /// Clear calls it so a new Show never opens in feedback state.
        /// </summary>
        void ResetCopyEmbedButton()
        {
            _copyEmbedButton.gameObject.SetActive(true);
            _copiedFeedbackButton.gameObject.SetActive(false);
        }

        /// <summary>
        /// Shows the copied feedback for 1.8 s and then resets. Stopping this coroutine early, as
        /// OnDisable does, leaves the feedback button visible until the next Clear.
        /// </summary>
        IEnumerator CRSetCopyEmbedButton(ButtonState state)
        {
            if (state == ButtonState.Feedback)
            {
                _copyEmbedButton.gameObject.SetActive(false);
                _copiedFeedbackButton.gameObject.SetActive(true);

                yield return new WaitForSeconds(1.8f);

                ResetCopyEmbedButton();
            }
            else
            {
                ResetCopyEmbedButton();
            }
        }
        
        /// <summary>
        /// QR counterpart of ResetCopyEmbedButton, used by Clear and by the end of the feedback
        /// coroutine.
        /// </summary>
        void ResetDownloadQRButton()
        {
            _downloadQRCodeButton.gameObject.SetActive(true);
            _downloadedQRFeedbackButton.gameObject.SetActive(false);
        }

        /// <summary>
        /// Same timing as CRSetCopyEmbedButton, for the download button after a QR code is saved.
        /// </summary>
        IEnumerator CRSetDownloadQRButton(ButtonState state)
        {
            if (state == ButtonState.Feedback)
            {
                _downloadQRCodeButton.gameObject.SetActive(false);
                _downloadedQRFeedbackButton.gameObject.SetActive(true);

                yield return new WaitForSeconds(1.8f);
                
                ResetDownloadQRButton();
            }
            else
            {
                ResetDownloadQRButton();
            }
        }

        /// <summary>
        /// Resets the popup to an empty state. Passing -1 and false to SetInfoLayout shows the
        /// invite message and hides the seat warning until the user list arrives.
        /// </summary>
        void Clear()
        {
            SetLoadingOverlay(false);
            SetInfoLayout(-1, false, -1, -1);
            ResetCopyEmbedButton();
            ResetDownloadQRButton();

            _qrCodeImage.texture = _defaultQrCodeTexture;

            _sharePanelInit = false;
            _embedPanelInit = false;
            _qrCodePanelInit = false;

            if (_currentUserCells != null)
            {
                foreach (var cell in _currentUserCells)
                {
                    if (cell != null)
                        Destroy(cell.gameObject);
                }
                _currentUserCells.Clear();
            }

            if (_currentEmbedCells != null)
            {
                foreach (var cell in _currentEmbedCells)
                {
                    if (cell != null)
                        Destroy(cell.gameObject);
                }
                _currentEmbedCells.Clear();
            }
        }

        /// <summary>
        /// Aborts every tracked request and empties the map. OnDisable calls this so late callbacks
        /// can't write into a hidden popup.
        /// </summary>
        void AbortAllRequests()
        {
            foreach (var r in _currentServerRequests)
            {
                if (r.Value != null)
                    r.Value.Abort();
            }
            _currentServerRequests.Clear();
        }

        /// <summary>
        /// Cells go into the left column when the current count is even and the right when odd: the
        /// first cell goes left, the second right, the third left. Once all cells exist, each one
        /// receives the cells whose dependsOnParam name equals its own parameter name, so dependent
        /// cells can react to it.
        /// </summary>
        void PopulateEmbedPanel(EmbedTemplate.EmbedJigResponse[] reponses)
        {
            if (reponses == null) return;

            foreach (var jigResponse in reponses)
            {
                if (jigResponse != null && jigResponse.name != "jig")
                {
                    var cell = Instantiate(_embedCell, _currentEmbedCells.Count % 2 == 0 ? _embedCellLeftContainer : _embedCellRightContainer);
                    cell.Init(jigResponse);
                    _currentEmbedCells.Add(cell);
                }
            }

            foreach (var cell in _currentEmbedCells)
            {
                var dependentCells = _currentEmbedCells.Where(x => x.AssociatedJigResponse?.dependsOnParam?.name == cell.AssociatedJigResponse?.name).ToArray();
                cell.SetDependentCells(dependentCells);
            }
        }

        /// <summary>
        /// Rebuilds the access list: one row per tenant user and per unexpired permission. Then it
        /// stores the counts SetInfoLayout needs.
        /// </summary>
        void PopulateUserPermissionsPanel(JigMetaData currentJigData, TenantUser[] tenantUserList, JigPermission[] permissions)
        {
            if(_currentUserCells != null)
            {
                foreach(var cell in _currentUserCells)
                {
                    if(cell != null)
                    {
                        Destroy(cell.gameObject);
                    }
                }
                _currentUserCells.Clear();
            }

            int userCount = -1;
            int editorCount = -1;

            if (tenantUserList != null)
            {
                // Maps each email to whether it has access and which permission applies. Every
                // tenant user starts as (false, null), and unexpired permissions then overwrite or
                // add entries, so a permission for an email outside the tenant list still gets a
                // row, with null user data.
                var emailToPermission = new Dictionary<string, (bool, JigPermission)>();

                foreach (var user in tenantUserList)
                {
                    emailToPermission[user.email] = (false, null);
                }

                if (permissions != null)
                {
                    userCount = 0;
                    editorCount = 0;

                    foreach (var p in permissions)
                    {
                        // Expired permissions are left out of both the rows and the counts. Only
                        // the permission's U (update) flag counts a person as an editor.
                        if (p.ExpiresAt.HasExpired()) continue;
                        emailToPermission[p.AudName] = (true, p);
                        userCount++;

                        if (p.CRUD.U)
                        {
                            editorCount++;
                        }
                    }
                }

                if (emailToPermission.Count > 0)
                {
                    var index = 0;

                    // Users with access are listed first. OrderByDescending is stable, so each
                    // group keeps insertion order. Example: tenant [a,b,c] with permissions a
                    // (edit) and b (view) gives rows a, b, c, userCount 2 and editorCount 1.
                    foreach (var sortedPermission in emailToPermission.OrderByDescending(x => x.Value.Item1))
                    {
                        var cell = Instantiate(_userCell, _userCellsContainer);
                        var userData = tenantUserList.FirstOrDefault(t => t.email == sortedPermission.Key);
                        // After a row changes a permission, a sharing-changed event is raised and
                        // the whole list is reloaded with the overlay, which also refreshes the
                        // counts.
                        cell.SetPanel(currentJigData, sortedPermission.Key, sortedPermission.Value.Item2, ColorExtensions.HSLFromString(sortedPermission.Key), HasManageAccessPermissions, () =>
                        {
                            EventManager.TriggerEvent(Events.JigSharingChanged);
                            RefreshUsersPanel(doLoading: true);
                        }, userData);
                        _currentUserCells.Add(cell);
                        index++;
                    }
                }
            }

            // With no permission list both counts stay -1 and become -2 here. SetInfoLayout treats
            // that like zero, because it only tests above zero.
            _userCount = userCount - 1; //when setting info label remove signed in user count from total since User cannot manually remove himself from the access list.
            _hasTeamMembers = tenantUserList?.Length > 1;
            _editorCount = editorCount - 1; //when setting info label remove signed in user count from total since User cannot manually remove himself from the access list.

            // Seats used is updated only when a user list arrived; otherwise the previous value
            // stays.
            if (tenantUserList != null)
            {
                _tenantSeatsUsed = tenantUserList.Length;
            }

            SetInfoLayout(_userCount, _hasTeamMembers, _editorCount, _tenantSeatsUsed);
        }

        /// <summary>
        /// With the upgrade prompt, shows the button and upgrade text. Without it, states the seat
        /// limit with a link whose target names OnAccessPanelLearnMoreClicked.
        /// </summary>
        private void SetAccessInfoPanelForDevice(bool showUpgradePrompt)
        {
            _accessPanelUpgradeButton.gameObject.SetActive(showUpgradePrompt);

            if (showUpgradePrompt)
            {
                _accessPanelTextLabel.text = "<color=#000000>Upgrade to a paid plan to invite more team members.</color>";
            }
            else
            {
                _accessPanelTextLabel.text = "<color=#000000>You are limited to sharing with " + $"{JigSingleton<AccountManager>.Instance.TotalSeats} users only.</color> <u><link=FUNC:OnAccessPanelLearnMoreClicked>Learn more</link></u>";
            }
        }

        /// <summary>
        /// Maps the server's visibility strings to dropdown indices: "link" to 0, "private" to 1,
        /// "link-password" to 2, and anything else to NONE.
        /// </summary>
        private int ConvertVisibilityType(string type)
        {
            if (type == "link")
            {
                return (int)VisibilityDropdownState.ANYONE_WITH_LINK;
            }
            else if (type == "private")
            {
                return (int)VisibilityDropdownState.PRIVATE;
            }
            else if (type == "link-password")
            {
                return (int)VisibilityDropdownState.PASSWORD;
            }
            return (int)VisibilityDropdownState.NONE;
        }

        /// <summary>
        /// Asks whether to keep or regenerate the password before switching to password visibility.
        /// buttonClicked tells a button choice apart from a dismissal; on dismissal, OnHide puts
        /// the dropdown back to _cachedDropdownValue so it doesn't show a change that was never
        /// sent.
        /// </summary>
        private void ShowPasswordGenerationPopup()
        {
            var buttonClicked = false;

            var popup = JigSingleton<UIManager>.Instance.PopupMedia;

            // The link id "copy-password" in this text must match the one registered below, which
            // copies the current password and logs the share.
            popup.Configure("Generate new password?", "The current password is <a href=\"copy-password\">" + _currentJigMetaData.Password + "</a>. Would you like to generate a new one?", PopupType.Info, false, "Don't show this again", true);

            popup.RegisterLinkCallback("copy-password", () =>
            {
                GetCheckAppInstalledPlugin.CopyToClipboard(_currentJigMetaData.Password);
                JigAnalytics.LogJigShared(_currentJigMetaData.Id, _currentJigMetaData.ProjectName, "JigSharedViaPasswordOnly", _currentJigMetaData.ProjectVisibility);
            });

            popup.OnHide += () =>
            {
                if (!buttonClicked)
                    SetVisibilityDropdownWithoutNotify( _cachedDropdownValue);
            };

            popup.Show
            (
                PopupButton.Primary("New password", () =>
                {
                    UpdateJigVisibility("link-password", shouldGenerateNewPassword: true);
                    buttonClicked = true;
                }),
                PopupButton.Secondary("Keep existing", () =>
                {
                    UpdateJigVisibility("link-password", shouldGenerateNewPassword: false);
                    buttonClicked = true;
                })
            );
        }
        
        /// <summary>
        /// Copies the current password to the clipboard, confirms it with a popup and logs a
        /// password-only share.
        /// </summary>
        public void OnPasswordLinkClicked()
        {
            GetCheckAppInstalledPlugin.CopyToClipboard(_currentJigMetaData.Password);
            JigSingleton<UIManager>.Instance.ShowPopup("Copied to clipboard");
            JigAnalytics.LogJigShared(_currentJigMetaData.Id, _currentJigMetaData.ProjectName, "JigSharedViaPasswordOnly", _currentJigMetaData.ProjectVisibility);
        }

        /// <summary>
        /// On the free tier the in-app upgrade popup opens. Paid tiers open the external upgrade
        /// page.
        /// </summary>
        public void OnAccessPanelUpgradeButtonClicked()
        {
            JigAnalytics.LogFeatureUpgradeButtonClicked(_accessPanelAnalytics);

            if (JigSingleton<AccountManager>.Instance.IsFreeTier)
            {
                JigSingleton<UIController>.Instance.MainCanvasController.GenericUpgradeDriverPopupController.Show(true);
                return;
            }

            OpenUrlWrapper.OpenUrl("https://link.vendor.example/e/in-app-upgrade-plan");
        }
        
        /// <summary>
        /// Logs the learn-more click and opens the help page on sharing links.
        /// </summary>
        public void OnAccessPanelLearnMoreClicked()
        {
            JigAnalytics.LogFeatureGateLearnMore(_accessPanelAnalytics);

            OpenUrlWrapper.OpenUrl("https://www.vendor.example/help-center/sharing-links");
        }

        /// <summary>
        /// Each switch reflects whether the permission list contains "view", "sharable-readonly" or
        /// "edit". A null list turns all three off. Re-sharing and editing stay locked until team
        /// view is on, and the switches are set without events so this doesn't trigger the change
        /// handlers.
        /// </summary>
        void SetTeamSwitches(List<string> permissions)
        {
            _shareWithTeamSwitch.SetIsOn(permissions?.Contains("view") == true, doTransition: false, callEvent: false);
            _allowReSharingSwitch.SetIsOn(permissions?.Contains("sharable-readonly") == true, doTransition: false, callEvent: false);
            _teamCanEditSwitch.SetIsOn(permissions?.Contains("edit") == true, doTransition: false, callEvent: false);

            _shareWithTeamSwitch.Interactable = CanChangeSharingPermissions;
            _allowReSharingSwitch.Interactable = _shareWithTeamSwitch.IsOn && CanChangeSharingPermissions;
            _teamCanEditSwitch.Interactable = _shareWithTeamSwitch.IsOn && CanChangeSharingPermissions;
            _shareWithTeamTooltip.enabled = !CanChangeSharingPermissions;
            _allowReSharingTooltip.enabled = !CanChangeSharingPermissions;
            _teamCanEditTooltip.enabled = !CanChangeSharingPermissions;
            _jigVisibilityTooltip.enabled = !CanChangeSharingPermissions;
            // The info label depends on the switch states, so it is redrawn from the cached counts
            // each time the switches change.
            SetInfoLayout(_userCount, _hasTeamMembers, _editorCount, _tenantSeatsUsed);
        }

        /// <summary>
        /// Turns a dropdown index into a visibility string and sends it. Options missing from the
        /// plan open the upgrade popup and revert the dropdown, and NONE or unknown indices do
        /// nothing.
        /// </summary>
        public void OnJigVisibilityDropdownValueChanged(int value)
        {
            string visibility = "";
            if (value == (int)VisibilityDropdownState.PRIVATE)
            {
                if (JigSingleton<AccountManager>.Instance.CurrentTenant.Subscription.AllowPrivateJigs)
                {
                    visibility = "private";
                }
                else
                {
                    JigSingleton<UIController>.Instance.MainCanvasController.GenericUpgradeDriverPopupController.Show(true, "SettingsPrivateSharing");
                    SetVisibilityDropdownWithoutNotify(_cachedDropdownValue);
                    return;
                }
            }
            else if (value == (int)VisibilityDropdownState.ANYONE_WITH_LINK)
            {
                visibility = "link";
            }
            else if (value == (int)VisibilityDropdownState.PASSWORD)
            {
                if (JigSingleton<AccountManager>.Instance.CurrentTenant.Subscription.AllowPasswordJigs)
                {
                    // Choosing password visibility when a password already exists opens the
                    // keep-or-regenerate popup instead of updating at once. Without one,
                    // "link-password" is sent and the server's reply supplies the password.
                    SetPanelForUser();
                    if (!string.IsNullOrEmpty(_currentJigMetaData.Password))
                    {
                        ShowPasswordGenerationPopup();
                        return;
                    }
                    else
                    {
                        visibility = "link-password";
                    }
                }
                else
                {
                    SetVisibilityDropdownWithoutNotify(_cachedDropdownValue);
                    JigSingleton<UIController>.Instance.MainCanvasController.GenericUpgradeDriverPopupController.Show(true, "SettingsPrivateSharing");
                    return;
                }
            }
            else
            {
                return;
            }

            UpdateJigVisibility(visibility);
        }

        /// <summary>
        /// Locks the jig, sends the new visibility with the current version, releases the lock
        /// unless the jig is loaded for editing, and then applies or rolls back. The overlay stays
        /// up from the start until the release or response callback hides it.
        /// </summary>
        void UpdateJigVisibility(string targetVisibility, bool shouldGenerateNewPassword = false)
        {
            SetPanelForUser();
            SetLoadingOverlay(true);
            JigSingleton<ServerManager>.Instance.RequestMUELock(_currentJigMetaData.Id, (jigMetaData, success) =>
            {
                // If the lock can't be taken, nothing is sent, and the dropdown and controls go
                // back to the last applied visibility.
                if (!success)
                {
                    SetLoadingOverlay(false);

                    SetVisibilityDropdownWithoutNotify(_cachedDropdownValue);
                    SetPanelForUser();
                    return;
                }

                // The current Version goes with the update, and an error code of 422 is handled as
                // a version conflict below.
                _currentServerRequests["jigVisibility"] = JigSingleton<ServerManager>.Instance.UpdateJigVisibility(_currentJigMetaData.Id, targetVisibility, (error, jigVisibilityResponse, ec) =>
                {
                    _currentServerRequests.Remove("jigVisibility");

                    //If we are viewing jig don't release MUE lock reason lock should be automatically released when View scene is closed but 
                    //If we are editing jig unlock the lock immediately after making jig visibility request
                    if (!JigSingleton<GameManager>.Instance.IsJigLoadedForEditing)
                    {
                        // When not editing, the overlay stays until the release callback. The
                        // metadata updates below still run right away, before the release
                        // completes.
                        JigSingleton<ServerManager>.Instance.ReleaseMUELock(_currentJigMetaData.Id, (jigMetaData, _) =>
                        {
                            SetLoadingOverlay(false);
                        });
                    }
                    else
                    {
                        SetLoadingOverlay(false);
                    }

                    if (string.IsNullOrEmpty(error))
                    {
                        // The reply's password, version and update date are copied in so the next
                        // request sends the new version. The cache moves to the new index, so
                        // later reverts go to this visibility.
                        _currentJigMetaData.ProjectVisibility = targetVisibility;
                        _currentJigMetaData.Password = jigVisibilityResponse.Password;
                        _currentJigMetaData.Version = jigVisibilityResponse.JigMetaData.Version;
                        _currentJigMetaData.DateUpdated = jigVisibilityResponse.JigMetaData.DateUpdated;
                        _cachedDropdownValue = ConvertVisibilityType(targetVisibility);
                        EventManager.TriggerEvent(Events.JigSharingChanged);

                        if (targetVisibility == "link")
                        {
                            JigAnalytics.LogSettingsPublicSharingEnabled(_currentJigMetaData.Id, _currentJigMetaData.ProjectName);
                        }
                        else if (targetVisibility == "private")
                        {
                            JigAnalytics.LogSettingsPrivateSharingEnabled(_currentJigMetaData.Id, _currentJigMetaData.ProjectName);
                        }
                        else if (targetVisibility == "link-password")
                        {
                            if (shouldGenerateNewPassword)
                                JigAnalytics.LogSettingsPasswordRegenerated(_currentJigMetaData.Id, _currentJigMetaData.ProjectName);
                            JigAnalytics.LogSettingsPasswordSharingEnabled(_currentJigMetaData.Id, _currentJigMetaData.ProjectName);

                            // Only password visibility shows a hint, anchored to the copy-password
                            // button by SetPanelData, and it hides after 3 s.
                            JigSingleton<HintManager>.Instance.Show("passwordSet", 0, true, 3f);
                        }
                        SetPanelForUser();
                    }
                    else
                    {
                        // On any error the dropdown returns to the cached value. A 422 goes
                        // through ShowConflictError, and other errors show the server's message in
                        // a native alert.
                        SetVisibilityDropdownWithoutNotify(_cachedDropdownValue);
                        SetPanelForUser();

                        if (ec == 422)
                        {
                            ShowConflictError();
                        }
                        else
                        {
                            AlertManager.ShowNativeAlert("Oops!", error);
                        }
                    }
                }, _currentJigMetaData.Version, shouldGenerateNewPassword);
            });
        }

        /// <summary>
        /// Both overloads keep the dropdown and _cachedDropdownValue in step. This one converts the
        /// visibility string first, so an unknown string stores NONE.
        /// </summary>
        private void SetVisibilityDropdownWithoutNotify(string jigVisibility)
        {
            int visibility = ConvertVisibilityType(jigVisibility);
            _jigVisibilityDropdown.SetValueWithoutNotify(visibility);
            _cachedDropdownValue = visibility;
        }

        private void SetVisibilityDropdownWithoutNotify(int value)
        {
            _jigVisibilityDropdown.SetValueWithoutNotify(value);
            _cachedDropdownValue = value;
        }

        /// <summary>
        /// Feedback appears only on desktop. There the hint variants are anchored to the share-link
        /// button, while showHint false shows a plain popup instead; other devices get nothing
        /// here.
        /// </summary>
        void ShowLinkCopiedFeedback(bool showHint, bool includePassword = false)
        {
            if (JigSingleton<GameManager>.Instance.IsDesktop)
            {
                if (showHint)
                {
                    if (includePassword)
                    {
                        JigSingleton<HintManager>.Instance.Show("linkAndPasswordCopiedToClipboard", 0, true, 3f);
                    }
                    else
                    {
                        JigSingleton<HintManager>.Instance.Show("linkCopiedToClipboard", 0, true, 3f);
                    }
                }
                else
                {
                    JigSingleton<UIManager>.Instance.ShowPopup("Link copied to clipboard");
                }
            }
        }

        /// <summary>
        /// While the overlay is up, the close and background buttons are disabled, so the popup
        /// can't be hidden (which would abort requests) partway through an operation.
        /// </summary>
        void SetLoadingOverlay(bool isOn)
        {
            _loadingOverlay.SetActive(isOn);
            _closeButton.interactable = !isOn;
            _backgroundButton.interactable = !isOn;
        }

        /// <summary>
        /// While editing or in View, the popup closes and the conflict popup opens with
        /// DataManager's current jig. Elsewhere the error view shows in place, and _currentPanel
        /// still points at the last tab for Refresh.
        /// </summary>
        private void ShowConflictError()
        {
            if (JigSingleton<GameManager>.Instance.IsEditingJig || JigSingleton<GameManager>.Instance.CurrentView == GameManager.AppView.View)
            {
                Hide();
                JigSingleton<UIController>.Instance.ShowConflictPopup(DataManager.JigMetaData);
            }
            else
            {
                SetPanel(PanelType.Error, "Your changes couldn't be saved\nA more recent version of this Jig was saved from another device.\n\n Refresh to get the latest version and try again.");
            }
        }

        // ------------------
        // NOTE SP-4898 - Password share link layout - On dropdown value changed
        // ------------------

        public void OnShareLinkDropdownValueChanged(int value)
        {
            // The selection is cleared first, so the menu always opens with nothing selected,
            // whichever action follows.
            _shareLinkDropdown.SetValueWithoutNotify(-1);

            // 0 shares the link alone, and 1 shares it with the password and logs it under a
            // separate source. On desktop the matching hint is re-anchored to the share-link
            // button before sharing.
            if (value == 0)
            {
                // only show the hint on desktop, matching previous behaviours
                if (JigSingleton<GameManager>.Instance.CurrentDevice == DeviceCategory.Desktop)
                    JigSingleton<HintManager>.Instance.SetTarget("linkCopiedToClipboard", _shareLinkButton.gameObject);

                JigSingleton<GameManager>.Instance.ShareJig(
                    _currentJigMetaData,
                    "JigSharedViaShareableLink",
                    shareText: "&r=1",
                    onSuccessCallback: () => ShowLinkCopiedFeedback(showHint: true)
                    // Include a `&r=1` URL parameter to trigger the redirect to JigView
                );
            }
            else if (value == 1)
            {
                // only show the hint on desktop, matching previous behaviours
                if (JigSingleton<GameManager>.Instance.CurrentDevice == DeviceCategory.Desktop)
                    JigSingleton<HintManager>.Instance.SetTarget("linkAndPasswordCopiedToClipboard", _shareLinkButton.gameObject);

                JigSingleton<GameManager>.Instance.ShareJig(
                    _currentJigMetaData,
                    "JigSharedViaPasswordAndLink",
                    includePassword: true,
                    shareText: "&r=1",
                    onSuccessCallback: () => ShowLinkCopiedFeedback(showHint: true, includePassword: true)
                    // Include a `&r=1` URL parameter to trigger the redirect to JigView
                );
            }
        }

        /// <summary>
        /// Gets or creates the current tenant's sharing association. If that returns null, the
        /// switch change is not sent anywhere.
        /// </summary>
        public void OnShareWithTeamSwitchValueChanged(bool isOn)
        {
            var tenantSharingAssociation = _currentJigMetaData.GetOrCreateTenantAssociation(JigSingleton<AccountManager>.Instance.CurrentTenantId, JigMetaData.TenantAssociationTypes.Sharing);
            if (tenantSharingAssociation == null)
                return;

            // The confirmation appears only when turning team view on while the account has more
            // than one tenant token. Cancel redraws the switches from the association, which is
            // still unchanged because nothing has been saved yet.
            if (isOn && JigSingleton<AccountManager>.Instance.TenantTokens.Length > 1)
            {
                var popup = JigSingleton<UIManager>.Instance.PopupMedia;
                popup.Configure("Team access", "Your Jig will be shared with all " + JigSingleton<AccountManager>.Instance.CurrentTenant.Name + " members.", PopupType.None, false, "Don't show this again", false);
                popup.Show
                (
                    PopupButton.Cancel("Cancel", () =>
                    {
                        SetTeamSwitches(tenantSharingAssociation.Permissions);
                    }),
                    PopupButton.Primary("OK", () =>
                    {
                        SetSharingPermission(teamCanViewServerRequestName, ShareSetting.TEAM_CAN_VIEW, tenantSharingAssociation, isOn);
                    })
                );
            }
            else
            {
                SetSharingPermission(teamCanViewServerRequestName, ShareSetting.TEAM_CAN_VIEW, tenantSharingAssociation, isOn);
            }
        }

        /// <summary>
        /// Same path as team view without the confirmation: fetch or create the association, then
        /// save under the re-sharing request key.
        /// </summary>
        public void OnAllowReSharingSwitchValueChanged(bool isOn)
        {
            var tenantSharingAssociation = _currentJigMetaData.GetOrCreateTenantAssociation(JigSingleton<AccountManager>.Instance.CurrentTenantId, JigMetaData.TenantAssociationTypes.Sharing);
            if (tenantSharingAssociation == null)
                return;

            SetSharingPermission(allowReSharingServerRequestName, ShareSetting.ALLOW_RE_SHARING, tenantSharingAssociation, isOn);
        }

        /// <summary>
        /// Same path again, saving the team-edit permission under its own key.
        /// </summary>
        public void OnTeamCanEditSwitchValueChanged(bool isOn)
        {
            var tenantSharingAssociation = _currentJigMetaData.GetOrCreateTenantAssociation(JigSingleton<AccountManager>.Instance.CurrentTenantId, JigMetaData.TenantAssociationTypes.Sharing);
            if (tenantSharingAssociation == null)
                return;

            SetSharingPermission(teamCanEditServerRequestName, ShareSetting.TEAM_CAN_EDIT, tenantSharingAssociation, isOn);
        }

        /// <summary>
        /// Wraps a permission save in the MUE lock, like UpdateJigVisibility. If the lock fails,
        /// the switches are redrawn from the unchanged association. The overlay is hidden after the
        /// lock is released, or right away when the jig is loaded for editing.
        /// </summary>
        void SetSharingPermission(string serverRequestName, ShareSetting permission, TenantAssociation tenantAssociation, bool isOn)
        {
            SetLoadingOverlay(true);
            JigSingleton<ServerManager>.Instance.RequestMUELock(_currentJigMetaData.Id, (jigMetaData, success) =>
            {
                if (!success)
                {
                    SetLoadingOverlay(false);
                    SetTeamSwitches(tenantAssociation.Permissions);
                    return;
                }

                // The activity data from the lock reply is copied into the working metadata before
                // that whole object is saved.
                _currentJigMetaData.UserActivity = jigMetaData.UserActivity;
                SavePermissionRequest(serverRequestName, permission, tenantAssociation, isOn, callback: _ =>
                {
                    //If we are viewing jig don't release MUE lock reason lock should be automatically released when View scene is closed but 
                    //If we are editing jig unlock the lock immediately after making sharing permission request
                    if (!JigSingleton<GameManager>.Instance.IsJigLoadedForEditing)
                    {
                        JigSingleton<ServerManager>.Instance.ReleaseMUELock(_currentJigMetaData.Id, (jigMetaData, _) =>
                        {
                            SetLoadingOverlay(false);
                        });
                    }
                    else
                    {
                        SetLoadingOverlay(false);
                    }
                });
            });
        }

        /// <summary>
        /// Optimistic update: the association and switches change at once, the full metadata is
        /// saved, and on error the permission list is restored from a copy taken before the change.
        /// Analytics is logged when the request is sent, not when it succeeds.
        /// </summary>
        void SavePermissionRequest(string serverRequestName, ShareSetting permission, TenantAssociation tenantSharingAssociation, bool isOn, Action<bool> callback)
        {
            // A new list is needed because SetSharingPermission may change the association's own
            // list. Holding the same reference would let the rollback copy change with it.
            var previousPermissions = new List<string>(tenantSharingAssociation.Permissions);
            tenantSharingAssociation.SetSharingPermission(permission, isOn);
            SetTeamSwitches(tenantSharingAssociation.Permissions);

            _currentServerRequests[serverRequestName] = JigSingleton<ServerManager>.Instance.SaveJigMetaData(_currentJigMetaData, (response, error, ec) =>
            {
                _currentServerRequests.Remove(serverRequestName);

                if (string.IsNullOrEmpty(error))
                {
                    EventManager.TriggerEvent(Events.JigSharingChanged);
                    callback?.Invoke(true);
                }
                else
                {
                    tenantSharingAssociation.Permissions = previousPermissions;
                    SetTeamSwitches(tenantSharingAssociation.Permissions);

                    if (ec == 422)
                    {
                        ShowConflictError();
                    }
                    else
                    {
                        AlertManager.ShowNativeAlert("Oops!", error);
                    }
                    callback?.Invoke(false);
                }
            });

            JigAnalytics.LogSharingPanelSwitchSet(permission, isOn, "SharingPanel");
        }

        /// <summary>
        /// Tapping the background closes the popup when it is interactable; SetLoadingOverlay
        /// disables it during requests.
        /// </summary>
        public void OnBackgroundButtonClicked()
        {
            Hide();
        }

        /// <summary>
        /// Close button; also disabled while the loading overlay is shown.
        /// </summary>
        public void OnMainCloseButtonClicked()
        {
            Hide();
        }

        /// <summary>
        /// Leaves the access view for the share tab and fetches share data again with the overlay,
        /// so changes made in the user rows are reflected.
        /// </summary>
        public void OnSecondaryCloseButtonClicked()
        {
            RefreshPanel(PanelType.Share, doLoading: true);
            SetPanel(PanelType.Share);
        }

        /// <summary>
        /// Shares the link from the single share button (non-password visibility) with hint
        /// feedback, and logs the click.
        /// </summary>
        public void OnShareLinkButtonClicked()
        {
            JigSingleton<GameManager>.Instance.ShareJig(
                _currentJigMetaData,
                "JigSharedViaShareableLink",
                shareText: "&r=1",
                onSuccessCallback: () => ShowLinkCopiedFeedback(showHint: true)
            // Include a `&r=1` URL parameter to trigger the redirect to JigView
            );
            JigAnalytics.LogShareLinkButtonClicked(_currentJigMetaData.Id, "SharingPanel");
        }

        /// <summary>
        /// Builds the embed code from the template and the edited parameter values, copies it, and
        /// restarts the feedback timer.
        /// </summary>
        public void OnCopyEmbedButtonClicked()
        {
            EmbedGenerator.GetEmbedCode(_defaultEmbedResponse, _embedJigResponses).CopyToClipboard();

            if (_copyEmbedButtonCoroutine != null)
            {
                StopCoroutine(_copyEmbedButtonCoroutine);
            }
            _copyEmbedButtonCoroutine = StartCoroutine(CRSetCopyEmbedButton(ButtonState.Feedback));

            JigAnalytics.LogCopyEmbedCodeButtonClicked(_currentJigMetaData.Id, "SharingPanel");
        }

        /// <summary>
        /// Does nothing until a texture is shown. Otherwise it requests the QR code again with the
        /// first flag set, separately from the preview, and saves the returned texture.
        /// </summary>
        public void OnDownloadQRCodeButtonClicked()
        {
            if (_qrCodeImage.texture == null) return;

            SetLoadingOverlay(true);
            _currentServerRequests["downloadQrCode"] = JigSingleton<ServerManager>.Instance.GetQRCode(_currentJigMetaData.Id, true, false, (isSuccess, largeQrCode) =>
            {
                _currentServerRequests.Remove("downloadQrCode");
                SetLoadingOverlay(false);

                if (isSuccess)
                    SaveQRCode(largeQrCode);
                else
                    OnDownloadQRCodeFailed();
            });
        }

        /// <summary>
        /// On success, shows the saved feedback (replacing any running feedback) and logs the
        /// activity reported by the save. Failures go to OnDownloadQRCodeFailed.
        /// </summary>
        void SaveQRCode(Texture2D qrCode)
        {
            JigSingleton<GameManager>.Instance.SaveJigQRCode(qrCode, _currentJigMetaData, activity =>
            {
                if (_downloadQRButtonCoroutine != null)
                {
                    StopCoroutine(_downloadQRButtonCoroutine);
                }
                _downloadQRButtonCoroutine = StartCoroutine(CRSetDownloadQRButton(ButtonState.Feedback));
                JigAnalytics.LogQRCodeSaved(_currentJigMetaData.Id, activity, "SharingPanel");
            }, OnDownloadQRCodeFailed);
        }

        void OnDownloadQRCodeFailed()
        {
        }

        /// <summary>
        /// The texture is passed with an "as" cast, so a shown texture that isn't a Texture2D
        /// reaches ShareJigQRCode as null.
        /// </summary>
        public void OnShareQRCodeButtonClicked()
        {
            if (_qrCodeImage.texture != null)
            {
                JigSingleton<GameManager>.Instance.ShareJigQRCode(_qrCodeImage.texture as Texture2D, _currentJigMetaData, onSuccessCallback: activityType =>
                {
                    JigAnalytics.LogQRCodeShared(_currentJigMetaData.Id, activityType, "SharingPanel");
                }, onErrorCallback: () =>
                {
                });
            }
        }

        /// <summary>
        /// Each tab handler switches view first, then fetches with the overlay only when that tab
        /// hasn't loaded since the last Show, and logs the tab click.
        /// </summary>
        public void OnShareSwitchButtonSelected()
        {
            SetPanel(PanelType.Share);
            if (!_sharePanelInit)
                RefreshSharePanel(doLoading: true);

            JigAnalytics.LogSharingPanelShareTabClicked(_currentJigMetaData.Id);
        }

        public void OnEmbedSwitchButtonSelected()
        {
            SetPanel(PanelType.Embed);
            if (!_embedPanelInit)
                RefreshEmbedPanel(doLoading: true);

            JigAnalytics.LogSharingPanelEmbedTabClicked(_currentJigMetaData.Id);
        }

        public void OnQRCodeSwitchButtonSelected()
        {
            SetPanel(PanelType.QRCode);
            if (!_qrCodePanelInit)
                RefreshQRCodePanel(doLoading: true);

            JigAnalytics.LogSharingPanelQRTabClicked(_currentJigMetaData.Id);
        }

        /// <summary>
        /// Switching back to _currentPanel leaves the error view, if it is showing, before that tab
        /// fetches again with the overlay.
        /// </summary>
        public void OnRefreshButtonClicked()
        {
            SetPanel(_currentPanel);
            RefreshPanel(_currentPanel, doLoading: true);
        }

        /// <summary>
        /// Closes the popup and opens the Team view of the home panel so members can be invited.
        /// </summary>
        public void OnInviteTeamMembersButtonClicked()
        {
            Hide();
            //NOTE: Open the Home Panel's Team View.
            JigSingleton<UIController>.Instance.MainCanvasController.HomePanelController.SetCurrentPanel(HomePanelType.Team);
            JigAnalytics.LogTeamPanelButtonClicked("SharingPanel");
        }

        /// <summary>
        /// Only switches to the access view. Its rows were already loaded by SetPanelData, or by
        /// the last row change.
        /// </summary>
        public void OnManageAccessButtonClicked()
        {
            SetPanel(PanelType.Users);
            JigAnalytics.LogFeatureGateShown(_accessPanelAnalytics);
            JigAnalytics.LogManageAccessButtonClicked(_currentJigMetaData.Id, "SharingPanel");
        }

        /// <summary>
        /// Desktop shows a hint on the copy-password button and copies the password to the
        /// clipboard. Other devices hand the jig and password to LinkManager's share call. Both
        /// paths log a password-only share.
        /// </summary>
        public void OnCopyPasswordButtonClicked()
        {
            if (JigSingleton<GameManager>.Instance.CurrentDevice == DeviceCategory.Desktop)
            {
                JigSingleton<HintManager>.Instance.SetTarget("passwordCopiedToClipboard", _copyPasswordButton.gameObject);
                JigSingleton<HintManager>.Instance.Show("passwordCopiedToClipboard", 0, true, 3f);
                _currentJigMetaData.Password.CopyToClipboard();
            }
            else
            {
                JigSingleton<LinkManager>.Instance.ShareContentOniOS(_currentJigMetaData, _currentJigMetaData.Password);
            }
            JigAnalytics.LogJigShared(_currentJigMetaData.Id, _currentJigMetaData.ProjectName, "JigSharedViaPasswordOnly", _currentJigMetaData.ProjectVisibility);
        }

        /// <summary>
        /// Target named in the seat-limit warning link built by SetInfoLayout.
        /// </summary>
        public void OnUpgradeLinkClicked()
        {
            JigSingleton<UIController>.Instance.MainCanvasController.GenericUpgradeDriverPopupController.Show(true);
        }

        /// <summary>
        /// The subscription is added on enable and removed in OnDisable, so only a visible popup
        /// reacts to leaving the home panel.
        /// </summary>
        private void OnEnable()
        {
            EventManager.StartListening(Events.ExitingHomePanel, OnExitingHomePanel);
        }

        /// <summary>
        /// Disabling aborts every tracked request and stops the feedback coroutines, so no callback
        /// or timer touches the popup while it is hidden.
        /// </summary>
        protected override void OnDisable()
        {
            base.OnDisable();
            EventManager.StopListening(Events.ExitingHomePanel, OnExitingHomePanel);
            AbortAllRequests();
            StopAllCoroutines();
        }

        /// <summary>
        /// Leaving the home panel closes the popup.
        /// </summary>
        private void OnExitingHomePanel(object arg0, object arg1)
        {
            Hide();
        }

        /// <summary>
        /// Applies the theme's first colour to the listed graphics and selectables, skipping null
        /// entries, and to the info background at 7% alpha.
        /// </summary>
        public void ApplyTheme(JigUIStyle theme)
        {
            var primaryColor = theme.GetColor(StyleColor.Color1);

            if (_primaryGraphics != null && _primaryGraphics.Length > 0)
            {
                foreach (var graphic in _primaryGraphics)
                {
                    if (graphic != null)
                    {
                        graphic.color = primaryColor;
                    }
                }
            }

            if (_primarySelectables != null && _primarySelectables.Length > 0)
            {
                foreach (var selectable in _primarySelectables)
                {
                    if (selectable != null)
                    {
                        selectable.ApplyStylableColor(primaryColor);
                    }
                }
            }

            _infoLayoutBackgroundGraphic.color = primaryColor.DuplicateWithAlpha(0.07f);
        }
    }
}
