namespace rallezo.Services.Exceptions
{
    /// <summary>
    ///     A service exception that represents where applying a value or method is not available for the current state, e.g.
    ///     implementing an interface where some methods or properties do not effect.
    /// </summary>
    public class InvalidOperationServiceException : ServiceException
    {
        /// <summary>
        ///     Constructor with supplied error parameters to assist with the resource fetching internally.
        /// </summary>
        /// <param name="errorParameters">The parameters used in the Error resource value placeholders.</param>
        public InvalidOperationServiceException(params string[] errorParameters) : base("InvalidArgumentSupplied",
            errorParameters)
        {
        }

        /// <summary>
        ///     Constructor with supplied error parameters, and the specific resource to fetch.
        /// </summary>
        /// <inheritdoc cref="ServiceException(string,string[])" />
        public InvalidOperationServiceException(string errorKey, params string[] errorParameters) : base(errorKey,
            errorParameters)
        {
        }

        /// <summary>
        ///     Constructor with supplied error parameters, with a specific inner exception resource to fetch.
        /// </summary>
        /// <inheritdoc cref="ServiceException(System.Exception?,string,string[])" />
        public InvalidOperationServiceException(Exception innerException, string errorKey,
            params string[] errorParameters) : base(innerException, errorKey, errorParameters)
        {
        }
    }
}
