namespace rallezo.Services.Exceptions
{
    /// <summary>
    ///     A service exception that represents where a value assigned to a parameter should not have been null.
    /// </summary>
    public class ArgumentNullServiceException : ServiceException
    {
        /// <summary>
        ///     Constructor with supplied error parameters to assist with the resource fetching internally.
        /// </summary>
        /// <param name="errorParameters">The parameters used in the Error resource value placeholders.</param>
        public ArgumentNullServiceException(params string[] errorParameters) : base("ArgumentWasNull", errorParameters)
        {
        }

        /// <summary>
        ///     Constructor with supplied error parameters, and the specific resource to fetch.
        /// </summary>
        /// <inheritdoc cref="ServiceException(string,string[])" />
        public ArgumentNullServiceException(string errorKey, params string[] errorParameters) :
            base(errorKey, errorParameters)
        {
        }

        /// <summary>
        ///     Constructor with supplied error parameters, with a specific inner exception resource to fetch.
        /// </summary>
        /// <inheritdoc cref="ServiceException(System.Exception?,string,string[])" />
        public ArgumentNullServiceException(Exception innerException, string errorKey, params string[] errorParameters)
            : base(innerException, errorKey, errorParameters)
        {
        }
    }
}
