/*
 * Shows an animated detail panel for one Jig tile and wires its buttons to the app's managers.
 * Init must run first: it stores the tile and its metadata, then fills labels, buttons, offline
 * state and staff-only ID panel through SetUIForJig. Show then aborts any pending metadata
 * request, starts a fresh one whose result flows back through UpdateJigMetaData (dropped if the
 * panel is inactive), and tweens the panel in from the tile's position. Most handlers read the
 * shared _jigMetaData, and _overLimitWarning is replaced while the UI is built. Event
 * subscriptions exist only while the object is enabled.
 */
using System;
using System.Linq;
using Best.HTTP;
using DG.Tweening;
using QuanoRen.Analytics;
using QuanoRen.UIToolkit;
using UnityEngine;
using UnityEngine.UI;

namespace QuanoRen.UI
{
    public class HeroPanelController : MonoBehaviour
    {
        /// <summary>
        /// Lower bound for the computed panel height in Start, applied even when the canvas is
        /// shorter.
        /// </summary>
        [SerializeField]
        private float _panelMinimumHeight = 600f;
        [SerializeField]
        private float _panelBorderOffset = 100f;
        /// <summary>
        /// Height-to-width factor that caps the panel height in Start.
        /// </summary>
        [SerializeField]
        private float _panelRatio = 1.2f;
        [SerializeField]
        private float _inDuration = 0.25f;
        [SerializeField]
        private float _outDuration = 0.15f;
        /// <summary>
        /// Scale the panel starts from in Show before tweening up to 1, so it appears to grow out
        /// of the tile.
        /// </summary>
        [SerializeField]
        private Vector3 _startScale = new Vector3(0.36f, 0.46f, 1f);
        [SerializeField]
        private string _viewButtonTextMobile = "View in AR";
        [SerializeField]
        private string _viewButtonTextDesktop = "View";

        [SerializeField]
        private CanvasGroup _canvasGroup;

        [SerializeField]
        private AnimationCurve _appearCurve;

        [Header("Main Panel :")]
        [SerializeField]
        private RectTransform _mainPanelRectTranform;

        [SerializeField]
        private TMPro.TextMeshProUGUI _mainTitleLabel;

        [SerializeField]
        private TMPro.TextMeshProUGUI _mainDescriptionLabel;

        [SerializeField]
        private Button _viewInARButton;

        [SerializeField]
        private TMPro.TextMeshProUGUI _viewButtonLabel;

        [SerializeField]
        private Tooltip _viewInArTooltip;

        [SerializeField]
        private SimpleButton _editButton;

        [SerializeField]
        private TMPro.TextMeshProUGUI _editButtonLabel;

        [SerializeField]
        private SVGImporter.SVGImage _editButtonIcon;

        [SerializeField]
        private Tooltip _editButtonTooltip;

        [SerializeField]
        private TMPro.TextMeshProUGUI _editButtonAvatarLogoLabel;

        [SerializeField]
        private SVGImporter.SVGImage _editButtonAvatarImage;

        [SerializeField]
        private RawImage _jigThumbnailRawImage;

        [SerializeField]
        private ViewsDisplayController _viewsDisplayController;

        [SerializeField]
        [Space]
        private Button _copyButton;

        [SerializeField]
        [Space]
        private GameObject _IDPanel;

        [Header("Info Panel")]
        [SerializeField]
        private GameObject _infoPanel;

        [SerializeField]
        private SimpleDisplayLabel _ownerDisplayLabel;

        [SerializeField]
        private SimpleButton _ownerDisplayButton;

        [SerializeField]
        private SimpleDisplayLabel _lastUpdateDisplayLabel;

        [SerializeField]
        private Tooltip _lastUpdatedTooltip;

        [Header("Visibility Icon")]
        [SerializeField]
        private JigVisibilityIconController _visibilityIconController;

        [Header("Additional Options Panel :")]
        [SerializeField]
        private CanvasGroup _additionalOptionsPanelCanvasGroup;

        [SerializeField]
        private Button _shareButton;

        [SerializeField]
        private Tooltip _shareButtonTooltip;

        [SerializeField]
        private ProTagSwitch _availableOfflineSwitch;

        [SerializeField]
        private Button _loadBackupButton;

        [SerializeField]
        private Tooltip _loadBackupTooltip;

        [Space]
        [SerializeField]
        private Button _deleteJigButton;

