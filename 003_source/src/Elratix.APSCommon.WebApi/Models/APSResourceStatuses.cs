namespace Elratix.APSCommon.WebApi.Models
{
    /// <summary>
    /// Resource statuses.
    /// </summary>
    public sealed class APSResourceStatuses
    {
        /// <summary>
        /// Instance is being freshly created.
        /// </summary>
        public static readonly string Provisioning = "aps:provisioning";

        /// <summary>
        /// Instance is ready.
        /// </summary>
        public static readonly string Ready = "aps:ready";

        /// <summary>
        /// Instance is being removed.
        /// </summary>
        public static readonly string Unprovisioning = "aps:unprovisioning";
    }
}
