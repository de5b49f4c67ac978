namespace Elratix.APSCommon.WebApi.Models
{
    /// <summary>
    /// Names of the attributes that every APS resource has.
    /// </summary>
    public static class APSComponent
    {
        /// <summary>
        /// Exact attribute keys in dotted form; any change alters which attribute is addressed.
        /// </summary>
        public const string AttributeApsId = "aps.id";

        public const string AttributeApsStatus = "aps.status";
    }
}