        /// <summary>
        /// Current Jig shown by the panel; set by Init and replaced by UpdateJigMetaData, and read
        /// by nearly every handler without a null check.
        /// </summary>
        private JigMetaData _jigMetaData;

        /// <summary>
        /// Time of a local backup newer than the last save, or null when there is none; drives both
        /// the backup button and OnLoadBackupButtonClicked.
        /// </summary>
        private DateTime? _latestBackupTime;
        /// <summary>
        /// Starts from the serialized value, but SetUIForJig replaces it with the tenant's warning
        /// or a fresh default, depending on the home panel.
        /// </summary>
        [SerializeField]
        private OverLimitWarning _overLimitWarning;

        /// <summary>
        /// Tile that opened this panel; UpdateJigMetaData pushes fresh metadata back into it and
        /// offline toggles update its icon.
        /// </summary>
        private ProjectButton _tile;

        public bool IsShowingAdditionalOptions => _additionalOptionsPanelCanvasGroup.gameObject.activeInHierarchy;

        private void Start()
        {
            // Height is the canvas height minus the border offset, clamped between the minimum and
            // width times the ratio. Example: canvas 1400, offset 100, width 800 gives 1300,
            // capped to 960; canvas 600 gives 500, raised to 600.
            _mainPanelRectTranform.sizeDelta = new Vector2(
                _mainPanelRectTranform.sizeDelta.x,
                Mathf.Clamp(
                    JigSingleton<UIController>.Instance.MainCanvasController.Rect.rect.height - _panelBorderOffset,
                    _panelMinimumHeight,
                    _mainPanelRectTranform.sizeDelta.x * _panelRatio));

            _viewButtonLabel.text = JigSingleton<GameManager>.Instance.IsDesktop ? _viewButtonTextDesktop : _viewButtonTextMobile;

            if (JigSingleton<ServerManager>.Instance.IsDemo)
            {
                SetForDemo();
            }
        }

        private void SetForDemo()
        {
            // Only the offline demo hides these; any other demo mode keeps the full panel.
            if (JigSingleton<ServerManager>.Instance.IsOfflineDemo)
            {
                _availableOfflineSwitch.gameObject.SetActive(false);
                _loadBackupButton.gameObject.SetActive(false);
                _shareButton.gameObject.SetActive(false);
                _infoPanel.SetActive(false);
            }
        }

        public void Show(Vector3 startPosition)
        {
            if (_jigMetaData == null)
            {
                return;
            }

            // Aborting the previous request keeps a slow earlier response for another Jig from
            // overwriting the metadata now being shown.
            metadataRequest?.Abort();

            metadataRequest = JigSingleton<ServerManager>.Instance.GetJigMetaData(_jigMetaData.Id, (newMetadata) =>
            {
                // A null result keeps the metadata that Init already displayed.
                if (newMetadata != null)
                {
                    UpdateJigMetaData(newMetadata);
                }
            });

            // With no transition the options group fades to alpha 0 at once, so it starts hidden
            // and non-interactive even though its object is activated next.
            HideAdditionalOptions(false);

            _additionalOptionsPanelCanvasGroup.gameObject.SetActive(true);
            _mainPanelRectTranform.transform.localScale = _startScale;
            _mainPanelRectTranform.transform.position = startPosition;

            _canvasGroup.alpha = 1f;
            gameObject.SetActive(true);

            // The owner text is only fetched when the info panel is visible, which SetUIForJig
            // turns on only on the Create home panel.
            if (_infoPanel.gameObject.activeSelf)
            {
                ShowOwnerText();
            }

            _mainPanelRectTranform.gameObject.SetActive(true);
            _mainPanelRectTranform.transform.DOScale(1f, _inDuration).SetEase(_appearCurve);
            _mainPanelRectTranform.DOAnchorPos(new Vector2(0, 0), _inDuration);

            // Re-arms the copy guard each time the panel opens, in case a previous copy never
            // reported back.
            _openingCopyPopup = false;
        }

        public void Hide(bool doTransition = true)
        {
            // Stops the refresh started by Show so its callback cannot rebuild the UI after the
            // panel has been closed.
            metadataRequest?.Abort();

            // The scale tween runs for twice the fade duration, so the fade's completion callback
            // disables the object partway through the shrink.
            _mainPanelRectTranform.transform.DOScale(0.9f, doTransition ? _outDuration * 2 : 0);

            if (IsShowingAdditionalOptions)
            {
                HideAdditionalOptions(true);
            }

            // With doTransition false both tweens have zero duration and the object is deactivated
            // at once.
            _canvasGroup.DOFade(0, doTransition ? _outDuration : 0)
                .OnComplete(() =>
                {
                    gameObject.SetActive(false);
                });
        }

