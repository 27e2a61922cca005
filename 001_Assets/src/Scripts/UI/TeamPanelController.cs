/*
 * Drives a team view that lists the current tenant's members, shows member, Jig and storage
 * totals, and sends email invitations. Show resets the view when the tenant changes, then
 * UpdatePanelInformation fires three server requests and fills the list and labels once all three
 * have answered; a TenantDataRead event repeats that refresh without asking for tenant data again.
 * Invitations go through OnInviteButtonClicked, which checks permissions and free seats, then
 * ProcessInviteForm, which validates each address, sends one request per valid address and calls
 * OnAllInviteRequestsFinished once every entry is counted. _failedEmails and _numberOfSeatsTaken
 * are the state shared across these steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using QuanoRen.Analytics;
using QuanoRen.Core;
using QuanoRen.Core.Helpers;
using QuanoRen.Core.ServerResponse;
using QuanoRen.UIToolkit;
using SVGImporter;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace QuanoRen.UI
{
    public class TeamPanelController : UIPanel, IStylableUI
    {
        [Header("Team Panel Controller")]
        [SerializeField] private CanvasGroup _leftPanelCanvasGroup = null;
        [SerializeField] private ScrollRect _teamMembersScrollRect = null;
        [SerializeField] private UICell _teamMemberCell = null;
        [SerializeField] private TextMeshProUGUI _errorLabel = null;
        [SerializeField] private Button _inviteButton = null;
        [SerializeField] private Image _inviteButtonLoadingImage = null;
        [SerializeField] private SVGImage _rightPanelBackgroundImage = null;
        [SerializeField] private Button _learnMoreButton = null;
        [SerializeField] private TMP_InputField _emailInputField = null;
        [SerializeField] private SVGAsset _greenTickSVGAsset = null;
        [SerializeField] private Image _footerImage;

        [SerializeField] private GameObject _dashboardLayout;
        [SerializeField] private GameObject _infoLayout;

        [Header("Team Labels")]
        [SerializeField] private TextMeshProUGUI _tenantNameLabel;
        [SerializeField] private TextMeshProUGUI _memberCountLabel;
        [SerializeField] private TextMeshProUGUI _jigCountLabel;
        [SerializeField] private TextMeshProUGUI _storageUsedLabel;
        [SerializeField] private TextMeshProUGUI _tenantSubscriptionLabel;

        [Header("Loading bar")]
        [SerializeField] private Slider _storageUsedSlider;
        [SerializeField] private SVGImage _storageUsedFillImage;

        [Space]
        [SerializeField] private GameObject _loadingPanel;
        [SerializeField] private Image _loadingImage;

        [SerializeField] private HorizontalLayoutGroup _contentLayoutGroup;

        /// <summary>
        /// Failure message per address from the last invite run, keyed by the trimmed, lower-cased
        /// email; refilled into the input field and listed by OnReadMoreLinkClicked. Keys cannot
        /// collide within one run because ProcessInviteForm removes duplicates first.
        /// </summary>
        private readonly Dictionary<string, string> _failedEmails = new Dictionary<string, string>();
        /// <summary>
        /// Starts at -1, so the first Show resets the view unless CurrentTenantId is also -1.
        /// </summary>
        private int _currentTeamId = -1;
        
        [SerializeField] private Graphic[] _primaryColorTargets = null;
        
        /// <summary>
        /// Non-guest users in the last fetched list; OnInviteButtonClicked subtracts it from
        /// TotalSeats to decide whether the entered addresses fit.
        /// </summary>
        private int _numberOfSeatsTaken = 0;
        
        public override void Awake()
        {
            base.Awake();
            // Keeps the button disabled while the field is empty; OnEmailInputValueChanged
            // maintains this afterwards.
            _inviteButton.interactable = !_emailInputField.text.IsNullOrEmpty();
            // Storage widgets stay hidden until a positive team storage limit is known:
            // SetTeamInfoLabels shows the label and the request callback shows the slider.
            _storageUsedLabel.gameObject.SetActive(false);
            _storageUsedSlider.gameObject.SetActive(false);
        }
        
        public override void Show()
        {
            base.Show();

            //Hide the home side bar when viewing team view
            JigSingleton<UIController>.Instance.MainCanvasController.HomePanelController.HomeSideBarController.Hide();

            // Reset if another tenant will be viewed
            if (_currentTeamId != JigSingleton<AccountManager>.Instance.CurrentTenantId)
            {
                // Stored before Reset so a later Show for the same tenant keeps the existing list
                // and only refreshes it.
                _currentTeamId = JigSingleton<AccountManager>.Instance.CurrentTenantId;
                Reset();
            }

            // Refresh data
            UpdatePanelInformation();
        }

        public override void Hide()
        {
            base.Hide();
            // The error label holds the result of the last invite run, so it is cleared when the
            // panel closes.
            _errorLabel.text = string.Empty;
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            // Subscribed only while enabled and removed in OnDisable, so a disabled panel does not
            // refresh on tenant data reads.
            EventManager.StartListening(Events.TenantDataRead, OnTenantDataRead);
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            EventManager.StopListening(Events.TenantDataRead, OnTenantDataRead);
        }

        protected override void SetForDevice(DeviceCategory deviceCategory)
        {
            base.SetForDevice(deviceCategory);

            // Unknown devices get the desktop layout: footer visible and content pinned to the
            // top.
            if (deviceCategory == DeviceCategory.Desktop || deviceCategory == DeviceCategory.Unknown)
            {
                _footerImage.gameObject.SetActive(true);
                _contentLayoutGroup.childAlignment = TextAnchor.UpperCenter;
            }
            else
            {
                _footerImage.gameObject.SetActive(false);
                _contentLayoutGroup.childAlignment = TextAnchor.MiddleCenter;
            }
        }

        public void RecalculatePanelSize()
        {
            // Stretches this panel's rect across the space right of the home bar, using the bar's
            // width including its offset.
            UIController.StretchRightOf(Rect, UIController.HomePanelController.HomeBarPanelController.WidthWithOffset);
        }
        
        // Initialize values that depend on player's account being connected
        private void Reset()
        {
            // Back to the info layout; PopulateUserList switches to the dashboard again once a
            // list with more than one user arrives.
            _dashboardLayout.SetActive(false);
            _infoLayout.SetActive(true);
            
            // Delete old teamMemberCells, if any
            foreach (Transform teamMemberCell in _teamMembersScrollRect.content.transform)
            {
                Destroy(teamMemberCell.gameObject);
            }

            // -1 counts render as "-" in SetTeamInfoLabels, so the labels show placeholders until
            // the requests finish.
            SetTeamInfoLabels("My Team", -1, -1, -1);

            _emailInputField.text = string.Empty;
            _errorLabel.text = string.Empty;
        }

        private void SetLoading(bool isOn)
        {
            if (isOn)
            {
                _loadingPanel.SetActive(true);
                _loadingImage.rectTransform.DoLoadingAnimation(1f);
            }
            else
            {
                // Stops the tween that DoLoadingAnimation started on the same rect transform
                // before hiding it.
                _loadingImage.rectTransform.DOKill();
                _loadingPanel.SetActive(false);
            }
        }

        /// <summary>
        /// Each of the three requests stores its result in a local and then calls
        /// checkAllRequestsFinished. A failed Jig or storage request leaves -1 in place, and the
        /// user list may be null. The loading panel is hidden only in OnRequestsFinished, so it
        /// stays up until all three callbacks have run.
        /// </summary>
        private void UpdatePanelInformation(bool refreshTenantData = true)
        {
            SetLoading(true);

            int responseCount = 0;
            TenantUser[] tenantUsers = null;
            int jigCount = -1;
            long storageCount = -1;

            Action checkAllRequestsFinished = () =>
            {
                // Three callbacks are expected: Jig count, user list and storage used. The third
                // call triggers the final update.
                if (++responseCount >= 3)
                {
                    _tenantSubscriptionLabel.text = JigSingleton<AccountManager>.Instance.SubscriptionTierLabel;
                    // A limit of 0 or less means storage is not limited, so the bar is hidden.
                    var isStorageLimited = JigSingleton<AccountManager>.Instance.TeamStorageLimitMB > 0;
                    _storageUsedSlider.gameObject.SetActive(isStorageLimited);
                    OnRequestsFinished(tenantUsers, jigCount, storageCount);
                }
            };
            
            // OnTenantDataRead passes false, so that if RefreshTenantData raises that event,
            // handling it does not start another refresh.
            if(refreshTenantData)
                JigSingleton<AccountManager>.Instance.RefreshTenantData();

            JigSingleton<ServerManager>.Instance.GetTeamJigsCount((count, error) =>
            {
                if (string.IsNullOrEmpty(error))
                {
                    jigCount = count;
                }
                checkAllRequestsFinished();
            });

            JigSingleton<ServerManager>.Instance.GetTenantUserList(users =>
            {
                tenantUsers = users;
                checkAllRequestsFinished();
            }, true);

            JigSingleton<ServerManager>.Instance.GetTenantsStorageUsed((byteCount, error) =>
            {
                if (string.IsNullOrEmpty(error))
                {
                    storageCount = byteCount;
                }
                checkAllRequestsFinished();
            });
        }

        private void OnRequestsFinished(TenantUser[] users, int jigCount, long byteCount)
        {
            // Populate the scroll view with the current tenant members
            PopulateUserList(users);
            
            // Guests are not counted as members.
            var userArray = users?.ExcludeGuests()?.ToArray();
            // -1 when the user list failed, which SetTeamInfoLabels shows as "-".
            var count = userArray?.Length ?? -1;
            
            // Update members count label and team panel title
            SetTeamInfoLabels(JigSingleton<AccountManager>.Instance.CurrentTenant?.Name ?? "My Team", count, jigCount, byteCount);
            SetLoading(false);
        }

        private void PopulateUserList(TenantUser[] users)
        {
            if (users != null)
            {
                // Delete old team member cells, if any
                foreach (Transform teamMemberCell in _teamMembersScrollRect.content.transform)
                {
                    Destroy(teamMemberCell.gameObject);
                }

                // Recounted from scratch on each fill; guests get a " (Guest)" suffix and take no
                // seat.
                _numberOfSeatsTaken = 0;
                
                // Instantiate a team member cell for each one we got from server requests
                for (int i = 0; i < users.Length; i++)
                {
                    var newCell = Instantiate(_teamMemberCell, _teamMembersScrollRect.content.transform);
                    var userEmail = users[i].email;
                    if (users[i].IsGuest)
                    {
                        userEmail += " (Guest)";
                    }
                    else
                    {
                        _numberOfSeatsTaken++;
                    }
                    
                    newCell.SetText(userEmail);
                    newCell.gameObject.SetActive(true);
                }

                // More than one user switches from the info layout to the dashboard. Nothing here
                // switches back; only Reset does.
                if (users.Length > 1 && !_dashboardLayout.activeSelf)
                {
                    _infoLayout.SetActive(false);
                    _dashboardLayout.SetActive(true);
                }
            }
        }

        private void SetTeamInfoLabels(string teamName, int memberCount, int teamJigCount, long byteCount)
        {
            _tenantNameLabel.text = teamName;
            // Examples: 3 members give "<b>3</b> Members", 1 gives "<b>1</b> Member", and 0 or -1
            // give "<b>-</b> Member", each followed by the seat total.
            _memberCountLabel.text = $"<b>{(memberCount > 0 ? memberCount.ToString() : "-")}</b> Member{(memberCount > 1 ? "s" : "")}" +
                                     $" (<b>{JigSingleton<AccountManager>.Instance.TotalSeats}</b> seats)";
            var maxJigs = JigSingleton<AccountManager>.Instance.MaxJigs;
            // The "(max)" suffix appears only when MaxJigs is positive.
            var number = maxJigs > 0 ? $"(<b>{maxJigs}</b> max)" : "";
            // Zero is a real count here, unlike members: 0 Jigs shows "<b>0</b> Jig", and only -1
            // shows "-".
            _jigCountLabel.text = $"<b>{(teamJigCount >= 0 ? teamJigCount.ToString() : "-")}</b> Jig{(teamJigCount > 1 ? "s" : "")} {number}";

            int storageSize = JigSingleton<AccountManager>.Instance.TeamStorageLimitMB;
            _storageUsedLabel.text = $"Using <b>{Utility.ConvertBytesToString(byteCount)}</b> of <b>{Utility.ConvertMegaBytesToString(storageSize, true)}</b>";
            // Visible only when the team storage limit in megabytes is positive.
            _storageUsedLabel.gameObject.SetActive(storageSize > 0);
            
            SetStorageUsedLoadingBar(byteCount, storageSize);
        }

        /// <summary>
        /// Adds one success cell per address at the top of the list and scrolls to the top, since a
        /// vertical normalized position of 1 is the top. When asked, the member label is rewritten
        /// from the number of cells under the scroll content at that moment, without the seat
        /// total.
        /// </summary>
        private void AddTeamMember(bool updateTeamMemberCountLabel, params string[] emails)
        {
            if (emails == null)
            {
                return;
            }

            foreach (string email in emails)
            {
                var newCell = Instantiate(_teamMemberCell, _teamMembersScrollRect.content.transform);
                newCell.SetImage(_greenTickSVGAsset);
                newCell.SetImageColor(JigColors.SuccessGreen);
                newCell.SetText("<b>" + email + "</b> was added to the team!");
                newCell.transform.SetAsFirstSibling();
                newCell.gameObject.SetActive(true);
            }
            
            _teamMembersScrollRect.verticalNormalizedPosition = 1;

            if (updateTeamMemberCountLabel)
            {
                int memberCount = _teamMembersScrollRect.content.transform.childCount;
                _memberCountLabel.text = "<b>" + (memberCount > 0 ? memberCount.ToString() : "-") +
                                         "</b> Member" + (memberCount > 1 ? "s" : "");
            }
        }

        private void SetLeftPanelInteractable(bool interactable)
        {
            // Turning off raycast blocking along with interactability keeps the whole left panel
            // from taking clicks while invitations are in flight.
            _leftPanelCanvasGroup.interactable = interactable;
            _leftPanelCanvasGroup.blocksRaycasts = interactable;
        }

        private void SetInviteButtonState(bool loading)
        {
            if (loading)
            {
                _inviteButtonLoadingImage.gameObject.SetActive(true);
                _inviteButtonLoadingImage.rectTransform.DoLoadingAnimation(1f);
            }
            else
            {
                DG.Tweening.DOTween.Kill(_inviteButtonLoadingImage);
                _inviteButtonLoadingImage.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// The checks run in order: staff accounts are refused, then users who cannot manage the
        /// tenant, then empty input, then too few free seats. Only after the user confirms the
        /// popup does ProcessInviteForm run.
        /// </summary>
        public void OnInviteButtonClicked()
        {
            _errorLabel.text = string.Empty;
            
            if (JigSingleton<AccountManager>.Instance.IsQuanoRenStaff)
            {
                JigSingleton<UIManager>.Instance.ShowPopup("Team invitations",
                    "Invitations are disabled for QuanoRenStaff to avoid problems, please use the dashboard instead.",
                    PopupType.None, true);
                return;
            }
            
            if (!JigSingleton<AccountManager>.Instance.ManageTenantAllowed)
            {
                JigSingleton<UIManager>.Instance.ShowPopup("Team invitations",
                    $"Sorry, only team managers can add new team members.\n",
                    PopupType.None, true);
                return;
            }

            var emails = _emailInputField.text.Split(' ');
            var emailCount = emails.Length == 1 && emails[0] == "" ? -1 : emails.Length;
            if(emailCount < 1)
            {
                JigSingleton<UIManager>.Instance.ShowPopup("Missing Emails",
                    "Please enter email addresses to invite to your team",
                    PopupType.Error, true);
                return;
            }
            
            // Example: 5 seats with 4 taken leaves 1 free, so inviting 2 opens the upgrade popup.
            if (JigSingleton<AccountManager>.Instance.TotalSeats - _numberOfSeatsTaken < emailCount)
            {
                JigSingleton<UIController>.Instance.MainCanvasController.GenericUpgradeDriverPopupController.Show(true, "TenantUserLimitTeamPanel");
                return;
            }
            
            JigSingleton<UIManager>.Instance.ShowPopup("Team invitations",
                $"You're about to invite new people to <b>{JigSingleton<AccountManager>.Instance.CurrentTenant.Name}</b>.\n\n" +
                $"They will automatically get access to any Jigs and 3D objects already shared by your team.",
                PopupType.None, true,
                PopupButton.Cancel(),
                PopupButton.Primary("Send invitations", () => ProcessInviteForm(emails)));
        }

        /// <summary>
        /// Entry counts are tracked so that completion is detected whether the last entry fails
        /// locally or finishes in a server callback. The left panel and invite button stay locked
        /// until OnAllInviteRequestsFinished runs.
        /// </summary>
        private void ProcessInviteForm(params string[] mails)
        {
            if(mails == null || mails.Length == 0)
                return;

            // Clean from duplicates
            mails = mails.Select(m => m.Trim().ToLower()).Distinct().ToArray();
            
            int regexErrorCount = 0;
            int serverErrorCount = 0;
            int processedEmailCount = 0;
            _failedEmails.Clear();

            SetLeftPanelInteractable(false);
            SetInviteButtonState(true);

            foreach (string email in mails)
            {
                string trimEmail = email.Trim().ToLower();
                // Empty entries are counted as processed without an error, so they do not hold
                // back completion.
                if (trimEmail == string.Empty)
                {
                    processedEmailCount++;
                }
                else if (!trimEmail.IsEmail())
                {
                    processedEmailCount++;
                    regexErrorCount++;
                    _failedEmails.Add(trimEmail, "The email you entered is invalid.");
                }
                else
                {
                    // The request is asynchronous; this entry is counted as processed only inside
                    // the callback.
                    JigSingleton<ServerManager>.Instance.AddTenantUser(trimEmail, requestError =>
                    {
                        processedEmailCount++;
                        if (!string.IsNullOrEmpty(requestError))
                        {
                            //We've decided to hide these errors, because the user will then has a pending invite already
                            bool alreadyExistInTenant = requestError.Contains("is already a user in the tenant");
                            // A user who is already in the tenant counts as processed but is
                            // neither a failure nor shown as newly added.
                            if (!alreadyExistInTenant)
                            {
                                serverErrorCount++;
                                _failedEmails.Add(trimEmail, requestError);
                            }
                        }
                        else
                        {
                            AddTeamMember(true, trimEmail);
                        }
                                
                        // Fires when the last outstanding server response arrives after the loop
                        // has already finished.
                        if (processedEmailCount == mails.Length)
                        {
                            OnAllInviteRequestsFinished(mails.Length, serverErrorCount, regexErrorCount, mails);
                        }
                    });
                }
                
                if (processedEmailCount == mails.Length)
                {
                    OnAllInviteRequestsFinished(mails.Length, serverErrorCount, regexErrorCount, mails);
                }
            }
        }

        private void SetStorageUsedLoadingBar(long byteCount, int totalStorage)
        {
            // The ratio is megabytes used over the limit in megabytes. Example: 250 MB used of
            // 1000 gives 0.25. A limit of 0 gives 0 rather than dividing by zero.
            int megabytesUsed = Utility.BytesToMegaBytes(byteCount);

            float normalizedValue = 0;
            if(totalStorage == 0)
                normalizedValue = 0;
            else
                normalizedValue = (float)megabytesUsed / totalStorage;

            _storageUsedSlider.normalizedValue = normalizedValue;

            // At or above the limit the fill turns red; nothing in this method sets another
            // colour.
            if (normalizedValue >= 1)
            {
                _storageUsedFillImage.color = Color.red;
            }
        }

        private void OnAllInviteRequestsFinished(int emailCount, int serverErrorCount, int regexErrorCount, string[] invitedEmails)
        {
            // Update tenant user list cache
            JigSingleton<AccountManager>.Instance.RefreshTenantData();

            // At least one entry did not fail. Empty entries and already-existing users count as
            // successes here. The fresh list supplies the analytics user count and recomputes the
            // seats taken.
            if (_failedEmails.Count < emailCount)
            {
                // Example: 4 unique entries with 1 invalid address give a successCount of 3.
                int successCount = emailCount - _failedEmails.Count;
                
                JigSingleton<ServerManager>.Instance.GetTenantUserList(userList =>
                {
                    // Update team member count label
                    int count = 0;
                    if (userList != null)
                    {
                        // Only users with either of these two role strings count toward the logged
                        // total.
                        count = userList.Where(u => u.roles.Contains("role_creator1") || u.roles.Contains("role_presenter1"))
                             .Count();
                        _numberOfSeatsTaken = 0;
                        foreach (var userEntry in userList)
                        {
                            if (!userEntry.IsGuest)
                                _numberOfSeatsTaken++;
                        }
                    }

                    var invitedEmailLog = string.Join(",", invitedEmails);
                    JigAnalytics.LogTenantUserInviteSent(successCount, count, invitedEmailLog);
                }, true);
            }

            if (_failedEmails.Count > 0)
            {
                // Failed addresses are put back, space-separated, so they can be corrected and
                // sent again. The link id names OnReadMoreLinkClicked, which lists the reason for
                // each one.
                _emailInputField.text = string.Join(" ", _failedEmails.Keys);
                // Appended rather than assigned; OnInviteButtonClicked clears the label at the
                // start of each attempt.
                _errorLabel.text += "<color=#" + ColorUtility.ToHtmlStringRGB(JigColors.WarningOrange) +
                                    ">Some invitations could not be sent. <link=FUNC:OnReadMoreLinkClicked>" +
                                    "<u>Read more</u></link></color>";
            }
            else
            {
                _emailInputField.text = string.Empty;
            }
    
            // Analytics
            if (serverErrorCount > 0)
            {
                // Server and validation failures are logged as separate events, each with its own
                // count.
                JigAnalytics.LogTenantUserInviteFailed(serverErrorCount, "ServerError");
            }
            if (regexErrorCount > 0)
            {
                JigAnalytics.LogTenantUserInviteFailed(regexErrorCount, "InvalidEmail");
            }

            // Undoes the locking done at the start of ProcessInviteForm.
            SetInviteButtonState(false);
            SetLeftPanelInteractable(true);
        }

        public void OnEmailInputValueChanged(string value) => _inviteButton.interactable = !value.IsNullOrEmpty();

        /// <summary>
        /// Builds one bold address line followed by its message for each failure from the most
        /// recent invite run.
        /// </summary>
        public void OnReadMoreLinkClicked()
        {
            string errorText = string.Empty;
            foreach (KeyValuePair<string, string> emailError in _failedEmails)
            {
                errorText += "<b>" + emailError.Key + "</b>\n" + emailError.Value + "\n";
            }
            JigSingleton<UIManager>.Instance.ShowPopup("Sent invitations", errorText,
                PopupType.None, true);
        }

        public void OnDashboardLearnMoreButtonClicked() => OpenUrlWrapper.OpenUrl(WebUrls.DASHBOARD_USERS_URL);

        /// <summary>
        /// Applies the theme's primary colour to each non-null target, a 7% alpha tint to the right
        /// panel background, and 10% and 20% tints to the Learn More button's highlight and pressed
        /// states.
        /// </summary>
        public void ApplyTheme(JigUIStyle theme)
        {
            var primaryColor = theme.GetColor(StyleColor.Color1);

            if (_primaryColorTargets != null)
            {
                foreach (Graphic colorTargets in _primaryColorTargets)
                {
                    if(colorTargets == null)
                        continue;
                    colorTargets.color = primaryColor;
                }
            }

            _rightPanelBackgroundImage.color = primaryColor.DuplicateWithAlpha(0.07f);
            // ColorBlock is a struct, so it is copied, changed, then assigned back to the button.
            var buttonsColors = _learnMoreButton.colors;
            buttonsColors.highlightedColor = primaryColor.DuplicateWithAlpha(0.1f);
            buttonsColors.pressedColor = primaryColor.DuplicateWithAlpha(0.2f);
            _learnMoreButton.colors = buttonsColors;
        }

        private void OnTenantDataRead(object arg0, object arg1)
        {
            // Refreshes the panel without asking for tenant data again, since a read has just
            // completed.
            UpdatePanelInformation(false);
        }
    }
}
