namespace Elratix.APSCommon.WebApi.ApsApi
{
    /// <summary>
    /// Logical operation for filter conditions.
    /// </summary>
    public enum ApsResourceFilterConditionLogicalOperation
    {
        /// <summary>
        /// And.
        /// </summary>
        and,

        /// <summary>
        /// Or.
        /// </summary>
        or
    }

    /// <summary>
    /// Relational operation for filter conditions.
    /// </summary>
    public enum ApsResourceFilterConditionRelationalOperation
    {
        /// <summary>
        /// Equal.
        /// </summary>
        eq,

        /// <summary>
        /// Not equal.
        /// </summary>
        ne,

        /// <summary>
        /// Greater than.
        /// </summary>
        gt,

        /// <summary>
        /// Greater than or equal.
        /// </summary>
        ge,

        /// <summary>
        /// Less than.
        /// </summary>
        lt,

        /// <summary>
        /// Less than or equal.
        /// </summary>
        le,

        /// <summary>
        /// LIKE operator in SQL.
        /// </summary>
        like
    }
}
