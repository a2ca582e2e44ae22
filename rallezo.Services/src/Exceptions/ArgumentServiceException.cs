namespace rallezo.Services.Exceptions
{
    /// <summary>
    ///     A service exception that represents where a value assigned to a parameter was out of a valid range object.
    ///     For example, where a list or array was expected but a different number of objects were returned.
    /// </summary>
    public class ArgumentServiceException : ServiceException
    {
        /// <summary>
        ///     Constructor with supplied error parameters to assist with the resource fetching internally.
        /// </summary>
        /// <param name="errorParameters">The parameters used in the Error resource value placeholders.</param>
        public ArgumentServiceException(params string[] errorParameters) : base("InvalidArgumentSupplied",
            errorParameters)
        {
        }

        /// <summary>
        ///     Constructor with supplied error parameters, and the specific resource to fetch.
        /// </summary>
        /// <inheritdoc cref="ServiceException(string,string[])" />
        public ArgumentServiceException(string errorKey, params string[] errorParameters) : base(errorKey,
            errorParameters)
        {
        }

        /// <summary>
        ///     Constructor with supplied error parameters, with a specific inner exception resource to fetch.
        /// </summary>
        /// <inheritdoc cref="ServiceException(System.Exception?,string,string[])" />
        public ArgumentServiceException(Exception innerException, string errorKey, params string[] errorParameters) :
            base(innerException, errorKey, errorParameters)
        {
        }
    }
}