        private void ShowAdditionalOptions()
        {
            _additionalOptionsPanelCanvasGroup.interactable = true;
            _additionalOptionsPanelCanvasGroup.blocksRaycasts = true;
            _additionalOptionsPanelCanvasGroup.DOFade(1, _inDuration).SetEase(_appearCurve);
        }

        private void HideAdditionalOptions(bool doTransition)
        {
            _additionalOptionsPanelCanvasGroup.interactable = false;
            // Raycast blocking is only switched off once the fade ends, while interaction is cut
            // immediately, so the group can't be clicked during the fade-out.
            _additionalOptionsPanelCanvasGroup.DOFade(0, doTransition ? _outDuration : 0).OnComplete(() =>
            {
                _additionalOptionsPanelCanvasGroup.blocksRaycasts = false;
            });
        }

        /// <summary>
        /// Used when entering the editor: the panel grows to twice its size while fading out,
        /// instead of the shrink used by Hide.
        /// </summary>
        public void HideBeforeEnter()
        {
            _mainPanelRectTranform.transform.DOScale(new Vector3(2f, 2f, 2f), _outDuration);
            _canvasGroup.DOFade(0, _outDuration).OnComplete(() =>
            {
                gameObject.SetActive(false);
            });
        }

        public void SetUIForTenant()
        {
            ToggleProTagAndTooltip();
        }

        /// <summary>
        /// Owners see the pro tag only when a tenant is active and the account is free tier;
        /// non-owners never see it; owners without a tenant keep whatever tag state was set before.
        /// </summary>
        private void ToggleProTagAndTooltip()
        {
            bool isFreeTier = JigSingleton<AccountManager>.Instance.IsFreeTier;

            //Owner of Jig
            if (_jigMetaData != null && _jigMetaData.IsOwnedByUser())
            {
                if (JigSingleton<AccountManager>.Instance.CurrentTenant != null)
                {
                    _availableOfflineSwitch.ShowProTag(isFreeTier);
                }
            }//Not Owner
            else
            {
                _availableOfflineSwitch.ShowProTag(false);
            }

            // Interactive when the account is paid and offline mode is allowed or the user is
            // staff, or when no tenant is active but the Jig is already offline, which still lets
            // it be switched off. Example: free tier with a tenant gives false.
            _availableOfflineSwitch.interactable = (!isFreeTier && (JigSingleton<AccountManager>.Instance.OfflineModeAllowed || JigSingleton<AccountManager>.Instance.IsQuanoRenStaff)) || (JigSingleton<AccountManager>.Instance.CurrentTenant == null && _availableOfflineSwitch.IsOn);
        }

