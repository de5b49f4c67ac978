/*
 * Extends the shared user profile action with a configure step. The base Execute runs first. Then,
 * if the user's domain changed and a RemoveSipDomain handler is set, CheckSipDomainUsed checks
 * whether the old domain is still in use, and if it is not, the domain is removed for the
 * organization. IsCreated is fixed at true and ActionType is "Configure".
 */
using Elratix.Lync.Common.Interfaces;
using Elratix.Lync.Common.PowerShell;
using Elratix.Lync.Common.Resources;

namespace Elratix.Lync.Common.Actions
{
    /// <summary>
    /// The configuration of user profile action
    /// which is perfomed with regular users and administrator
    /// which didn't have mailbox
    /// </summary>
    public class ConfigureUserProfileAction : UserProfileActionBase
    {
        private readonly IUser _user;
        private readonly IOrganization _organization;

        public ConfigureUserProfileAction(IGlobalSettings global, IUser user, bool? enabled = null,
        	IOrganization organization = null, string[] userDomains = null): base(global, user, enabled, organization, userDomains)
        {
            _user = user;
            _organization = organization;
        }

        public override bool IsCreated
        {
            get { return true; }
        }

        public override string ActionType
        {
            get { return "Configure"; }
        }

        public override void Execute(IPowerShellRunspace runspace, IOpenApiTools openApiTools)
        {
            base.Execute(runspace, openApiTools);

            // The organization must be non-null on this path because its Id is read, even though
            // the constructor allows it to default to null.
            if (_user.IsDomainChanged && RemoveSipDomain != null)
            {
                if (!CheckSipDomainUsed(runspace, _user.OldUserDomain))
                {
                    RemoveSipDomain(_organization.Id, _user.OldUserDomain);
                }
            }
        }
    }
}
