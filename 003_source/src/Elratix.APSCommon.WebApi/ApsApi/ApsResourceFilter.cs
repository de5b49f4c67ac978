/*
 * Builds RQL query text for APS resource lookups. Static factory methods format each condition as
 * a fixed string, and a filter holds an ordered list of these conditions. Conditions nest because
 * each one's ToString returns its stored RQL, which is then placed inside another condition's
 * text. Merge joins two filters' lists into a new filter and leaves both inputs unchanged. The
 * paging wrapper adds one limit condition per requested page.
 */
using System.Collections.Generic;
using System.Linq;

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
        like,

        /// <summary>
        /// Names of eq, ne and lt as the callers spell them.
        /// </summary>
        Equal = eq, NotEqual = ne, LessThan = lt, Equals = eq, NotEquals = ne
    }

    /// <summary>
    /// One condition of an APS resource query; its text is RQL.
    /// </summary>
    public class ApsResourceFilterCondition
    {
        private readonly string _rql;

        public ApsResourceFilterCondition(string rql)
        {
            _rql = rql;
        }

        public override string ToString()
        {
            return _rql;
        }
    }

    /// <summary>
    /// APS resource query: its conditions are joined with "," (and) into the RQL query string.
    /// </summary>
    public class ApsResourceFilter
    {
        /// <summary>
        /// Indexed by the enum's integer value, so this order must match the enum: eq is 0 and like
        /// is 6, and aliases such as NotEqual use the same index as ne.
        /// </summary>
        private static readonly string[] RelationalOperations = { "eq", "ne", "gt", "ge", "lt", "le", "like" };

        private readonly List<ApsResourceFilterCondition> _conditions;

        public ApsResourceFilter(params ApsResourceFilterCondition[] conditions)
        {
            // Copies the array, so later changes to the caller's array do not reach this filter.
            _conditions = new List<ApsResourceFilterCondition>(conditions);
        }

        /// <summary>
        /// The implementing(...) condition always comes first, ahead of the given conditions.
        /// </summary>
        public ApsResourceFilter(string apsType, params ApsResourceFilterCondition[] conditions)
            : this(new[] { ByApsType(apsType) }.Concat(conditions).ToArray())
        {
        }

        public IEnumerable<ApsResourceFilterCondition> Conditions
        {
            get { return _conditions; }
        }

        public bool Contains(string operation)
        {
            // Matches only a top-level prefix: "limit" matches "limit(0,1000)", but a condition
            // nested inside or(...) or and(...) is not found.
            return _conditions.Any(condition => condition.ToString().StartsWith(operation + "("));
        }

        public static ApsResourceFilter Merge(ApsResourceFilter first, ApsResourceFilter second)
        {
            // If one side is null, the other is returned as it is; if both are null, the result is
            // null.
            if (first == null || second == null)
            {
                return first ?? second;
            }

            // First's conditions come before second's in the new filter.
            return new ApsResourceFilter(first._conditions.Concat(second._conditions).ToArray());
        }

        public static ApsResourceFilterCondition ByValue(string name, string value,
            ApsResourceFilterConditionRelationalOperation operation = ApsResourceFilterConditionRelationalOperation.eq)
        {
            // Only the value is escaped, not the name; with the default operation, ByValue("name",
            // "a b") gives "eq(name,a%20b)".
            return new ApsResourceFilterCondition(string.Format("{0}({1},{2})", RelationalOperations[(int)operation], name, Escape(value)));
        }

        public static ApsResourceFilterCondition ByIsNullValue(string name)
        {
            return new ApsResourceFilterCondition(string.Format("eq({0},null())", name));
        }

        public static ApsResourceFilterCondition ByValueIn(string name, string[] values)
        {
            // Each value is escaped and joined with commas: ["x","y"] gives "in(name,(x,y))", and
            // an empty array gives "in(name,())".
            return new ApsResourceFilterCondition(string.Format("in({0},({1}))", name, string.Join(",", values.Select(Escape))));
        }

        public static ApsResourceFilterCondition ByAnyCondition(params ApsResourceFilterCondition[] conditions)
        {
            // Joins the conditions' RQL text, so ByAnyCondition(a, b) yields "or(a,b)" with each
            // condition's text inlined.
            return new ApsResourceFilterCondition(string.Format("or({0})", string.Join<ApsResourceFilterCondition>(",", conditions)));
        }

        public static ApsResourceFilterCondition ByAllConditions(params ApsResourceFilterCondition[] conditions)
        {
            return new ApsResourceFilterCondition(string.Format("and({0})", string.Join<ApsResourceFilterCondition>(",", conditions)));
        }

        public static ApsResourceFilterCondition ByNegativeCondition(ApsResourceFilterCondition condition)
        {
            // Wraps the whole text of one condition, for example "not(eq(name,x))".
            return new ApsResourceFilterCondition(string.Format("not({0})", condition));
        }

        public static ApsResourceFilterCondition ByApsType(string apsType)
        {
            return new ApsResourceFilterCondition(string.Format("implementing({0})", apsType));
        }

        public static ApsResourceFilterCondition ByRange(int start, int count)
        {
            // The start offset is zero-based, so ByRange(0, 1000) gives "limit(0,1000)".
            return new ApsResourceFilterCondition(string.Format("limit({0},{1})", start, count));
        }

        public static ApsResourceFilterCondition OrderByValue(string name, bool withDescOrder = false)
        {
            // A leading "+" sorts ascending and "-" sorts descending, as in "sort(-name)".
            return new ApsResourceFilterCondition(string.Format("sort({0}{1})", withDescOrder ? "-" : "+", name));
        }

        private static string Escape(string value)
        {
            // A null value becomes the empty string before escaping.
            return System.Uri.EscapeDataString(value ?? "");
        }
    }

    /// <summary>
    /// Pages through a filter's results, 1000 resources a page.
    /// </summary>
    public class ApsResourceRangedFilter
    {
        internal const int PageSize = 1000;

        private readonly ApsResourceFilter _filter;
        /// <summary>
        /// Offset of the next page; it grows by PageSize on every GetNext call and is never reset.
        /// </summary>
        private int _offset;

        public ApsResourceRangedFilter(ApsResourceFilter filter)
        {
            _filter = filter;
        }

        public ApsResourceFilter GetNext()
        {
            // The base filter stays unchanged because each call builds a new filter, so calls
            // return limit(0,1000), then limit(1000,1000), and so on. With a null base filter,
            // only the range condition is returned.
            var next = ApsResourceFilter.Merge(_filter, new ApsResourceFilter(ApsResourceFilter.ByRange(_offset, PageSize)));
            // The offset advances before any results are seen, and nothing here detects the last
            // page.
            _offset += PageSize;
            return next;
        }
    }
}
