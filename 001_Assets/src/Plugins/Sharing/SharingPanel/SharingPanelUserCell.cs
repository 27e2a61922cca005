/*
 * Shows one person in a jig's sharing list and lets the user grant, change or remove their access.
 * SetPanel fills the row from the jig metadata, the person's email, their JigPermission (null when
 * they have none) and their team record, and it prunes the permission dropdown to the choices
 * allowed for them. Dropdown changes and the give-access button call ServerManager, show a loading
 * overlay while the request runs and then invoke the onChange callback passed to SetPanel. The
 * cell keeps the jig id, email and permission from SetPanel for those later calls.
 */
using System.Collections.Generic;
using System.Linq;
using QuanoRen.Core.Authorization.Permission;
using QuanoRen.Analytics;
using QuanoRen.Core.Invites;
using QuanoRen.Core.ServerResponse;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using SVGImporter;

namespace QuanoRen.UI
{
    [System.Serializable]
    public class SharingPanelUserCell : MonoBehaviour
    {
        /// <summary>
        /// Option texts used to find, remove and dispatch on dropdown entries, so they must match
        /// the texts set on the dropdown exactly.
        /// </summary>
        public static class UserOptions
        {
            public const string VIEW = "Can view";
            public const string EDIT = "Can edit";
            public const string REMOVE = "Remove access";
        }

        [Header("Components")]
        [SerializeField] TMP_Dropdown _optionsDropdown;
        [SerializeField] Tooltip _optionsTooltip;
        [SerializeField] Button _giveAccessButton;
        [SerializeField] Tooltip _giveAccessTooltip;
        [SerializeField] TextMeshProUGUI _emailLabel;
        [SerializeField] TextMeshProUGUI _roleLabel;
        [SerializeField] TextMeshProUGUI _nameLabel;
        [SerializeField] GameObject _loadingOverlay;
        [SerializeField] TextMeshProUGUI _logoLabel;
        [SerializeField] SVGImage _logoImage;

        JigPermission _jigPermission;
        string _jigID;
        string _email;

        System.Action _onChange;

        public void SetPanel(JigMetaData currentJigData, string email, JigPermission permission, Color logoColor, bool interactable, System.Action onChange, TenantUser tenantUser)
        {
            // Rows without an email or jig id are hidden and store none of the new values.
            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(currentJigData.Id))
            {
                gameObject.SetActive(false);
                return;
            }

            // A person with no team record who is not a guest is shown as removed from the team.
            var removedFromTeam = tenantUser == null && !permission.IsGuest();

            // No permission means the person has no access yet, so only the give-access button
            // shows; otherwise only the dropdown shows.
            _giveAccessButton.gameObject.SetActive(permission == null);
            _optionsDropdown.gameObject.SetActive(permission != null);

            _jigID = currentJigData.Id;
            _email = email;
            _jigPermission = permission;

            if (tenantUser != null && !tenantUser.name.IsNullOrEmpty())
            {
                _nameLabel.text = tenantUser.name;
            }
            else
            {
                _nameLabel.text = email;
            }
            _emailLabel.text = email;

            // The email line is hidden when it would repeat the name, which happens when the name
            // falls back to the email.
            _emailLabel.gameObject.SetActive(!_emailLabel.text.Equals(_nameLabel.text));

            // The avatar letter is the email's first character in upper case; the check above
            // guarantees the email is not empty.
            _logoLabel.text = email[0].ToString().ToUpper();
            _logoImage.color = logoColor;

            _giveAccessButton.interactable = interactable;
            // Each tooltip is enabled only while its control is disabled.
            _giveAccessTooltip.enabled = !interactable;

            _optionsDropdown.interactable = interactable;
            _optionsTooltip.enabled = !interactable;

            _onChange = onChange;

            _roleLabel.text = CreateRoleString(currentJigData, tenantUser);
            if (removedFromTeam)
            {
                _nameLabel.text = _nameLabel.text + " (removed from team)";
            } else if (tenantUser?.IsPresenter() == true)
            {
                _nameLabel.text = _nameLabel.text + " (Presenter)";
            }

