/*
 * Service exception for a null argument; each constructor hands its error key, string parameters
 * and any inner exception on to ServiceException.
 */
using System;

namespace rallezo.Services.Exceptions;

public class ArgumentNullServiceException : ServiceException
{
    /// <summary>
    /// The "ArgumentWasNull" default applies only with no arguments or an explicit string array,
    /// because a call with string arguments binds to the keyed overload and its first string
    /// becomes the key.
    /// </summary>
    public ArgumentNullServiceException(params string[] errorParameters) : base("ArgumentWasNull", errorParameters)
    {
    }

    public ArgumentNullServiceException(string errorKey, params string[] errorParameters) : base(errorKey,
        errorParameters)
    {
    }

    public ArgumentNullServiceException(Exception innerException, string errorKey, params string[] errorParameters) :
        base(innerException, errorKey, errorParameters)
    {
    }
}
