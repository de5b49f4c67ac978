/*
 * Runs Lync provisioning for one user license. It lazily loads the license, its organization,
 * profile, phone number and global settings through the APS controller and caches each one in a
 * field. Each public operation builds a list of Lync actions and passes it to Process. Process
 * runs them through a LyncActionProcessor. If the license has a phone number and UpdateUser
 * changed it, Process then writes that phone number back to its APS resource. Assigning or
 * configuring a user also copies the login and display name from the service user before the
 * actions run, and afterwards creates the SIP DNS records through the shared LyncSipDomainManager.
 */
using System;
using System.Collections.Generic;
using System.Web;
using Elratix.Lync.Common.Actions;
using Elratix.Lync.Common.Interfaces;
using Elratix.APSCommon.WebApi;
using Elratix.APSCommon.WebApi.ApsApi;
using Elratix.APSCommon.WebApi.Models;
using Elratix.SolvaFen.ProvisioningGateway.Models;
using Elratix.SolvaFen.ProvisioningGateway.Resources;

namespace Elratix.SolvaFen.ProvisioningGateway.Tools
{
    internal class LyncLicenseManager
    {
        private string _userId;
        private UserLicense _userLicense;
        private readonly ApsApiContext _context;
        private ApsControllerService _apsController;
        private Organization _organization;
        private UserProfile _userProfile;
        private PhoneNumber _phoneNumber;
        private GlobalSettings _globalSettings;

        private LyncPhoneNumber _lyncPhoneNumber;
        private User _user;
        private readonly LyncSipDomainManager _lyncSipDomainManager;

        /// <summary>
        /// Every public constructor chains here, so each instance gets a SIP domain manager built
        /// from the same context.
        /// </summary>
        private LyncLicenseManager(ApsApiContext context)
        {
            _context = context;
            _lyncSipDomainManager = new LyncSipDomainManager(context);
        }

        public LyncLicenseManager(ApsApiContext context, string id)
            : this(context)
        {
            _userId = id;
        }

        public LyncLicenseManager(ApsApiContext context, UserLicense userLicense)
            : this(context)
        {
            // userLicense must not be null here; its APS id becomes the cached user id.
            _userId = userLicense.APS.Id;
            _userLicense = userLicense;
        }

        public LyncLicenseManager(ApsApiContext context, UserLicense userLicense, UserProfile userProfile)
            : this(context, userLicense)
        {
            // A profile passed in is cached, so UserProfile never fetches it from APS.
            _userProfile = userProfile;
        }

        public ApsApiContext Context
        {
            get { return _context; }
        }

        public ApsControllerService ApsController
        {
            get { return _apsController ?? (_apsController = new ApsControllerService(Context)); }
        }

        public string UserId
        {
            get
            {
                // If an id-only instance was built with an empty id, there is no license to fall
                // back on, so this throws.
                if (String.IsNullOrEmpty(_userId))
                {
                    if (_userLicense == null)
                    {
                        throw new ArgumentNullException("userId");
                    }
                    _userId = _userLicense.APS.Id;
                }
                return _userId;
            }
        }

        public UserLicense UserLicense
        {
            get
            {
                if (_userLicense == null)
                {
                    // The license is fetched by id on first access and then cached. Every later
                    // call works on this same object.
                    _userLicense = ApsController.Resources[UserId].Get<UserLicense>();
                    if (_userLicense == null)
                    {
                        throw new ArgumentNullException(string.Format("User License with id '{0}' was not found", UserId));
                    }
                }
                return _userLicense;
            }
        }

        public Organization Organization
        {
            get
            {
                if (_organization == null)
                {
                    _organization = ApsController.Resources[UserLicense.Organization.APS.Id]
                                                 .Get<Organization>();
                    if (_organization == null)
                    {
                        throw new ArgumentNullException(string.Format("Relation 'organization' of User License with id '{0}' was not found", UserId));
                    }
                }
                return _organization;
            }
        }