        /// <summary>
        /// Rebuilds every Jig-specific control from the given metadata; called by Init and by every
        /// metadata refresh.
        /// </summary>
        private void SetUIForJig(JigMetaData jigMetaData)
        {
            _mainTitleLabel.text = jigMetaData.ProjectName;
            _mainDescriptionLabel.text = String.IsNullOrEmpty(jigMetaData.ProjectDescription) ? "No description" : jigMetaData.ProjectDescription;

            bool isGuestJig = jigMetaData.IsGuestJig();
            // True for any non-public Jig and for public Jigs the user can edit; only used here to
            // decide whether the offline switch appears.
            bool showInArViewButton = jigMetaData.ProjectVisibility != "public" || jigMetaData.UserCanEdit();

            SetEditJigButton(jigMetaData);

            _deleteJigButton.gameObject.SetActive(jigMetaData.DeleteJigAllowed());

            // The copy button starts hidden and is only re-shown by the permission switch below,
            // so in the offline demo it stays hidden.
            _copyButton.gameObject.SetActive(false);

            if (JigSingleton<ServerManager>.Instance.IsOfflineDemo == false)
            {
                SetLoadBackupButton();

                _availableOfflineSwitch.gameObject.SetActive((showInArViewButton && !isGuestJig) || JigSingleton<AccountManager>.Instance.IsQuanoRenStaff);

                bool canShareJig = true;
                // Sharing is only restricted for non-owners of a Jig that belongs to at least one
                // tenant; a guest Jig is blocked regardless.
                if (jigMetaData.IsOwnedByUser() == false && jigMetaData.Tenants != null && jigMetaData.Tenants.Count > 0)
                {
                    canShareJig = canShareJig && jigMetaData.CanShareJig();
                }

                if (isGuestJig)
                {
                    canShareJig = false;
                }

                _shareButtonTooltip.enabled = false;
                _viewInArTooltip.enabled = false;

                // On the Create panel the tenant's limits apply; elsewhere a default warning is
                // used, so the visibility icon and buttons there behave as if no limit is reached.
                if (HomePanelController.CurrentHomePanel == HomePanelType.Create)
                {
                    if ((JigSingleton<AccountManager>.Instance.CurrentTenant != null))
                    {
                        _overLimitWarning = JigSingleton<AccountManager>.Instance.CurrentTenant.OverLimitWarning;
                    }

                    // Over the limit, both sharing and viewing are disabled and the tooltips
                    // explain why.
                    if (_overLimitWarning.IsOverJigLimit)
                    {
                        canShareJig = false;

                        _shareButtonTooltip.enabled = true;
                        _viewInArTooltip.enabled = true;

                        _shareButtonTooltip.SetText(_overLimitWarning.LimitedJigsTooltip);
                        _viewInArTooltip.SetText(_overLimitWarning.LimitedJigsTooltip);
                    }

                    UpdateJigVisibilityUI();
                    _shareButton.interactable = canShareJig;
                    _viewInARButton.interactable = !_overLimitWarning.IsOverJigLimit;
                    _infoPanel.SetActive(true);
                }
                else
                {
                    _overLimitWarning = new OverLimitWarning();
                    UpdateJigVisibilityUI();
                    _shareButton.interactable = canShareJig;
                    _viewInARButton.interactable = true;
                    _infoPanel.SetActive(false);
                }

                // View counts are hidden for guest Jigs and on the Explore panel; note the count
                // is read from the stored field rather than the parameter.
                if (isGuestJig || HomePanelController.CurrentHomePanel == HomePanelType.Explore)
                {
                    _viewsDisplayController.Hide();
                }
                else
                {
                    _viewsDisplayController.SetViewCount(_jigMetaData.Views);
                }

                if (JigSingleton<AccountManager>.Instance.CopyJigsAllowed)
                {
                    switch (jigMetaData.CopyableByPermission)
                    {
                        case JigMetaData.CopyPermissions.owner_user:
                            _copyButton.gameObject.SetActive(jigMetaData.IsOwnedByUser());
                            break;
                        // Tenant-owned copy rights are granted outright to super users and on the
                        // personal and team lists; elsewhere a fresh metadata fetch checks whether
                        // any of the user's tenant tokens matches the owner tenant.
                        case JigMetaData.CopyPermissions.owner_tenant:
                            if (JigSingleton<AccountManager>.Instance.IsSuperUser || (HomePanelController.CurrentHomePanel == HomePanelType.Create &&
                                (CreatePanelController.CurrentPanelType == CreatePanelController.PanelType.MyJigs || CreatePanelController.CurrentPanelType == CreatePanelController.PanelType.TeamJigs)))
                            {
                                _copyButton.gameObject.SetActive(true);
                            }
                            else
                            {
                                JigSingleton<ServerManager>.Instance.GetJigMetaData(jigMetaData.Id, (metaData) =>
                                {
                                    bool result = false;

                                    foreach (QuanoRen.Core.Authorization.Token.TenantToken token in JigSingleton<AccountManager>.Instance.TenantTokens)
                                    {
                                        if (metaData.OwnerTenantID == token.id)
                                        {
                                            result = true;
                                        }
                                    }
                                    _copyButton.gameObject.SetActive(result);
                                });
                            }
                            break;
                        case JigMetaData.CopyPermissions.anyone:
                            _copyButton.gameObject.SetActive(true);
                            break;
                    }
                }
            }

            // Guest Jigs skip the dates entirely, so their metadata date strings are never parsed.
            if (isGuestJig)
            {
                _lastUpdateDisplayLabel.Hide();
                return;
            }


            SetLastUpdatedText(jigMetaData);
        }