            if (permission != null)
            {
                // The owner's row is moved to the top and cannot be removed. When the owner holds
                // update rights, the dropdown is locked as well.
                if (currentJigData.IsOwnedBy(permission.AudID.ToString()))
                {
                    transform.SetAsFirstSibling();
                    RemoveUserOption(UserOptions.REMOVE);
                    if (permission.CRUD.U)
                    {
                        _optionsDropdown.interactable = false;
                    }
                }

                if (tenantUser != null)
                {
                    // Team members whose role lacks edit rights on jigs lose the edit option.
                    if (tenantUser.permissions.HasPermission(TokenPermission.jigs) == false || tenantUser.permissions.permissions[TokenPermission.jigs].Contains(PermissionsAction.edit) == false)
                    {
                        RemoveUserOption(UserOptions.EDIT);
                    }
                }
                
                // Guests are labelled as such and are never offered edit.
                if (permission.IsGuest())
                {
                    _emailLabel.text = _emailLabel.text + " (Guest)";
                    RemoveUserOption(UserOptions.EDIT);
                }

                RefreshDropdown();

                // Removed team members keep only their current level and the remove choice. This
                // runs after RefreshDropdown so that the current level is already selected.
                if (removedFromTeam)
                {
                    RemoveOtherPermissionOption();
                }
            }

            gameObject.SetActive(true);
        }

        void RemoveOtherPermissionOption()
        {
            var removedOptionData = _optionsDropdown.options[_optionsDropdown.value];
            
            // remove the other option
            if (removedOptionData.text == UserOptions.EDIT)
            {
                RemoveUserOption(UserOptions.VIEW);
            } else if (removedOptionData.text == UserOptions.VIEW)
            {
                RemoveUserOption(UserOptions.EDIT);
            }

            // With options View, Edit, Remove and Edit selected at index 1, removing View shifts
            // Edit to index 0, so the selection is set again by looking the option up.
            _optionsDropdown.SetValueWithoutNotify(_optionsDropdown.options.IndexOf(removedOptionData));
        }

        /// <summary>
        /// Removals change the dropdown's own options list, so an option removed once stays removed
        /// for any later SetPanel call on the same cell.
        /// </summary>
        void RemoveUserOption(string userOption)
        {
            var option = GetUserOption(userOption);
            if (option != null)
            {
                _optionsDropdown.options.Remove(option);
            }
        }

        TMP_Dropdown.OptionData GetUserOption(string optionText)
        {
            return _optionsDropdown.options.FirstOrDefault(x => x.text == optionText);
        }

        /// <summary>
        /// Builds the role line, for example "Owner, Team Admin" for an owner who is a team admin.
        /// Super user, team admin and team manager are exclusive and checked in that order. The
        /// method also hides the role label when the list is empty.
        /// </summary>
        string CreateRoleString(JigMetaData jigMetaData, TenantUser tenantUser)
        {
            var roleString = new List<string>();
            if (jigMetaData.IsOwnedBy(tenantUser?.Uid.ToString()))
            {
                roleString.Add("Owner");
            }
            if (tenantUser?.IsSuperUser() == true)
            {
                roleString.Add("Super User");
            } else if (tenantUser?.IsTeamAdmin == true)
            {
                roleString.Add("Team Admin");
            } else if (tenantUser?.ManageTenantAllowed == true)
            {
                roleString.Add("Team Manager");
            }
            _roleLabel.gameObject.SetActive(roleString.Count > 0);

            return string.Join(", ", roleString);
        }

        void RefreshDropdown()
        {
            if (_jigPermission == null)
            {
                return;
            }
            // Selects Edit when the permission has update rights and View otherwise, without
            // raising OnDropdownValueChanged. If that option was removed, the selection stays as
            // it is.
            var optionData = _optionsDropdown.options.FirstOrDefault(x => x.text == (_jigPermission.CRUD.U ? UserOptions.EDIT : UserOptions.VIEW));
            if (optionData != null)
            {
                _optionsDropdown.SetValueWithoutNotify(_optionsDropdown.options.IndexOf(optionData));
            }
        }

