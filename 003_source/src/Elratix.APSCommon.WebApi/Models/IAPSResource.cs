namespace Elratix.APSCommon.WebApi.Models
{
    /// <summary>
    /// Represents APS application associated with user.
    /// </summary>
    public interface IAPSApplicationUserResource : IAPSResource
    {
        /// <summary>
        /// Gets ApsUser identifier in unencoded format for simple external usage.
        /// </summary>
        string ServiceUserId { get; }

        /// <summary>
        /// Gets or sets ApsUser relation.
        /// </summary>
        APSRelation ServiceUser { get; set; }
    }

    /// <summary>
    /// Represents APS resource through aps interface.
    /// </summary>
    public interface IAPSResource
    {
        /// <summary>
        /// Gets APS resource.
        /// </summary>
        APSResourceInfo APS { get; }
    }
}