        private void SetLastUpdatedText(JigMetaData jigMetaData)
        {
            // DateTime.Parse throws FormatException on a string it cannot read, so both date
            // fields must be parseable.
            DateTime dateTime = DateTime.Parse(jigMetaData.DateUpdated);
            string timeAgo = "<b>Updated</b> " + dateTime.GetFormattedTimeAgo();

            DateTime created = DateTime.Parse(jigMetaData.DateCreated);

            _lastUpdateDisplayLabel.Show(timeAgo);
            // The creation date uses the day without leading zero, abbreviated month name and
            // four-digit year.
            _lastUpdatedTooltip.SetText("Created " + created.ToString("d MMM yyyy"));
        }

        /// <summary>
        /// Pending metadata refresh started by Show; kept so Show and Hide can abort it.
        /// </summary>
        HTTPRequest metadataRequest;

        /// <summary>
        /// Shows a loading text, then replaces it with a team-access summary built from the sharing
        /// permissions once they arrive.
        /// </summary>
        private void ShowOwnerText()
        {
            _ownerDisplayLabel.Show("Loading...");

            JigSingleton<ServerManager>.Instance.GetJigSharingPermissions(
                _jigMetaData.Id,
                (permissions) =>
                {
                    _ownerDisplayLabel._displayLabel.enabled = true;
                    _ownerDisplayButton.SetState(SelectableStateTransition.SelectionState.Normal);
                    string result = "-";
                    string brackets = "";

                    if (permissions != null)
                    {
                        // Editors are the entries with update rights, minus one. Example: three
                        // such entries give " (2 editors)", two give " (1 editor)", one gives no
                        // brackets.
                        int editors = permissions.Count(p => p != null && p.CRUD.U) - 1;
                        string editorPlural = editors > 1 ? "s" : "";
                        brackets = (editors > 0) ? $" ({editors} editor{editorPlural})" : "";

                        // The current tenant's sharing association decides the wording; edit
                        // access drops the editor count, view access keeps it.
                        var association = _jigMetaData.GetOrCreateTenantAssociation(JigSingleton<AccountManager>.Instance.CurrentTenantId, JigMetaData.TenantAssociationTypes.Sharing);

                        if (association.HasPermission("edit"))
                        {
                            result = "Team can edit";
                            brackets = "";
                        }
                        else if (association.HasPermission("view"))
                        {
                            result = "Team can view";
                        }
                        else
                        {
                            // With no team access the summary counts all permission entries minus
                            // one, so a single entry reads as not shared.
                            int others = permissions.Length - 1;
                            result = others == 0 ? "Not shared with anyone" : $"Shared with {others}";
                        }
                    }

                    _ownerDisplayLabel.Show($"<b>Team access</b>  {result}" + brackets);
                }
            );
        }

        public void UpdateJigVisibilityUI()
        {
            // Depends on _overLimitWarning, so it reflects whichever warning SetUIForJig chose
            // last.
            _visibilityIconController.UpdateIconIsOverJigLimit(_overLimitWarning, _jigMetaData.ProjectVisibility);
        }

        public void UpdateJigMetaData(JigMetaData jigMetaData)
        {
            // Results arriving after the panel closed are ignored, which leaves the tile holding
            // its previous metadata as well.
            if (this.gameObject.activeInHierarchy == false)
                return;
            
            _tile.TargetJigMetaData = jigMetaData;
            _jigMetaData = jigMetaData;
            SetUIForJig(_jigMetaData);
        }

        /// <summary>
        /// Must run before Show; the tile and metadata are stored before the null check, so a tile
        /// without metadata still replaces the previous tile, and Show then does nothing.
        /// </summary>
        public void Init(Texture thumbnail, ProjectButton tile)
        {
            _jigMetaData = tile.TargetJigMetaData;
            _tile = tile;

            if (_jigMetaData == null)
            {
                return;
            }

            _jigThumbnailRawImage.texture = thumbnail;

            _visibilityIconController.Show();

            SetUIForJig(_jigMetaData);

            // The switch starts from whether a Jig file already exists on the device, not from any
            // server flag.
            bool jigOffline = FileIOCore.JigFileExists(_jigMetaData.Id);
            _availableOfflineSwitch.SetIsOn(jigOffline, false);

            // Runs after SetUIForJig so that the switch state used for interactability is the one
            // just read from disk.
            ToggleProTagAndTooltip();

            // The ID panel is visible only to staff or inside the Unity editor.
            _IDPanel.SetActive(JigSingleton<AccountManager>.Instance.IsQuanoRenStaff || Application.isEditor);
        }