        public UserProfile UserProfile
        {
            get
            {
                if (_userProfile == null)
                {
                    _userProfile = ApsController.GetResourceByHref<UserProfile>(UserLicense.UserProfile.APS.Href).Get();
                    if (_userProfile == null)
                    {
                        throw new ArgumentNullException(string.Format("Relation 'userProfile' of User License with id '{0}' was not found", UserId));
                    }
                }
                return _userProfile;
            }
        }

        public PhoneNumber PhoneNumber
        {
            get
            {
                // Returns null when the license has no phone number. Otherwise the number is
                // loaded once, and a missing linked resource throws.
                if (UserLicense.HasPhoneNumber && _phoneNumber == null)
                {
                    _phoneNumber = ApsController.Resources[UserLicense.PhoneNumber.APS.Id].Get<PhoneNumber>();
                    if (_phoneNumber == null)
                    {
                        throw new ArgumentNullException(string.Format("Relation 'phoneNumber' of User License with id '{0}' was not found", UserId));
                    }
                }
                return _phoneNumber;
            }
        }

        /// <summary>
        /// UpdateUser sets this when it alters OwnerSip or AssignedTo. Process reads it to decide
        /// whether to save the phone number back to APS.
        /// </summary>
        public bool IsPhoneNumberChanged { get; set; }

        public LyncPhoneNumber LyncPhoneNumber
        {
            // Wraps whatever PhoneNumber returns, including null when the license has no number.
            get { return _lyncPhoneNumber ?? (_lyncPhoneNumber = new LyncPhoneNumber(PhoneNumber)); }
        }

        public User User
        {
            // Built once from the cached license and profile. UpdateUser mutates this same
            // instance, so every action holding it sees the synced login and display name.
            get { return _user ?? (_user = new User(UserLicense, UserProfile)); }
        }

        public GlobalSettings GlobalSettings
        {
            get
            {
                if (_globalSettings == null)
                {
                    _globalSettings = GlobalSettings.GetInstance(ApsController, Organization);
                }
                return _globalSettings;
            }
        }

        public void AssignUser()
        {
            ConfigureUser((global, user, organization) => new AssignUserProfileAction(global, user, organization));
        }

        public void ConfigureUser()
        {
            ConfigureUser((global, user, organization) => new ConfigureUserProfileAction(global, user, organization: organization));
        }

        public void RemoveUser()
        {
            var actions = new List<IAction>
                {
                    new RemoveUserProfileAction(GlobalSettings, User, Organization) { RemoveSipDomain = _lyncSipDomainManager.RemoveLyncDnsRecords }
                };

            Process(actions);
        }

        public void ConfigureExtension()
        {
            var actions = new[]
                {
                    new ConfigureExtensionAction(GlobalSettings, Organization, User, LyncPhoneNumber)
                };
            Process(actions);
        }

        public void ConfigurePhoneNumber()
        {
            ConfigurePhoneNumber(GlobalSettings, User, LyncPhoneNumber);
        }

        public void ConfigurePhoneNumber(PhoneNumber externalPhoneNumber)
        {
            // A supplied number is wrapped fresh and is not cached. A null argument falls back to
            // the license's own number.
            LyncPhoneNumber lyncPhoneNumber = externalPhoneNumber != null ? new LyncPhoneNumber(externalPhoneNumber) : LyncPhoneNumber;
            ConfigurePhoneNumber(GlobalSettings, User, lyncPhoneNumber);
        }

        public void ConfigurePhoneNumber(UserProfile externalUserProfile)
        {
            // A supplied profile builds a one-off User that is not cached in _user. A null
            // argument falls back to the cached User.
            User user = externalUserProfile != null ? new User(UserLicense, externalUserProfile) : User;
            ConfigurePhoneNumber(GlobalSettings, user, LyncPhoneNumber);
        }

