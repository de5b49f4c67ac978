namespace Elratix.APSCommon.WebApi.ApsApi
{
    using System.Collections.Generic;
    using System.Threading.Tasks;

    /// <summary>
    /// Resources container.
    /// </summary>
    public interface IApsResourcesContainer
    {
        /// <summary>
        /// Gets resources list without strict typing. You will have to set expected return type 
        /// using <see cref="List{T}"/> method call.
        /// </summary>
        /// <typeparam name="T">Expected resources type.</typeparam>
        /// <returns>Resources list cast to expected type.</returns>
        IEnumerable<T> List<T>();

        /// <summary>
        /// Gets resources list without strict typing. You will have to set expected return type 
        /// using <see cref="ListAsync{T}"/> method call.
        /// </summary>
        /// <typeparam name="T">Expected resources type.</typeparam>
        /// <returns>Resources list cast to expected type.</returns>
        Task<IEnumerable<T>> ListAsync<T>();

        /// <summary>
        /// Sets resources filter.
        /// You can use this method several times to combine filters.
        /// Currently all filters are combined through AND operation.
        /// </summary>
        /// <param name="filter">Filter instance.</param>
        /// <returns>Current container with changed filter.</returns>
        IApsResourcesContainer Filter(ApsResourceFilter filter);
    }

    /// <summary>
    /// Provides typed access to aps resouces.
    /// </summary>
    /// <typeparam name="T">Resource type.</typeparam>
    public interface IApsTypedResourcesContainer<T>
    {
        /// <summary>
        /// Gets resources list in synchronous mode.
        /// </summary>
        /// <returns>Resources list.</returns>
        IEnumerable<T> List();

        /// <summary>
        /// Gets resources list in asynchronous mode.
        /// </summary>
        /// <returns>Resources list.</returns>
        Task<IEnumerable<T>> ListAsync();

        /// <summary>
        /// Sets resources filter.
        /// You can use this method several times to combine filters.
        /// Currently all filters are combined through AND operation.
        /// </summary>
        /// <param name="filter">Filter instance.</param>
        /// <returns>Current container with changed filter.</returns>
        IApsTypedResourcesContainer<T> Filter(ApsResourceFilter filter);
    }
}