        private void SetEditJigButton(JigMetaData jigMetaData)
        {
            // Public Jigs never show the edit button, even to editors; userCanEdit separately
            // decides whether a shown button is enabled.
            bool showEditButton = jigMetaData.ProjectVisibility != "public" && jigMetaData.UserCanEdit();
            bool userCanEdit = jigMetaData.UserCanEdit();
            bool lockedByOther = jigMetaData.UserCanEdit() && jigMetaData.UserActivity.IsLockedBySomeone();

            if (lockedByOther)
            {
                string name = jigMetaData.UserActivity.GetEmailOfLockOwner();
                // The avatar shows the first letter of the lock owner's email, or "?" when it is
                // empty, and a colour derived from that string.
                _editButtonAvatarLogoLabel.text = name.IsNullOrEmpty() == false ? name.GetFirstLetter() : "?";
                _editButtonAvatarImage.color = name.HSLFromString();
            }

            _editButton.gameObject.SetActive(showEditButton);

            // A Jig locked by someone else looks disabled but its state stays Normal when the user
            // can edit.
            _editButton.AppearDisabled = lockedByOther;

            _editButton.SetState(userCanEdit ? SelectableStateTransition.SelectionState.Normal : SelectableStateTransition.SelectionState.Disabled);

            _editButtonTooltip.enabled = jigMetaData.UserCanEdit() && jigMetaData.UserActivity.IsLockedBySomeone();
            if (jigMetaData.UserActivity.IsLockedBySomeone() == true)
            {
                _editButtonTooltip.SetText(jigMetaData.UserActivity.GetNameOfLockOwner() + " is editing");
            }
        }

        private void SetLoadBackupButton()
        {
            _latestBackupTime = FileIOCore.GetBackupTimeNewerThanLastSave(_jigMetaData);

            // The button needs both a newer backup and edit rights; the tooltip shows the backup
            // time even when the button is hidden.
            _loadBackupButton.gameObject.SetActive(_latestBackupTime != null && _jigMetaData.UserCanEdit());
            _loadBackupTooltip.SetText(_latestBackupTime != null ? _latestBackupTime.ToString() : "No backup");
        }

        /// <summary>
        /// Keeps the switch and the tile's offline icon in step; every offline change in this file
        /// goes through here.
        /// </summary>
        private void SetUIForAvailableOffline(bool available)
        {
            _availableOfflineSwitch.SetIsOn(available, false);
            _tile.SetAvailableOfflineIconActive(available);
        }

        private void ShowUnsupportedJigPopup()
        {
            string description = "This Jig was made with a more recent version of QuanoRen. If you want to view it, please update your app.";
            JigSingleton<UIController>.Instance.ShowUpdateRequiredPopup(description);
        }



        // EVENT LISTENERS :

        public void OnBackgroundButtonClicked()
        {
            // A click inside the panel only closes the extra options if they are showing; a click
            // outside closes the whole panel.
            if (RectTransformUtility.RectangleContainsScreenPoint(_mainPanelRectTranform, Input.mousePosition))
            {
                if (IsShowingAdditionalOptions)
                {
                    HideAdditionalOptions(true);
                }
                else
                {
                    return;
                }
            }
            else
            {
                Hide();
            }
        }

        public void OnMoreButtonClicked()
        {
            ShowAdditionalOptions();
        }

        public void OnViewInARButtonClicked()
        {
            // Format versions above 13 are refused with the update prompt instead of being opened.
            if (_jigMetaData.FormatVersion > 13f)
            {
                ShowUnsupportedJigPopup();
                return;
            }

            // Only public Jigs are logged as viewed.
            if (_jigMetaData.ProjectVisibility == "public")
            {
                JigAnalytics.LogQuanoRenJigViewed(_jigMetaData.Id);
            }

            UIController.HomePanelController.CreatePanelController.JigSelected(_jigMetaData.Id, true);

            Hide();
        }

        /// <summary>
        /// Static, so the guard is shared by every instance of this panel; it blocks a second copy
        /// request until the first reports back.
        /// </summary>
        private static bool _openingCopyPopup = false;
        public void OnCopyButtonClicked()
        {
            if (Security.IsLoggedIn())
            {
                CopyJig();
            }
            else
            {
                // Anonymous users get a prompt instead; its login button opens the create panel
                // and "Not now" only closes the popup.
                PopupMediaPanel popup = JigSingleton<UIManager>.Instance.PopupMedia;

                popup.Configure(
                    "Copy a Jig",
                    "Please login to copy and modify this Jig.",
                    PopupType.Info,
                    false,
                    "Don't show this again");

                PopupButton notNowButton = PopupButton.Secondary("Not now", null, true);

                PopupButton loginButton = PopupButton.Primary("Log in", () =>
                {
                    JigSingleton<UIController>.Instance.MainCanvasController.HomePanelController.CreatePanelController.Show();
                });

                popup.Show(new[] {
                    loginButton,
                    notNowButton
                });
            }
        }