        private void ConfigurePhoneNumber(IGlobalSettings global, User user, LyncPhoneNumber lyncPhoneNumber)
        {
            Process(new ConfigurePhoneNumberAction[] { new ConfigurePhoneNumberAction(global, user, lyncPhoneNumber) });
        }

        public void RemovePhoneNumber()
        {
            var actions = new List<IAction>();
            actions.Add(new RemovePhoneNumberAction(GlobalSettings, User));
            Process(actions);
        }

        public void RemoveExtension()
        {
            var actions = new[]
                {
                    new RemoveUserExtensionAction(Organization, User)
                };
            Process(actions);
        }

        /// <summary>
        /// All actions go to one processor, which executes them. The phone number is written back
        /// only when the license has one and IsPhoneNumberChanged is set. If Execute throws, that
        /// write-back does not happen.
        /// </summary>
        private void Process(IEnumerable<IAction> actions)
        {
            var actionProcessor = new LyncActionProcessor(GlobalSettings);
            actionProcessor.AddRange(actions);
            actionProcessor.Execute();
            if (UserLicense.HasPhoneNumber && IsPhoneNumberChanged)
            {
                // The update is a Put into the application's phoneNumbers collection, keyed by the
                // phone number's APS id.
                var container = ApsController.GetApplicationResources("phoneNumbers");
                var phoneNumberResource = container[PhoneNumber.APS.Id];
                phoneNumberResource.Put(PhoneNumber);
            }
        }

        /// <summary>
        /// actionGetter supplies the concrete user action (assign or configure); the rest of the
        /// sequence is the same for both.
        /// </summary>
        private void ConfigureUser(Func<IGlobalSettings, User, Organization, UserProfileActionBase> actionGetter)
        {
            var actions = new List<IAction>();
            var action = actionGetter(GlobalSettings, User, Organization);
            // The action already holds the cached User instance, so syncing that instance here,
            // before Process, still reaches the action and the phone-number action added below.
            UpdateUser(UserLicense, ApsController, User, PhoneNumber);
            // Resolved only when the action calls it: the service user's current login, or the
            // passed-in user's login if the service user is not found.
            action.UserLoginGetter = (updatingUser) =>
                {
                    var serviceUser = ApsController.Resources[UserLicense.ServiceUser.APS.Id].Get<APSServiceUser>();
                    if (serviceUser == null)
                    {
                        return updatingUser.Login;
                    }
                    return serviceUser.Login;
                };
            action.RemoveSipDomain = _lyncSipDomainManager.RemoveLyncDnsRecords;
            actions.Add(action);
            // A phone-number action always follows the user action, so assigning or configuring a
            // user also reapplies the number.
            actions.Add(new ConfigurePhoneNumberAction(GlobalSettings, User, LyncPhoneNumber));
            Process(actions);
            // DNS records are created only after Process returns without throwing. If the user's
            // domain is not a hosted domain, this throws.
            _lyncSipDomainManager.ConfigureLyncDnsRecords(Organization.APS.Id, GlobalSettings, User.UserDomain);
        }

        private void UpdateUser(UserLicense userLicense, ApsControllerService apsController, User user, PhoneNumber phoneNumber)
        {
            var serviceUser = apsController.Resources[userLicense.ServiceUser.APS.Id].Get<APSServiceUser>();
            if (serviceUser != null)
            {
                if (serviceUser.Login != user.Login)
                {
                    string oldLogin = user.Login;
                    user.Login = serviceUser.Login;
                    user.OldUserDomain = User.GetUserDomain(oldLogin);
                    if (phoneNumber != null)
                    {
                        phoneNumber.OwnerSip = "sip:" + user.Login;
                        IsPhoneNumberChanged = true;
                    }
                }
                if (serviceUser.DisplayName != user.DisplayName)
                {
                    user.DisplayName = serviceUser.DisplayName;
                    if (phoneNumber != null)
                    {
                        phoneNumber.AssignedTo = user.DisplayName;
                        IsPhoneNumberChanged = true;
                    }
                }
            }
        }
    }
}
