namespace rallezo.Services.Exceptions
{
    /// <summary>
    ///     A service exception that enables someone to implement a method later.
    /// </summary>
    public class NotImplementedServiceException : ServiceException
    {
        /// <summary>
        ///     Constructor with supplied error parameters to assist with the resource fetching internally.
        /// </summary>
        /// <inheritdoc cref="ServiceException(string, string[])" />
        public NotImplementedServiceException(params string[] errorParameters) : base("MethodNotImplemented",
            errorParameters)
        {
        }

        /// <summary>
        ///     Constructor with supplied error parameters, and the specific resource to fetch.
        /// </summary>
        /// <inheritdoc cref="ServiceException(string,string[])" />
        public NotImplementedServiceException(string errorKey, params string[] errorParameters) : base(errorKey,
            errorParameters)
        {
        }

        /// <summary>
        ///     Constructor with supplied error parameters, with a specific inner exception resource to fetch.
        /// </summary>
        /// <inheritdoc cref="ServiceException(System.Exception?,string,string[])" />
        public NotImplementedServiceException(Exception innerException, string errorKey, params string[] errorParameters)
            : base(innerException, errorKey, errorParameters)
        {
        }
    }
}