        /// <summary>
        /// Sets the update flag on the permission and sends it. _jigPermission is assigned only on
        /// success, and the callback runs whether or not the request succeeded.
        /// </summary>
        void UpdateJigPermission(bool canEdit, System.Action callback)
        {
            var newPermission = _jigPermission;
            newPermission.CRUD.U = canEdit;

            JigSingleton<ServerManager>.Instance.UpdateJigPermission(_jigID, newPermission, (error) =>
            {
                if (string.IsNullOrEmpty(error))
                {
                    _jigPermission = newPermission;
                } else
                {
                    AlertManager.ShowNativeAlert("Oops!", $"Couldn't change Jig permissions for {_jigPermission.AudName}, please try again.", null, null, null, null, false, null, true);
                }

                callback?.Invoke();
            });
        }

        public void OnDropdownValueChanged(int value)
        {
            // Indexes past the end of the options list are ignored before the overlay is shown.
            if (_optionsDropdown.options.Count <= value)
            {
                return;
            }
            _loadingOverlay.SetActive(true);
            switch (_optionsDropdown.options[value].text)
            {
                case UserOptions.VIEW:
                    // For view and edit, the completion also runs after a failed request, so
                    // onChange and the analytics event fire either way.
                    UpdateJigPermission(false, () =>
                    {
                        _loadingOverlay.SetActive(false);
                        _onChange?.Invoke();
                        JigAnalytics.LogJigSharedUserUpdated(_jigID, "view", _email);
                    });
                    break;
                case UserOptions.EDIT:
                    UpdateJigPermission(true, () =>
                    {
                        _loadingOverlay.SetActive(false);
                        _onChange?.Invoke();
                        JigAnalytics.LogJigSharedUserUpdated(_jigID, "edit", _email);
                    });
                    break;
                case UserOptions.REMOVE:
                    // A successful removal hides the row; a failed one puts the dropdown back on
                    // the person's current level.
                    DeleteJigPermission((success) =>
                    {
                        _loadingOverlay.SetActive(false);
                        if (success)
                        {
                            gameObject.SetActive(false);
                            _onChange?.Invoke();
                            JigAnalytics.LogJigSharedUserRemoved(_jigID, _email);
                        }
                        else
                        {
                            RefreshDropdown();
                        }
                    });
                    break;
                // Unknown option texts only undo the overlay shown above.
                default:
                    _loadingOverlay.SetActive(false);
                    break;
            }
        }

        /// <summary>
        /// Reports true when the server returns no error; on failure it shows an alert before
        /// reporting false.
        /// </summary>
        void DeleteJigPermission(System.Action<bool> callback)
        {
            JigSingleton<ServerManager>.Instance.DeleteUserPermissionForJig(_jigID, _jigPermission.ID, (error) =>
            {
                if (string.IsNullOrEmpty(error))
                {
                    callback?.Invoke(true);
                }
                else
                {
                    AlertManager.ShowNativeAlert("Oops!", $"Couldn't remove access for {_jigPermission.AudName}, please try again.", null, null, null, null, false, null, true);
                    callback?.Invoke(false);
                }
            });
        }

        public void OnGiveAccessButtonClicked()
        {
            var bulkRequest = new CreateBulkRequest();
            // Invites the email with view access to this jig only; int.Parse throws if the
            // account's user id is not an integer.
            bulkRequest.AddRequest(
                _email,
                int.Parse(JigSingleton<AccountManager>.Instance.JigUserId),
                JigSingleton<AccountManager>.Instance.CurrentTenantId,
                "role_creator1",
                new List<Resource>() {
                    new Resource() {
                        resourceHashID = _jigID,
                        resourceType = 0,
                        permActions = new List<string>() {
                            "view"
                        }
                    }
                },
                JigSingleton<GameManager>.Instance.AppShortName
            );
            _loadingOverlay.SetActive(true);
            JigSingleton<ServerManager>.Instance.InviteUserToJig(bulkRequest, (requestError) =>
            {
                // Only the failure path hides the overlay here.
                if (string.IsNullOrEmpty(requestError))
                {
                    JigAnalytics.LogJigSharedUserAdded(bulkRequest);
                    _onChange?.Invoke();
                } else
                {
                    AlertManager.ShowNativeAlert("Oops!", "There was an issue while trying to update access, please try again.", null, null, null, null, true, null, true);
                    _loadingOverlay.SetActive(false);
                }
            });
        }
    }
}