        private void CopyJig()
        {
            if (_openingCopyPopup)
            {
                return;
            }

            _openingCopyPopup = true;

            // The origin tag records where the copy began: "Create/<list type>" on the Create
            // panel, "Explore/<first category>" on Explore, and just the panel name elsewhere.
            string originTag = $"{HomePanelController.CurrentHomePanel}";

            switch (HomePanelController.CurrentHomePanel)
            {
                case HomePanelType.Create:
                    originTag += $"/{CreatePanelController.CurrentPanelType}";
                    break;
                case HomePanelType.Explore:
                    originTag = $"{originTag}/{_jigMetaData.Categories[0]}";
                    break;
            }

            // Both callbacks clear the guard; the panel only closes when the save returned a
            // response object.
            JigSingleton<GameManager>.Instance.SaveCopyOfJig(_jigMetaData, originTag, false, (responseObject, message) =>
            {
                _openingCopyPopup = false;
                if (responseObject != null)
                {
                    Hide();
                }

            }, () =>
            {
                _openingCopyPopup = false;
            });

        }

        public void OnDeleteButtonClicked()
        {
            // The panel closes straight after asking for deletion; confirming or cancelling
            // happens in the delete popup.
            JigSingleton<UIController>.Instance.MainCanvasController.HomePanelController.ShowDeleteJigPopup(_jigMetaData.Id);

            Hide();
        }

        public void OnEditButtonClicked()
        {
            if (_jigMetaData.FormatVersion > 13f)
            {
                ShowUnsupportedJigPopup();
                return;
            }

            UIController.HomePanelController.CreatePanelController.JigSelected(_jigMetaData.Id, false);

            // Unlike view, edit uses HideBeforeEnter so the panel zooms out while the editor
            // loads.
            HideBeforeEnter();
        }

        public void OnSharedWithButtonClicked()
        {
            JigSingleton<UIController>.Instance.MainCanvasController.SharingPanelController.Show(_jigMetaData, SharingPanelController.PanelType.Users);
        }

        public void OnShareButtonClicked()
        {
            JigSingleton<UIController>.Instance.MainCanvasController.SharingPanelController.Show(_jigMetaData, SharingPanelController.PanelType.Share);

            JigAnalytics.LogShareButtonClicked(_jigMetaData.Id, _jigMetaData.ProjectVisibility, "HeroPanel", false, false);
        }

        /// <summary>
        /// Clicks on a disabled share button only explain themselves when the owner disabled
        /// sharing; other reasons such as the Jig limit show their tooltip instead.
        /// </summary>
        public void OnShareButtonPointerUp()
        {
            if (_shareButton.interactable == false)
            {
                if (_jigMetaData?.Tenants != null && _jigMetaData.Tenants.Count > 0 && _jigMetaData.CanShareJig() == false)
                {
                    JigSingleton<UIManager>.Instance.ShowPopup("Oops!", $"The owner of this Jig ({_jigMetaData.Author}) has disabled sharing.");
                }
            }
        }

        public void OnAvailableOfflineSwitchValueChanged(bool value)
        {
            // Changes from accounts without offline rights are ignored here, which also leaves the
            // switch showing the value the user set.
            if (JigSingleton<AccountManager>.Instance.OfflineModeAllowed == false && JigSingleton<AccountManager>.Instance.IsQuanoRenStaff == false)
            {
                return;
            }

            if (value)
            {
                EnableAvailableOffline();
            }
            else
            {
                DisableAvailableOffline();
            }
        }

        /// <summary>
        /// The switch and tile icon are set on before the save starts; a failed save raises
        /// SavingJigToDeviceFailed, whose handler turns them back off.
        /// </summary>
        private void EnableAvailableOffline()
        {
            if (_jigMetaData.FormatVersion > 13f)
            {
                ShowUnsupportedJigPopup();
                SetUIForAvailableOffline(false);
                return;
            }
            SetUIForAvailableOffline(true);
            FileIOCore.SaveJigToDevice(_jigMetaData, JigSingleton<ServerManager>.Instance.DownloadMovoJig);
        }

        private void DisableAvailableOffline()
        {
            // When the app seems offline, removal needs confirmation because the Jig could not be
            // reopened until connectivity returns.
            if (JigSingleton<ServerManager>.Instance.AppearsToBeOffline)
            {
                PopupMediaPanel popup = JigSingleton<UIManager>.Instance.PopupMedia;

                popup.Configure(
                     "Are you sure?",
                     "It looks like you're offline right now. If you disable offline viewing for this Jig you won't be able to access it until you're online again.",
                     PopupType.None);

                PopupButton cancelButton = PopupButton.Cancel("Cancel", () =>
                {
                    // Cancelling puts the switch back on, since the user already flipped it off.
                    _availableOfflineSwitch.SetIsOn(true, false);
                });

                PopupButton disableButton = PopupButton.Primary("Disable", () =>
                {
                    SetUIForAvailableOffline(false);
                    FileIOCore.DeleteJigFromDevice(_jigMetaData.Id, true);
                    // After deleting the local copy the create panel is refreshed, presumably
                    // because its list depends on local files, and this panel closes.
                    JigSingleton<UIController>.Instance.MainCanvasController.HomePanelController.CreatePanelController.Refresh(true);
                    Hide();
                });

                popup.Show(new[] {
                    cancelButton,
                    disableButton
                });
            }
            else
            {
                SetUIForAvailableOffline(false);
                FileIOCore.DeleteJigFromDevice(_jigMetaData.Id, true);
            }
        }

        public void OnLoadBackupButtonClicked()
        {
            // The extra true argument selects the backup instead of the saved Jig.
            if (_latestBackupTime != null)
            {
                UIController.HomePanelController.CreatePanelController.JigSelected(_jigMetaData.Id, false, true);
            }
            else
            {
                AlertManager.ShowNativeAlert("No backup",
                                      "No backup of this Jig was found on your device.");
            }
        }

        public void OnIDButtonClicked()
        {
            PopupMediaPanel popup = JigSingleton<UIManager>.Instance.PopupMedia;

            popup.Configure(
                "Jig ID",
                $"{_jigMetaData.Id}");

            PopupButton cancelButton = PopupButton.Cancel("Cancel", null);

            PopupButton copyButton = PopupButton.Primary("Copy", () =>
            {
                // Copies the raw Jig ID text to the clipboard.
                GetCheckAppInstalledPlugin.CopyToClipboard(_jigMetaData.Id);
            });

            popup.Show(new[] {
                cancelButton,
                copyButton
            });
        }

        /// <summary>
        /// Subscriptions are removed on disable and re-added in OnEnable, so a hidden panel never
        /// reacts to these events.
        /// </summary>
        private void OnDisable()
        {
            EventManager.StopListening(Events.SavingJigToDeviceFailed, OnSavingJigToDeviceFailed);
            EventManager.StopListening(Events.JigBeganLoading, OnJigBeganLoading);
            EventManager.StopListening(Events.JigSharingChanged, OnJigSharingChanged);
        }

        private void OnEnable()
        {
            EventManager.StartListening(Events.SavingJigToDeviceFailed, OnSavingJigToDeviceFailed);
            EventManager.StartListening(Events.JigBeganLoading, OnJigBeganLoading);
            EventManager.StartListening(Events.JigSharingChanged, OnJigSharingChanged);
        }

        private void OnJigBeganLoading(object arg0, object arg1)
        {
            // Closes the panel instantly, without the Hide tweens, as soon as any Jig starts
            // loading.
            gameObject.SetActive(false);
        }

        private void OnSavingJigToDeviceFailed(object sender, object data)
        {
            // Reverts the switch and tile icon and removes any partial local copy; if the app
            // seems offline this shows the confirmation popup first.
            DisableAvailableOffline();

            AlertManager.ShowNativeAlert("Something went wrong",
                                  "Couldn't save Jig to device. Please make sure you're connected to the internet and have enough space available. If the problem persists please get in touch with us at support@app.example");
        }

        private void OnJigSharingChanged(object arg0, object arg1)
        {
            // Sharing changes refresh the team-access summary, visibility icon and updated date
            // from the stored metadata, which is not re-fetched here.
            ShowOwnerText();

            UpdateJigVisibilityUI();
            SetLastUpdatedText(_jigMetaData);
        }
    }
}
